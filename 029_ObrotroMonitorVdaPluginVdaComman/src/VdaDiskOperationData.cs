/*
 * Carries one disk activity sample: its timestamp, operations per second and average seconds per
 * transfer, serialized as a VdaEventPayload subtype.
 */
using System;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public class VdaDiskOperationData : VdaEventPayload
    {
        public DateTime Now
        {
            get;
            set;
        }

        public uint DiskOperationsPerSecond
        {
            get;
            set;
        }

        public double AverageDiskSecsPerTransfer
        {
            get;
            set;
        }
    }
}
