/*
 * Exposes the client details of the session the provider runs in as one WMI singleton, reusing the
 * probes of Obrotro_Client_Base and binding to the current session when WMI asks for it.
 */
using System;
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [ManagementEntity(Name = "Obrotro_Client", Singleton = true)]
    internal class Obrotro_Client : Obrotro_Client_Base
    {
        [ManagementBind]
        public Obrotro_Client()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                _sessionIdentifier = Sessions.Instance.CurrentSessionIdentifier;
                _client = new Client(_sessionIdentifier);
                // A load error the client recorded without throwing lands in the same field the
                // catch below fills from an exception message.
                _lastError = _client.LastError;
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
