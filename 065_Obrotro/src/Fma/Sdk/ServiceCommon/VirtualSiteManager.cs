/*
 * Keeps a process-wide table of virtual site contexts keyed by site Guid and resolves incoming WCF
 * calls to one of them. Initialize stores the host, provider, log and computer SID and sets State
 * to Initialized. Start reads the refresh interval from the registry, runs ManageVirtualSites once
 * and starts a timer that reruns it. Each refresh drops contexts whose sites the provider no
 * longer lists, restarts sites whose ETag changed, and creates missing ones through IsmFactory and
 * the host. Callers get a context by Guid, from the message header, or as a disposable scope, and
 * Closedown stops every site and resets the state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Fma.Sdk.ServiceCommon.VirtualSite;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Fma.Sdk.ServiceCommon.VirtualSiteProvider;
using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.Registry;
using System.Globalization;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
  [TraceModuleInstaller(typeof(SplunkTraceModuleInstaller))]
  [TraceModule(typeof(SplunkTraceModuleInstaller), "FMAServiceCommon.VirtualSite.VirtualSiteManager", GroupName = SplunkTraceModuleInstaller.FmaGroup)]
  public static class VirtualSiteManager
  {
    /// <summary>
    /// Read and written without StateLock, both from service calls and from the timer thread; the
    /// concurrent dictionary keeps individual lookups, adds and removals consistent.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, VirtualSiteContext> VirtualSiteContexts = new ConcurrentDictionary<Guid, VirtualSiteContext>();
    /// <summary>
    /// Initialized tests this with &gt;=, so the declaration order of VirtualSiteManagerState
    /// matters.
    /// </summary>
    private static VirtualSiteManagerState State = VirtualSiteManagerState.Uninitialized;
    /// <summary>
    /// Holds FmaNullLog.Instance until Initialize replaces it. It is passed to IsmFactory.Create
    /// and used as the timer's state object, which OnRefresh ignores.
    /// </summary>
    private static IFmaLog IsmLog = FmaNullLog.Instance;
    private static object StateLock = new object();
    private static string ComputerSid;
    private static IVirtualSiteProvider VirtualSiteProvider;
    private static IVirtualSiteHost VirtualSiteHost;
    public const string VsRefreshInMinutesValue = "VsRefreshInMinutes";
    public const int VsRefreshInMinutesDefault = 5;
    /// <summary>
    /// Minutes between refreshes, taken from the registry value VsRefreshInMinutes in Start and
    /// defaulting to 5.
    /// </summary>
    private static int vsRefreshInMinutes = VsRefreshInMinutesDefault;
    private static Timer timer;
    public static string ServiceName { get; private set; }
    public static bool InUse
    {
      get { return State == VirtualSiteManagerState.MultipleVirtualSites || State == VirtualSiteManagerState.SingleVirtualSite; }
    }

    public static bool Initialized
    {
      get { return State >= VirtualSiteManagerState.Initialized; }
    }

    /// <summary>
    /// Start sets this to true and Closedown sets it back to false.
    /// </summary>
    public static bool UsingSingleAbstractSiteId
    {
      get;
      private set;
    }

    /// <summary>
    /// Builds the provider from the service name and delegates. Any failure is traced and rethrown
    /// unchanged, and the trace uses the ServiceName property, which still holds its previous value
    /// (null on first use) because the inner Initialize never assigned it.
    /// </summary>
    public static void Initialize(string computerSid, string serviceName, IVirtualSiteHost virtualSiteHost, IFmaLog log)
    {
      try
      {
        TC.Add("*Event");

        TC.Add("ServiceName", serviceName);
        TraceModule<SplunkTraceModuleInstaller>.TraceInformation("VirtualSiteManager.Initialize: Starting");

        Initialize(computerSid, serviceName, virtualSiteHost, VirtualSiteProviderFactory.Create(serviceName), log);
      }
      catch (Exception ex)
      {
        TC.Add("*Event");
        TC.Add("ServiceName", ServiceName);
        TC.Add("Exception", ex.Message);
        TraceModule<SplunkTraceModuleInstaller>.TraceError("VirtualSiteManager.Initialize: Failed");

        throw;
      }
    }

    /// <summary>
    /// Requires computerSid and virtualSiteHost, while the provider and log may be null. A repeated
    /// call overwrites every field and resets State to Initialized, whatever state it was in.
    /// </summary>
    private static void Initialize(string computerSid, string serviceName, IVirtualSiteHost virtualSiteHost,
        IVirtualSiteProvider virtualSiteProvider, IFmaLog log)
    {
      if (computerSid == null) throw new ArgumentNullException("computerSid");
      if (virtualSiteHost == null) throw new ArgumentNullException("virtualSiteHost");

      lock (StateLock)
      {
        // Service specific
        ComputerSid = computerSid;
        ServiceName = serviceName;
        VirtualSiteProvider = virtualSiteProvider;
        VirtualSiteHost = virtualSiteHost;
        IsmLog = log;

        // Common
        State = VirtualSiteManagerState.Initialized;
      }
    }

    /// <summary>
    /// Start is allowed only when State is exactly Initialized. A successful Start leaves State at
    /// SingleVirtualSite, so a second Start throws unless Initialize runs again first.
    /// </summary>
    public static void Start()
    {
      try {

      Log.TraceEntryExit("VirtualSiteManager.Start enter");
      lock (StateLock)
      {
        if (State != VirtualSiteManagerState.Initialized)
        {
          TC.Add("*Event");
          TC.Add("ServiceName", ServiceName);
          TraceModule<SplunkTraceModuleInstaller>.TraceError("VirtualSiteManager starting in wrong state");
          throw new InvalidOperationException("VirtualSiteManager.Start: wrong state: " + State);
        }

        UsingSingleAbstractSiteId = true;

        // Configuration
        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Constants.SERVICE_REGISTRY_PATH))
        {
          if (key != null)
          {
              // The cast expects a DWORD value; a value of any other registry type throws
              // InvalidCastException and Start fails.
              vsRefreshInMinutes = (int)key.GetValue(VsRefreshInMinutesValue, VsRefreshInMinutesDefault);
          }
        }
        // Disposes any timer left by an earlier Start before the first synchronous refresh runs.
        timer?.Dispose();
        // Runs under StateLock while State is still Initialized, so the Initialized check inside
        // ManageVirtualSites passes.
        ManageVirtualSites();
        timer = CreateVirtualSitesRefreshTimer(vsRefreshInMinutes);
        
        // Ready to provide services for the caller's virtual site.
        State = VirtualSiteManagerState.SingleVirtualSite;
      }
      }
      finally { Log.TraceEntryExit("VirtualSiteManager.Start exit"); }
    }

    /// <summary>
    /// Throws VirtualSiteNotRegisteredException for an unknown id. A found context goes through
    /// Validate and is cast to T, so a context of another type gives InvalidCastException.
    /// </summary>
    public static T Get<T>(Guid virtualSiteId) where T : VirtualSiteContext
    {
      VirtualSiteContext vsc;
      if (!VirtualSiteContexts.TryGetValue(virtualSiteId, out vsc))
      {
        var ex = new VirtualSiteNotRegisteredException("VirtualSiteManager.Get(): Virtual site not registered");
        TC.Add("*Event");
        TC.Add("ServiceName", ServiceName);
        TC.Add("VirtualSiteId", virtualSiteId.ToString());
        TC.Add("Exception", ex.Message);
        TraceModule<SplunkTraceModuleInstaller>.TraceError("VirtualSiteManager Failed to get VirtualSiteContext");
        throw ex;
      }
      return (T)vsc.Validate();
    }

    /// <summary>
    /// The returned scope keeps VirtualSiteContext.Current set until it is disposed, so use it in a
    /// using block.
    /// </summary>
    public static VirtualSiteCallContext<T> UseCallersVirtualSiteContext<T>() where T : VirtualSiteContext
    {
      return new VirtualSiteCallContext<T>(GetCallersVirtualSiteContext<T>());
    }

    /// <summary>
    /// If the header is absent or holds Guid.Empty, the id is null, which resolves to the single
    /// site only in SingleVirtualSite state. A header that is not a Guid throws
    /// InvalidVirtualSiteIdException.
    /// </summary>
    public static T GetCallersVirtualSiteContext<T>(bool setCallContext = false) where T : VirtualSiteContext
    {
      Guid? virtualSiteId = null;
      // Needs an active WCF OperationContext.
      var vsid = VirtualSiteIdHeader;
      if (vsid != null)
      {
        Guid guid;
        if (!Guid.TryParse(vsid, out guid))
        {
          var msg = FormatMsg("GetCallersVirtualSiteContext: Virtual site ID not a valid Guid: {0}", vsid);
          var ex = new InvalidVirtualSiteIdException(msg);
          TC.Add("*Event");
          TC.Add("ServiceName", ServiceName);
          TC.Add("VirtualSiteId", vsid);
          TC.Add("Exception", ex.Message);
          TraceModule<SplunkTraceModuleInstaller>.TraceError("Failed to get VirtualSiteContext");
          Log.TraceErr(msg);
          throw ex;
        }

        if (guid != Guid.Empty)
        {
          Log.TraceMsg("VirtualSiteManager.GetCallersVirtualSiteContext(): requested virtual site id: {0}", guid);
          virtualSiteId = guid;
        }
        else
        {
          Log.TraceMsg("VirtualSiteManager.GetCallersVirtualSiteContext(): Empty virtual site id set to null");
          virtualSiteId = null;
        }
      }

      return GetVirtualSiteContext<T>(virtualSiteId, setCallContext);
    }

    /// <summary>
    /// A null id maps to VirtualSiteContext.SingleVirtualSiteId only in SingleVirtualSite state and
    /// throws in any other state. When setCallContext is true, the found context becomes
    /// VirtualSiteContext.Current with no disposable scope to clear it.
    /// </summary>
    public static T GetVirtualSiteContext<T>(Guid? virtualSiteId, bool setCallContext = false) where T : VirtualSiteContext
    {
      if (virtualSiteId == null)
      {
        if (State != VirtualSiteManagerState.SingleVirtualSite)
        {
          var msg = FormatMsg("GetVirtualSiteContext: Null virtual site ID illegal in state [{0}]", State);

          var ex = new InvalidVirtualSiteIdException(msg);

          TC.Add("*Event");
          TC.Add("State", State.ToString());
          TC.Add("ServiceName", ServiceName);
          TC.Add("VirtualSiteId", string.Empty);
          TC.Add("Exception", msg);
          TraceModule<SplunkTraceModuleInstaller>.TraceError("Failed to get VirtualSiteContext");

          throw ex;
        }
        virtualSiteId = VirtualSiteContext.SingleVirtualSiteId;
        Log.TraceMsg("GetVirtualSiteContext: Warning: Null virtual site ID mapped to ID {0}", virtualSiteId);
      }

      try
      {
        var vsc = Get<T>(virtualSiteId.Value);
        Log.TraceMsg("GetVirtualSiteContext: Caller's virtual site context: {0}", vsc);
        if (setCallContext)
        {
          VirtualSiteContext.Current = vsc;
        }
        return vsc;
      }
      catch (VirtualSiteNotRegisteredException)
      {
        Log.TraceErr("GetVirtualSiteContext: Virtual site ID {0} not registered with current service", virtualSiteId);
        throw;
      }
    }

    /// <summary>
    /// Same as UseCallersVirtualSiteContext but with an explicit id, so there is no fallback for a
    /// null id.
    /// </summary>
    public static VirtualSiteCallContext<T> Use<T>(Guid virtualSiteId) where T : VirtualSiteContext
    {
      return new VirtualSiteCallContext<T>(Get<T>(virtualSiteId));
    }

    /// <summary>
    /// State moves to ClosingDown under the lock, so repeated or concurrent Closedown calls return
    /// early; the sites are then stopped outside the lock.
    /// </summary>
    public static void Closedown()
    {
      lock (StateLock)
      {
        if (State == VirtualSiteManagerState.Uninitialized || State == VirtualSiteManagerState.ClosingDown)
        {
          return; // Don't need to do anything
        }
        State = VirtualSiteManagerState.ClosingDown;
      }
      try
      {
        // A failure to stop one site is traced and the loop continues, so every registered context
        // gets a Stop attempt.
        foreach (var vsc in VirtualSiteContexts.Values)
        {
          try
          {
            TC.Add("*Event");
            TC.Add("VirtualSiteId", vsc.VirtualSiteId.ToString());
            TC.Add("ServiceName", ServiceName);
            TC.Add("Customer", vsc.CustomerName);
            TraceModule<SplunkTraceModuleInstaller>.TraceInformation("VirtualSiteManager.Closedown: Disposing virtual site context");

            VirtualSiteHost.Stop(vsc);
          }
          catch (Exception ex)
          {
            TC.Add("*Event");
            TC.Add("VirtualSiteId", vsc.VirtualSiteId.ToString());
            TC.Add("ServiceName", ServiceName);
            TC.Add("Customer", vsc.CustomerName);
            TraceModule<SplunkTraceModuleInstaller>.TraceError("VirtualSiteManager.Closedown: Exception while disposing virtual site: {0}", ex);
          }
        }
      }
      finally
      {
        // Runs even if enumeration throws and always leaves State at Uninitialized, so Initialize
        // must run before the next Start. ComputerSid, ServiceName and IsmLog keep their values.
        VirtualSiteContexts.Clear();
        UsingSingleAbstractSiteId = false;
        VirtualSiteProvider = null;
        VirtualSiteHost = null;
        timer?.Dispose();
        timer = null;
        State = VirtualSiteManagerState.Uninitialized;
      }
    }

    /// <summary>
    /// Returns null for an already registered site unless bReturnExisting is true, and also returns
    /// null when IsmFactory or the host fails. If TryAdd finds the id already present, the failure
    /// is only traced and the newly started context is still returned.
    /// </summary>
    internal static VirtualSiteContext CreateVirtualSite(IVirtualSiteDescriptor vsd, bool bReturnExisting = false)
    {

      VirtualSiteContext vsc;
      if (VirtualSiteContexts.TryGetValue(vsd.VirtualSiteId, out vsc) && vsc != null)
      {
        Log.TraceMsg("Virtual site {0} already created", vsd.VirtualSiteId);
        return (bReturnExisting == false) ? null  : vsc; //return null since SF now calls OpenListener multiple times
      }

      // create the inter-service manager
      var ism = IsmFactory.Create(IsmLog, ComputerSid, vsd.VirtualSiteId);
      if (ism == null) {
        TC.Add("*Event");
        TC.Add("VirtualSiteId", vsd.VirtualSiteId.ToString());
        TC.Add("ServiceName", ServiceName);
        TC.Add("Customer",vsd.CustomerName);
        TraceModule<SplunkTraceModuleInstaller>.TraceError("Failed to create the Virtual Site; ism is null");

        return null;
      }

      // start the virtual site
      var vsContext = VirtualSiteHost.Start(vsd, ism);

      if (vsContext == null)
      {
        TC.Add("*Event");
        TC.Add("VirtualSiteId", vsd.VirtualSiteId.ToString());
        TC.Add("ServiceName", ServiceName);
        TC.Add("Customer", vsd.CustomerName);
        TraceModule<SplunkTraceModuleInstaller>.TraceError("Failed to create the Virtual Site; VirtualSiteHost could not start the virtual site");
        return null;
      }

      if (!VirtualSiteContexts.TryAdd(vsContext.VirtualSiteId, vsContext))
      {
        TC.Add("*Event");
        TC.Add("VirtualSiteId", vsd.VirtualSiteId.ToString());
        TC.Add("ServiceName", ServiceName);
        TC.Add("Customer", vsd.CustomerName);
        TraceModule<SplunkTraceModuleInstaller>.TraceError("Failed to create the Virtual Site; Could not add Virtual Site Context to dictionary");
      }
      else
      {
        TC.Add("*Event");
        TC.Add("VirtualSiteId", vsd.VirtualSiteId.ToString());
        TC.Add("ServiceName", ServiceName);
        TC.Add("Customer", vsd.CustomerName);
        TraceModule<SplunkTraceModuleInstaller>.TraceInformation("Created Virtual Site");
      }

      return vsContext;
    }

    /// <summary>
    /// The site is removed before it is stopped, so Get no longer finds it while it stops. An
    /// unknown id only produces a warning.
    /// </summary>
    public static void DeleteVirtualSite(Guid virtualSiteId)
    {
      VirtualSiteContext vsc;
      if (!VirtualSiteContexts.TryRemove(virtualSiteId, out vsc))
      {
        TC.Add("VirtualSiteId", virtualSiteId.ToString());
        TC.Add("ServiceName", ServiceName);
        TraceModule<SplunkTraceModuleInstaller>.TraceWarning("Virtual site not registered, do not delete");
      }
      else
      {
        VirtualSiteHost.Stop(vsc);

        TC.Add("VirtualSiteId", virtualSiteId.ToString());
        TC.Add("ServiceName", ServiceName);
        TraceModule<SplunkTraceModuleInstaller>.TraceInformation("Deleted Virtual site");
      }
    }

    /// <summary>
    /// Reads from OperationContext.Current, so it works only inside a WCF operation, and it returns
    /// null when the header is absent.
    /// </summary>
    public static string VirtualSiteIdHeader
    {
      get
      {
        string virtualSiteId = null;
        var headers = OperationContext.Current.IncomingMessageHeaders;
        int index = headers.FindHeader(Constants.VIRTUALSITEHEADERNAME,Constants.VIRTUALSITEHEADERNAMESPACE);
        if (index >= 0)
        {
          virtualSiteId = headers.GetHeader<string>(index);
        }
        return virtualSiteId;
      }
    }

    private static string FormatMsg(string msg, params object[] args)
    {
      return string.Format(CultureInfo.CurrentCulture, msg, args);
    }

    /// <summary>
    /// With ttlMinutes 5 the interval is 300000 ms, so the first tick comes after 150000 ms and
    /// later ticks every 300000 ms. Values above 35791 minutes overflow the int multiplication.
    /// </summary>
    private static Timer CreateVirtualSitesRefreshTimer(int ttlMinutes)
    {
        int vsTimerInterval = ttlMinutes * 60 * 1000;
        return new Timer(OnRefresh, IsmLog, vsTimerInterval / 2, vsTimerInterval);
    }

    /// <summary>
    /// Catches every exception, so a failed refresh is traced and the timer keeps firing.
    /// </summary>
    private static void OnRefresh(object param)
    {
        try
        {
          ManageVirtualSites();
        }
        catch (Exception ex)
        {
          TC.Add("*Event");
          TC.Add("ServiceName", ServiceName);
          TC.Add("Exception", ex.Message);
          TraceModule<SplunkTraceModuleInstaller>.TraceError("VirtualSiteManager.OnRefresh: Failed");
        }
    }

    /// <summary>
    /// Get Virtual sites.
    /// </summary>
    /// <returns> string[]. Virtual site IDs as strings </returns>
    public static string[] GetVirtualSites()
    {
      // When no provider is set, including after Closedown, this reports the single site id from
      // HklmVirtualSiteProvider in "D" format. A provider that returns null makes this method
      // return null.
      if (VirtualSiteProvider == null)
      {
        return new[] { HklmVirtualSiteProvider.SingleVirtualSiteId().ToString("D", CultureInfo.InvariantCulture) };
      }
      var virtualSites = VirtualSiteProvider.VirtualSites();

      if (virtualSites == null)
      {
        return null;
      }

      // Guid.ToString() also yields the "D" format, so both branches return ids in the same form.
      return virtualSites.Select(vsd => vsd.VirtualSiteId.ToString()).ToArray();
    }

    /// <summary>
    /// Holds 0 when idle and 1 while a refresh runs, which keeps the timer callback and Start from
    /// running ManageVirtualSites at the same time.
    /// </summary>
    static long manageVirtualSitesInProgress = 0L;

    private static void ManageVirtualSites()
    {
      Log.TraceEntryExit("VirtualSiteManager.ManageVirtualSites enter");
      if (!Initialized)
      {
        Log.TraceErr("VirtualSiteManager.RefreshVirtualSites - not initialized yet");
        return;
      }

      // Claims the flag atomically. If another refresh already holds it, this call returns at once
      // without doing any work.
      if (Interlocked.CompareExchange(ref manageVirtualSitesInProgress, 1, 0) > 0)
      {
        Log.TraceMsg("VirtualSiteManager.ManageVirtualSites - already in progress");
        return;
      }
      try
      {
        // A null provider counts as no sites.
        IReadOnlyCollection<IVirtualSiteDescriptor> virtualSites = VirtualSiteProvider?.VirtualSites();

        // Returns before DeleteAllInactive, so an empty or null list keeps every existing site
        // running.
        if (virtualSites == null || !virtualSites.Any())
        {
          TC.Add("*Event");
          TC.Add("ServiceName", ServiceName);
          TraceModule<SplunkTraceModuleInstaller>.TraceWarning("Failed to retrieve any Virtual sites");
          return;
        }

        // Delete inactive (maybe even none)
        DeleteAllInactive(virtualSites.Select(vsd => vsd.VirtualSiteId.ToString()).ToArray());

        // Next Create/Update all
        foreach (var vsd in virtualSites)
        {
          VirtualSiteContext vsc;

          // Known sites are compared by ETag, and unknown ones are created. A creation that
          // returns null leaves the site out of the table, so the next refresh tries again.
          if (VirtualSiteContexts.TryGetValue(vsd.VirtualSiteId, out vsc))
          {
            // Blank and null ETags both become null, so "" and null compare equal and do not
            // trigger a restart.
            var etagCurrent = string.IsNullOrWhiteSpace(vsd.ETag) ? null : vsd.ETag;

            var etagVSContext = string.IsNullOrWhiteSpace(vsc.ETag) ? null : vsc.ETag;
            if (etagVSContext != etagCurrent)
            {
              RecreateVirtualSite(vsd);
            }
            else
            {
              Log.TraceMsg("Virtual Site {0} already created and not changed", vsd.VirtualSiteId);
            }
            
          }
          else
          {
            CreateVirtualSite(vsd);
          }
        }
      }
      finally
      {
        // Clears the flag even if the loop throws. The exit trace below is skipped on exceptions
        // and on the early return.
        Interlocked.CompareExchange(ref manageVirtualSitesInProgress, 0, 1);
      }
      Log.TraceEntryExit("VirtualSiteManager.ManageVirtualSites exit");
    }

    /// <summary>
    /// Deletes and then creates, so if creation fails the site stays absent until a later refresh.
    /// </summary>
    private static VirtualSiteContext RecreateVirtualSite(IVirtualSiteDescriptor vsd)
    {
      TC.Add("*Event");
      TC.Add("VirtualSiteId", vsd.VirtualSiteId.ToString());
      TC.Add("ServiceName", ServiceName);
      TC.Add("Customer", vsd.CustomerName);
      TraceModule<SplunkTraceModuleInstaller>.TraceWarning("Restarting Virtual Site");

      DeleteVirtualSite(vsd.VirtualSiteId);

      return CreateVirtualSite(vsd);
    }

    /// <summary>
    /// Ids are matched as Guid.ToString() strings, so callers must pass the default format.
    /// Removing entries while enumerating the ConcurrentDictionary does not throw.
    /// </summary>
    internal static void DeleteAllInactive(string[] existingVirtualSites)
    {
      //Delete old ones, if any
      foreach (var vsc in VirtualSiteContexts)
      {
        if (!existingVirtualSites.Contains(vsc.Key.ToString()))
        {
          DeleteVirtualSite(vsc.Key);
        }
      }
    }
  }
}
