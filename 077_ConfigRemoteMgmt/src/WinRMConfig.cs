using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using NetFwTypeLib;
using Microsoft.Win32;

namespace ConfigRemoteMgmt
{
    /// <summary>
    /// Configures the remote management service, firewall, listener, WMI namespace security and
    /// local group membership for one user or group. All changes are made on the local machine.
    /// </summary>
    class WinRMConfig
    {    
        #region Private members

        private const int AccessMask = 0x00E7;
        private const string WmiNamespace = @"root";

        private const string wmiSddlBase = @"A;CI;CCDCLCSWRPWPRCWD;;;";
        private const string DmcGroupDescription = "DMC Policy Group";
        private const int WinRMFullAccessMask = 0x10000000;

        private const string localAccountTokenFilterPolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        private const string localAccountTokenFilterPolicyValueName = "LocalAccountTokenFilterPolicy";

        /// <summary>
        /// WinRM ervice specific values.
        /// </summary>
        private const int ServiceTimeout = 10 * 1000;  // Time to attempt to stop or start.

        #endregion

        #region Private methods

        /// <summary>
        /// Returns the version of the WSMan stack.
        /// </summary>
        /// <returns>Version of the WSMan Stack</returns>
        private static Version GetWinRMVersion()
        {
            // Any failure (missing key, missing value, unparsable text) leaves 0.0. Every version
            // check then takes the pre-2.0 path.
            var version = new Version(0,0);

            try
            {
                // CreateSubKey creates the key if it is absent, so even a read can leave an empty
                // key behind.
                version = new Version(Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WSMAN").GetValue("StackVersion").ToString());
            }
            catch (Exception) { }

            return version;
        }

        /// <summary>
        /// Removes a local user or a group on the VDA to perform WinRM over user/groups.
        /// </summary>
        /// <param name="userOrgroupName">Name of the user or group to remove</param>
        /// <returns>True/False based on whether the user/group could be remove from winrm configurations</returns>
        internal static bool RemoveWinrmUser(string userOrgroupName)
        {
            var localUserSidOrGroupSidString = String.Empty;
            if (userOrgroupName != null)
            {
                if (ConfigureWinRMUserAtServiceLevel(userOrgroupName, ref localUserSidOrGroupSidString, true))
                {
                    var wmiNamespaces = new[] { "CIMV2", @"Obrotro", @"RSOP", @"obrotro\director\actions" };

                    var removeFromList = new List<string>();
                    removeFromList.AddRange(wmiNamespaces);
                    // Namespace permissions are changed only while the service is stopped. If the
                    // stop fails, this step is skipped and false is returned.
                    if (Utils.StopService("WinRM", WinRMConfig.ServiceTimeout))
                    {
                        var removed = ConfigureUserAccessToWMINamespaces(Environment.MachineName, userOrgroupName, wmiNamespaces,
                            removeFromList);
                        Utils.RefreshService("WinRM");
                        if (!Utils.StartService("WinRM", WinRMConfig.ServiceTimeout))
                        {
                            Console.WriteLine("Failed to start WinRM Service");
                            return false;
                        }
                        return removed;
                    }
                }
                // Reached when the service-level change was not made or the service could not be
                // stopped.
                return false;
            }
            return false;
        }

        /// <summary>
        /// Configures the VDA to be enabled for WinRM and gives the specified user/group specified 
        /// permissions to perform WinRM commands in all namespaces for the avilable
        /// WMI namespaces.
        /// </summary>
        /// <param name="userOrgroupName">Name of the user/group for which WinRM configurations should be entered</param>
        /// <param name="IsUserNeedsTobeConfiguredForAllNamespaces">
        /// 1) True value indicates that user will be given access on all namespaces (This case
        /// occurs when the user in context is thesame one which is configured at 
        /// the time of VDA installation) or 
        /// 2) False value indicates that all namespaces except obrotro\director\actions 
        /// will be given access to the user (This is a special case which will occur 
        /// only when users are given access using Admin Panel)
        /// </param>
        /// <returns>True/False based on success/failure</returns>
        public static bool Configure(string userOrgroupName, bool IsUserNeedsTobeConfiguredForAllNamespaces)
        {
            bool restoreLocalAccountTokenFilterPolicy;
            // Both the boolean result and the out flag decide whether to go on.
            var enabled = EnableWinRMConfiguration(userOrgroupName, out restoreLocalAccountTokenFilterPolicy);

            // The out flag is false only when the policy could not be restored. Either that or a
            // failed setup stops namespace configuration here.
            if(!enabled || !restoreLocalAccountTokenFilterPolicy) return false;

            if (userOrgroupName != null)
            {
                var wmiNamespaces = new[] { "CIMV2", @"Obrotro", @"RSOP", @"obrotro\director\actions" };

                var excludeFromNameSpace = new List<string>();
                // When access is limited, the actions namespace is still processed, so any
                // existing entry for the SID there is stripped and none is added.
                if (!IsUserNeedsTobeConfiguredForAllNamespaces)
                {
                    excludeFromNameSpace.Add(@"obrotro\director\actions");
                }
                if (ConfigureUserAccessToWMINamespaces(Environment.MachineName, userOrgroupName, wmiNamespaces, excludeFromNameSpace))
                {
                    Console.WriteLine("WinRM configuration successful!");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Enables WinRM services and configures the VDA machine as per the WinRM requirements.
        /// </summary>
        /// 
        /// <param name="userOrgroupName">
        /// Name of the user or group to which permissions need to be given to execute wim commands. Accordingly,
        /// WinRM exceptions would be entered. Though MSDN documentation recommends using the all zero SID to configure
        /// the WS-MAN Service level configuration for all users, we are configuring it for a specific user or group
        /// as Windows Task scheduler doesnt support executing tasks under a system account in non interactive mode 
        /// and we need to perform WIN RM configuration with elevated privileges in non-interactive mode.
        /// </param>
        ///  
        /// <returns>True/False based on success/failure</returns>
        private static bool EnableWinRMConfiguration(string userOrgroupName, out bool restoreLocalAccountTokenFilterPolicy)
        {
            // Stays true unless restoring the policy in the finally block fails. A failure
            // anywhere else in this method leaves it true.
            restoreLocalAccountTokenFilterPolicy = true;
            var modifiedLocalAccountTokenFilterPolicy = false;
            int? origLocalAccountTokenFilterPolicy = null;
            var localUserSidOrGroupSidString = string.Empty;
            try
            {
                if (ShouldModifyLocalAccountTokenFilterPolicy())
                {
                    Console.WriteLine("Detected that we need to modify LocalAccountTokenFilterPolicy");
                    origLocalAccountTokenFilterPolicy = GetLocalAccountTokenFilterPolicySetting();
                    if (!SetLocalAccountTokenFilterPolicy(1))
                    {
                        Console.WriteLine("Failed to modify LocalAccountTokenFilterPolicy to 1");
                        return false;
                    }
                    modifiedLocalAccountTokenFilterPolicy = true;
                }
                Console.WriteLine("Configuring WinRM exceptions...");
                // 1) Ensure we can set winrm registry value
                // 2) Enable owner user to access winrm by setting winrm rootsddl to contain user
                // 3) stop winrm
                if (userOrgroupName != null)
                {
                    // A user that cannot be resolved, or a failed root SDDL update, stops the
                    // service, firewall and listener setup.
                    if (!ConfigureWinRMUserAtServiceLevel(userOrgroupName, ref localUserSidOrGroupSidString, false))
                    {
                        return false;
                    }
                }
                //Stop winrm if running and wait with timeout
                if (Utils.StopService("WinRM", WinRMConfig.ServiceTimeout))
                {
                    var firewall = new Firewall();
                    // Enable the firewall rules for WinRM
                    if (GetWinRMVersion().Major >= 2)
                    {
                        RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WSMAN\Service");
                        // Written only for stack version 2 or later.
                        key.SetValue("http_compat_listener", 1);
                        key.Close();
                    }
                    // A major version above 5 enables the built-in rule groups. Older systems get
                    // explicit port openings instead.
                    if (System.Environment.OSVersion.Version.Major > 5) // Vista or later
                    {
                        firewall.EnableGroupRules("@FirewallAPI.dll,-30252");

                        // Only version 6.2 is matched, so a 6.3 system does not get the extra
                        // group.
                        if ((System.Environment.OSVersion.Version.Major == 6) &&
                            (System.Environment.OSVersion.Version.Minor == 2)) //Windows 8 or 8.1
                        {
                            // In case of windows 8 or 8.1, WMI queries go via
                            // MS-RPC since winrm rule will refer to a specific port 
                            // rather than a global port

                            firewall.EnableGroupRules("@FirewallAPI.dll,-30267");
                        }
                    }
                    else
                    {
                        // A port is opened only if no rule already allows it, so repeated runs do
                        // not add duplicate rules.
                        if(GetWinRMVersion().Major >=2 && !firewall.IsPortAllowed(5985))
                        { 
                            firewall.GloballyOpenPort("Windows Remote Management",
                            5985, NET_FW_SCOPE_.NET_FW_SCOPE_ALL, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP,
                            NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);
                        }
                        
                        if(!firewall.IsPortAllowed(80))
                        { 
                            firewall.GloballyOpenPort("Windows Remote Management - Compatibility Mode (HTTP-In)",
                                80, NET_FW_SCOPE_.NET_FW_SCOPE_ALL, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP,
                                NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);
                        }
                    }
                    // Create WSMan listener for the configured port on where the values are configured
                    RegistryKey wsManPortNumberRegistryKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WSMAN\Listener\*+HTTP");
                    if (wsManPortNumberRegistryKey == null)
                    {
                        Console.WriteLine("Failed to create WSMan listener");
                        return false;
                    }
                    else
                    {
                        // Stack 2.0 and later listen on 5985. Older stacks use port 80 and need
                        // the explicit enabled flag.
                        if (GetWinRMVersion().Major >= 2)
                        {
                            wsManPortNumberRegistryKey.SetValue("Port", 5985);
                        }
                        else
                        {
                            wsManPortNumberRegistryKey.SetValue("Port", 80);
                            wsManPortNumberRegistryKey.SetValue("enabled", 1);

                        }
                        wsManPortNumberRegistryKey.SetValue("uriprefix", "wsman");
                        wsManPortNumberRegistryKey.Close();
                    }
                    // Switched to automatic start so the service survives a reboot, not just this
                    // restart.
                    Utils.SetServiceStartType("WinRM",ServiceStartMode.Automatic.ToString());
                    Utils.RefreshService("WinRM");
                    if (!Utils.StartService("WinRM",WinRMConfig.ServiceTimeout))
                    {
                        Console.WriteLine("Failed to start WinRM Service");
                        return false;
                    }
                }
                else
                {
                    Console.WriteLine("Unable to stop Windows Remote Management service for re-configuration");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
            finally
            {
                // This runs on every exit path, including the early returns and caught exceptions
                // above, so the policy is put back whenever it was changed. A null original
                // deletes the value instead of writing one.
                if (modifiedLocalAccountTokenFilterPolicy && (!SetLocalAccountTokenFilterPolicy(origLocalAccountTokenFilterPolicy)))
                {
                    Console.WriteLine("Failed to restore LocalAccountTokenFilterPolicy to original setting");
                    restoreLocalAccountTokenFilterPolicy = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Handling the console and stream input/output to the executable for execution.
        /// </summary>
        /// <param name="executable">Executable to be invoked</param>
        /// <param name="args">Arguments to be passed to the executable</param>
        /// <returns>Appropriate error or success messages from the executable. Empty if successful</returns>
        private static String RunBatchProcessWithArguments(String executable, String args)
        {
            //to make sure winrm.cmd is taken from system, need to check whole file name
            var winrmCmdFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), executable);
            var process = new Process();
            //Runs the executable script file with args passed to it.
            process.StartInfo.FileName = File.Exists(winrmCmdFile) ? winrmCmdFile : executable;
            process.StartInfo.Arguments = args;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
          
            // Stdout is read in the background while stderr is read, so neither pipe can fill
            // and block the process; both are read to the end before waiting for exit.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            String error = process.StandardError.ReadToEnd();  //Error stream buffer
            String output = outputTask.Result; //Output stream buffer
            
            process.WaitForExit();
            //If successful then the execution would be 0
            if (process.HasExited)
            {
                if (process.ExitCode != 0)
                {
                    // Errors and output are returned only for a non-zero exit code. A zero exit
                    // always yields an empty string, which callers read as success.
                    return string.Format("{0}{1}{2}", error, System.Environment.NewLine, output);
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Configures the specified user/group for execution of WinRM commands 
        /// </summary>
        /// 
        /// <param name="userOrgroupName">
        /// Name of the user or group to which permissions need to be given to execute wim commands. Accordingly,
        /// WinRM exceptions would be entered. Though MSDN documentation recommends using the all zero SID to configure
        /// the WS-MAN Service level configuration for all users, we are configuring it for a specific user or group
        /// as Windows Task scheduler doesnt support executing tasks under a system account in non interactive mode 
        /// and we need to perform WIN RM configuration with elevated privileges in non-interactive mode.
        /// </param>
        /// 
        /// <param name="sLocalUserSidOrGroupSid"> 
        /// This string will be filled with the string representation of the user/group Sid when it is found. This
        /// is needed when setting permissions on the WMI namespace
        /// </param>
        /// 
        /// <returns>true/false based on the success/failure of winrm configuration for the specified user </returns>
        private static bool ConfigureWinRMUserAtServiceLevel(string userOrgroupName, ref string sLocalUserSidOrGroupSid, bool disableUser = false)
        {
            //Get the SID of the user and update it in the SDDL used to get the security descriptor of the WinRM configuration
            sLocalUserSidOrGroupSid = Utils.GetUserOrGroupSidAsString(userOrgroupName);

            // An empty SID string means the name could not be resolved. Nothing is changed in that
            // case.
            if (sLocalUserSidOrGroupSid.Length < 1)
            {
                Console.WriteLine("User/Group " + userOrgroupName + " not found");
                return false;
            }
            // Passing disableUser through lets the same call either add or remove the SID's
            // full-access entry on the service descriptor.
            string wsManConfigSDDL = Utils.GetModifiedSDDL(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\WSMAN\Service",
                AceFlags.None, AceQualifier.AccessAllowed, WinRMFullAccessMask, new SecurityIdentifier(sLocalUserSidOrGroupSid), disableUser);
            Console.WriteLine("Configuring WinRM Root SDDL...");
            //Run the winrm set command for letting winrm user execute winrm commands at within WinRM directly.
            var wincmdArgs = string.Format("{0} {1} {2}", "set", @"winrm/config/service",
                string.Format("@{{RootSDDL=\"{0}\"}}", wsManConfigSDDL));
            var winrmOutput = RunBatchProcessWithArguments("winrm.cmd", wincmdArgs);
            // Any text returned means winrm.cmd exited non-zero, so it is treated as failure.
            if (!string.IsNullOrEmpty(winrmOutput))
            {
                Console.WriteLine("Configuring WinRM Root SDDL has failed with Error...{0}", winrmOutput);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Configures specified user permissions for specified list of namespaces in the
        /// VDA machine.
        /// </summary>
        /// 
        /// <param name="machineName">Name of the machine to which the permissions needs to be set</param>
        /// 
        /// <param name="username"> 
        /// Name of the user for whom permissions should be set
        /// </param>
        /// 
        /// <param name="addToNamespaces"> 
        /// Namespaces to which user/group has to be added to
        /// </param>
        /// <param name="removeFromNamespaces">Namespaces from which user/group has to be removed</param>
        /// <returns>true/false depdending on whether the configuration of the the new user was a success or failure</returns>
        private static bool ConfigureUserAccessToWMINamespaces(string machineName, string username, string[] addToNamespaces, List<string> removeFromNamespaces)
        {
            // The ACE text is the fixed allow entry with container inherit, followed by the SID.
            var token = wmiSddlBase;
            var securityDescriptorPtr = IntPtr.Zero;
            var securityDescriptor = IntPtr.Zero;
            var securityDescriptorLength = 0;

            //Making sure we get fresh information for the Sid associated with the user
            var sidString = Utils.GetUserOrGroupSidAsString(username);
            if (sidString.Length < 1)
            {
                Console.WriteLine("User/Group " + username + " not found");
                return false;
            }
            //Creating the final SDDL string of the objct.
            token += sidString;

            // Matches every ACE in the descriptor string whose text ends with this SID, ignoring
            // case. Stripping those before appending makes a grant idempotent (repeated runs never
            // stack duplicate ACEs) and lets a revoke drop the entry without building a new one.
            Regex r = new Regex(@"(\([a-z0-9-:;]*" + sidString + @"\))", RegexOptions.IgnoreCase);

            var connectionOptions = new ConnectionOptions();
            Console.WriteLine("Enabling/Disabling WMI permissions on Machine : {0} for User : {1}...", machineName, username);

            //Add user/connection to namespaces
            foreach (var wmiNamespace in addToNamespaces)
            {
                var actualNamespace = WmiNamespace + @"\" + wmiNamespace;
                Console.WriteLine("Enabling/Disabling WMI permissions for " + actualNamespace);
                try
                {
                    var managementScope = new ManagementScope(@"\\" + machineName + @"\" + actualNamespace, connectionOptions);
                    managementScope.Connect();
                    var managementPath = new ManagementPath(actualNamespace + @":__SystemSecurity");
                    // Uses a 25-second timeout with amended qualifiers requested.
                    var objectGetOptions = new ObjectGetOptions(null, new TimeSpan(0, 0, 0, 25), true);
                    var managementClass = new ManagementClass(managementScope, managementPath, objectGetOptions);
                    try
                    {
                        ManagementBaseObject outParams = managementClass.InvokeMethod("GetSD", null, null);
                        // WMI reports GetSD and SetSD status as an unsigned integer. Zero is
                        // success.
                        if ((uint)outParams["ReturnValue"] != 0)
                        {
                            throw new Exception("GetSD Error: " + outParams["ReturnValue"]);
                        }

                        // Revision 1 is the only security descriptor revision the conversion
                        // accepts. Owner, group, DACL and SACL are all serialized, so the rebuilt
                        // descriptor keeps all four parts.
                        if (!Utils.ConvertSecurityDescriptorToStringSecurityDescriptor((byte[])outParams["SD"], 1,
                            Utils.SECURITY_INFORMATION.OWNER_SECURITY_INFORMATION | Utils.SECURITY_INFORMATION.GROUP_SECURITY_INFORMATION |
                            Utils.SECURITY_INFORMATION.DACL_SECURITY_INFORMATION | Utils.SECURITY_INFORMATION.SACL_SECURITY_INFORMATION,
                            out securityDescriptor, out securityDescriptorLength))
                        {
                            throw new Exception("ConvertSecurityDescriptorToStringSecurityDescriptor Error: " + Marshal.GetLastWin32Error());
                        }

                        var securityDescriptorAsString = Marshal.PtrToStringAuto(securityDescriptor);
                        // Order matters here. Old entries for the SID are removed first, then one
                        // fresh ACE is appended, unless this namespace is listed in
                        // removeFromNamespaces. A namespace in that list ends with no ACE for the
                        // SID.
                        securityDescriptorAsString = r.Replace(securityDescriptorAsString, "");
                        if (!removeFromNamespaces.Contains(wmiNamespace))
                            securityDescriptorAsString = securityDescriptorAsString + "(" + token + ")";

                        //ConvertStringSecurityDescriptorToSecurityDescriptor
                        if (!Utils.ConvertStringSecurityDescriptorToSecurityDescriptor(securityDescriptorAsString, 1, out securityDescriptorPtr, out securityDescriptorLength))
                        {
                            throw new Exception("ConvertStringSecurityDescriptorToSecurityDescriptor API Error: " + Marshal.GetLastWin32Error());
                        }
                        // The copy length comes from the conversion, so the byte array exactly
                        // matches the binary descriptor handed to SetSD.
                        var bret = new byte[securityDescriptorLength];
                        Marshal.Copy(securityDescriptorPtr, bret, 0, securityDescriptorLength);

                        ManagementBaseObject inParams = managementClass.GetMethodParameters("SetSD");
                        inParams["SD"] = bret;
                        outParams = managementClass.InvokeMethod("SetSD", inParams, null);

                        if ((uint)outParams["ReturnValue"] != 0)
                        {
                            throw new Exception("SetSD Error: " + outParams["ReturnValue"]);
                        }
                    }
                    catch (Exception ex)
                    {
                        //Catch any exception as this will be a fatal error for it to proceed
                        throw new Exception(ex.Message);
                    }
                    finally
                    {
                        // Disposed per namespace, whether or not the descriptor update succeeded.
                        managementClass.Dispose();
                    }
                }
                catch (ManagementException me)
                {
                    /* IF a particular namespace is invalid for the cluster type then just ignore it
                     * Exit with failure in all other cases
                     */
                    if (me.ErrorCode == ManagementStatus.InvalidNamespace)
                        Console.WriteLine(@"Ignoring Invalid Namespace {0}", actualNamespace);
                    else // fatal - stop
                    {
                        Console.WriteLine(me.Message);
                        return false;
                    }

                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return false;
                }
                finally
                {
                    // Both native buffers are freed after each namespace and reset to zero. The
                    // next iteration and this finally block then never free the same pointer
                    // twice.
                    if (securityDescriptor != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(securityDescriptor);
                        securityDescriptor = IntPtr.Zero;
                    }
                    if (securityDescriptorPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(securityDescriptorPtr);
                        securityDescriptorPtr = IntPtr.Zero;
                    }
                }
            }

            //Whether the user/group was removed from all namespaces; the same is then applied to the
            //top level groups on the system
            var adduser = addToNamespaces.Length == removeFromNamespaces.Count;

            // Configure the built-in groups and the groups used for remote WMI access
            var userGroups = new List<string>();
            userGroups.Add("S-1-5-32-558");
            userGroups.Add("S-1-5-32-573");
            var context = new PrincipalContext(ContextType.Machine);

            foreach (var groupSid in userGroups)
            {
                // Looked up by well-known SID rather than name, so the match does not depend on
                // the localized group name.
                GroupPrincipal winGroupPrincipal = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, groupSid);
                if (!Utils.AddOrRemoveUserToGroup(username, winGroupPrincipal.Name, adduser))
                {
                    Console.WriteLine("FAIL");
                    return false;
                }
            }

            // These groups are addressed by name. A failure on any group stops the method with
            // false and leaves earlier memberships as already changed.
            foreach (var groupName in new[] { "Portica SDK Users", "WinRMRemoteWMIUsers__" })
            {
                if (!Utils.AddOrRemoveUserToGroup(username, groupName, adduser))
                {
                    Console.WriteLine("FAIL");
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Checks to see if LocalAccountTokenFilterPolicy is already set or not.
        /// </summary>
        /// 
        /// <returns>A value indicating whether it should be set or not.</returns>
        public static bool ShouldModifyLocalAccountTokenFilterPolicy()
        {
            if (System.Environment.OSVersion.Version.Major > 5)
            {
                // True when the process runs as a local account on a domain-joined machine,
                // because the logon domain then equals the machine name.
                if (Utils.IsDomainJoined() && 0 == StringComparer.Ordinal.Compare(Environment.UserDomainName, Environment.MachineName))
                {
                    int? tokenFilterSetting = GetLocalAccountTokenFilterPolicySetting();
                    // Both an absent value (null) and 0 trigger the change. Only an existing 1 is
                    // left alone.
                    if (tokenFilterSetting != 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the value of LocalAccountTokenFilterPolicy.
        /// </summary>
        /// 
        /// <returns>
        /// 0, 1 or null to indicate the value.
        /// </returns>
        public static int? GetLocalAccountTokenFilterPolicySetting()
        {
            // Null when the key or value is absent. A value that is not a DWORD makes the cast
            // throw.
            return (int?)Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + WinRMConfig.localAccountTokenFilterPolicyKey, WinRMConfig.localAccountTokenFilterPolicyValueName, null);
        }

        /// <summary>
        /// Sets the value of LocalAccountTokenFilterPolicy.
        /// </summary>
        /// 
        /// <param name="setting">
        /// The value to set for LocalAccountTokenFilterPolicy, can be 0 or 1 or NULL to delete the policy.
        /// </param>
        /// 
        /// <returns>True/false indicating success/failure</returns>
        public static bool SetLocalAccountTokenFilterPolicy(int? setting)
        {
            try
            {
                // Any setting other than 0, 1 or null writes nothing and still returns true.
                if (setting == 0)
                {
                    Console.WriteLine("Setting LocalAccountTokenFilterPolicy to 0");
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + WinRMConfig.localAccountTokenFilterPolicyKey, WinRMConfig.localAccountTokenFilterPolicyValueName, 0);
                }
                else if (setting == 1)
                {
                    Console.WriteLine("Setting LocalAccountTokenFilterPolicy to 1");
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + WinRMConfig.localAccountTokenFilterPolicyKey, WinRMConfig.localAccountTokenFilterPolicyValueName, 1);
                }
                else if (!setting.HasValue)
                {
                    Console.WriteLine("Removing LocalAccountTokenFilterPolicy value");
                    using (RegistryKey localAccountTokenFilterPolicyRegKey = Registry.LocalMachine.OpenSubKey(localAccountTokenFilterPolicyKey, true))
                    {
                        if (localAccountTokenFilterPolicyRegKey != null)
                        {
                            // DeleteValue throws when the value is already gone. The catch then
                            // reports failure.
                            localAccountTokenFilterPolicyRegKey.DeleteValue(localAccountTokenFilterPolicyValueName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to modify LocalAccountTokenFilterPolicy: " + ex.Message);
                return false;
            }
            return true;
        }
        #endregion
    }
}
