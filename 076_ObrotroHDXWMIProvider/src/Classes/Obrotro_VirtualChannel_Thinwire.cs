/*
 * Publishes the Thinwire channel state for the current session as a WMI singleton. The bind
 * constructor builds one Thinwire object, stores it in both _vc and _thinwire, and copies its
 * LastError. If that throws, the message becomes LastError and both fields stay null.
 */
using System;
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [ManagementEntity(Name = "Obrotro_VirtualChannel_Thinwire", Singleton = true)] // Instance Class
    internal class Obrotro_VirtualChannel_Thinwire : Obrotro_VirtualChannel_Thinwire_Base
    {
        #region Reflection Constructors

        [ManagementBind] // Singleton
        public Obrotro_VirtualChannel_Thinwire()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                _sessionIdentifier = Sessions.Instance.CurrentSessionIdentifier;
                _vc = _thinwire = new Thinwire(_sessionIdentifier);
                _lastError = _vc.LastError;
            }
            catch (Exception exn)
            {
                _lastError = exn.Message;
                trace.Except(exn);
            }
            trace.Exit();
        }

        #endregion
    }
}
