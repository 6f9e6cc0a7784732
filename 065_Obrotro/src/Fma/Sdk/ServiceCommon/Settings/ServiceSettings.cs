/*
 * Process-wide settings singleton whose properties are resolved on first read and then cached.
 * Most enum, bool and string properties start from a default. A parseable app setting replaces
 * that default, and a parseable environment variable then replaces the app setting, so the
 * environment wins. Port reads only an environment variable, and HostMappedPort and HostAddress
 * read theirs only inside a container. Container and Windows-service detection are cached in
 * static fields and feed ServiceHostingMode, SiteAutoEnrollmentEnabled and the host properties.
 * Any setter stores its value and stops that property from reading configuration again.
 */
using System;
using System.Collections.Generic;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCommon.VirtualSiteProvider;
using System.Configuration;
using Microsoft.Win32;
using System.Linq;
using System.Management;

namespace Obrotro.Fma.Sdk.ServiceCommon.Settings
{
  public sealed class ServiceSettings
  {
    /// <summary>
    /// Lazy&lt;T&gt; created with only a factory uses its thread-safe default mode, so one instance
    /// is created even if threads race on Instance.
    /// </summary>
    private static readonly Lazy<ServiceSettings> Lazy = new Lazy<ServiceSettings>(() => new ServiceSettings());
    /// <summary>
    /// Static, so every caller in the process shares one probe result. Null means the probe has not
    /// run yet.
    /// </summary>
    private static bool? _isRunningInContainer;
    private static bool? _isService;
    /// <summary>
    /// Null means not yet resolved. The first getter call fills each of these in.
    /// </summary>
    private ServiceHostingMode? _serviceHostingMode;
    private InterServiceManagerType? _ismType;
    private bool? _siteAutoEnrollmentEnabled;
    private VirtualSiteProviderType? _virtualSiteProviderType;
    private VirtualSiteManagerMode? _virtualSiteManagerMode;
    /// <summary>
    /// The resolved value may itself be null, for example when no usable variable exists, so null
    /// cannot mean "not yet read". This paired flag marks that the value has been read.
    /// </summary>
    private bool _portSet;
    private ushort? _port;
    private bool _identityProviderSet;
    private string _identityProvider;
    private bool _hostAddressSet;
    private string _hostAddress;
    private bool _hostPortSet;
    private ushort? _hostMappedPort;
    private bool _identitySettingsProviderSet;
    private string _identitySettingsProvider;

    /// <summary>
    /// Private, so Instance is the only way to get settings. ServiceName defaults to the running
    /// process's name, and both registry settings lists start empty.
    /// </summary>
    private ServiceSettings()
    {
      this.ServiceName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
      this.ServiceRegistrySettings = new List<IServiceRegistrySettings>();
      this.ServiceDiscoverySettings = new List<IServiceRegistrySettings>();
      SitesServicesEnabled = true;
    }

    public static ServiceSettings Instance
    {
      get { return Lazy.Value; }
    }

    public string ServiceName { get; set; }

    public InterServiceManagerType IsmType
    {
      get
      {
        if(_ismType != null)
        {
          return _ismType.Value;
        }
        // Unlike the other enum properties, the default None is applied only when the app setting
        // fails to parse. Example: with IsmType missing from app settings the value is None, and
        // an ISM_TYPE variable holding a member name in any letter case then replaces it.
        InterServiceManagerType parsedInterServiceManagerType;
        var ismTypeString = ConfigurationManager.AppSettings["IsmType"];

        if(Enum.TryParse(ismTypeString, true, out parsedInterServiceManagerType))
        {
          this._ismType = parsedInterServiceManagerType;
        }
        else
        {
          this._ismType = InterServiceManagerType.None;
        }

        // An environment value that does not parse keeps whatever the app setting produced.
        var ismTypeFromEnvironment = Environment.GetEnvironmentVariable("ISM_TYPE");
        if(ismTypeFromEnvironment != null && Enum.TryParse(ismTypeFromEnvironment, true, out parsedInterServiceManagerType))
        {
          this._ismType = parsedInterServiceManagerType;
        }

        return this._ismType.Value;
      }
      set { _ismType = value; }
    }

