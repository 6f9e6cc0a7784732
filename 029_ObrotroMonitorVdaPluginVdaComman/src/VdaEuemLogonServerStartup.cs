/*
 * Carries server-side startup data for one session; VdaLogonDuration.LoadPayload copies HdxEnd,
 * CASD, COSD and CONSD, plus session id and key, into a combined logon record.
 */
using System;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public class VdaEuemLogonServerStartup : VdaSessionPayload
    {
        public Nullable<DateTime> HdxEnd
        {
            get;
            set;
        }

        public uint CASD
        {
            get;
            set;
        }

        public uint COSD
        {
            get;
            set;
        }

        public uint CONSD
        {
            get;
            set;
        }
    }
}
