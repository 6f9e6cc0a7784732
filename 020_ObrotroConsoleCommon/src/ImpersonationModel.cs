/*
 * Wraps a Windows impersonation context so that disposing the model disposes the context once,
 * with a finalizer as fallback.
 */
using System;
using System.Security.Principal;

namespace Obrotro.Console.Common
{
    public sealed class ImpersonationModel : IDisposable
    {

        #region Fields
        private bool _disposed;
        #endregion

        #region Constructors
        internal ImpersonationModel(WindowsImpersonationContext context)
        {
            Context = context;
        }

        #endregion 

        #region Properties
        internal WindowsImpersonationContext Context { get; private set; }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, so Context is disposed at most once.
            if (_disposed)
                return;

            // Only an explicit Dispose touches Context, because during finalization the context
            // object may already have been finalized.
            if (disposing)
            {
                Context.Dispose();
            }

            _disposed = true;
        }

        ~ImpersonationModel()
        {
            Dispose(false);
        }

        #endregion
    }
}
