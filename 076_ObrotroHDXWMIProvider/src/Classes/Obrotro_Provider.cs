/*
 * Base WMI class holding the error text and session identity that derived classes fill in, exposed
 * as read-only probes. Supported stays true unless a subclass changes _supported or overrides the
 * probe.
 */
using System.Management.Instrumentation;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [ManagementEntity(Name = "Obrotro_Provider")] // Abstract Class
    internal class Obrotro_Provider
    {
        #region Fields

        protected string _lastError;
        protected SessionIdentifier _sessionIdentifier;

        #endregion

        #region Read-Only Probes
        [ManagementProbe]
        public string LastError
        {
            get { return _lastError; }
        }

        protected bool _supported = true;

        [ManagementProbe]
        public virtual bool Supported
        {
            get { return _supported; }
        }

        [ManagementProbe]
        public virtual uint SessionID
        {
            get 
            { 
                uint? id = _sessionIdentifier.ID;
                // A missing session ID is reported as 0 instead of null; otherwise the nullable is
                // unwrapped.
                return (id == null) ? 0 : (uint) id;
            }
        }

        [ManagementProbe]
        public virtual string SessionKey
        {
            get { return _sessionIdentifier.Key.ToString(); }
        }
        #endregion
    }
}
