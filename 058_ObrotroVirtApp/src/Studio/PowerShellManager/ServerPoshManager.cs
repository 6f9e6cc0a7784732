using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;


namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// Wapper over Powershell library. All powershell characteristics are coded here.
    /// </summary>
    public class ServerPoshManager
    {
        private string m_szAppvMgmtServer;
        Uri m_uriMgmtServer;
        WSManConnectionInfo m_coninfoMgmtServer;
        Runspace m_rspaceMgmtServer;
        PowerShell m_pshAppVServer;
        Dictionary<string, AppVServerPackage> m_setAppVPackages;
        string m_PowerShellRemotingPort;
        bool m_Initialized;
        bool m_IsManagementServer;
        string m_PublishingServerPort;
        bool m_IsHTTPS; 

        public void Reuse(string mgmtServerName, bool isManagementServer, string publishingServerPort, bool isHttps)
        {
            Logger.LogEntry("Reuse");

            if (this != null)
            {
                m_szAppvMgmtServer = ResolveHostNameAlias(mgmtServerName);
                m_IsManagementServer = isManagementServer;
                m_PublishingServerPort = publishingServerPort;
                m_IsHTTPS = isHttps;

                Logger.LogMessage(String.Format(CultureInfo.InvariantCulture, "m_szAppvMgmtServer is \"{0}\" m_IsManagementServer is \"{1}\" m_PublishingServerPort is \"{2}\" m_IsHTTPS is \"{3}\"", m_szAppvMgmtServer, m_IsManagementServer, m_PublishingServerPort, m_IsHTTPS), false, null, Globals.ModuleName);
            }
        }

        public ServerPoshManager(string mgmtServerName, bool isManagementServer=true, string publishingServerPort="", bool isHttps=false)
        {
            Logger.LogEntry(".ctor");
            m_szAppvMgmtServer = ResolveHostNameAlias(mgmtServerName); 
            m_uriMgmtServer = null;
            m_IsManagementServer = isManagementServer;
            m_PublishingServerPort = publishingServerPort;
            m_IsHTTPS = isHttps;

            Logger.LogExit(".ctor");
        }

        public void Initialize()
        {
            Logger.LogEntry("Initialize");
            PowerShell ps = null;
            try
            {
                ps = PowerShell.Create();
                Runspace runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();
                ps.Runspace = runspace;
                ps.Commands.Clear();

                IPAddress ipAddress = null;
                // Get HostName if IP address is specified.
                if (IPAddress.TryParse(m_szAppvMgmtServer, out ipAddress))
                {
                    m_szAppvMgmtServer = Dns.GetHostEntry(m_szAppvMgmtServer).HostName;
                }
                else
                {
                    // Check if a URL with an IP address is specified. It should get a valid Fqdn.
                    Uri uri;
                    if(Uri.TryCreate(m_szAppvMgmtServer, UriKind.Absolute, out uri) && !string.IsNullOrEmpty(uri.Host) && IPAddress.TryParse(uri.Host, out ipAddress))
                    {
                        m_szAppvMgmtServer = Dns.GetHostEntry(ipAddress).HostName;
                    }
                }

                Collection<PSObject> Results = new Collection<PSObject>();

                if (TryGetWSManInstance(ps, m_szAppvMgmtServer, out Results) == true)
                {
                    //get the port number.
                    try
                    {
                        foreach (PSObject rs in Results)
                        {
                            m_PowerShellRemotingPort = rs.Properties["Port"].Value.ToString();
                        }

                    }
                    catch (NullReferenceException e)
                    {
                        Logger.LogError(@"Null Reference Exception occurred.", e);
                        throw new PowerShellException(string.Format(CultureInfo.InvariantCulture, @"Could not read PowerShell Remoting port from machine [ {0} ]", m_szAppvMgmtServer), e);
                    }

                    //if URL is not set or the server has changed, set it. otherwise keep using old one.
                        if (m_uriMgmtServer == null || !string.Equals(m_uriMgmtServer.Host, m_szAppvMgmtServer, StringComparison.OrdinalIgnoreCase))
                    {
                        CloseServerSession();
                        m_uriMgmtServer = new Uri(string.Format(CultureInfo.CurrentCulture, @"http://{0}:{1}/wsman", m_szAppvMgmtServer, m_PowerShellRemotingPort));
                        m_coninfoMgmtServer = new WSManConnectionInfo(m_uriMgmtServer);
                        m_rspaceMgmtServer = RunspaceFactory.CreateRunspace(m_coninfoMgmtServer);
                        m_rspaceMgmtServer.Open();
                        m_pshAppVServer = PowerShell.Create();
                        m_pshAppVServer.Runspace = m_rspaceMgmtServer;
                    }

                    //Check if we are connecting to a management server.
                    if (m_IsManagementServer == true)
                    {
                        m_pshAppVServer.Streams.ClearStreams();
                        m_pshAppVServer.Commands.Clear();
                        m_pshAppVServer.AddScript("Import-Module AppVServer.psd1");
                        PowerShellInvoke();

                        if (m_pshAppVServer.Streams.Error.Count > 0)
                        {
                            string szErrMsg = string.Format(CultureInfo.InvariantCulture, @"ServerPoshManager::Initialize - The Machine [ {0} ]is not a valid Management Server ", m_szAppvMgmtServer);
                            Logger.LogError(szErrMsg, null);
                            throw new InvalidAppVManagementServerException(szErrMsg);
                        }
                        m_pshAppVServer.Commands.Clear();

                        m_setAppVPackages = new Dictionary<string, AppVServerPackage>();
                        m_Initialized = true;
                    }
                    else
                    {
                        m_pshAppVServer.Streams.ClearStreams();
                        m_pshAppVServer.Commands.Clear();
                        m_pshAppVServer.AddScript(@"Get-ItemProperty -Path Registry::HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\AppV\Server\PublishingService");
                        Results = m_pshAppVServer.Invoke();

                        if (m_pshAppVServer.Streams.Error.Count > 0)
                        {
                            string szErrMsg = string.Format(CultureInfo.InvariantCulture, @"ServerPoshManager::Initialize - Could not read registry from the machine {0}", m_szAppvMgmtServer);
                            Logger.LogError(szErrMsg, m_pshAppVServer.Streams.Error[0].Exception);
                            throw new PowerShellException(szErrMsg, m_pshAppVServer.Streams.Error[0].Exception);
                        }

                        try
                        {
                            foreach (PSObject rs in Results)
                            {
                                string szPublishingInstallDir = rs.Properties["INSTALLDIR"].Value.ToString();
                                string szPublishingWebsiteName = rs.Properties["PUBLISHING_WEBSITE_NAME"].Value.ToString();
                                string szPublishingServerPort = rs.Properties["PUBLISHING_WEBSITE_PORT"].Value.ToString();
                                string szPublishingMgmtServer = rs.Properties["PUBLISHING_MGT_SERVER"].Value.ToString();
                                string szPublishingMgmtTimeout = rs.Properties["PUBLISHING_MGT_SERVER_TIMEOUT"].Value.ToString();
                                string szPublishingMgmtRefreshInterval = rs.Properties["PUBLISHING_MGT_SERVER_REFRESH_INTERVAL"].Value.ToString();

                                //Check if the port at which this publishing server is running
                                //Matches with the port given on the command line.
                                if (m_IsHTTPS == true)
                                {
                                    m_pshAppVServer.Commands.Clear();
                                    m_pshAppVServer.AddScript(Environment.ExpandEnvironmentVariables(@"%SystemRoot%") + @"\System32\inetsrv\appcmd list site '" + EscapeSingleQuoted(szPublishingWebsiteName) + @"'");
                                    Results = m_pshAppVServer.Invoke();

                                    if (m_pshAppVServer.Streams.Error.Count > 0)
                                    {
                                        string szErrMsg = String.Format(CultureInfo.CurrentCulture, @"Could not read IIS Websites from the machine [ {0} ]", m_szAppvMgmtServer);
                                        Logger.LogError(szErrMsg, m_pshAppVServer.Streams.Error[0].Exception);
                                        throw new PowerShellException(szErrMsg, m_pshAppVServer.Streams.Error[0].Exception);
                                    }

                                    StringBuilder sb = new StringBuilder();
                                    foreach (PSObject Website in Results)
                                    {
                                        sb.AppendLine((Website).ToString());
                                    }

                                    string strWebSites = sb.ToString();

                                    strWebSites = strWebSites.Substring(strWebSites.IndexOf("https/*:", StringComparison.OrdinalIgnoreCase) + 8);
                                    string strHttpsPort = strWebSites.Substring(0, strWebSites.IndexOf(@":", StringComparison.OrdinalIgnoreCase));

                                    //This is guarenteed to be HTTPS as it is HTTPS=true case above.
                                    if (strHttpsPort != m_PublishingServerPort)
                                    {
                                        throw new InvalidAppVPublishingServerException(
                                            String.Format(CultureInfo.CurrentCulture, @"The URL [ {0}:{1} ] is not a valid AppV 5.0 Publishing Server URL. Publishing Site port number of the server does not match Port number specified [ {2} ]", m_szAppvMgmtServer, m_PublishingServerPort, m_PublishingServerPort));
                                    }
                                }
                                else
                                {
                                    if (szPublishingServerPort != m_PublishingServerPort)
                                    {
                                        throw new InvalidAppVPublishingServerException(
                                                        string.Format(CultureInfo.InvariantCulture, @"The URL [ {0}:{1} ] is not a valid AppV 5.0 Publishing Server URL. Publishing Site port number  of the server does not match Port number specified [ {2} ]", m_szAppvMgmtServer, m_PublishingServerPort, m_PublishingServerPort));
                                    }
                                }
                            }
                        }
                        catch (NullReferenceException e)
                        {
                            string szErrMsg = string.Format(CultureInfo.InvariantCulture, @" The machine {0} is not a valid AppV 5.0 Publishing Server", m_szAppvMgmtServer);
                            Logger.LogError(szErrMsg, e);
                            throw new InvalidAppVPublishingServerException(szErrMsg, e);
                        }
                    }
                }
                else
                {
                    foreach (ErrorRecord e in ps.Streams.Error)
                    {
                        if (e.Exception is FileNotFoundException)
                        {
                            throw new PowerShellException(global::Obrotro.PZ.PowerShellManager.Properties.Resources.AppVServerConnectionFileNotFoundError, e.Exception);
                        }
                        else if (e.Exception is COMException)
                        {
                            throw new PowerShellException(global::Obrotro.PZ.PowerShellManager.Properties.Resources.AppVServerConnectionComError, e.Exception);
                        }
                        else if (e.Exception is UnauthorizedAccessException)
                        {
                            throw new PowerShellException(string.Format(CultureInfo.CurrentCulture, global::Obrotro.PZ.PowerShellManager.Properties.Resources.AppVServerConnectionUnautorizedAccessError, m_szAppvMgmtServer),
                                                           e.Exception);
                        }
                        else
                        {
                            throw new PowerShellException(global::Obrotro.PZ.PowerShellManager.Properties.Resources.AppVServerConnectionComError, e.Exception);
                        }
                    }
                }
                return;
            }
            catch (PSInvalidOperationException e)
            {
                Logger.LogError(@"There was error when trying to establish PowerShell connection to the server", e);
                throw new CommunicationException(@"There was error when trying to establish PowerShell connection to the server", e);
            }
            finally
            {
                Logger.LogExit("Initialize");
            }
        }

        /// <summary>
        /// Escapes a value so that it can be placed inside a single-quoted PowerShell string.
        /// </summary>
        private static string EscapeSingleQuoted(string value)
        {
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        private static bool TryGetWSManInstance(PowerShell ps, string hostname, out Collection<PSObject> result)
        {
            Logger.LogEntry("TryGetWSManInstance");
            try
            {
                ps.Commands.Clear();
                ps.Streams.ClearStreams();

                ps.AddScript("Get-WSManInstance –ResourceURI winrm/config/listener -ComputerName '" + EscapeSingleQuoted(hostname) + "' –Enumerate");
                result = ps.Invoke();

                // Determine if the RemoteProvider connection to the machine succeeded.
                if (ps.Streams.Error.Any())
                {
                    foreach (ErrorRecord e in ps.Streams.Error)
                    {
                        if (e.Exception is FileNotFoundException)
                        {
                            Logger.LogMessage(@"PowerShellInvoke - Unable to access the machine.", @"TryGetWSManInstance");
                        }
                        else if (e.Exception is COMException)
                        {
                            Logger.LogMessage(@"SPowerShellInvoke - powershell remoting is not enabled.", @"TryGetWSManInstance");
                        }
                        else if (e.Exception is UnauthorizedAccessException)
                        {
                            Logger.LogMessage(@"PowerShellInvoke - Access is denied.", @"TryGetWSManInstance");
                        }
                        else
                        {
                            Logger.LogMessage(e.Exception.Message, @"TryGetWSManInstance");
                        }
                    }

                    // We could not make a successful connection to the remote machine.
                    return false;
                }

                Logger.LogMessage(@"WSMan instance was retrieved.", @"TryGetWSManInstance");
                return true;
            }
            finally
            {
                Logger.LogExit("TryGetWSManInstance");
            }
        }

        /// <summary>
        /// Resolves the hostname of the server from which to get power-shell remoting.
        /// </summary>
        /// <param name="hostNameOrAlias">
        /// The host name or alias stored in the database.
        /// </param>
        /// <returns>The full hostname to use to connect to power-shell remoting on the server.</returns>
        private static string ResolveHostNameAlias(string hostNameOrAlias)
        {
            Logger.LogEntry("ResolveHostNameAlias");
            try
            {
                Logger.LogMessage(String.Format(CultureInfo.InvariantCulture, "Stored host name or Alias = '{0}'.", hostNameOrAlias), "ResolveHostNameAlias");

                // Create a local PowerShell object
                PowerShell ps = PowerShell.Create();
                Runspace runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();
                ps.Runspace = runspace;

                Collection<PSObject> result = new Collection<PSObject>();

                // First attempt to use the stored host name directly to see if power-shell remoting has been configured correctly.
                if (TryGetWSManInstance(ps, hostNameOrAlias, out result))
                {
                    Logger.LogMessage(String.Format(CultureInfo.InvariantCulture, "Using the stored host name '{0}' to contact the server.", hostNameOrAlias), "ResolveHostNameAlias");
                    return hostNameOrAlias;
                }

                // We could not connect to Power-Shell remoting, so resolve the hostname to see if we can connect using the
                // full name or any aliases.
                string resolvedHostName = RecurseHostNameResolution(ps, hostNameOrAlias);

                // No aliases found, so just send back the host name that was stored in the database
                if (string.Equals(hostNameOrAlias, resolvedHostName, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogMessage(String.Format(CultureInfo.InvariantCulture, "Using the stored host name '{0}' to contact the server.", hostNameOrAlias), "ResolveHostNameAlias");
                    return hostNameOrAlias;
                }

                // An suitable alias was found, so send this back
                return resolvedHostName;
            }
            finally
            {
                Logger.LogExit("Exit: ServerPoshManager::hostNameOrAlias");
            }
        }

        /// <summary>
        /// Recursively attempts to resolve and find a suitable host name with which to use Power-Shell remoting
        /// to query the server.
        /// </summary>
        /// <param name="ps">PowerShell invoker</param>
        /// <param name="hostNameOrAlias">Hostname or alias to test</param>
        /// <returns>Either the fully qualified hostname, or an alias that allows us to connect to Power-Shell remoting.</returns>
        private static string RecurseHostNameResolution(PowerShell ps, string hostNameOrAlias)
        {
            // Get the ip address of the host name passed in
            IPHostEntry hostEntry;
            try
            {
                hostEntry = Dns.GetHostEntry(hostNameOrAlias);
            }
            catch (System.Net.Sockets.SocketException)
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Unable to resolve IP Address from stored host name or Alias '{0}'.", hostNameOrAlias), "RecurseHostNameResolution");
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Using stored host name '{0}' to contact the server.", hostNameOrAlias), "RecurseHostNameResolution");
                return hostNameOrAlias;
            }

            Collection<PSObject> result = new Collection<PSObject>();

            // If the stored host name is not the full name, try and use the fully qualified name to
            // talk with power-shell remoting.
            string hostName = hostEntry.HostName;
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Resolved host name = '{0}'", hostName), "RecurseHostNameResolution");
            if (!string.Equals(hostName, hostNameOrAlias, StringComparison.OrdinalIgnoreCase))
            {
                if (TryGetWSManInstance(ps, hostName, out result))
                {
                    Logger.LogMessage(String.Format(CultureInfo.InvariantCulture, "Using resolved host name '{0}' to contact the server.", hostName), "RecurseHostNameResolution");
                    return hostName;
                }
            }

            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Attempting to resolve host name aliases for '{0}'.", hostEntry.HostName), "RecurseHostNameResolution");

            // Otherwise, try and find an alias for the host name that will allow us to connect to power-shell remoting
            foreach (var machineAlias in from ip in hostEntry.AddressList.Select(ip => TryGetHostName(ip)).Where(name => name != null).Distinct() select ip)
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Aliased host name = '{0}'", machineAlias), "RecurseHostNameResolution");

                // Only continue if the host name is not same to what we know is the full name
                if (!string.Equals(machineAlias, hostName, StringComparison.OrdinalIgnoreCase))
                {
                    // First check whether we can use this alias name directly
                    if (TryGetWSManInstance(ps, machineAlias, out result))
                    {
                        Logger.LogMessage(String.Format(CultureInfo.InvariantCulture, "Using aliased host name '{0}' to contact the server.", machineAlias), "RecurseHostNameResolution");
                        return machineAlias;
                    }

                    // Otherwise, resolve the alias itself to see if it has any aliases that will allow a remote connection
                    string aliasHostName = RecurseHostNameResolution(ps, machineAlias);

                    // If a suitable alias was found to use
                    if (!string.Equals(machineAlias, aliasHostName, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.LogMessage(String.Format(CultureInfo.InvariantCulture, "A suitable alias '{0}' was found from the hostname '{1}'.", aliasHostName, machineAlias), "RecurseHostNameResolution");
                        return aliasHostName;
                    }
                }
            }

            // We could not find a suitable alias, so just return the name passed to this method.
            Logger.LogMessage(String.Format(CultureInfo.InvariantCulture, "No Suitable alias was found from the hostname '{0}'.", hostNameOrAlias), "RecurseHostNameResolution");
            return hostNameOrAlias;
        }

        /// <summary>
        /// Returns the host name for an address, or null if it cannot be resolved.
        /// </summary>
        private static string TryGetHostName(IPAddress ip)
        {
            try
            {
                return Dns.GetHostEntry(ip).HostName;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets instance of AppVServerPackage corresponding to given data.
        /// </summary>
        /// <param name="packageKey">AppVServerPackageKey.</param>
        /// <returns>AppVServerPackage Instance if package located else null.</returns>
        public AppVServerPackage PackageFromPackageKey(string packageKey)
        {
            Logger.LogEntry("PackageFromPackageKey");
            try
            {
                AppVServerPackage package = null;
                if (m_setAppVPackages.TryGetValue(packageKey, out package))
                {
                    return package;
                }

                return null;
            }
            finally
            {
                Logger.LogExit("PackageFromPackageKey");
            }
        }

        /// <summary>
        /// Method puts all Powershell Invoke() method calls in one place.
        /// Any Powershell Invoke() call can get all these exceptions.
        /// Helps in getting granular detail in logfiles.
        /// </summary>
        /// <returns>Collection of objects.</returns>
        private Collection<PSObject> PowerShellInvoke()
        {
            Logger.LogEntry("PowerShellInvoke");
            try
            {
                return m_pshAppVServer.Invoke();
            }
            catch (OutOfMemoryException e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: Insufficient memory", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: Insufficient memory", e);
            }
            catch (InvalidPowerShellStateException e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: Invalid State", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: Invalid State", e);
            }
            catch (ObjectDisposedException e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: Object Disposed", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: Object Disposed", e);
            }
            catch (InvalidOperationException e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: Invalid Operation", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: Invalid Operation", e);
            }
            catch (System.Threading.ThreadAbortException e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: Thread Aborted", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: Thread Aborted", e);
            }
            catch (ParameterBindingException e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: Parameter Binding Failed", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: Parameter Binding Failed", e);
            }
            catch (CmdletProviderInvocationException e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: Terminating error in cmdlet", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: Terminating error in cmdlet", e);
            }
            catch (ActionPreferenceStopException e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: ActionPreference(Stop/Inquire) caused terminating error.", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: ActionPreference(Stop/Inquire) caused terminating error.", e);
            }
            catch (PipelineStoppedException e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: PipelineStopped Exception occurred.", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: PipelineStopped Exception occurred.", e);
            }
            catch (MetadataException e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: Error while generating metadata for dynamic parameters.", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: Error while generating metadata for dynamic parameters.", e);
            }
            catch (RuntimeException e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: Runtime Exception.", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: Runtime Exception.", e);
            }
            catch (ScriptCallDepthException e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: Too deep recursion.", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: Too deep recursion.", e);
            }
            catch (SecurityException e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: CLR Security exception.", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: CLR Security exception.", e);
            }
            catch (Exception e)
            {
                Logger.LogError(@"Internal error in PowerShell operation: General Exception.", e);
                throw new PowerShellException(@"Internal error in PowerShell operation: General Exception.", e);
            }
            finally
            {
                Logger.LogExit("PowerShellInvoke");
            }
        }

        /// <summary>
        /// Gets deploy configuration of a package.
        /// </summary>
        /// <param name="packageGuid">Guid of the package.</param>
        /// <param name="versionGuid">Guid of version of the package.</param>
        /// <returns>string representation of configuration, null if no config found.</returns>
        public string GetDeployConfig(string packageGuid, string versionGuid)
        {
            Logger.LogEntry("GetDeployConfig");
            try
            {
                if(m_Initialized == false)
                {
                    Logger.LogMessage(@"The Server Manager is not initialized.", @"GetDeployConfig");
                    return null;
                }

                m_pshAppVServer.Commands.Clear();
                m_pshAppVServer.AddCommand(@"Get-AppvServerPackageDeploymentConfiguration");
                m_pshAppVServer.AddParameter(@"PackageId", packageGuid);
                m_pshAppVServer.AddParameter(@"VersionId", versionGuid);

                return PowerShellInvoke()[0].ToString();
            }
            finally
            {
                Logger.LogExit("GetDeployConfig");
            }
        }

        /// <summary>
        /// Gets user configuration for a particular packageName and user group.
        /// </summary>
        /// <param name="packageName">Name of the package.</param>
        /// <param name="userGroup">Name of the user group.</param>
        /// <returns>string representation of configuration, throws exception if config not found.</returns>
        public string GetUserConfig(string packageName, string userGroup)
        {
            Logger.LogEntry("GetUserConfig");
            try
            {
                if (m_Initialized == false)
                {
                    Logger.LogMessage(@"The Server Manager is not initialized.", @"GetUserConfig");
                    return null;
                }

                m_pshAppVServer.Commands.Clear();
                m_pshAppVServer.AddCommand(@"Get-AppvServerPackageUserConfiguration");
                m_pshAppVServer.AddParameter(@"Name", packageName);
                m_pshAppVServer.AddParameter(@"Group", userGroup);

                //Handle all exceptions here.
                Collection<PSObject> PshObj = PowerShellInvoke();

                //If there is no config file for this usergroup then throw exception and continue.
                if (PshObj.Count == 0)
                {
                    string szErrMsg = string.Format(CultureInfo.InvariantCulture, @"AppVPackage with packageName: {0} does not have any specific configuration file for userGroup: {1}", packageName, userGroup);
                    Logger.LogError(szErrMsg, null);
                    throw new CmdletInvocationException(szErrMsg);
                }

                return PshObj[0].ToString();
            }
            finally
            {
                Logger.LogExit("GetUserConfig");
            }
        }

        /// <summary>
        /// Gets user configuration of a given version, packageGuid and user group.
        /// </summary>
        /// <param name="packageGuid">Guid of the package.</param>
        /// <param name="versionGuid">Version of the package.</param>
        /// <param name="userGroup">User group.</param>
        /// <returns>string representation of configuration, null if no config found.</returns>
        public string GetUserConfig(string packageGuid, string versionGuid, string userGroup)
        {
            Logger.LogEntry("GetUserConfig");
            try
            {
                if (m_Initialized == false)
                {
                    Logger.LogMessage(@"The Server Manager is not initialized.", @"GetUserConfig");
                    return null;
                }

                m_pshAppVServer.Commands.Clear();
                m_pshAppVServer.AddCommand(@"Get-AppvServerPackageUserConfiguration");
                m_pshAppVServer.AddParameter(@"PackageId", packageGuid);
                m_pshAppVServer.AddParameter(@"VersionId", versionGuid);
                m_pshAppVServer.AddParameter(@"Group", userGroup);

                Collection<PSObject> PShObj = PowerShellInvoke();

                //If there is no config file for this usergroup then throw exception and continue.
                if (PShObj.Count == 0)
                {
                    string szErrMsg = string.Format(CultureInfo.InvariantCulture, @"AppVPackage with packageGuid: {0} versionGuid: {1} does not have any specific configuration file fr userGroup: {2}", packageGuid, versionGuid, userGroup);
                    Logger.LogError(szErrMsg, null);
                    throw new CmdletInvocationException(szErrMsg);
                }

                return PShObj[0].ToString();
            }
            finally
            {
                Logger.LogExit("GetUserConfig");
            }
        }

        /// <summary>
        /// Gets deployment Configuration (primarily applied for applications with zero user group) 
        /// </summary>
        /// <param name="packageName">Name of the package.</param>
        /// <returns>string representation of configuration, null if no config found.</returns>
        public string GetDeployConfig(string packageName)
        {
            Logger.LogEntry("GetDeployConfig");
            try
            {
                if (m_Initialized == false)
                {
                    Logger.LogMessage(@"The Server Manager is not initialized.", @"GetDeployConfig");
                    return null;
                }

                m_pshAppVServer.Commands.Clear();
                m_pshAppVServer.AddCommand(@"Get-AppvServerPackageDeploymentConfiguration");
                m_pshAppVServer.AddParameter(@"Name", packageName);
                return PowerShellInvoke()[0].ToString();
            }
            finally
            {
                Logger.LogExit("GetDeployConfig");
            }
        }

        private static string[] StringFromPSObject(PSObject poshObject, string propertyName)
        {
            Logger.LogEntry("StringFromPSObject");
            try
            {
                ArrayList list = (ArrayList)((PSObject)poshObject.Properties[propertyName].Value).BaseObject;

                var stringArray = new string[list.Count];
                return (string[])list.ToArray(typeof(string));
            }
            //If the property has more than one value in it then return array.
            catch (InvalidCastException e)
            {
                Logger.LogError(@"Exception was caught and ignored", e);
                return new[] { poshObject.Properties[propertyName].Value.ToString() };
            }
            //If the property has no value return a null object.
            catch (NullReferenceException e)
            {
                Logger.LogError(@"Exception was caught and ignored", e);
                return null;
            }
            finally
            {
                Logger.LogExit("StringFromPSObject");
            }
        }

        /// <summary>
        /// Get number of enabled packages on pub server.
        /// </summary>
        /// <returns>Number of packages.</returns>
        public int GetPackageEnabledCount()
        {
            Logger.LogEntry("GetPackageEnabledCount");
            try
            {
                if (m_Initialized == false)
                {
                    Logger.LogMessage(@"The Server Manager is not initialized.", @"GetPackageEnabledCount");
                    return 0;
                }

                const string SCRIPT = "(Get-AppVServerPackage |where {$_.Enabled -eq $true} |measure).count";

                m_pshAppVServer.Commands.Clear();
                m_pshAppVServer.AddScript(SCRIPT);

                Collection<PSObject> PShObj = PowerShellInvoke();

                if (PShObj.Count == 0)
                {
                    Logger.LogError(@"number of package objects is zero", null);
                }

                int Count = 0;

                if (int.TryParse(PShObj[0].ToString(), out Count))
                {
                    return Count;
                }

                throw new CmdletInvocationException(string.Format(CultureInfo.InvariantCulture, @"invalid number {0} for packages found on server", Count));
            }
            finally
            {
                Logger.LogExit("GetPackageEnabledCount");
            }
        }

        /// <summary>
        /// Gets application information for given packageGuid and package server id.
        /// </summary>
        /// <param name="packageGuid">Guid of the package.</param>
        /// <param name="packageServerId">Id of the package on the server.</param>
        /// <returns>AppVServerPackage class contains application information.</returns>
        public AppVServerPackage GetAppVPackage(string packageGuid, string packageServerId)
        {
            AppVServerPackage package = null;

            string poshScript = String.Format(CultureInfo.InvariantCulture, @"$a=Get-AppVServerPackage -PackageId '{0}'", EscapeSingleQuoted(packageGuid)) + "\n" +
            @"$output = @()
              
              for($i=0;$i -lt $a.count;$i++)
              {
                    $pakagedata = New-Object PSObject |  select Id, PackageName, PackageGuid , VersionGuid, Version, Enabled, PackageLocation , AppName, AppId, Users, Description
                    $output += $pakagedata   

                    $output[$i].AppName= $a[$i].applications.name
                    $output[$i].PackageGuid = $a[$i].PackageGuid
                    $output[$i].PackageName = $a[$i].Name
                    $output[$i].AppId= $a[$i].applications.appid
                    $output[$i].Users = $a[$i].Entitlements.GroupName
                    $output[$i].PackageLocation =  $a[$i].PackageUrl
                    $output[$i].Id =  $a[$i].Id
                    $output[$i].VersionGuid =  $a[$i].VersionGuid
                    $output[$i].Enabled = $a[$i].Enabled
                    $output[$i].Version = $a[$i].Version
                    $output[$i].Description = $a[$i].Description
              }
              Write-Output $output";

            FileLogger.TraceMsg(string.Format(CultureInfo.InvariantCulture, @"GetAppVPackage:Looking for Package Guid {0} Package Id {1} ", packageGuid, packageServerId), Globals.ModuleName);

            m_pshAppVServer.Commands.Clear();
            m_pshAppVServer.AddScript(poshScript);

            Collection<PSObject> psObjResult = PowerShellInvoke();

            //Find the object which has Id. 
            if (psObjResult.Count != 0)
            {
                foreach (PSObject rs in psObjResult)
                {
                    string Id = rs.Properties["Id"].Value.ToString();

                    FileLogger.TraceMsg(string.Format(CultureInfo.InvariantCulture, @"GetAppVPackage:Read Package Id {0} ", Id), Globals.ModuleName);

                    if (Id != packageServerId)
                    {
                        continue;
                    }
                    
                    try
                    {
                        string[] rgsAppNames;
                        string[] rgsPackageAppIds;
                        string[] rgsUsers;

                        Dictionary<string, string> dctPackageAppIDs = new Dictionary<string, string>();
                        List<string> lstDisabledAppIds = new List<string>();

                        dctPackageAppIDs.Clear();
                        lstDisabledAppIds.Clear();
                                                
                        Id = rs.Properties["Id"].Value.ToString();
                        packageGuid = rs.Properties["PackageGuid"].Value.ToString();
                        string versionGuid = rs.Properties["VersionGuid"].Value.ToString(); ;
                        string version = rs.Properties["Version"].Value.ToString();
                        string description = (rs.Properties["Description"].Value == null) ? string.Empty : rs.Properties["Description"].Value.ToString();

                        StringBuilder sb = new StringBuilder();

                        sb.Append(packageGuid).Append("_").Append(Id);

                        string packageKey = sb.ToString();
                        string packagename = rs.Properties["PackageName"].Value.ToString();
                        string packageLocation = rs.Properties["PackageLocation"].Value.ToString();

                        rgsAppNames = StringFromPSObject(rs, "AppName");
                        rgsPackageAppIds = StringFromPSObject(rs, "AppId");
                        rgsUsers = StringFromPSObject(rs, "Users");

                        for (int appIdCount = 0; appIdCount < rgsAppNames.Count(); appIdCount++)
                        {
                            dctPackageAppIDs.Add(rgsPackageAppIds[appIdCount], rgsAppNames[appIdCount]);
                        }

                        package = new AppVServerPackage(packagename, packageGuid, versionGuid,
                                                        version, Id, packageLocation,
                                                        dctPackageAppIDs, rgsUsers, description);

                        m_setAppVPackages.Add(packageKey, package);
                        // Jump to next app, no need to continue the outter loop.
                        break;
                    }
                    catch (Exception)
                    {                        
                        // It is up to callers to handle null object.
                    }                    
                }
            }

            if(package == null)
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, @"Package with Guid {0} and Server Id {1} not found on server", packageGuid, packageServerId), Globals.ModuleName);
            }

            return package;
        }     

        /// <summary>
        /// Gets AppV packages from given cluster.
        /// </summary>
        /// <returns>Returns array of AppVServerPackage</returns>
        public AppVServerPackage[] GetAppVPackages()
        {
            Logger.LogEntry("GetAppVPackages");
            try
            {
                if (m_Initialized == false)
                {
                    return null;
                }

                if (m_setAppVPackages.Count != 0)
                {
                    m_setAppVPackages.Clear();
                }

                m_pshAppVServer.Commands.Clear();
                m_pshAppVServer.AddScript(@"$a=get-appvserverpackage 
                $output = @()

                $cnenabledpackage = 0


                for($i=0;$i -lt $a.count;$i++)
                {
                    if($a[$i].Enabled -eq $false -or $a[$i].Entitlements.GroupName.Count -eq 0 -or $a[$i].applications.count -eq 0)
                    {
                        #skip disabled apps. 
                        continue
                    }

                    $pakagedata = New-Object PSObject |  select Id, PackageName, PackageGuid , VersionGuid, Version, Enabled, PackageLocation, AppName, AppId, Users, DisabledAppIds, Description
                    $output += $pakagedata    
                    $output[$cnenabledpackage].AppName= $a[$i].applications.name
                    $output[$cnenabledpackage].PackageGuid = $a[$i].PackageGuid
                    $output[$cnenabledpackage].PackageName = $a[$i].Name
                    $output[$cnenabledpackage].AppId= $a[$i].applications.appid
                    $output[$cnenabledpackage].Users = $a[$i].Entitlements.GroupName
                    $output[$cnenabledpackage].PackageLocation =  $a[$i].PackageUrl
                    $output[$cnenabledpackage].Id =  $a[$i].Id
                    $output[$cnenabledpackage].VersionGuid =  $a[$i].VersionGuid
                    $output[$cnenabledpackage].Enabled = $a[$i].Enabled
                    $output[$cnenabledpackage].Version = $a[$i].Version
                    $output[$cnenabledpackage].Description = $a[$i].Description
    

                    #used to keep track whether all users had custom config or not.
                    $userconfigcount = 0

                    #Keeps track of applications disabled for earlier UserConfig runs
                    $prevlist = 'Begin'
                    $applist = $null

                    #Check if any of the user groups have associated config. If yes then skip to next package.
                    for($j=0;$j -lt $output[$cnenabledpackage].Users.count;$j++)
                    {
     
                        try 
                        {
            
                            if ($output[$cnenabledpackage].Users.count -eq 1)
                            {                
                                $usergroup = $output[$cnenabledpackage].Users
               
                            }
                            else
                            {
                                $usergroup = $output[$cnenabledpackage].Users[$j]
                            }

                            [xml]$userconfig = Get-AppvServerPackageUserConfiguration $output[$cnenabledpackage].PackageGuid   -VersionID $output[$cnenabledpackage].VersionGuid -Group $usergroup -ErrorAction Stop            

                            #list of applications disabled for this user group
                            $applist = $userconfig.UserConfiguration.Applications.application | where-object {$_.enabled -eq $false} | select-object @('id')            
                            $applist = $applist.Id

                            if ($prevlist -ne 'Begin')
                            {
                                #if given user config does not have any apps disabled then reset the prevlist
                                if($applist -eq $null)
                                {
                                    $prevlist = $null
                                }
                                else
                                {
                                    #select common applications
                                    $prevlist = foreach($appid in $prevlist)
                                                {                
                                                    $applist | Where-Object {$_ -eq $appid}
                                                }
                                }
                                
                            }
                            else 
                            {                    
                                #Set this only for the first iteration.             
                                $prevlist = $applist      
                            }

                            #we have not seen any exception
                            $userconfigcount += 1
                        
                        }
                        catch [Exception]
                        {            
                            $exception = $true
                        }

                        #last iteration. Do you work.
                        if( $j +1 -eq $output[$cnenabledpackage].Users.count)
                        {
                            #Here a package has no custom config for any user
                            if($userconfigcount -eq 0)
                            {
                                #last user record. This package does not have any custom users
                                #check which apps are enabled in default config. add only those
                                #applications to app list
                                [xml]$deployconfig = Get-AppvServerPackageDeploymentConfiguration $output[$cnenabledpackage].PackageGuid -VersionID $output[$cnenabledpackage].VersionGuid

                                #read DeployConfiguration.applications property and filter out apps who are disabled
                                $applist = $deployconfig.DeploymentConfiguration.UserConfiguration.Applications.application | where-object {$_.enabled -eq $false}

                                if($applist -ne $null)
                                {
                                    #we will add to disabled apps list
                                    $output[$cnenabledpackage].DisabledAppIds = $applist.Id
                                }
                                else
                                {
                                    $output[$cnenabledpackage].DisabledAppIds = $null
                                }
                             }
            
                            #Here a package has custom config for all users
                            #if an application is enabled in deploy config but disabled for all users. add it to disabledapplist
                            if($userconfigcount -eq $output[$cnenabledpackage].Users.count)
                            {
                                #all users have their custom config file. Search for a common application.
                                if($output[$cnenabledpackage].DisabledAppIds -ne $null)                                
                                {
                                    $enabledapps = Compare-Object $output[$cnenabledpackage].AppId $output[$cnenabledpackage].DisabledAppIds -PassThru
                                }
                                else
                                {
                                    $enabledapps = $output[$cnenabledpackage].AppId
                                }

                                #select common applications between enabledlist and prevlist.
                                $output[$cnenabledpackage].DisabledAppIds += 
                                foreach($appid in $prevlist)
                                            {                
                                                $enabledapps | Where-Object {$_ -eq $appid}
                                            }
                            }            
                        }        
                    }
                    #next package
                    $cnenabledpackage ++
                }
                Write-Output $output");

                Collection<PSObject> result = PowerShellInvoke();

                Logger.LogMessage(@"Fetching package details.", "GetAppVPackages");

                foreach (PSObject rs in result)
                {
                    try
                    {
                        string packageguid, id, packageLocation, packagename, versionguid, version, packageKey, description;

                        string[] rgsAppNames;
                        string[] rgsPackageAppIds;
                        string[] rgsUsers;
                        string[] rgsDisabledAppIds;

                        Dictionary<string, string> dctPackageAppIDs = new Dictionary<string, string>();
                        List<string> lstDisabledAppIds = new List<string>();

                        dctPackageAppIDs.Clear();
                        lstDisabledAppIds.Clear();

                        id = rs.Properties["Id"].Value.ToString();
                        packageguid = rs.Properties["PackageGuid"].Value.ToString();
                        versionguid = rs.Properties["VersionGuid"].Value.ToString();

                        version = rs.Properties["Version"].Value.ToString();
                        description = (rs.Properties["Description"].Value == null) ? String.Empty : rs.Properties["Description"].Value.ToString();
                        StringBuilder sb = new StringBuilder();

                        sb.Append(packageguid).Append("_").Append(id);
                        packageKey = sb.ToString();

                        packagename = rs.Properties["PackageName"].Value.ToString();

                        packageLocation = rs.Properties["PackageLocation"].Value.ToString();

                        rgsAppNames = StringFromPSObject(rs, "AppName");
                        rgsPackageAppIds = StringFromPSObject(rs, "AppId");
                        rgsUsers = StringFromPSObject(rs, "Users");
                        rgsDisabledAppIds = StringFromPSObject(rs, "DisabledAppIds");

                        AppVServerPackage package;

                        if (rgsDisabledAppIds != null)
                        {
                            foreach (string disabledAppId in rgsDisabledAppIds)
                            {
                                lstDisabledAppIds.Add(disabledAppId);
                            }
                        }

                        var i = 0;
                        while (i < rgsAppNames.Length)
                        {
                            if (lstDisabledAppIds.Find(delegate(string s)
                                                        {
                                                            return (s == rgsPackageAppIds[i]);
                                                        }) == null)
                            {
                                dctPackageAppIDs.Add(rgsPackageAppIds[i], rgsAppNames[i]);
                            };


                            i++;
                        }
                            
                        package = new AppVServerPackage(packagename,
                                                        packageguid, versionguid,
                                                        version, id, packageLocation,
                                                        dctPackageAppIDs, rgsUsers, description);


                        m_setAppVPackages.Add(packageKey, package);
                    }
                    catch (InvalidCastException e)
                    {
                        Logger.LogError(@"Invalid Cast Exception occcured.", e);
                        throw new InternalException(@"Invalid Cast Exception occcured.", e);
                    }
                    catch (ArgumentException e)
                    {
                        Logger.LogError(@"Invalid argument. (Perhaps duplicated entries in Dictionary)", e);
                        throw new InternalException(@"Invalid argument. (Perhaps duplicated entries in Dictionary)", e);
                    }
                    catch (NullReferenceException e)
                    {
                        Logger.LogError(@"Null Reference Exception occcured.", e);
                        throw new InternalException(@"Null Reference Exception occcured.", e);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(@"General Exception occcured.", e);
                        throw new InternalException(@"General Exception occcured.", e);
                    }
                }
                    
                return m_setAppVPackages.Values.ToArray();
            }
            finally
            {
                Logger.LogExit("GetAppVPackages");
            }
        }

        public void CloseServerSession()
        {
            //Close the connection to the server.
            if(m_rspaceMgmtServer != null)
            {
                if (m_rspaceMgmtServer.RunspaceStateInfo.State == RunspaceState.Opened)
                {
                    m_rspaceMgmtServer.Close();
                }
            }
        }
    }
}