    /// <summary>
    /// Both lists are created once in the constructor and have no setter, so callers fill them in
    /// place.
    /// </summary>
    public List<IServiceRegistrySettings> ServiceRegistrySettings { get; }

    public List<IServiceRegistrySettings> ServiceDiscoverySettings { get; }

    public ObrotroCloudTrustSettings ObrotroCloudTrustSettings { get; set; }

    public VirtualSiteRegistrySettings VirtualSiteRegistrySettings { get; set; }

    public ServiceHostingMode ServiceHostingMode
    {
      get
      {
        if(_serviceHostingMode != null)
        {
          return _serviceHostingMode.Value;
        }

        // The two probes give four modes. Container plus service gives ContainerService, container
        // alone gives ContainerApp, service alone gives Service, and neither gives Local. There is
        // no setter, so only the probes decide the result.
        var isService = IsService((UInt32)System.Diagnostics.Process.GetCurrentProcess().Id);
        if(IsRunningInContainer())
        {
          _serviceHostingMode = isService ? ServiceHostingMode.ContainerService : ServiceHostingMode.ContainerApp;
        }
        else
        {
          _serviceHostingMode = isService ? ServiceHostingMode.Service : ServiceHostingMode.Local;
        }
        return _serviceHostingMode.Value;
      }
    }

    public VirtualSiteProviderType VirtualSiteProviderType
    {
      get
      {
        if(_virtualSiteProviderType != null)
        {
          return _virtualSiteProviderType.Value;
        }

        // Hklm stays the result when neither the app setting nor VIRTUAL_SITE_PROVIDER parses.
        this._virtualSiteProviderType = VirtualSiteProviderType.Hklm;

        var virtualSiteProviderTypeString = ConfigurationManager.AppSettings["VirtualSiteProviderType"];
        VirtualSiteProviderType parsedVirtualSiteProviderType;

        if(Enum.TryParse(virtualSiteProviderTypeString, true, out parsedVirtualSiteProviderType))
        {
          this._virtualSiteProviderType = parsedVirtualSiteProviderType;
        }

        var virtualSiteProviderTypeFromEnvironment = Environment.GetEnvironmentVariable("VIRTUAL_SITE_PROVIDER");
        if(virtualSiteProviderTypeFromEnvironment != null &&
           Enum.TryParse(virtualSiteProviderTypeFromEnvironment, true, out parsedVirtualSiteProviderType))
        {
          this._virtualSiteProviderType = parsedVirtualSiteProviderType;
        }


        return this._virtualSiteProviderType.Value;
      }
      set { _virtualSiteProviderType = value; }
    }

    public VirtualSiteManagerMode VirtualSiteManagerMode
    {
      get
      {
        if(_virtualSiteManagerMode != null)
        {
          return _virtualSiteManagerMode.Value;
        }

        this._virtualSiteManagerMode = VirtualSiteManagerMode.None;

        var virtualSiteManagerModeString = ConfigurationManager.AppSettings["VirtualSiteManagerMode"];
        VirtualSiteManagerMode parsedVirtualSiteManagerMode;

        if(Enum.TryParse(virtualSiteManagerModeString, true, out parsedVirtualSiteManagerMode))
        {
          this._virtualSiteManagerMode = parsedVirtualSiteManagerMode;
        }

        var VirtualSiteManagerModeFromEnvironment = Environment.GetEnvironmentVariable("VIRTUAL_SITE_MGR_MODE");
        if(VirtualSiteManagerModeFromEnvironment != null &&
            Enum.TryParse(VirtualSiteManagerModeFromEnvironment, true, out parsedVirtualSiteManagerMode))
        {
          this._virtualSiteManagerMode = parsedVirtualSiteManagerMode;
        }

        return this._virtualSiteManagerMode.Value;
      }
      set { _virtualSiteManagerMode = value; }
    }

