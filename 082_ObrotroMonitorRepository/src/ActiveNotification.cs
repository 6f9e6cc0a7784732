/*
 * Carries one active notification as a flat record keyed by the Guid Id, with its state as a plain
 * int and its threshold and target id as strings.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("Id")]
    public class ActiveNotification
    {
        public Guid Id { get; set; }
        public DateTime Date { get; set; }
        public int NotificationState { get; set; }
        public string Category { get; set; }
        public string Threshold { get; set; }
        public string TargetName { get; set; }
        public string TargetId { get; set; }
    }
}
