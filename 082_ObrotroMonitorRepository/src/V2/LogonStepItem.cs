/*
 * Holds a nullable duration for one int logon step. The item is keyed by the step number, which
 * starts at 0.
 */
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("LogOnStep")]
    public class LogOnStepItem
    {
        public LogOnStepItem()
        {
            this.LogOnStep = 0;
        }

        public int LogOnStep
        {
            get;
            set;
        }

        public double? Duration
        {
            get;
            set;
        }
    }
}
