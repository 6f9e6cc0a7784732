/*
 * Exposes the Framehawk virtual channel state of the current session as one WMI singleton, using
 * the probes of Obrotro_VirtualChannel_Framehawk_Base, whose per-monitor values describe the first
 * monitor only.
 */
using System;
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Framehawk", Singleton = true)]
    internal class Obrotro_VirtualChannel_Framehawk : Obrotro_VirtualChannel_Framehawk_Base
    {
        [ManagementBind]
        public Obrotro_VirtualChannel_Framehawk()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                _sessionIdentifier = Sessions.Instance.CurrentSessionIdentifier;
                _framehawk = new Framehawk(_sessionIdentifier);
                _vc = _framehawk;
                // Stored as _framehawk for the probes and as the generic _vc, whose LastError
                // becomes this instance's error.
                _lastError = _vc.LastError;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                trace.Except(ex);
            }

            trace.Exit();
        }
    }
}
