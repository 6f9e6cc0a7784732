/*
 * Wraps the Windows Firewall COM interfaces from NetFwTypeLib. The older per-profile manager
 * policy authorizes programs, opens ports, enables listed services and turns on remote
 * administration. The newer policy object enables rule groups and rules by name. A registry lookup
 * supplies the name of an existing remote-assistance program entry. Every method builds its own
 * COM objects, so the class keeps no state and calls can come in any order. AuthorizeApplication,
 * GloballyOpenPort and EnableGroupRules catch failures, print them and return false.
 * FindRemoteAssistanceRuleName falls back to a default name, and the remaining methods let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using NetFwTypeLib;
using Microsoft.Win32;
using System.ServiceProcess;

namespace ConfigRemoteMgmt
{
    class Firewall
    {
        /// <summary>
        /// CLSID and ProgIDs of the firewall objects; the code builds them through their coclass
        /// interfaces (new NetFwMgr() and so on).
        /// </summary>
        const string CLSID_FIREWALL_MANAGER = "{304CE942-6E39-40D8-943A-B913C40C9CD4}";
        const string PROGID_AUTHORIZED_APPLICATION = "HNetCfg.FwAuthorizedApplication";
        const string PROGID_OPEN_PORT = "HNetCfg.FWOpenPort";
        const string PROGID_POLICY2 = "HNetCfg.FwPolicy2";

        /// <summary>
        /// Each call creates a new manager object and nothing is cached between methods. Settings
        /// changed through its CurrentProfile apply only to the profile active at that moment.
        /// </summary>
        static INetFwMgr GetFirewallManager()
        {
            return new NetFwMgr();
        }


        /// <summary>
        /// Reports only whether the firewall is on in the currently active profile; another profile
        /// may differ.
        /// </summary>
        public bool IsEnabled()
        {
            INetFwMgr m = GetFirewallManager();
            
            return (m.LocalPolicy.CurrentProfile.FirewallEnabled);

        }

        /// <summary>
        /// Builds an enabled program entry and adds it to the active profile's authorized-program
        /// list. The property assignments sit inside the try with the Add call. A rejected path,
        /// scope or IP version therefore gives false with a console message, just as a failing Add
        /// does.
        /// </summary>
        public bool AuthorizeApplication(string title, string applicationPath, NET_FW_SCOPE_ scope, NET_FW_IP_VERSION_ ipVersion)
        {
            INetFwAuthorizedApplication auth = new NetFwAuthorizedApplication();
            INetFwMgr mgr = GetFirewallManager();

            try
            {
                auth.Name = title;
                auth.ProcessImageFileName = applicationPath;
                auth.Scope = scope;
                auth.IpVersion = ipVersion;
                auth.Enabled = true;

                mgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(auth);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("AuthorizeApplication Exception: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens the port in the active profile only. A rejection of any property value or of the
        /// Add is reported as false.
        /// </summary>
        public bool GloballyOpenPort(string title, int portNo, NET_FW_SCOPE_ scope, NET_FW_IP_PROTOCOL_ protocol, NET_FW_IP_VERSION_ ipVersion)
        {
            INetFwOpenPort objectPort = new NetFwOpenPort();
            INetFwMgr mgr = GetFirewallManager();

            try
            {
                objectPort.Name = title;
                objectPort.Port = portNo;
                objectPort.Scope = scope;
                objectPort.Protocol = protocol;
                objectPort.IpVersion = ipVersion;

                mgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(objectPort);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("GloballyOpenPort Exception: " + ex.Message);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Enables every rule in the newer policy whose Name begins with ruleName, using a
        /// case-sensitive prefix match. For example, "Remote" would enable both a "Remote Desktop"
        /// and a "Remote Assistance" rule. Nothing is returned and no exception is caught.
        /// </summary>
        public void EnableRules(string ruleName)
        {
            INetFwMgr m = GetFirewallManager();
            INetFwPolicy2 _netFwPolicy2 = new NetFwPolicy2();

            INetFwRules _rules = _netFwPolicy2.Rules;

            foreach (INetFwRule _existingRule in _rules)
            {
                if ((bool)(_existingRule.Name.StartsWith(ruleName)))
                    _existingRule.Enabled = true;
            }

        }

        /// <summary>
        /// The ALL profile mask turns the named group on in every profile at once, unlike the
        /// manager-based methods that touch only the active profile.
        /// </summary>
        public bool EnableGroupRules(string groupName)
        {
            INetFwPolicy2 _netFwPolicy2 = new NetFwPolicy2();

            try
            {
                _netFwPolicy2.EnableRuleGroup(
                    (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL, groupName, true);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("EnableGroupRules Exception: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Enables every service entry in the active profile whose Name equals name exactly, with
        /// case counting. Returns true if at least one matched; an unknown name or an empty list
        /// gives false.
        /// </summary>
        public bool AuthorizeService(string name)
        {
            bool fRet = false;
            INetFwMgr m = GetFirewallManager();

            foreach (INetFwService service in m.LocalPolicy.CurrentProfile.Services)
            {
                if (service.Name == name)
                {
                    service.Enabled = true;
                    fRet = true;
                }
            }
            return fRet;

        }

        /// <summary>
        /// Queries TCP on the given port for any IP version, with no program path or local address.
        /// The first out value arrives as an object and is cast to bool as the result.
        /// </summary>
        public bool IsPortAllowed(int port)
        {

            object autoObj = false;
            object notAllowedObj = false;
            INetFwMgr m = GetFirewallManager();

            m.IsPortAllowed(null, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY, port, null, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP, out autoObj, out notAllowedObj);

            return (bool)(autoObj);
        }

        /// <summary>
        /// Always returns true, so a failure shows only as an exception from the property
        /// assignment.
        /// </summary>
        public bool EnableRemoteAdministration()
        {
            INetFwMgr m = GetFirewallManager();
            m.LocalPolicy.CurrentProfile.RemoteAdminSettings.Enabled = true;
            return true;
        }

        /// <summary>
        /// Looks for the remote-assistance program in the domain profile's authorized-program list.
        /// It tries the unexpanded %windir% path first, then the expanded system-directory path,
        /// and keeps the text after the entry's last colon. If the key or both values are absent,
        /// or reading throws, the default "Remote Assistance" is returned.
        /// </summary>
        public string FindRemoteAssistanceRuleName()
        {
            string RAappPath = null;
            string RegKeyPath = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\DomainProfile\AuthorizedApplications\List";
            string ruleName = @"Remote Assistance";
            try
            {
                using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(RegKeyPath))
                {
                    if (regkey != null)
                    {
                        string value = @"%windir%\system32\sessmgr.exe";
                        RAappPath = (string)regkey.GetValue(value);
                        if (RAappPath == null)
                            RAappPath = (string)regkey.GetValue(Environment.SystemDirectory + @"\sessmgr.exe");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("FindRemoteAssistanceRuleName Exception: " + ex.Message);
            }

            if (RAappPath != null)
            {
                // Example: a value of "a:b:Help Tool" yields "Help Tool"; a value with no colon
                // keeps the default name.
                int colonIndex = RAappPath.LastIndexOf(':');
                if (colonIndex != -1)
                    ruleName = RAappPath.Substring(colonIndex + 1);
            }

            return ruleName;
        }



    }
}
