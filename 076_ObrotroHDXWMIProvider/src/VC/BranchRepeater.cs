using System;
using System.Reflection;
using Microsoft.Win32;
using Obrotro.Ica;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// WAN-optimiser (branch repeater) state of a session: whether the client reported WAN scalers (the
    /// session parameters) and how the session's ICA connection runs with them, from the connection's
    /// state under HKLM\Software\Obrotro\Ica\Session\&lt;id&gt;\Connection. Without that connection,
    /// Component stays null and LastError says so.
    /// </summary>
    internal class BranchRepeater
    {
        public BranchRepeater(SessionIdentifier sessionIdentifier)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            uint sessionID = sessionIdentifier.ID ?? 0;
            try
            {
                Settings = new _Settings { WANScalersPresent = new SessionParametersAccessors((int)sessionID).WanScalersPresent };
            }
            catch (Exception ex)
            {
                LastError = "Failed to read the session parameters: " + ex.Message;
                trace.Except(ex);
            }
            try
            {
                using (RegistryKey connection = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\Ica\Session\" + sessionID + @"\Connection"))
                {
                    if (connection == null)
                    {
                        throw new Exception("Session " + sessionID + " has no ICA connection");
                    }
                    Component = new _Component
                    {
                        CompressionDisabled = RegistryHelper.GetBooleanValue(connection, "CompressionDisabled"),
                        PrinterCompressionDisabled = RegistryHelper.GetBooleanValue(connection, "PrinterCompressionDisabled"),
                        WanScalerFlowControlEnabled = RegistryHelper.GetBooleanValue(connection, "WanScalerFlowControlEnabled"),
                    };
                }
            }
            catch (Exception ex)
            {
                LastError = "Failed to read the connection state: " + ex.Message;
                trace.Except(ex);
            }
            trace.Exit();
        }

        public string LastError { get; private set; }

        public _Settings Settings { get; private set; }

        public _Component Component { get; private set; }

        internal class _Settings
        {
            public bool WANScalersPresent { get; set; }
        }

        internal class _Component
        {
            public bool CompressionDisabled { get; set; }
            public bool PrinterCompressionDisabled { get; set; }
            public bool WanScalerFlowControlEnabled { get; set; }
        }
    }
}
