/*
 * Adds probes describing one event-log entry, held in _logEntry, to the virtual-channel base.
 * Subclass constructors set the entry, for example from Flash.LastEventLogEntry. When it is null,
 * Event_ID reports 0 and the message and level report null.
 */
using System;
using System.Management.Instrumentation;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Ex")] // Base Class
    internal class Obrotro_VirtualChannel_Ex : Obrotro_VirtualChannel
    {
        #region Fields

        /// <summary>
        /// Stays null when the channel has no entry or when the constructor threw before assigning
        /// it.
        /// </summary>
        protected ObrotroEventLogEntry _logEntry;
        #endregion
        #region Read-Only Probes

        [ManagementProbe]
        public long Event_ID
        {
            get
            {
                if (_logEntry != null)
                {
                    return _logEntry.EventID;
                }
                else
                {
                    return 0;
                }
            }
        }

        [ManagementProbe]
        public string Event_Message
        {
            get
            {
                if (_logEntry != null)
                {
                    return _logEntry.Message;
                }
                else
                {
                    return null;
                }
            }
        }

        [ManagementProbe]
        public DateTime Event_Created
        {
            get
            {
                // Created is nullable. With no entry or no timestamp, the probe returns the local
                // time at the moment of reading, so two reads of the same instance can differ.
                if (_logEntry != null &&
                     _logEntry.Created != null)
                {
                    return _logEntry.Created.Value;
                }
                else
                {
                    return DateTime.Now;
                }
            }
        }

        [ManagementProbe]
        public string Event_Level
        {
            get
            {
                if (_logEntry != null)
                {
                    return _logEntry.Level;
                }
                else
                {
                    return null;
                }
            }
        }
        #endregion
    }
}