    public bool VirtualSitesEnabled
    {
      get
      {
        // Reading this forces VirtualSiteManagerMode to resolve. Only SingleTenant and MultiTenant
        // count as enabled; None does not.
        return this.VirtualSiteManagerMode == VirtualSiteManagerMode.SingleTenant ||
               this.VirtualSiteManagerMode == VirtualSiteManagerMode.MultiTenant;
      }
    }

    public DataStoreSettings DataStoreSettings { get; set; }

    public bool SitesServicesEnabled { get; set; }

    public bool SiteAutoEnrollmentEnabled
    {
      get
      {
        if(_siteAutoEnrollmentEnabled != null)
        {
          return _siteAutoEnrollmentEnabled.Value;
        }

        // The default is false outside a container and true inside one. The
        // AllowSiteAutoEnrollment app setting, and then SITE_AUTO_ENROLLED, override it when they
        // parse as bool. Example: in a container with the app setting False and no variable set,
        // the result is false.
        this._siteAutoEnrollmentEnabled = false;

        if(IsRunningInContainer())
        {
          this._siteAutoEnrollmentEnabled = true;
        }

        var allowSiteAutoEnrollmentString = ConfigurationManager.AppSettings["AllowSiteAutoEnrollment"];
        bool parsedAllowSiteAutoEnrollment;
        if(bool.TryParse(allowSiteAutoEnrollmentString, out parsedAllowSiteAutoEnrollment))
        {
          this._siteAutoEnrollmentEnabled = parsedAllowSiteAutoEnrollment;
        }

        var AllowSiteAutoEnrollmentFromEnvironment = Environment.GetEnvironmentVariable("SITE_AUTO_ENROLLED");
        if(AllowSiteAutoEnrollmentFromEnvironment != null &&
           bool.TryParse(AllowSiteAutoEnrollmentFromEnvironment, out parsedAllowSiteAutoEnrollment))
        {
          this._siteAutoEnrollmentEnabled = parsedAllowSiteAutoEnrollment;
        }

        return this._siteAutoEnrollmentEnabled.Value;
      }
      set { _siteAutoEnrollmentEnabled = value; }
    }

    public ushort? Port
    {
      get
      {
        if(this._portSet)
        {
          return _port;
        }
        
        // Only the PORT variable is consulted. ushort.TryParse rejects values outside 0 to 65535,
        // so PORT=70000 or an unset variable leaves the port null.
        var portString = Environment.GetEnvironmentVariable("PORT");
        ushort parsedPort;

        if(ushort.TryParse(portString, out parsedPort))
        {
          this._port = parsedPort;
        }
        
        // Set even when nothing parsed, so a null result is cached and PORT is not read again.
        this._portSet = true;
        return _port;
      }
      set
      {
        // Assigning null also sets the flag, so the getter then returns null without reading PORT.
        _port = value;
        _portSet = true;
      }
    }

    public ushort? HostMappedPort
    {
      get
      {
        if(this._hostPortSet)
        {
          return _hostMappedPort;
        }

        var hostMappedPortString = Environment.GetEnvironmentVariable("HOST_MAPPED_PORT");
        ushort parsedHostMappedPort;

        // Outside a container the variable is not read, and the result stays null unless it is
        // assigned.
        if(IsRunningInContainer() && ushort.TryParse(hostMappedPortString, out parsedHostMappedPort))
        {
          this._hostMappedPort = parsedHostMappedPort;
        }

        this._hostPortSet = true;
        return _hostMappedPort;
      }
      set
      {
        _hostMappedPort = value;
        _hostPortSet = true;
      }
    }

    public string HostAddress
    {
      get
      {
        if (this._hostAddressSet)
        {
            return _hostAddress;
        }

        // HOST_ADDRESS is read only inside a container. Elsewhere the address stays null until it
        // is assigned.
        if (IsRunningInContainer())
        {
          var hostName = Environment.GetEnvironmentVariable("HOST_ADDRESS");
          if (hostName != null)
          {
              this._hostAddress = hostName;
          }
        }

        this._hostAddressSet = true;
        return _hostAddress;        
      }
      set
      {
        _hostAddress = value;
        _hostAddressSet = true;
      }
    }

