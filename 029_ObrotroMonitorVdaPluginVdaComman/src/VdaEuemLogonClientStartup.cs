/*
 * Carries client-side startup data for one session; VdaLogonDuration.LoadPayload copies its COCD
 * and HdxStart into a combined logon record.
 */
using System;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public class VdaEuemLogonClientStartup : VdaSessionPayload
    {
        public uint COCD
        {
            get;
            set;
        }

        public Nullable<DateTime> HdxStart
        {
            get;
            set;
        }
    }
}
