using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.Dal
{
  /// <summary>
  /// Generic base class for a FENVAVEL TX provider implementation. To provide support
  /// for a database type in the FENVAVEL layer, implement a concrete subclass of this
  /// class with all of the required abstract (and desired virtual) method implementations.
  /// </summary>
  /// <remarks>
  /// To create a <see cref="DbConnection"/> (and <see cref="DbParameter"/>s) for
  /// a data access provider instance, use the <see cref="DbProviderFactory"/>
  /// that's obtained in the <see cref="BaseTxProvider"/> constructor.
  /// </remarks>
  internal abstract class BaseTxProvider : IFenvavelTxProvider
  {
    /// <summary>
    /// Factory for creating DB-specific connections and command parameters.
    /// </summary>
    private readonly DbProviderFactory _dbProvider;

    /// <summary>
    /// Thread-specific variable indicating if provider code is executing in the context of a transaction. If this
    /// variable is true, a DAL transaction exists on the calling thread.
    /// </summary>
    [ThreadStatic]
    private static bool InTx;

    /// <summary>
    /// Generate a table-valued parameter to use to pass a set of values to a database.
    /// </summary>
    /// <remarks>
    /// The data access <see cref="DbProviderFactory"/> is used as a proxy to
    /// ultimately call provider-specific code to implement this function.
    /// </remarks>
    public abstract DbParameter MakeTableInParam<T>(IEnumerable<T> values, DbType? elementType);

    /// <summary>
    /// Generate a table-valued parameter to use to pass a set of values to a database.
    /// </summary>
    /// <remarks>
    /// The data access <see cref="DbProviderFactory"/> is used as a proxy to
    /// ultimately call provider-specific code to implement this function.
    /// </remarks>
    public abstract DbParameter MakeTableInParam(DataTable values, string tvpType);

    /// <summary>
    /// Check to see if an exception reflects a connection problem.
    /// </summary>
    public abstract DBErrorType GetExceptionCategory(Exception ex);

    /// <summary>
    /// Check to see if an exception is one that a transaction can be re-run after.
    /// </summary>
    protected abstract bool CanRetryAfterException(FenvavelTx tx, Exception ex);

    /// <summary>
    /// Get type and message information from an exception.
    /// </summary>
    protected abstract string GetExceptionDetails(Exception ex);

    #region Connectivity

    /// <summary>
    /// Track connectivity to the underlying database. Pending failure is a special connectivity state that will timeout if
    /// it never gets resolved after a certain period of time.
    /// </summary>
    public DALConnectivity Connectivity { get; private set; }

    private readonly object _connectivityLock = new object();

    /// <summary>
    /// Alert when a database connectivity event occurs.
    /// </summary>
    /// <remarks>
    /// There is no need to release references to event subscribers, i.e. unsubscribe - because this
    /// <see cref="BaseTxProvider"/> instance won't be released when any of those subscribers are released.
    /// </remarks>
    public event EventHandler<DALConnectivityEventArgs> OnConnectivityChange;

    /// <summary>
    /// Return how long the connectivity state has been "PendingFailure". Returns null when not
    /// in "PendingFailure" state.
    /// </summary>
    public TimeSpan? TimeInPendingFailure
    {
      get
      {
        DateTime? dtPendingFailureStartTime;

        lock (_connectivityLock)
        {
          dtPendingFailureStartTime = _pendingFailureStartTime;
        }

        // The start time is read under the lock and the subtraction done outside it; the result is
        // null whenever the state is not pending failure.
        return dtPendingFailureStartTime == null ? (TimeSpan?)null : DateTime.UtcNow - dtPendingFailureStartTime.Value;
      }
    }

    /// <summary>
    /// Define an external source of truth for database re-connectivity for this client. The DAL sets
    /// connectivity to DB_FAILED in a connection failure and DB_OK when a transaction completes, but
    /// if a client wants to override this behavior and use something else to indicate database
    /// recovery, it can set this property.
    /// </summary>
    /// <remarks>
    /// This setting is provided for reaper service - which uses stored procedure calls independent
    /// of the usual FENVAVEL database transactions.
    /// </remarks>
    public IConnectivityAllClear ExternalAllClear
    {
      get
      {
        return _externalAllClear;
      }

      set
      {
        // The old source is unsubscribed before the new one is subscribed, so one source never
        // calls ConnectivityOK twice.
        if (_externalAllClear != null)
        {
          _externalAllClear.OnConnectivityAllClear -= ConnectivityOK;
        }

        if (value != null)
        {
          value.OnConnectivityAllClear += ConnectivityOK;
        }

        _externalAllClear = value;
      }
    }

    private volatile string _prevDataSource;
    private DateTime? _pendingFailureStartTime;
    private IConnectivityAllClear _externalAllClear;

    private DateTime? _deferredReaperExpiry;

    #endregion Connectivity

    /// <summary>
    /// Construct a usable data access provider instance. This instance is intended to
    /// be used with subsequent calls to the <see cref="Execute"/> method to facilitate
    /// database transactions with data access providers. Instances of this type would be
    /// called from factory methods that generate concrete generic (or specific)
    /// Fma transaction instances.
    /// </summary>
    /// <param name="providerName">The data access provider name.</param>
    /// <param name="conn">The database connection to use.</param>
    /// <param name="spNamePrefix">
    /// The prefix portion of the stored procedure names, including schema (e.g.
    /// "performance.").
    /// </param>
    /// <param name="paramFormat">
    /// The parameter format specifier to use in stored procedure
    /// calls. The '{0}' placeholder will be substituted at runtime with the
    /// parameter name from the <see cref="FenvavelParameter"/> instances.
    /// </param>
    /// <param name="dalContext">Common context including database retry settings.</param>
    /// <param name="log">Specify log destination. Default is the DAL's common log for the process.</param>
    protected BaseTxProvider(string providerName, DALConnection conn, string spNamePrefix, string paramFormat, DalContext dalContext, IFmaLog log = null)
    {
      this._dbProvider = conn.Provider;
      this.ConnectionString = conn.ConnectionString;
      this._maxRetries = conn.MaxRetries;
      this._minRetryIntervalMs = conn.MinRetryIntervalMs;
      this._maxRetryIntervalMs = conn.MaxRetryIntervalMs;
      this._withstandConnectivityLoss = conn.WithstandConnectivityLoss;
      this._maxConnectivityLossSecs = conn.MaxConnectivityLossSecs;
      this._connectivityRetryDelaySecs = conn.ConnectivityRetryDelaySecs;
      this._reaperDeferralPeriodSecs = conn.ReaperDeferralPeriodSecs;
      this._dalContext = dalContext;
      this._providerName = providerName;
      this.StoredProcedureNamePrefix =
          spNamePrefix ?? string.Empty;
      this.ParameterFormat = paramFormat;

      // A dot at position 0 gives no schema; "performance.Get" gives "performance." with the dot
      // kept.
      int i = StoredProcedureNamePrefix.IndexOf('.');
      this.SchemaName = (i > 0) ? spNamePrefix.Substring(0, i + 1) : string.Empty;

      _log = log ?? DALRuntime.Log;

      this._log.TraceMsg("Use: {0}", conn);
      this._log.TraceMsg("Data store provider is [{0}]", providerName);

      _splunkLog = this._log.CloudOnly().ToSplunk(toSubSplunks: false);  // Log while retry DB operations until success
    }

    /// <summary>
    /// Create and open a database connection.
    /// </summary>
    public DbConnection CreateConnection(FenvavelTxOptions txOptions)
    {
      // Create database connection.
      DbConnection dbConn = _dbProvider.CreateConnection();
      dbConn.ConnectionString = this.ConnectionString;

      // Open the connection, including any provider-specific logic.
      var readOnly = txOptions.HasFlag(FenvavelTxOptions.ReadOnly);
      Open(dbConn, readOnly);

      // Trace change to data source so we can see if DAL is failing across databases from same process.
      var datasource = dbConn.DataSource;
      // The data source is logged only when it changes, so repeated connections to one database
      // log it once.
      if (datasource != this._prevDataSource)
      {
        this._prevDataSource = datasource; // Single writer, multiple readers - no locking required.

        _log.TraceMsg("Data source is now {0} {1} @ {2} ({3})", this._providerName, dbConn.ServerVersion, datasource, dbConn.Database);
      }

      return dbConn;
    }

    /// <summary>
    /// Standard transaction execution for a database provider.
    /// </summary>
    /// <param name="txName">The name of the transaction to run.</param>
    /// <param name="txAction">
    /// An action wrapper for custom transactions.
    /// </param>
    public void Execute(string txName, FenvavelTxAction txAction)
    {
      Execute(txName, FenvavelTxOptions.None, txAction);
    }

    /// <summary>
    /// Execute a transaction with some extra options. The method will run a transaction and retry it in certain failure cirumstances.
    /// </summary>
    /// <param name="txName">Transaction name to annotate tx code</param>
    /// <param name="txOptions">Additional tx options - flags</param>
    /// <param name="txAction">
    /// An action wrapper for custom transactions.
    /// </param>
    public void Execute(string txName, FenvavelTxOptions txOptions, FenvavelTxAction txAction)
    {
      int retryNumber = 0;
      DateTime? dtExpiryForRetry = null;
      Exception originalEx = null;

      // BaseTxProvider instances are not re-entrant - so make sure it's not attempted.
      if (InTx)
      {
        throw new InvalidOperationException("BaseTxProvider: nested Execute() call");
      }

      BatchStatus batchStatus;

      do
      {
        // Defer async repeaters until DB ops are stable, else deadlock scenarios are likely.
        if (txOptions.HasFlag(FenvavelTxOptions.ReaperAction))
        {
          CheckReaperActionNotDeferred(txName);
        }

        // run a single-pass transaction
        try
        {
          // The flag is set before the transaction object is built and cleared in finally, so a
          // throwing batch never leaves the thread marked as in a transaction.
          InTx = true;
          using (var tx = new FenvavelTx(txName, txOptions, this, this._dalContext, _log, _splunkLog))
          {
            batchStatus = RunBatch(tx, txAction, txName, retryNumber, ref originalEx);
          }
        }
        catch (Exception e)
        {
          // Connection failures and authentication or missing-database errors reach here only as
          // thrown exceptions, so the connectivity state is updated before the rethrow.
          if (e is DALConnectionFailedException)
          {
            PerfMon.NoteFailedTx();
            NoteConnectivity(DALConnectivity.Failed, e.InnerException);
          }
          else if (e is DALAuthenticationException || e is DALDatabaseNotFoundException)
          {
            PerfMon.NoteFailedTx();
            NoteConnectivity(DALConnectivity.Rejected, e.InnerException);
          }
          else if (ExternalAllClear == null)
          {
            NoteConnectivity(DALConnectivity.OK);
          }

          _log.TraceErr("ERROR: Transaction {0} failed: {1}", txName, GetExceptionDetails(e));
          throw;
        }
        finally
        {
          InTx = false;
        }

        switch (batchStatus)
        {
          case BatchStatus.Success:
            // With an external all-clear source, success here does not mark connectivity OK; only
            // that source does.
            if (ExternalAllClear == null)
            {
              NoteConnectivity(DALConnectivity.OK);
            }

            break;

          case BatchStatus.ConnectivityLoss:

            // Note: Reset retry count so that connectivity losses don't use up normal retries (e.g. deadlock resolution retries)
            retryNumber = 0;

            // The first connectivity loss is retried without any delay; only later losses sleep
            // first.
            if (!dtExpiryForRetry.HasValue)
            {
              // The connectivity window starts on the first loss and runs for
              // _maxConnectivityLossSecs less one retry delay, because a delay follows each later
              // loss; with 60 and 5 seconds, retries stop once about 55 seconds have passed.
              dtExpiryForRetry = DateTime.UtcNow + TimeSpan.FromSeconds(_maxConnectivityLossSecs) - TimeSpan.FromSeconds(_connectivityRetryDelaySecs); // Approx.
            }
            else
            {
              if (DateTime.UtcNow > dtExpiryForRetry)
              {
                // Setting retryNumber to the limit makes the next failing batch throw instead of
                // retrying, though one more batch still runs.
                retryNumber = _maxRetries; // No more retries due to connectivity loss - we're past our max compensation limit
              }

              DelayBeforeTxRetry(batchStatus);
            }

            _log.TraceMsg("Transaction retry (connectivity problem): {0} ...", txName);
            break;

          case BatchStatus.Retry:

            DelayBeforeTxRetry(batchStatus);

            retryNumber++;
            _log.TraceMsg("Transaction retry (#{0} of {1}): {2} ...", retryNumber, _maxRetries, txName);

            break;
        }
      }
      while (batchStatus != BatchStatus.Success);  // Loop until TX success or "hard" failure.
    }

    /// <summary>
    /// Run one batch of a transaction (retries will do subsequent batches).
    /// </summary>
    /// <param name="tx">Tx context.</param>
    /// <param name="txAction">The set of transaction body actions to execute.</param>
    /// <param name="txName">The name of the transaction.</param>
    /// <param name="retryNumber">The retry number attempt.</param>
    /// <param name="originalException">If retrying in case of exception, this contains the original exception to report actual failure cause.</param>
    /// <returns>Success if the transaction succeeded, otherwise the kind of retry to do.</returns>
    private BatchStatus RunBatch(FenvavelTx tx, FenvavelTxAction txAction, string txName, int retryNumber, ref Exception originalException)
    {
      Exception currentException;

      // Support for simulating db failure.
      if (DALRuntime.ForceDatabaseFailure)
      {
        _log.TraceMsg("ForceDatabaseFailure is set, so fail");
        // The simulated failure rolls back first and then marks connectivity Failed, the same as a
        // real connection failure.
        tx.Rollback();
        NoteConnectivity(DALConnectivity.Failed);

        throw new DALConnectionFailedException(null, tx);
      }

      try
      {
        // Invoke the transaction body callback with the FENVAVEL Tx object.
        txAction(tx);
        tx.Commit();

        return BatchStatus.Success;
      }
      catch (Exception ex)
      {
        _log.TraceMsg("Warning: Rollback transaction {0}: {1}", txName, GetExceptionDetails(ex));
        tx.Rollback();

        var batchStatus = BatchStatus.Retry;
        var retryAfterSleeping = false;

        // A duplicate record is retried only for idempotent inserts; otherwise it goes straight to
        // the caller without counting as a retry.
        if (ex is DALDuplicateRecordException)
        {
          // This branch catches the DAL's own duplicate exception; the DuplicateRecord category
          // below covers raw provider errors.
          if (!tx.IsSet(FenvavelTxOptions.IdempotentInsert))
          {
            throw;
          }
        }
        else
        {
          DBErrorType cat = this.GetExceptionCategory(ex);

          switch (cat)
          {
            case DBErrorType.ConnectionFailed:
              // A connection error first moves the state only to pending failure, not straight to
              // Failed.
              NoteConnectivity(DALConnectivity.PendingFailure, ex);

              ex = new DALConnectionFailedException(ex, tx);
              retryAfterSleeping = true;

              // Without the option to withstand connectivity loss, a connection error uses the
              // normal retry count and delay.
              if (_withstandConnectivityLoss)
              {
                batchStatus = BatchStatus.ConnectivityLoss;
              }

              break;

            case DBErrorType.AuthenticationFailed:
              throw new DALAuthenticationException(ex, tx);

            case DBErrorType.DatabaseNotFound:
              throw new DALDatabaseNotFoundException(ex, tx);

            case DBErrorType.ProcedureNotFound:
              throw new DALProcedureNotFoundException(ex, tx);

            case DBErrorType.PermissionDenied:
              throw new DALPermissionDeniedException(ex, tx);

            case DBErrorType.ConstraintViolation:
              throw new DALConstraintViolationException(ex, tx);

            case DBErrorType.DuplicateRecord:
              ex = new DALDuplicateRecordException(txName, ex);
              if (!tx.IsSet(FenvavelTxOptions.IdempotentInsert))
              {
                throw ex;
              }
              retryAfterSleeping = true;
              break;

            case DBErrorType.GeneralDatabaseError:

              currentException = ex;
              ex = new DALDataStoreException("General database error: " + ex.Message, ex, tx);

              if (!this.CanRetryAfterException(tx, currentException))
              {
                throw ex;
              }

              retryAfterSleeping = true;
              break;

            // Unknown categories retry only when the subclass allows it, and since
            // retryAfterSleeping stays false the original exception may be rethrown as is.
            default:

              if (!this.CanRetryAfterException(tx, ex))
              {
                throw;
              }

              break;
          }
        }

        // Only the first failure across all batches is kept; later batches leave it untouched.
        originalException = originalException ?? ex;

        // Throw final exception if no retries available, else wait and do a retry outside the critical timing loop.
        if (retryNumber >= _maxRetries || _dalContext.DisableAllRetries)
        {
          if (!retryAfterSleeping)
          {
            // A bare rethrow keeps the current stack trace, and it is used only when the exception
            // in hand is the first one or matches it in type and message, so the caller loses
            // nothing by not getting the original.
            if (ReferenceEquals(ex, originalException) || ex.GetType() == originalException.GetType() && ex.Message == originalException.Message)
            {
              throw; // No need to re-throw original exception as it will have identical type and message
            }
          }

          // When the exception was wrapped or differs from the first failure seen, the first
          // failure is reported, since it carries the actual cause of the retries.
          throw originalException;
        }
        else
        {
          return batchStatus;
        }
      }
    }

    #region Private Methods

    private void CheckReaperActionNotDeferred(String txName)
    {
      DALConnectivity connectivity;
      DateTime? deferAfterTime = null;

      lock (this._connectivityLock)
      {
        connectivity = this.Connectivity;
        // An expired deferral is cleared here so later checks stop comparing times.
        if (connectivity == DALConnectivity.OK && _deferredReaperExpiry != null)
        {
          var now = DateTime.UtcNow;
          if (now < _deferredReaperExpiry)
          {
            deferAfterTime = _deferredReaperExpiry;
          }
          else
          {
            _deferredReaperExpiry = null;
          }
        }
      }

      // Reaper work is refused in any state other than OK, including pending failure and rejected.
      if (connectivity != DALConnectivity.OK)
      {
        _log.TraceMsg("Warning: Defer reaper transaction {0}: database connectivity: {1}", txName, connectivity);

        throw new DALReaperActionDeferredException("Database connectivity: " + connectivity);
      }

      if (deferAfterTime != null)
      {
        var deferTimeUtc = deferAfterTime.Value;
        var deferTimeLocal = deferTimeUtc.ToLocalTime();

        _log.TraceMsg("Defer reaper transaction {0}: retry after: {1}", txName, deferTimeLocal);

        throw new DALReaperActionDeferredException("Deferred until after: " + deferTimeLocal);
      }
    }

    private enum BatchStatus
    {
      Success = 0,  // success
      Retry = 1,  // retry immediately
      ConnectivityLoss = 2,  // network error
    }

    private readonly DalContext _dalContext;
    private readonly string _providerName;
    private readonly int _maxRetries;
    private readonly int _minRetryIntervalMs;
    private readonly int _maxRetryIntervalMs;  // e.g. 5000ms typ.
    private readonly bool _withstandConnectivityLoss;  // to allow waiting (with plenty of retries) while short-term network or db outages occur.
    private readonly int _maxConnectivityLossSecs;  // max time to keep retrying while connectivity is lost
    private readonly int _connectivityRetryDelaySecs; // delay before retrying in case of network or SQL Azure failures
    private readonly int _reaperDeferralPeriodSecs;  // after any DB outage, wait this long before re-engaging reaper (if applicable)

    private readonly Random _randDelay = new Random();

    //
    // Delay transaction retry if transaction had known non-fatal error. It helps with SQL Azure throttling and deadlock resolution.
    //
    private void DelayBeforeTxRetry(BatchStatus batchStatus)
    {
      int retryDelayMs;
      if (batchStatus == BatchStatus.Retry)
      {
        var randomPartMs = 0;
        lock (_randDelay)
        {
          // Random is not thread-safe, so its calls are serialised; with 100 and 5000 ms the delay
          // falls between 100 and 5099 ms.
          randomPartMs = _randDelay.Next(_maxRetryIntervalMs - _minRetryIntervalMs);
        }

        retryDelayMs = _minRetryIntervalMs + randomPartMs;
      }
      else
      {
        // Connectivity losses wait a fixed delay with no random part.
        retryDelayMs = _connectivityRetryDelaySecs * 1000;
      }

      Thread.Sleep(retryDelayMs);
    }

    private void NoteConnectivity(DALConnectivity newConnectivity, Exception ex = null)
    {
      DateTime record;
      DALConnectivity oldConnectivity;

      lock (_connectivityLock)
      {
        record = DateTime.UtcNow;
        oldConnectivity = this.Connectivity;

        // Repeating the current state raises no event and leaves the pending-failure start time as
        // it is.
        if (oldConnectivity == newConnectivity)
        {
          return;
        }

        // A failed state is not downgraded to pending failure
        if (oldConnectivity == DALConnectivity.Failed && newConnectivity == DALConnectivity.PendingFailure)
        {
          return;
        }

        // When a first failure occurs, change state to pending failure
        if (newConnectivity == DALConnectivity.Failed && oldConnectivity == DALConnectivity.OK)
        {
          newConnectivity = DALConnectivity.PendingFailure;
        }

        // The start time is set whenever the state becomes pending failure and cleared on leaving
        // it, so TimeInPendingFailure is null in every other state.
        if (newConnectivity == DALConnectivity.PendingFailure)
        {
          _pendingFailureStartTime = record;
        }
        else if (oldConnectivity == DALConnectivity.PendingFailure)
        {
          _pendingFailureStartTime = null;
        }

        this.Connectivity = newConnectivity;

        PerfMon.NoteDbConnected(newConnectivity == DALConnectivity.OK);
        // Handlers run while the lock is held, so they must not block on another thread that waits
        // for this provider's connectivity.
        OnConnectivityChange?.Invoke(this, new DALConnectivityEventArgs(record, newConnectivity, oldConnectivity, ex));

        // Each return to OK starts a new deferral window during which reaper transactions are
        // refused.
        if (newConnectivity == DALConnectivity.OK)
        {
          _deferredReaperExpiry = record + TimeSpan.FromSeconds(this._reaperDeferralPeriodSecs);
        }
      }

      _log.TraceMsg("Database connectivity @ {0:o}: {1}", record, this.Connectivity);

      if (DALRuntime.LogConnectivityChangeToSplunk)
      {
        // An OK-to-OK change never happens here, so this test only holds back reports when neither
        // side of the change is a problem state.
        if (oldConnectivity != DALConnectivity.OK || newConnectivity != DALConnectivity.OK)
        {
          string message = null;
          bool error = false;

          if (newConnectivity == DALConnectivity.OK)
          {
            if (_splunkLog.IsTracingMessage())
            {
              message = "Connectivity OK";
            }
          }
          else
          {
            if (_splunkLog.IsTracingError())
            {
              message = "Connectivity problem";
              error = true;
            }
          }

          if (message != null)
          {
            var properties = DALRuntime.PropertiesForLog("DBConnectivityChange", record);
            properties["OldConnectivity"] = oldConnectivity;
            properties["NewConnectivity"] = newConnectivity;              
            
            if (error)
            {              
              _splunkLog.WithProperties(properties).TraceErr(message);
            }
            else
            {
              _splunkLog.WithProperties(properties).TraceMsg(message);
            }
          }
        }
      }
    }

    private void ConnectivityOK(object sender, EventArgs args)
    {
      NoteConnectivity(DALConnectivity.OK);
    }

    protected readonly IFmaLog _log;

    protected readonly IFmaLog _splunkLog;

    #endregion Private Methods

    #region IFenvavelTxProvider imlementation

    /// <summary>
    /// The schema name portion of the stored procedures (e.g. 'performance.').
    /// This is the schema used if a two-part procedure name is specified in
    /// a <see cref="FenvavelStoredProc"/> request.
    /// </summary>
    public string StoredProcedureNamePrefix { get; }

    /// <summary>
    /// The schema name portion of the fully qualified stored procedures (e.g.
    /// 'performance.').
    /// </summary>
    public string SchemaName { get; }

    /// <summary>
    /// The parameter format specifier to use in stored procedure
    /// calls. The '{0}' placeholder will be substituted at runtime with the
    /// parameter name from the <see cref="FenvavelParameter"/> instances.
    /// </summary>
    public string ParameterFormat { get; }

    /// <summary>
    /// Database connection information.
    /// </summary>
    public string ConnectionString { get; }

    /// <summary>
    /// Create and open a DB-specific connection object.
    /// </summary>
    private protected abstract void Open(DbConnection conn, bool readOnly);
    #endregion IFenvavelTxProvider implementation
  }
}
