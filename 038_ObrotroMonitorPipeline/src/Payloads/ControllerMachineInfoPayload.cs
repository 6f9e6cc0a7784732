/*
 * Event payload holding the SID, name, DNS name, IP address, OS type and UUID of one machine. It
 * has no FromEvent factory, so its settable properties are filled directly.
 */
using System;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Payloads
{
    public class ControllerMachineInfoPayload : EventPayload
    {
        public string Sid { get; set; }
        public string Name { get; set; }
        public string DnsName { get; set; }
        public string IPAddress { get; set; }
        public string OSType { get; set; }
        public Guid Uuid { get; set; }
    }
}
