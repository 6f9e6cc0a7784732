/*
 * Turns on Remote Assistance for the local machine in three stages. First it writes policy values
 * to the registry, under a key chosen by OS major version. On major version 6 and above it then
 * adds Administrators entries to the launch and access permissions stored for the AppID in
 * raServerGuidString. Finally, only if the firewall service runs and the firewall is on, it opens
 * the firewall. Newer systems get a rule group; older ones get program, port and
 * remote-administration exceptions. Configure returns false when the registry stage fails or a
 * later step throws, and the firewall calls' own return values are not checked.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using NetFwTypeLib;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ConfigRemoteMgmt
{
    class RAConfig
    {
        /// <summary>
        /// AppID name without braces; SetDComPermissions adds the braces when it builds the
        /// HKEY_CLASSES_ROOT\AppID path.
        /// </summary>
        static string raServerGuidString= "F8FD03A6-DDD9-4C1B-84EE-58159476A0D7";
        /// <summary>
        /// This mask and the next are passed unchanged as the access masks of the launch ACE and
        /// the access ACE respectively.
        /// </summary>
        static int remoteLaunchAndActivationMask = 21;
        static int remoteAccessMask = 5;
        /// <summary>
        /// The well-known local Administrators group SID; a builtin account needs no domain SID,
        /// hence null.
        /// </summary>
        static SecurityIdentifier builtinAdministratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        /// <summary>
        /// An int value is stored as a REG_DWORD, which is the type every entry in the policy
        /// dictionaries supplies.
        /// </summary>
        static void SetRegistryValue(RegistryKey registryKey, string key, object value)
        {
            registryKey.SetValue(key, value);
        }

        /// <summary>
        /// Picks the key and value set by OS major version. Above 5 it uses the Remote Assistance
        /// control key with seven values; otherwise it uses the Terminal Server key with three.
        /// CreateSubKey opens the key writable, creating it if needed. It sits outside any try, so
        /// an access error there propagates through Configure to Main.
        /// </summary>
        static bool SetRAPolicies()
        {
            bool fRetVal = false;
            Dictionary<string, int> policyDictionary;
            RegistryKey raRegKey;
            if (Environment.OSVersion.Version.Major > 5) // for Windows Vista and above
            {
                raRegKey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Remote Assistance");

                policyDictionary = new Dictionary<string, int>();
                policyDictionary.Add("fAllowFullControl", 1);

                policyDictionary.Add("fAllowToGetHelp", 1);

                policyDictionary.Add("fAllowUnsolicited", 1);

                policyDictionary.Add("fAllowUnsolicitedFullControl", 1);

                // Disables sending Remote Assistance invitations using email clients that support Mailto
                policyDictionary.Add("fUseMailto", 0);

                // Configures the maximum amount of time the Remote Assistance invitations remain open
                policyDictionary.Add("MaxTicketExpiry", 1);

                // Specifies the units used for the Configure Maximum Ticket Time policy. This value is only used if Configure Maximum Ticket Time is configured.
                policyDictionary.Add("MaxTicketExpiryUnits", 1);
            }
            else  // Windows XP and windows server 2003
            {
                raRegKey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server");

                policyDictionary = new Dictionary<string, int> {
                    { "AllowTSConnections", 1 },
                    { "fDenyTSConnections", 0 },
                    { "fAllowToGetHelp", 1 },
                };
            }

            // Values are written one at a time. On the first access failure the key is closed and
            // false returned, and earlier values stay written. Other exception types are not
            // caught here.
            if (raRegKey != null)
            {
                foreach (KeyValuePair<string, int> kvp in policyDictionary)
                {
                    try
                    {
                        SetRegistryValue(raRegKey, kvp.Key, kvp.Value);
                    }
                    catch (System.UnauthorizedAccessException usrAccessEx)
                    {
                        Console.WriteLine(usrAccessEx.Message);
                        raRegKey.Close();
                        return false;
                    }
                }
                fRetVal = true;
                raRegKey.Close();
            }
            else
            {
                Console.WriteLine("Could not open RA registry key");
            }

            return fRetVal;
        }

        /// <summary>
        /// Each call reads the current binary descriptor from the AppID, inserts one allow ACE for
        /// Administrators at the front of its DACL and writes it back. Launch permissions are
        /// handled first, then access permissions. Repeating the call inserts another ACE each
        /// time.
        /// </summary>
        static void SetRADComPermissions()
        {
            Utils.SetDComPermissions(raServerGuidString, "LaunchPermission", AceFlags.None, AceQualifier.AccessAllowed, remoteLaunchAndActivationMask, builtinAdministratorsSid);
            Utils.SetDComPermissions(raServerGuidString, "AccessPermission", AceFlags.None, AceQualifier.AccessAllowed, remoteAccessMask, builtinAdministratorsSid);
        }

        /// <summary>
        /// SetRAPolicies runs outside the try, so its exceptions leave Configure. A false result
        /// from it is recorded, but the DCOM and firewall steps still run.
        /// </summary>
        public static bool Configure()
        {
            bool all = true;

            if (!SetRAPolicies())
                all = false;

            Firewall firewall = new Firewall();

            try
            {
                if (Environment.OSVersion.Version.Major > 5) // Windows Vista and above
                {
                    SetRADComPermissions();
                }

                // Status is read on the local machine. A service name that does not exist makes
                // Status throw, and the catch turns that into a false result.
                ServiceController sc = new ServiceController();
                sc.MachineName = Environment.MachineName;
                // Only versions 5.1 and 5.2 use the older service name; every other version, 5.0
                // included, uses MpsSvc.
                if ((Environment.OSVersion.Version.Major == 5) && ((Environment.OSVersion.Version.Minor == 1) || (Environment.OSVersion.Version.Minor == 2)))
                    sc.ServiceName = @"sharedaccess"; // firewall service name with Windows XP and Windows Server 2003
                else
                    sc.ServiceName = @"MpsSvc";       // firewall service name with Windows Vista and   Server 2008

                // Compares the enum name, so any state other than Running, StartPending included,
                // skips the firewall steps without failing Configure.
                if (sc.Status.ToString() == "Running")
                {
                    Console.WriteLine("firewall service is Running");
                    if (firewall.IsEnabled())
                    {
                        if (Environment.OSVersion.Version.Major > 5) // Windows Vista and above
                        {
                            // One call enables the whole group in every profile; its boolean
                            // result is ignored.
                            firewall.EnableGroupRules(@"@FirewallAPI.dll,-33002");
                        }
                        else // XP, Server 2003
                        {
                            // On older systems the program entries, the port and remote
                            // administration are added to the active profile only, and each call's
                            // result is ignored. The first entry's name comes from the registry
                            // lookup, or the default when none is found. The helpsvc path is
                            // passed with %systemroot% unexpanded.
                            firewall.AuthorizeApplication(firewall.FindRemoteAssistanceRuleName(),
                                                                        Environment.SystemDirectory + @"\sessmgr.exe",
                                                                        NET_FW_SCOPE_.NET_FW_SCOPE_ALL,
                                                                        NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);

                            firewall.AuthorizeApplication("Helpsvc",
                                                                        @"%systemroot%\PCHEALTH\HELPCTR\Binaries\helpsvc.exe",
                                                                        NET_FW_SCOPE_.NET_FW_SCOPE_ALL,
                                                                        NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);

                            firewall.GloballyOpenPort("TCP 135",
                                                                        135,
                                                                        NET_FW_SCOPE_.NET_FW_SCOPE_ALL,
                                                                        NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP,
                                                                        NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);

                            firewall.EnableRemoteAdministration();
                        }
                    }
                    else
                    {
                        Console.WriteLine("Firewall is not enabled");
                    }

                }
                else
                {
                    Console.WriteLine("firewall service is Not Running ");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                all = false;
            }

            // Skipping the firewall because the service is stopped or the firewall is off still
            // counts as success here.
            if (all)
            {
                Console.WriteLine("RA configuration successful");
            }

            return all;
        }
 
    }
}