    public string IdentityProvider
    {
      get
      {
        if(this._identityProviderSet)
        {
          return _identityProvider;
        }

        // The default is stored and the flag set before configuration is read. Empty values from
        // either source are skipped, and the environment variable has the final say.
        this._identityProvider = "Cws";
        this._identityProviderSet = true;

        var identityProviderFromProps = ConfigurationManager.AppSettings["IdentityProvider"];
        if(!String.IsNullOrEmpty(identityProviderFromProps))
        {
          this._identityProvider = identityProviderFromProps;
        }

        var identityProviderFromEnv = Environment.GetEnvironmentVariable("IDENTITY_PROVIDER");
        if(!String.IsNullOrEmpty(identityProviderFromEnv))
        {
          this._identityProvider = identityProviderFromEnv;   
        }

        return _identityProvider;
      }
      set
      {
        _identityProvider = value;
        _identityProviderSet = true;
      }
    }
    
    public string IdentitySettingsProvider
    {
      get
      {
          if (this._identitySettingsProviderSet)
          {
              return _identitySettingsProvider;
          }

           // Cloud is the default. The app setting and then the environment variable replace it,
           // so the variable wins when both are non-empty.
           this._identitySettingsProvider = "Cloud";
           this._identitySettingsProviderSet = true;

           // Reads its own IdentitySettingsProvider key and IDENTITY_SETTINGS_PROVIDER variable,
           // so it is configured apart from IdentityProvider. Empty strings are skipped.
           var identitySettingsProviderFromProps = ConfigurationManager.AppSettings["IdentitySettingsProvider"];
          if (!String.IsNullOrEmpty(identitySettingsProviderFromProps))
          {
            this._identitySettingsProvider = identitySettingsProviderFromProps;
          }

          var identitySettingsProviderFromEnv = Environment.GetEnvironmentVariable("IDENTITY_SETTINGS_PROVIDER");
          if (!String.IsNullOrEmpty(identitySettingsProviderFromEnv))
          {
            this._identitySettingsProvider = identitySettingsProviderFromEnv;   
          }

        return _identitySettingsProvider;
      }
    
      set
      {
        _identitySettingsProvider = value;
        _identitySettingsProviderSet = true;
      }
    }

    // Determine whether the current process is a Windows Service
    private static bool IsService(UInt32 pId)
    {
      // The answer is cached statically on the first call, so that call's pId decides the result
      // for every later call.
      if(_isService != null)
      {
        return _isService.Value;
      }

      try
      {
        // Outside a container, the process counts as a service when it runs in session 0 and is
        // not user-interactive. This path checks the current process rather than pId.
        if(!IsRunningInContainer())
        {
          _isService = System.Diagnostics.Process.GetCurrentProcess().SessionId == 0 && !System.Environment.UserInteractive;
          return _isService.Value;
        }
        else
        {
          // Inside a container, the code asks WMI for Win32_Service entries whose ProcessId equals
          // pId. Any returned row marks the process as a service.
          using(var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE ProcessId =\"" + pId + "\""))
          {
            foreach(var service in searcher.Get().OfType<ManagementObject>())
            {
              if(service != null)
              {
                _isService = true;
                return _isService.Value;
              }
            }
          }
        }
      }
      catch
      {
      }

      // Reached when no service row matched or when a probe threw, because the empty catch
      // swallows exceptions. Both cases cache false.
      _isService = false;
      return (bool) _isService;
    }

    private static bool IsRunningInContainer()
    {
      if (_isRunningInContainer != null)
      {
        return _isRunningInContainer.Value;
      }

      try
      {
        // The container check only tests whether a ContainerType value exists under this key; its
        // contents are not examined. A missing key yields null through ?. and falls through to
        // false.
        using(var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control"))
        {
          var hasContainerType = key?.GetValue("ContainerType", null);
          if (hasContainerType != null)
          {
            _isRunningInContainer = true;
            return _isRunningInContainer.Value;
          }
        }
      }
      catch
      {
      }
      // Also reached when registry access throws. The false answer is then cached for the life of
      // the process.
      _isRunningInContainer = false;
      return _isRunningInContainer.Value;
    }
  }
}
