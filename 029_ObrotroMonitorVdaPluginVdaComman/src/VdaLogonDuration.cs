/*
 * Builds one combined logon record for a session by merging up to three separate payloads: profile
 * and logon timestamps from VdaUpmLogon, client startup data from VdaEuemLogonClientStartup and
 * server startup data from VdaEuemLogonServerStartup. Each LoadPayload call fills only the fields
 * its source supplies and leaves the rest untouched, so the three can be merged in any order. A
 * null field means its source has not been merged into this object. GetSerializationType is
 * overridden, so the record serializes under its own root element name.
 */
using System;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    /// <summary>
    /// Fields are nullable so a source not yet merged shows as null rather than a default value.
    /// </summary>
    public class VdaLogonDuration : VdaSessionPayload
    {
        /// <summary>
        /// ELM logon timestamps collected from UPM Logs
        /// </summary>
        public DateTime? ProfileLoadStart
        {
            get;
            set;
        }

        public Nullable<DateTime> ProfileLoaded
        {
            get;
            set;
        }

        public Nullable<DateTime> GroupPolicyStart
        {
            get;
            set;
        }

        public Nullable<DateTime> GroupPolicyComplete
        {
            get;
            set;
        }

        public Nullable<DateTime> LogonScriptStart
        {
            get;
            set;
        }

        public Nullable<DateTime> LogonScriptComplete
        {
            get;
            set;
        }

        public Nullable<DateTime> DesktopReady
        {
            get;
            set;
        }

        public Nullable<DateTime> SessionValidate
        {
            get;
            set;
        }

        public Nullable<DateTime> UserInitStart
        {
            get;
            set;
        }

        public Nullable<DateTime> UserInitComplete
        {
            get;
            set;
        }        

        /// <summary>
        /// EUEM logon timestamps collected from EM550 event (EUEM plugin)
        /// </summary>
        // Client OS Startup Duration
        public Nullable<uint> COCD
        {
            get;
            set;
        }

        public Nullable<DateTime> HdxStart
        {
            get;
            set;
        }

        public Nullable<DateTime> HdxEnd
        {
            get;
            set;
        }

        //Server Agent Startup duration
        public Nullable<uint> CASD
        {
            get;
            set;
        }

        //Server OS Startup Duration
        public Nullable<uint> COSD
        {
            get;
            set;
        }

        public Nullable<uint> CONSD
        {
            get;
            set;
        }

        /// <summary>
        /// The sent message names the session key only, not the provider's payload type.
        /// </summary>
        public override string FormatTraceMsg(PayloadMsgType msgType, string providerName)
        {
            switch (msgType)
            {
                case PayloadMsgType.MSG_PAYLOAD_SENT:
                    return $"{providerName} logon duration payload sent for key {this.SessionKey.ToString()}";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Call once per source payload on the same instance to accumulate the full record.
        /// </summary>
        public void LoadPayload(VdaEventPayload payload)
        {
            // Payloads of any other type, including null, match no branch and change nothing.
            if (payload is VdaUpmLogon logon)
            {
                //VDA logon timestamps
                this.SessionKey = logon.SessionKey;
                // UPMStart left at DateTime.MinValue counts as unset. For example, if UPMStart is
                // MinValue and ProfileLoadStart is 10:00:02, the result is 10:00:02, while any
                // real UPMStart wins over ProfileLoadStart.
                if(logon.UPMStart != DateTime.MinValue)
                    this.ProfileLoadStart = logon.UPMStart;
                else
                    this.ProfileLoadStart = logon.ProfileLoadStart;
                // These are copied as-is, so a DateTime.MinValue in the source becomes a non-null
                // MinValue here, not null.
                this.ProfileLoaded = logon.ProfileLoaded;
                this.GroupPolicyStart = logon.GroupPolicyStart;
                this.GroupPolicyComplete = logon.GroupPolicyComplete;
                this.LogonScriptStart = logon.LogonScriptStart;
                this.LogonScriptComplete = logon.LogonScriptComplete;
                this.DesktopReady = logon.DesktopReady;
                this.SessionValidate = logon.SessionValidate;
                this.UserInitStart = logon.UserInitStart;
                this.UserInitComplete = logon.UserInitComplete;
            }
            else if (payload is VdaEuemLogonClientStartup euemClientStartup)
            {
                //Client OS Startup Duration
                this.SessionKey = euemClientStartup.SessionKey;
                // Unlike the UPM branch, which copies only SessionKey, the EUEM branches also copy
                // SessionId.
                this.SessionId = euemClientStartup.SessionId;
                // COCD becomes non-null here even when the source value is 0, since the source is
                // a plain uint.
                this.COCD = euemClientStartup.COCD;
                this.HdxStart = euemClientStartup.HdxStart;
            }
            else if (payload is VdaEuemLogonServerStartup euemServerStartup)
            {
                //Server OS Startup Duration
                this.SessionKey = euemServerStartup.SessionKey;
                // These four fields become non-null even if the server payload left them at their
                // defaults.
                this.SessionId = euemServerStartup.SessionId;
                this.HdxEnd = euemServerStartup.HdxEnd;
                this.CASD = euemServerStartup.CASD;
                this.COSD = euemServerStartup.COSD;
                this.CONSD = euemServerStartup.CONSD;
            }
        }

        /// <summary>
        /// VdaPayloadToString then writes a VdaLogonDuration root element, which StringToVdaPayload
        /// resolves back to this class.
        /// </summary>
        protected override Type GetSerializationType()
        {
            return typeof(VdaLogonDuration);
        }
    }
}
