using System;
using System.Threading;

using Obrotro.Fma.Sdk.Utilities.Logging;

using static Obrotro.Fma.Sdk.Utilities.Logging.LoggingMsgExtensions;
using static Obrotro.Fma.Sdk.Utilities.Logging.LoggingErrExtensions;
using static Obrotro.Fma.Sdk.Utilities.Logging.MiscLogExtensions;

namespace Obrotro.Fma.Sdk.Dal {
  /// <summary>
  /// Suspending closes a gate under a write lock. Every FenvavelTx holds a read lock from its first
  /// connection until Dispose.
  /// </summary>
  public sealed class DalContext : IDisposable {
    readonly ReaderWriterLockSlim _dbAccessLock = new ReaderWriterLockSlim();
    readonly ManualResetEventSlim _dbAccessGate = new ManualResetEventSlim(initialState: true);

    static IFmaLog Log { get { return DALRuntime.Log; } }

    readonly static internal DalContext Default = new DalContext();

    public bool DisableAllRetries { get; set; }

    public DalContext() {
    }

    /// <summary>
    /// This waits for every open FenvavelTx to be disposed, up to the timeout, and returns false if that
    /// does not happen in time. After it succeeds, new accesses block until ResumeDBAccess is
    /// called.
    /// </summary>
    public bool SuspendDBAccess(TimeSpan timeout) {
      Log.TraceMsg(">>> SuspendDBAccess({0})", timeout);

      // This write-lock appropriates all read-locks to any new or existing FenvavelTx instances
      //  - ensuring all outstanding transactions are committed/rolled-back and their underlying connections disposed.
      if (!_dbAccessLock.TryEnterWriteLock(timeout)) {
        Log.TraceErr("<<< SuspendDBAccess({0}) - failed to acquire access lock", timeout);
        return false;
      }

      try {
        Log.TraceMsg("Warning: SuspendDBAccess: Suspending DB access...");
        // The write lock is released straight away, but the reset gate keeps later BeginDBAccess
        // callers waiting.
        _dbAccessGate.Reset();

        Log.TraceMsg("<<< SuspendDBAccess: DB access suspended");
        return true;
      }
      finally {
        _dbAccessLock.ExitWriteLock();
      }
    }

    public void ResumeDBAccess() {
      // The count reports how many FenvavelTx instances already hold read locks and are waiting at the
      // gate.
      Log.TraceMsg("ResumeDBAccess: Resuming DB access ({0} open transactions)", _dbAccessLock.CurrentReadCount);

      _dbAccessGate.Set();
    }

    /// <summary>
    /// Begin database access; blocks while DB access is suspended.
    /// </summary>
    internal void BeginDBAccess() {
      // readerwriter lock here - concurrent reads take a read lock, exit any pending write operations and prevent
      // subsequent writes until they've completed
      _dbAccessLock.EnterReadLock();
      // This waits while holding the read lock, so a second SuspendDBAccess cannot get the write
      // lock until the waiters are released.
      _dbAccessGate.Wait();
    }

    internal void EndDBAccess() {
      try {
        // The read lock must be released on the same thread that took it, otherwise this throws
        // and the error is only logged.
        _dbAccessLock.ExitReadLock();
      }
      catch (Exception ex) {
        Log.TraceErr("ERROR: Dispose: EndDBAccess failed: {0}", ex);
      }
    }

    public void Dispose() {
      _dbAccessLock.Dispose();
      _dbAccessGate.Dispose();
    }
  }
}
