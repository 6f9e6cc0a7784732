/*
 * Registers HdxCredentialSelector as a multiple-use local-server COM class and starts an
 * in-session pipe service when constructed, and undoes both on disposal. The registration cookies
 * are kept so that Dispose can revoke each one. The finalizer path only revokes the COM
 * registrations; the pipe service is stopped only by an explicit Dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Obrotro.Authentication.IdentityAssertion
{
    public class ComServer : IDisposable
    {
        /// <summary>
        /// Holds the cookies returned by RegisterTypeForComClients, each of which is handed back to
        /// UnregisterTypeForComClients on disposal.
        /// </summary>
        private readonly List<int> _comRegistration = new List<int>();
        private readonly RegistrationServices _registrationServices = new RegistrationServices();
        private readonly InSessionPipeService _inSessionPipeService;
        private bool _disposed;

        public ComServer()
        {
            // With MultipleUse the class object stays registered after the first client connects,
            // so later activations are served by this same process.
            _comRegistration.Add(
                _registrationServices.RegisterTypeForComClients(typeof(HdxCredentialSelector), RegistrationClassContext.LocalServer, RegistrationConnectionType.MultipleUse));
            _inSessionPipeService = new InSessionPipeService();
            _inSessionPipeService.Start();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            
            // COM registrations are revoked on both the explicit and the finalizer path.
            foreach (var handle in _comRegistration)
            {
                _registrationServices.UnregisterTypeForComClients(handle);
            }
        
            // The pipe service is a managed object, so it is touched only when disposing is true,
            // because during finalization it may already have been finalized.
            if (disposing)
            {
                _inSessionPipeService.Stop();
            }

            // Set last so a repeated call returns early at the guard and does not unregister the
            // cookies a second time.
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ComServer()
        {
            Dispose(false);
        }
    }
}
