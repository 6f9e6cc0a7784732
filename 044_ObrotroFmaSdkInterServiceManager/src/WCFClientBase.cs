namespace Obrotro.Fma.Sdk.InterServiceManager
{
  using System;
  using System.Collections.Generic;
  using System.Net;
  using System.ServiceModel;
  using System.ServiceModel.Channels;
  using System.Threading;

  using Obrotro.Fma.Sdk.InterServiceManager.Types;
  using Obrotro.Fma.Sdk.InterServiceManager.Utilities;
  using Obrotro.Fma.Sdk.InterServiceManager.Utilities.Logging;
  using Obrotro.Fma.Sdk.Utilities.Logging;

  /// <summary>
  ///   Object used to store and access remote operations with given contract.
  ///   Provides access to common, useful operations with provided contract.
  /// </summary>
  /// <typeparam name="T">
  ///   Type of the ChannelContract that this object will connect with.
  /// </typeparam>
  public class WcfClientBase<T>
      where T : class
  {
    /// <summary>
    ///   Number of attempts that will be made to connect to the server if connection is busy
    ///   (defaults to 5).
    /// </summary>
    private const int MaxAttemptCount = 5;

    /// <summary>
    ///   The log
    /// </summary>
    private readonly IFmaLog log;

    /// <summary>
    ///   The Inter Service Manager
    /// </summary>
    private readonly IInterServiceManager interServiceManager;

    /// <summary>
    ///   Family of services to attempt to connect to.
    /// </summary>
    private readonly ServiceFamily serviceFamily;

    /// <summary>
    ///   How long a selected service instance stays valid before it is refreshed.
    /// </summary>
    private readonly TimeSpan cacheValidityDuration;

    /// <summary>
    ///   The per-thread selected service instance.
    /// </summary>
    private readonly ThreadLocal<CachedServiceInstance> serviceInstanceCache;

    /// <summary>
    ///   The per-thread time at which the selected service instance was last updated.
    /// </summary>
    private readonly ThreadLocal<DateTime> serviceInstanceLastUpdate;

    /// <summary>
    ///   Initializes static members of the <see cref="WcfClientBase{T}" />
    ///   class.
    /// </summary>
    static WcfClientBase()
    {
      // The factory is installed once per closed generic type, and only when nothing has been set
      // already, so a factory assigned to the resolver beforehand is kept rather than replaced.
      if (TypeResolver<IAdminConnectionFactory<T>>.Instance == null)
      {
        TypeResolver<IAdminConnectionFactory<T>>.Instance = new AdminConnectionFactory<T>();
      }
    }

    /// <summary>
    ///   Initializes a new instance of the <see cref="WcfClientBase{T}" />
    ///   class.
    /// </summary>
    /// <param name="interServiceManager">Inter Process Coordinator. Must be initialized.</param>
    /// <param name="serviceFamily">Family of services to attempt to connect to in first pass.</param>
    /// <param name="log">Log file.</param>
    public WcfClientBase(
        IInterServiceManager interServiceManager,
        ServiceFamily serviceFamily,
        IFmaLog log)
    {
      if (interServiceManager == null)
      {
        throw new ArgumentNullException("interServiceManager");
      }

      if (serviceFamily == null)
      {
        throw new ArgumentNullException("serviceFamily");
      }

      if (log == null)
      {
        throw new ArgumentNullException("log");
      }

      // Tracing happens only after the null checks, because it dereferences both the manager and
      // the family.
      log.TraceEntryExit("Enter:WcfClientBase.Constructor for {0} T:{1}, serviceFamily:{2}", interServiceManager.IsmType, typeof(T), serviceFamily.Trace());

      this.interServiceManager = interServiceManager;
      this.serviceFamily = serviceFamily;
      this.log = log;

      // Use reference here since SharedLog is static, and will cause that we only assign it
      // to a single log instance.
      SharedLog.InitLog(log);

      // Thread local objects
      this.serviceInstanceCache = new ThreadLocal<CachedServiceInstance>();
      // Both thread-local slots start unset on every thread, so each thread picks and times its
      // own service instance on its first call.
      this.serviceInstanceLastUpdate = new ThreadLocal<DateTime>();

      // A cached selection counts as stale one minute after it was last set on that thread.
      this.cacheValidityDuration = new TimeSpan(0, 1, 0);
    }

    /// <summary>
    ///   Gets or sets the current service instance.
    /// </summary>
    /// <value>
    ///   The current service instance.
    /// </value>
    internal CachedServiceInstance CurrentServiceInstance
    {
      get
      {
        // Reading Value directly would create the slot on this thread, so a thread that has never
        // selected an instance gets null instead.
        if (!this.serviceInstanceCache.IsValueCreated)
        {
          return null;
        }

        return this.serviceInstanceCache.Value;
      }

      private set
      {
        this.serviceInstanceCache.Value = value;
        // Each assignment also restarts the validity window that SelectNewConnection checks.
        this.serviceInstanceLastUpdate.Value = DateTime.UtcNow;
      }
    }

    /// <summary>
    ///   Gets or sets the list of extra message headers to send.
    /// </summary>
    public IEnumerable<MessageHeader> ExtraHeadersToSend { get; set; }

    /// <summary>
    ///   Cycle through all servers that support operation until the condition has been met.
    /// </summary>
    /// <typeparam name="TResult">Return type of the operation to perform.</typeparam>
    /// <param name="operation">Operation to perform on all Servers that support it.</param>
    /// <param name="untilCondition">Handler to return true when processing should end.</param>
    /// <returns>
    ///   The value the operation until condition returns.
    /// </returns>
    public TResult DoUntil<TResult>(Func<T, TResult> operation, Func<TResult, bool> untilCondition)
    {
      this.log.TraceEntryExit("Enter:WcfClientBase.DoUntil T:{0}", typeof(T));
      this.VerifyMachineIsRegistered();

      IEnumerable<CachedServiceInstance> serviceInstances = this.interServiceManager.GetPeerServiceInstances(this.serviceFamily);

      foreach (CachedServiceInstance serviceInstance in serviceInstances)
      {
        // Proceed until the untilCondition function returns true
        try
        {
          // A failure on one instance is logged and skipped, so the loop still reaches the
          // remaining peers.
          TResult result = this.CallOperation(operation, serviceInstance);
          if (untilCondition(result))
          {
            return result;
          }
        }
        catch (Exception ex)
        {
          this.log.TraceErr("WcfClientBase.DoUntil exception:{0}", ex);
        }
      }

      // Returns default when there are no peers, or when no result met the condition.
      return default(TResult);
    }

    /// <summary>
    ///   Apply action to every remote service instance.
    /// </summary>
    /// <param name="operation">Action to apply.</param>
    public void Foreach(Action<T> operation)
    {
      this.VerifyMachineIsRegistered();
      // The lambda returns false and the condition is always false, so every peer is called and
      // the result is discarded.
      this.DoUntil<bool>(proxy =>
                         {
                           operation(proxy);
                           return false;
                         },
          result => false);
    }

    /// <summary>
    ///   Calls an operation cycling through connections until operations is successful with at
    ///   least one valid connection.
    /// </summary>
    /// <param name="operation">Operation to perform on preferred Service Instance.</param>
    public void CallAndRetry(Action<T> operation)
    {
      this.log.TraceEntryExit("Enter:WcfClientBase.CallAndRetry T:{0}", typeof(T));
      this.VerifyMachineIsRegistered();
      this.RegisteredCallAndRetry(operation);
    }

    /// <summary>
    ///   Calls and retry with registered machine.
    /// </summary>
    /// <param name="operation">Operation to perform on preferred Service Instance.</param>
    internal void RegisteredCallAndRetry(Action<T> operation)
    {
      this.log.TraceEntryExit("Enter:WcfClientBase.RegisteredCallAndRetry T:{0}", typeof(T));
      this.RegisteredCallAndRetry(
          (T proxy) =>
          {
            operation(proxy);
            return false;
          });
    }

    /// <summary>
    ///   Calls an operation cycling through Connections until operations is successful with at
    ///   least one valid Connection.
    /// </summary>
    /// <typeparam name="TResult">Return type of the operation to perform.</typeparam>
    /// <param name="operation">Operation to perform on preferred Service Instance.</param>
    /// <returns>
    ///   The value the handler generates.
    /// </returns>
    public TResult CallAndRetry<TResult>(Func<T, TResult> operation)
    {
      this.log.TraceEntryExit("Enter:WcfClientBase.CallAndRetry T: {0}, TResult:{1}", typeof(T), typeof(TResult));
      this.VerifyMachineIsRegistered();
      return this.RegisteredCallAndRetry(operation);
    }

    /// <summary>
    ///   Calls and retry with registered machine.
    /// </summary>
    /// <typeparam name="TResult">Return type of the operation to perform.</typeparam>
    /// <param name="operation">Operation to perform on preferred Service Instance.</param>
    /// <returns>
    ///   The value the operation generates.
    /// </returns>
    internal TResult RegisteredCallAndRetry<TResult>(Func<T, TResult> operation)
    {
      this.log.TraceEntryExit("Enter:WcfClientBase.RegisteredCallAndRetry T: {0}, TResult:{1}", typeof(T), typeof(TResult));
      try
      {
        this.log.TraceMsg("WcfClientBase.RegisteredCallAndRetry CurrentServiceInstance: {0}", this.CurrentServiceInstance?.Trace());

        TResult value;
        var currentRetry = 0;
        // Reuses the thread's cached instance if it is still fresh, and otherwise asks the manager
        // for the preferred one.
        this.SelectNewConnection();

        // The loop ends only when a call succeeds or an exception escapes, such as the
        // NoMatchingServiceInstanceException raised by SelectNewConnection when no instance is
        // left.
        while (true)
        {
          try
          {
            value = this.CallOperation(operation, this.CurrentServiceInstance);
            break;
          }
          catch (TimeoutException)
          {
            this.log.TraceMsg("WcfClientBase.RegisteredCallAndRetry: Timeout exception");
            this.MoveToNextConnection();
          }
          catch (FaultException exception)
          {
            // A fault with no code or code name is treated as an empty string, which never matches
            // and is rethrown.
            string code = exception.Code != null && exception.Code.Name != null ? exception.Code.Name : string.Empty;
            this.log.TraceMsg("WcfClientBase.RegisteredCallAndRetry: Fault exception: {0}:{1}", code, exception.Message);

            // Things we know are safe to reattempt:
            //   1. Call(s) on ServiceEndpoint(s) when the specified endpoint is currently
            //      unavailable.
            if (code.Equals("EndpointUnavailable", StringComparison.Ordinal))
            {
              this.MoveToNextConnection();
            }
            else
            {
              throw;
            }
          }
          catch (ServerTooBusyException exp)
          {
            WebException exception;
            HttpWebResponse response;
            // Only an HTTP 503 is taken as the instance being down, and that moves on at once
            // without backing off.
            if (((exception = exp.InnerException as WebException) != null)
                 && ((response = exception.Response as HttpWebResponse) != null)
                 && (response.StatusCode == HttpStatusCode.ServiceUnavailable))
            {
              this.log.TraceMsg("WcfClientBase.RegisteredCallAndRetry: The service instance is not available ({0})", exception.Message);
              this.MoveToNextConnection();
            }
            else if (currentRetry++ < MaxAttemptCount)
            {
              this.log.TraceMsg("WcfClientBase.RegisteredCallAndRetry: Server too busy exception, backing off");
              Thread.Sleep(new Random().Next(1000));
            }
            else
            {
              this.log.TraceMsg("WcfClientBase.RegisteredCallAndRetry: Server too busy exception, moving next");
              // The busy counter resets so that the next instance gets its own 5 back-offs.
              currentRetry = 0;
              this.MoveToNextConnection();
            }
          }
          catch (CommunicationException commException)
          {
            this.log.TraceMsg("WcfClientBase.RegisteredCallAndRetry: Communication exception: {0}", commException.Message);
            this.MoveToNextConnection();
          }
          catch (IncompatibleServiceGroupUidException)
          {
            // Move to next injected peer service registration when this is thrown
            this.log.TraceErr("WcfClientBase.RegisteredCallAndRetry: IncompatibleServiceGroupUidException");
            this.MoveToNextConnection();
          }
        }

        return value;
      }
      catch (CommunicationException)
      {
        this.log.TraceErr("WcfClientBase.RegisteredCallAndRetry: CommunicationException");
        throw;
      }
      catch (NoMatchingServiceInstanceException)
      {
        this.log.TraceErr("WcfClientBase.RegisteredCallAndRetry: NoMatchingServiceInstance");
        throw;
      }
      catch (AllMatchingServiceInstancesFailedException)
      {
        this.log.TraceErr("WcfClientBase.RegisteredCallAndRetry: AllMatchingServiceInstancesFailed");
        throw;
      }
      catch (NoServiceInstanceException)
      {
        this.log.TraceErr("WcfClientBase.RegisteredCallAndRetry: NoServiceInstanceException");
        throw;
      }
      catch (Exception e)
      {
        this.log.TraceErr("WcfClientBase.RegisteredCallAndRetry: {0}", e);
        // Any exception not listed above is wrapped, so callers see only CommunicationException or
        // the service-instance exceptions.
        throw new CommunicationException("Internal Error", e);
      }
    }

    /// <summary>
    ///   Marks the current connection as failed and tries to move to the next connection. Throws a
    ///   communication exception if there are no more connections to try.
    /// </summary>
    private void MoveToNextConnection()
    {
      this.log.TraceMsg(
          "WcfClientBase.MoveToNextConnection: Connecting to ServiceInstance with address {0} failed.",
          this.CurrentServiceInstance.ServiceInstance.Address);
      this.log.TraceMsg("WcfClientBase.MoveToNextConnection: Aborting connection and moving to the next one");

      // The failure is recorded before reselecting, so that SelectNewConnection sees the new
      // FailureTime and replaces the instance.
      this.CurrentServiceInstance.MarkAsFailed();
      this.SelectNewConnection();
    }

    /// <summary>
    ///   Selects a new valid connection information. Throws and exception if a valid connection
    ///   could not be found.
    /// </summary>
    private void SelectNewConnection()
    {
      this.log.TraceEntryExit("Enter:WcfClientBase.SelectNewConnection");

      // A new instance is requested when there is none, when the current one failed within the
      // suspension window, or when the cached choice is more than a minute old. A recent failure
      // forces a new selection rather than keeping the instance.
      if ((this.CurrentServiceInstance == null)
           || ((this.CurrentServiceInstance.FailureTime + this.interServiceManager.SuspensionDuration) >= DateTime.UtcNow)
           || ((this.serviceInstanceLastUpdate.Value + this.cacheValidityDuration) < DateTime.UtcNow))
      {
        this.log.TraceMsg("WcfClientBase.SelectNewConnection: serviceFamily: {0}", this.serviceFamily.Trace());

        this.CurrentServiceInstance = this.interServiceManager.GetPreferredServiceInstance(this.serviceFamily);

        if (this.CurrentServiceInstance == null)
        {
          this.log.TraceErr("WcfClientBase.SelectNewConnection: NoMatchingServiceInstance for {0}.", this.serviceFamily.Trace());
          // The manager found nothing, and this exception ends the retry loop in
          // RegisteredCallAndRetry.
          throw new NoMatchingServiceInstanceException();
        }
      }

      this.log.TraceMsg("WcfClientBase.SelectNewConnection: CurrentServiceInstance: {0}", this.CurrentServiceInstance.Trace());
    }

    /// <summary>
    ///   Calls the specified operation.
    /// </summary>
    /// <typeparam name="TResult">
    ///   Type of the result of calling the operation.
    /// </typeparam>
    /// <param name="operation">
    ///   The operation to call.
    /// </param>
    /// <param name="serviceInstance">
    ///   The service Instance to perform the operation on.
    /// </param>
    /// <returns>
    ///   The result of calling the operation.
    /// </returns>
    private TResult CallOperation<TResult>(Func<T, TResult> operation, CachedServiceInstance serviceInstance)
    {
      this.log.TraceEntryExit("Enter:WcfClientBase.CallOperation for {0} T: {1}, TResult:{2}", this.interServiceManager.IsmType, typeof(T), typeof(TResult));

      IAdminConnectionFactory<T> factory = TypeResolver<IAdminConnectionFactory<T>>.Instance;
      // Starts by allowing a cached connection. The factory may clear this flag to report that it
      // created a new one.
      bool cachedConnection = true;

      // Add FmaTransaction header
      MessageHeader transactionHeader = FmaTransactionDispatchMessageInspector.CreateFmaTransactionHeader();

      while (true)
      {
        IAdminConnection<T> connection = factory.GetAdminConnection(serviceInstance.ServiceInstance, this.interServiceManager.SdkBinding, this.interServiceManager, ref cachedConnection);
        this.log.TraceMsg("WcfClientBase.CallOperation using cachedConnection {0}", cachedConnection);

        try
        {
          // the default message headers
          var messageHeadersToAdd = new List<MessageHeader> { this.interServiceManager.VirtualSiteIdHeader };

          if (transactionHeader != null)
          {
            messageHeadersToAdd.Add(transactionHeader);
          }

          if (this.ExtraHeadersToSend != null)
          {
            messageHeadersToAdd.AddRange(this.ExtraHeadersToSend);
          }

          TResult result = connection.CallAndRetry(operation, messageHeadersToAdd);
          // The connection is returned to the cache only after a successful call. A failed one is
          // disposed instead.
          factory.CacheConnection(connection);
          this.log.TraceMsg("WcfClientBase.CallOperation AdminConnection returned for caching");

          return result;
        }
        catch (Exception e)
        {
          this.log.TraceErr("WcfClientBase.CallOperation failed with {0}", e.Message);

          // Dispose the underlying channel factory to release/cleanup any resources.
          try
          {
            var disposable = connection as IDisposable;
            disposable?.Dispose();
          }
          catch (Exception x)
          {
            this.log.TraceErr("WcfClientBase.CallOperation dispose failed with {0} ", x.Message);
          }

          // A failure on a cached connection gets one more try with a fresh connection. A failure
          // on a fresh connection is rethrown.
          if (cachedConnection)
          {
            this.log.TraceMsg("WcfClientBase.CallOperation connection was cached, retrying with fresh connection");
            cachedConnection = false; // this is a retry with a new connection
          }
          else
          {
            throw;
          }
        }
      }
    }

    /// <summary>
    ///   Check to see if this machine is registered.
    /// </summary>
    private void VerifyMachineIsRegistered()
    {
      this.log.TraceEntryExit("Enter:WcfClientBase.VerifyMachineIsRegistered");

      if (!this.interServiceManager.Initialized)
      {
        this.log.TraceErr("The inter-service manager has not been initialized.");
        throw new InitializationException();
      }

      // A trusted service may proceed even if the machine is not registered.
      if (!this.interServiceManager.IsThisServiceTrusted() && !this.interServiceManager.IsThisMachineRegistered())
      {
        this.log.TraceErr("The service has not been registered with the Central Configuration Service");
        throw new ServiceNotRegisteredException();
      }
    }
  }
}
