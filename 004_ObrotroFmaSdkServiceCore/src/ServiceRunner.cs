/*
 * Runs a WCF service of type T inside a Windows service. OnStart checks the account, starts a
 * worker thread running DoWorkShell, and waits until the first startup attempt has finished. The
 * worker opens the ServiceHost, then initializes either single-site logic or virtual sites. It
 * retries after a delay while the domain check fails or an exception occurs before the host is
 * opened, then idles until ShutdownEvent is set or terminated. OnStop, OnShutdown, Dispose and the
 * worker's own exit all reach Shutdown, which tears down once under a lock and wakes any retry
 * wait.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using Obrotro.Fma.Sdk.EventLog;
using Obrotro.Fma.Sdk.Filtering;
using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.Platform;
using Obrotro.Fma.Sdk.Registry;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration;
using Obrotro.Fma.Sdk.ServiceCommon.Settings;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.Registration;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Config;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.ServiceCore
{
  public abstract class ServiceRunner<T> : ServiceBase where T : ServiceCore
  {
    /// <summary>
    /// Manual-reset events: openEvent and closeEvent are signalled by the host's
    /// Opened/Closed/Faulted handlers, and startupEvent is signalled by Shutdown to cut short a
    /// retry delay.
    /// </summary>
    private readonly IEventWaitHandle openEvent;
    private readonly IEventWaitHandle closeEvent;
    private readonly IEventWaitHandle startupEvent;
    private readonly IRegistry registry;
    private readonly IEventLog events;
    private readonly IServiceCoreLogic logic;
    private readonly ServiceRegistration registration;

    /// <summary>
    /// opened and closed are written by the ServiceHost event handlers and read after the wait on
    /// openEvent or closeEvent returns.
    /// </summary>
    private Thread thread;
    private bool opened;
    private bool closed;
    /// <summary>
    /// running is set by the worker thread and polled by OnStart on the service control thread.
    /// terminated is set by Shutdown and polled by the worker's loops.
    /// </summary>
    private volatile bool running;
    private volatile bool terminated;

    /// <summary>
    /// Upper bound for OnShutdown's join on the worker thread, so system shutdown is not held up
    /// indefinitely.
    /// </summary>
    private readonly TimeSpan shutdownMaxWaitPeriod = TimeSpan.FromMinutes(2);
    private readonly object shutdownLock = new object();
    private readonly Sdk.Utilities.Logging.IFmaLog log = Loggers.Base;

    protected ServiceRunner()
    {
      using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.ServiceRunner"))
      {
        // Both the registry and the event log must already be registered in TypeResolver before a
        // derived runner is constructed.
        registry = TypeResolver<IRegistry>.Instance;

        events = TypeResolver<IEventLog>.Instance;

        // if virtual sites are initialized then DO NOT access the logic
        if (!VirtualSiteManager.Initialized)
        {
          logic = TypeResolver<IServiceCoreLogic>.Instance;
        }

        closeEvent = Abstractions.Implementation<ITimerFactory2>().CreateManualResetEvent(false);
        openEvent = Abstractions.Implementation<ITimerFactory2>().CreateManualResetEvent(false);
        startupEvent = Abstractions.Implementation<ITimerFactory2>().CreateManualResetEvent(false);

        // AutoLog is off, so ServiceBase does not write its own start/stop entries; started,
        // stopped and shutdown events are raised explicitly through events instead.
        AutoLog = false;

        // If either exception below is thrown, registration stays null. Every later use is
        // null-conditional, so the service runs without registration rather than failing to
        // construct.
        try
        {
          if (ServiceRegistration.IsFeatureEnabled())
          {
            var backends = ServiceRegistryBackendFactory.GetBackend();
            registration = new ServiceRegistration(backends, GetServiceInstances, VirtualSiteManager.GetVirtualSites);
            log.TraceMsg("ServiceRunner.ServiceRunner: ServiceRegistration initialized with {0} backends", backends.Count);
          }
        }
        catch (ArgumentNullException e)
        {
          log.TraceErr("ServiceRunner.ServiceRunner: ServiceRegistration did not initialized correctly. Error: {0}", e);
        }
        catch (ServiceRegistrationInternalErrorException e)
        {
          log.TraceErr("ServiceRunner.ServiceRunner: ServiceRegistration did not initialized correctly. Error: {0}", e);
        }

        CanShutdown = true;
        CanStop = true;
        CanHandlePowerEvent = true;
      }
    }

    /// <summary>
    /// Created fresh in OnStart before the worker thread starts, because DoWorkShell waits on it.
    /// </summary>
    protected IEventWaitHandle ShutdownEvent { get; private set; }

    protected ServiceHost ServiceHost { get; set; }

    /// <summary>
    /// Must run before any other initialization step that resolves IEventLog, including the catch
    /// block in InitializeCdfTracing and this runner's constructor.
    /// </summary>
    protected static void InitializeEventLogging(IEventLogManager eventLogManager, IRegistryAccess registryAccess,
      string registryKey)
    {
      TypeResolver<EventLog, IEventLog, Sdk.ServiceCore.CommonCmdlets.IEventLog, Sdk.ServiceCore.KeySharing.IEventLog>.Register(
        () => new EventLog(eventLogManager, registryAccess, registryKey));
    }

    /// <summary>
    /// cdfServiceModule is required, because it becomes the global trace source and the default for
    /// every LoggerStore slot. The other modules may be null, and a null module leaves its slot on
    /// the service logger. The Cmdlet and KeySharing slots always stay on the service logger. Any
    /// failure raises a tracing initialization event and is rethrown, so IEventLog must be
    /// registered first.
    /// </summary>
    protected static void InitializeCdfTracing(IFmaLog cdfServiceModule, IFmaLog cdfDalModule, IFmaLog cdfTaskModule,
      IFmaLog cdfLoggingModule, IFmaLog cdfFilteringModule, IFmaLog cdfInterServiceModule)
    {
      try
      {
        IFmaLog log = cdfServiceModule.WithTransactionId();

        // Initialize Service CDF Module always
        Utilities.Log.Init(log);

        // Initialize Service CDF Module always
        MethodLogger.Source = log;

        // Set-up the logging instances necessary for the CommonCmdlets code to log its trace messages to CDF
        var loggerStore = new LoggerStore(log);

        // initialize other CDF modules if they are provided
        if (cdfDalModule != null)
        {
          loggerStore.Dal = cdfDalModule.WithTransactionId();
        }

        if (cdfInterServiceModule != null)
        {
          loggerStore.Ism = cdfInterServiceModule.WithTransactionId();
        }

        if (cdfTaskModule != null)
        {
          loggerStore.Task = cdfTaskModule.WithTransactionId();
        }

        if (cdfFilteringModule != null)
        {
          loggerStore.Filtering = cdfFilteringModule.WithTransactionId();
        }

        if (cdfLoggingModule != null)
        {
          loggerStore.ConfigLogging = cdfLoggingModule.WithTransactionId();
        }

        TypeResolver<ILoggerStore>.Instance = loggerStore;
        // The filtering log source follows the Filtering slot, so it gets the filtering module
        // when one was given and the service logger otherwise.
        FilteringLog.ChangeLogSource(loggerStore.Filtering);
      }
      catch (Exception e)
      {
        TypeResolver<IEventLog>.Instance.RaiseTracingInitializationError(e.ToString());
        throw;
      }
    }

    /// <summary>
    /// Shared and exe hosting register ContainerActiveDirectory; every other hosting mode registers
    /// ActiveDirectory. Either way, one factory serves both IActiveDirectory interfaces.
    /// </summary>
    protected static void InitializeActiveDirectory()
    {
      if (ServiceSettings.Instance.ServiceHostingMode == ServiceHostingMode.SharedHosting ||
          ServiceSettings.Instance.ServiceHostingMode == ServiceHostingMode.ExeHosting)
      {
        TypeResolver<ContainerActiveDirectory, IActiveDirectory, Sdk.ServiceCore.CommonCmdlets.IActiveDirectory>.Register
        (() => new ContainerActiveDirectory());        
      }
      else
      {
        TypeResolver<ActiveDirectory, IActiveDirectory, Sdk.ServiceCore.CommonCmdlets.IActiveDirectory>.Register
        (() => new ActiveDirectory());        
      }
    }

    /// <summary>
    /// Runs on the worker thread. The startup sequence runs first; once DoWork returns, the thread
    /// checks every 5 seconds until ShutdownEvent is set or Shutdown has marked the runner
    /// terminated. FinishWork then runs Shutdown, which does nothing if OnStop already ran it.
    /// </summary>
    protected virtual void DoWorkShell()
    {
      using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.ServiceRunner.DoWorkShell"))
      {
        try
        {
          log.TraceMsg("Entering DoWorkShell");
          // DoWork returns after the host is open and initialized, after a failed open that has
          // already requested Stop, or after a Shutdown ends the retry loop.
          DoWork();

          do
          {
          } while (!((WaitHandle)ShutdownEvent).WaitOne(5000) && !terminated);

          log.TraceMsg("Shutdown Event caught");
          FinishWork();
        }
        catch (Exception e)
        {
          log.TraceErr("{0}", e.ToString());
          events.RaiseServiceInitializationError(e.ToString());
          // Rethrowing here ends the worker thread, which also releases OnStart's wait loop
          // through thread.IsAlive.
          throw;
        }
      }
    }

    protected override void OnStart(string[] args)
    {
      using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.ServiceRunner.OnStart"))
      {
        try
        {
          // Runs before any thread or event is created, so a wrong account fails OnStart without
          // starting the worker.
          CheckUserAccount();

          var threadStart = new ThreadStart(DoWorkShell);
          log.TraceMsg("ThreadStart Created");

          ShutdownEvent = Abstractions.Implementation<ITimerFactory2>().CreateManualResetEvent(false);
          log.TraceMsg("Event Created");

          thread = new Thread(threadStart);
          log.TraceMsg("Thread Created");

          thread.Start();
          log.TraceMsg("Thread Started");

          base.OnStart(args);

          // Polls once a second until the first startup attempt has set running or the worker
          // thread has died. The service therefore reports started only after that attempt, even
          // if the attempt failed and a retry is pending.
          while (thread.IsAlive && !running)
          {
            Thread.Sleep(1000);
          }

          log.TraceMsg("thread state = {0}", thread.IsAlive);
        }
        catch (Exception e)
        {
          log.TraceErr("OnStart : Error starting service: {0}", e.ToString());
          events.RaiseServiceInitializationError(e.ToString());
          throw;
        }
      }
    }

    protected virtual void DoWork()
    {
      using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.ServiceRunner.DoWork"))
      {
        // With no host yet this only clears ServiceHost; otherwise it aborts the existing host
        // before a new one is opened.
        CloseServiceHost();
        RunStartupSequence();
      }
    }

    protected virtual void StartVirtualSites()
    {
      // Virtual sites are started only when the setting allows them. Registration starts after the
      // sites so that its virtual-site callback can see them.
      if (ServiceSettings.Instance.VirtualSitesEnabled)
      {
        VirtualSiteManager.Start();
        registration?.Start();
      }
      else
      {
        // this is a safety double check! callers must assert this to be true before access
        throw new NotSupportedException("Attempt to start virtual sites when feature is disabled");
      }
    }

    /// <summary>
    /// Reverses StartVirtualSites: registration stops before the sites are closed.
    /// </summary>
    protected virtual void StopVirtualSites()
    {
      registration?.Stop();
      VirtualSiteManager.Closedown();
    }

    protected virtual void InitializeService()
    {
      using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.ServiceRunner.InitializeService"))
      {
        // Virtual-site mode bypasses the single-site logic entirely, because the constructor did
        // not resolve logic in that mode.
        if (VirtualSiteManager.Initialized)
        {
          log.TraceMsg("InitializeService - starting Virtual Sites");
          StartVirtualSites();
          return;
        }
        log.TraceMsg("InitializeService - single site support");

        registration?.Start();
        logic.Initialize();
      }
    }

    protected virtual void TerminateService()
    {
      using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.ServiceRunner.TerminateService"))
      {
        // The check is VirtualSiteManager.InUse here, not Initialized as in InitializeService, so
        // stopping depends on whether sites are actually in use.
        if (VirtualSiteManager.InUse)
        {
          StopVirtualSites();
        }
        else
        {
          registration?.Stop();
          logic?.Terminate();
        }
      }
    }

    protected virtual void FinishWork()
    {
      using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.ServiceRunner.FinishWork"))
      {
        Shutdown();
      }
    }

    /// <summary>
    /// Shutdown tears down first. Setting ShutdownEvent afterwards releases DoWorkShell, whose
    /// FinishWork then finds terminated already set.
    /// </summary>
    protected override void OnStop()
    {
      using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.ServiceRunner.OnStop"))
      {
        Shutdown();

        base.OnStop();

        ShutdownEvent.Set();
      }

      events.RaiseServiceStopped();
    }

    /// <summary>
    /// Unlike OnStop, teardown is left to the worker thread: setting ShutdownEvent makes
    /// DoWorkShell call FinishWork, and the join waits up to two minutes for it to finish.
    /// </summary>
    protected override void OnShutdown()
    {
      using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.ServiceRunner.OnShutdown"))
      {
        base.OnShutdown();

        ShutdownEvent.Set();
        log.TraceMsg("Waiting for Service Shell stop to complete");
        thread.Join(shutdownMaxWaitPeriod);
        log.TraceMsg("Service Shell stop has completed");
      }

      events.RaiseServiceShutdown();
    }

    /// <summary>
    /// Returns true only for the three resume statuses; every other status, including suspend
    /// queries, gets false.
    /// </summary>
    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
      switch (powerStatus)
      {
        case PowerBroadcastStatus.ResumeCritical:
        case PowerBroadcastStatus.ResumeSuspend:
        case PowerBroadcastStatus.ResumeAutomatic:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Shutdown is idempotent, so disposing after OnStop or OnShutdown repeats no teardown.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.ServiceRunner.Dispose"))
      {
        if (disposing)
        {
          Shutdown();
        }

        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// Only standalone and exe hosting are checked; other hosting modes accept any account. The
    /// account passes if its SID equals the NetworkService SID or starts with S-1-5-80-; otherwise
    /// an event is raised and OnStart fails.
    /// </summary>
    private void CheckUserAccount()
    {
      if (ServiceSettings.Instance.ServiceHostingMode == ServiceHostingMode.Standalone
          || ServiceSettings.Instance.ServiceHostingMode == ServiceHostingMode.ExeHosting)
      {
        var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        log.TraceMsg(
          "ServiceRunner.CheckUserAccount: Service running with identity {0} (name={1}) and SID {2}",
          id.ToString(),
          id.Name,
          id.User.ToString());
        var networkServiceSid =
          new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.NetworkServiceSid, null);
        if (!id.User.Equals(networkServiceSid) &&
            !id.User.ToString()
              .StartsWith(
                "S-1-5-80-",
                StringComparison.OrdinalIgnoreCase))
        {
          events.RaiseInvalidUserAccountError(
            "Attempted to start service with invalid user account. Must be NETWORK SERVICE or an NT SERVICE virtual service account.");
          throw new InvalidOperationException("Bad service Identity");
        }
      }
    }

    /// <summary>
    /// Retries continue only while retryInProgress is true. That flag is cleared just before
    /// OpenServiceHost, so a failed domain check, or an exception thrown before that point, leads
    /// to a wait and another attempt. An exception from opening or initializing is rethrown
    /// instead. The loop also ends once Shutdown sets terminated.
    /// </summary>
    private void RunStartupSequence()
    {
      var retryInProgress = true;
      var retryStartMaxTimeout = registry.StartupRetryPeriodStartMaxMs;
      var retryLimitMaxTimeout = registry.StartupRetryPeriodLimitMs;
      // The retry algorithm starts from half of StartupRetryPeriodStartMaxMs, with that value as
      // its maximum starting timeout and StartupRetryPeriodLimitMs as its limit.
      IRetryAlgorithm retryAlgo = new SimpleBinaryExponentialRetryAlgorithm(retryStartMaxTimeout / 2,
        retryStartMaxTimeout, retryLimitMaxTimeout);
      do
      {
        var timeoutMs = retryAlgo.NextRetryTimeout();

        try
        {
          bool isAllowed = true;

          // A WCF net.tcp inter-service manager needs a domain-joined machine; without a machine
          // domain the attempt is skipped and retried after the delay, with no exception and no
          // startup error event.
          if (ServiceSettings.Instance.IsmType == InterServiceManagerType.WcfNetTcp &&
              string.IsNullOrEmpty(MachineCredentials.Domain))
          {
            log.TraceErr("ServiceRunner.RunStartupSequence: Machine is NOT domain joined");
            isAllowed = false;
          }

          if (isAllowed)
          {
            retryInProgress = false;
            if (OpenServiceHost())
            {
              log.TraceMsg("ServiceRunner.RunStartupSequence: Service Host open");

              InitializeService();

              log.TraceMsg("ServiceRunner.RunStartupSequence: Service initialized");
              events.RaiseServiceStarted();
              log.TraceMsg("ServiceRunner.RunStartupSequence: Startup sequence complete");
            }
            else
            {
              log.TraceErr("ServiceRunner.RunStartupSequence: Failed to open service host");
            }
          }
        }
        catch (Exception e)
        {
          log.TraceMsg("ServiceRunner.RunStartupSequence: An exception has occurred while attempting to startup: {0}", e);

          if (!retryInProgress)
          {
            throw;
          }

          // round-up One minute instead of round-down for the Catch all event message
          var delayMins = Math.Max(1, (int)Math.Round(TimeSpan.FromMilliseconds(timeoutMs).TotalMinutes));
          events.RaiseServiceStartupError(delayMins, e.Message, e.GetType());
        }
        
        // Set after every attempt, successful or not, so OnStart stops waiting after the first
        // pass through the loop.
        running = true;

        if (retryInProgress)
        {
          log.TraceMsg("ServiceRunner.RunStartupSequence: Startup sequence waiting for up to {0} ms", timeoutMs);
          ((WaitHandle)startupEvent).WaitOne(timeoutMs, false);
        }
      } while (retryInProgress && !terminated);
    }

    /// <summary>
    /// Returns true only when the host raised Opened within one minute of Open. Access-denied and
    /// invalid-operation failures return false after requesting a stop; any other exception
    /// propagates to RunStartupSequence.
    /// </summary>
    private bool OpenServiceHost()
    {
      ServiceHost = new ServiceHost(typeof (T));
      log.TraceMsg("ServiceRunner.OpenServiceHost: Service Host constructed");

      try
      {
        // Reset before the handlers are attached, so only an Opened event from this host can make
        // it true.
        opened = false;

        //adding fma transaction id service behavior 
        ServiceHost.Description.Behaviors.Add(new FmaTransactionAttribute());
        log.TraceMsg("ServiceRunner.OpenServiceHost: Fma Transaction Id service behavior added");

        ServiceHost.Faulted += (s, e) => HostOpenFaulted();
        ServiceHost.Opened += (s, e) => HostOpened();

        ServiceHost.Open();

        ((WaitHandle)openEvent).WaitOne(new TimeSpan(0, 1, 0));
      }
      catch (Exception ex)
      {
        log.TraceErr("Failed to open service host: {0}", ex);

        if (ex is AddressAccessDeniedException || ex is InvalidOperationException)
        {
          ServiceHost = null;
          //We are not configured properly.  
          LogAndTerminate("Service not initially configured",
            () => events.RaiseServiceInitializationError(ex.ToString()));
          return false;
        }
        throw;
      }

      if (!opened)
      {
        LogAndTerminate("Service could not start",
          () => events.RaiseServiceInitializationError(ServiceHost.State.ToString()));
        // ServiceHost is read inside the logEvent callback, so it is cleared only after
        // LogAndTerminate has run.
        ServiceHost = null;
        return false;
      }

      return true;
    }

    /// <summary>
    /// The configuration counts as valid only when the file is exactly a configuration root holding
    /// one runtime element, which holds one generatePublisherEvidence element with a single
    /// enabled="false" attribute. In that case the trace is written but logEvent is not raised. Any
    /// other content, or a load failure, raises logEvent, plus a config file error when loading
    /// threw. A stop is requested in every case.
    /// </summary>
    private void LogAndTerminate(string traceMessage, Action logEvent)
    {
      bool configurationValid;
      Exception configException = null;
      try
      {
        string filePath = ConfigFileManager.ConfigurationFilePath();

        var configuration = new XmlDocument {PreserveWhitespace = false};
        configuration.Load(filePath);

        var root = configuration.DocumentElement;
        // Any missing node along this chain throws, and the catch below turns that into an invalid
        // configuration.
        configurationValid = root.ChildNodes.Count == 1
                             && root.Name == "configuration"
                             && root.FirstChild.ChildNodes.Count == 1
                             && root.FirstChild.Name == "runtime"
                             && root.FirstChild.FirstChild.ChildNodes.Count == 0
                             && root.FirstChild.FirstChild.Name == "generatePublisherEvidence"
                             && root.FirstChild.FirstChild.Attributes.Count == 1
                             && root.FirstChild.FirstChild.Attributes[0].Name == "enabled"
                             && root.FirstChild.FirstChild.Attributes[0].Value == "false";
      }
      catch (Exception ex)
      {
        log.TraceMsg("Exception getting configuration state {0}", ex);
        configException = ex;
        configurationValid = false;
      }

      log.TraceMsg("{0}", traceMessage);
      if (!configurationValid)
      {
        logEvent?.Invoke();
        if (configException != null)
        {
          events.RaiseConfigFileError(configException.Message);
        }
      }

      // ShutdownEvent is set before Stop so that DoWorkShell is released once DoWork returns.
      ShutdownEvent.Set();
      Stop();
    }

    private void CloseServiceHost()
    {
      try
      {
        // A faulted host is skipped and only dropped. Abort is used rather than Close, and the
        // wait below gives the Closed or Faulted handler up to 30 seconds to signal.
        if (ServiceHost != null && ServiceHost.State != CommunicationState.Faulted)
        {
          log.TraceMsg("Service Host Closing");
          closed = false;

          ServiceHost.Faulted += (s, e) => HostCloseFaulted();
          ServiceHost.Closed += (s, e) => HostClosed();

          // closeEvent is manual-reset, so it must be cleared here or a signal left from an
          // earlier close would end the wait at once.
          closeEvent.Reset();
          //Call abort in case of failure of ISM communication or other failures on startup.  We may
          //not have a chance to close cleanly.
          ServiceHost.Abort();
          ((WaitHandle)closeEvent).WaitOne(new TimeSpan(0, 0, 30));

          if (closed)
          {
            log.TraceMsg("Service Host Closed");
          }
          else
          {
            log.TraceErr("Service Host Close failed");
          }
        }
      }
      catch (CommunicationException e)
      {
        log.TraceMsg("Service Host did not close gracefully -- {0}", e);
      }

      // Cleared on every path, including after a CommunicationException, so the next
      // OpenServiceHost always builds a new host.
      ServiceHost = null;
    }

    /// <summary>
    /// Reached from FinishWork, OnStop and Dispose, possibly on different threads. The lock plus
    /// terminated make the teardown run once; later calls do nothing.
    /// </summary>
    private void Shutdown()
    {
      lock (shutdownLock)
      {
        if (!terminated)
        {
          TerminateService();
          CloseServiceHost();
          terminated = true;
          startupEvent.Set(); // wake the worker thread and have it terminate
        }
      }
    }

    private void HostOpenFaulted()
    {
      log.TraceMsg("Connection faulted");

      // A fault before Opened wakes OpenServiceHost early with opened still false, which makes it
      // report the start as failed.
      if (!opened)
      {
        openEvent.Set();
      }
    }

    private void HostOpened()
    {
      opened = true;
      openEvent.Set();
    }

    private void HostCloseFaulted()
    {
      log.TraceMsg("Connection faulted");

      // A fault while closing ends CloseServiceHost's wait early with closed still false, which is
      // logged as a failed close.
      if (!closed)
      {
        closeEvent.Set();
      }
    }

    private void HostClosed()
    {
      closed = true;
      closeEvent.Set();
    }

    /// <summary>
    /// Passed to ServiceRegistration as its service-instance callback. It forwards an empty filter
    /// and Guid.Empty to ServiceEndpoints, tracing through the Cmdlet logger.
    /// </summary>
    private ServiceInstance[] GetServiceInstances()
    {
      log.TraceEntryExit("ServiceRunner.GetServiceInstances entered");
      string filter = string.Empty;
      Guid virtualSiteGuid = Guid.Empty;
      var serviceInstances = ServiceEndpoints.GetServiceInstances(filter, virtualSiteGuid, Loggers.Cmdlet);

      log.TraceEntryExit("ServiceRunner.GetServiceInstances exit");
      return serviceInstances;
    }
  }
}
