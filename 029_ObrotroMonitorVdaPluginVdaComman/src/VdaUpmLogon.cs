/*
 * Carries a session's profile, group policy, logon script, desktop ready, session validate and
 * userinit timestamps, plus a UPM start time. Every property is a non-nullable DateTime, so an
 * unset value is DateTime.MinValue rather than null.
 */
using System;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public class VdaUpmLogon : VdaSessionPayload
    {
        /// <summary>
        /// LOGON TIME STAMPS
        /// </summary>       
        public DateTime ProfileLoadStart
        {
            get;
            set;
        }

        public DateTime ProfileLoaded
        {
            get;
            set;
        }

        public DateTime GroupPolicyStart
        {
            get;
            set;
        }

        public DateTime GroupPolicyComplete
        {
            get;
            set;
        }

        public DateTime LogonScriptStart
        {
            get;
            set;
        }

        public DateTime LogonScriptComplete
        {
            get;
            set;
        }

        public DateTime DesktopReady
        {
            get;
            set;
        }

        public DateTime SessionValidate
        {
            get;
            set;
        }

        public DateTime UserInitStart
        {
            get;
            set;
        }

        public DateTime UserInitComplete
        {
            get;
            set;
        }

        /// <summary>
        /// VdaLogonDuration.LoadPayload prefers this over ProfileLoadStart unless it is
        /// DateTime.MinValue.
        /// </summary>
        public DateTime UPMStart
        {
            get;
            set;
        }
    }
}
