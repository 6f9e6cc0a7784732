// Stand-in for the Windows Firewall COM type library (HNetCfg.FwMgr, HNetCfg.FwPolicy2,
// HNetCfg.FwAuthorizedApplication, HNetCfg.FWOpenPort). Under Mono there is no COM, so each coclass
// interface names a managed class: `new NetFwMgr()` builds it. All objects share one in-process
// firewall (Store) that keeps the rules, open ports, applications and services, and answers the
// checks from them. Only the members the callers use are here. The firewall's service, MpsSvc, is entered in
// Mono's registry by Store.RegisterService, which the service-manager stand-in (stubs/System.ServiceProcess)
// calls for each controller it makes, so that the firewall counts as installed and running there.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace NetFwTypeLib
{
    public enum NET_FW_SCOPE_ { NET_FW_SCOPE_ALL = 0 }

    public enum NET_FW_IP_VERSION_ { NET_FW_IP_VERSION_ANY = 2 }

    public enum NET_FW_IP_PROTOCOL_ { NET_FW_IP_PROTOCOL_TCP = 6 }

    public enum NET_FW_PROFILE_TYPE2_ { NET_FW_PROFILE2_ALL = 0x7FFFFFFF }

    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
        void IsPortAllowed(string imageFileName, NET_FW_IP_VERSION_ ipVersion, int portNumber, string localAddress, NET_FW_IP_PROTOCOL_ ipProtocol, out object allowed, out object restricted);
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    public interface INetFwProfile
    {
        bool FirewallEnabled { get; }
        INetFwAuthorizedApplications AuthorizedApplications { get; }
        INetFwOpenPorts GloballyOpenPorts { get; }
        INetFwServices Services { get; }
        INetFwRemoteAdminSettings RemoteAdminSettings { get; }
    }

    public interface INetFwAuthorizedApplication
    {
        string Name { get; set; }
        string ProcessImageFileName { get; set; }
        NET_FW_SCOPE_ Scope { get; set; }
        NET_FW_IP_VERSION_ IpVersion { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwAuthorizedApplications : IEnumerable
    {
        void Add(INetFwAuthorizedApplication app);
        void Remove(string imageFileName);
    }

    public interface INetFwOpenPort
    {
        string Name { get; set; }
        int Port { get; set; }
        NET_FW_SCOPE_ Scope { get; set; }
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }
        NET_FW_IP_VERSION_ IpVersion { get; set; }
    }

    public interface INetFwOpenPorts : IEnumerable
    {
        void Add(INetFwOpenPort port);
        void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol);
    }

    public interface INetFwService
    {
        string Name { get; }
        bool Enabled { get; set; }
    }

    public interface INetFwServices : IEnumerable { }

    public interface INetFwRemoteAdminSettings
    {
        bool Enabled { get; set; }
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        string Grouping { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwRules : IEnumerable { }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
        void EnableRuleGroup(int profileTypesBitmask, string group, bool enable);
    }

    [ComImport, Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2"), CoClass(typeof(NetFwMgrClass))]
    public interface NetFwMgr : INetFwMgr { }

    [ComImport, Guid("98325047-C671-4174-8D81-DEFCD3F03186"), CoClass(typeof(NetFwPolicy2Class))]
    public interface NetFwPolicy2 : INetFwPolicy2 { }

    [ComImport, Guid("B5E64FFA-C2C5-444E-A301-FB5E00018050"), CoClass(typeof(NetFwAuthorizedApplicationClass))]
    public interface NetFwAuthorizedApplication : INetFwAuthorizedApplication { }

    [ComImport, Guid("E0483BA0-47FF-4D9C-A6D6-7741D0B195F7"), CoClass(typeof(NetFwOpenPortClass))]
    public interface NetFwOpenPort : INetFwOpenPort { }

    /// <summary>
    /// The firewall of this process: what the code added. It starts on, with no rules or services
    /// (Windows' built-in rule groups are not made up here); a host may put them in.
    /// </summary>
    public static class Store
    {
        public static bool FirewallEnabled = true;
        public static bool RemoteAdminEnabled;
        public static readonly List<INetFwAuthorizedApplication> Applications = new List<INetFwAuthorizedApplication>();
        public static readonly List<INetFwOpenPort> Ports = new List<INetFwOpenPort>();
        public static readonly List<INetFwService> Services = new List<INetFwService>();
        public static readonly List<INetFwRule> Rules = new List<INetFwRule>();

        /// <summary>Enters the firewall's service under the services key, automatic start (2), if absent (no Start value).</summary>
        public static void RegisterService()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\MpsSvc"))
            {
                if (key.GetValue("Start") == null)
                    key.SetValue("Start", 2);
            }
        }
    }

    internal class Items<T> : IEnumerable
    {
        private readonly List<T> list;
        internal Items(List<T> list) { this.list = list; }
        public void Add(T item) { list.Add(item); }
        public IEnumerator GetEnumerator() { return list.ToList().GetEnumerator(); }
    }

    internal class Applications : Items<INetFwAuthorizedApplication>, INetFwAuthorizedApplications
    {
        internal Applications() : base(Store.Applications) { }
        public void Remove(string imageFileName) { Store.Applications.RemoveAll(a => string.Equals(a.ProcessImageFileName, imageFileName, System.StringComparison.OrdinalIgnoreCase)); }
    }

    internal class Ports : Items<INetFwOpenPort>, INetFwOpenPorts
    {
        internal Ports() : base(Store.Ports) { }
        public void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol) { Store.Ports.RemoveAll(p => p.Port == portNumber && p.Protocol == ipProtocol); }
    }
    internal class Services : Items<INetFwService>, INetFwServices { internal Services() : base(Store.Services) { } }
    internal class Rules : Items<INetFwRule>, INetFwRules { internal Rules() : base(Store.Rules) { } }

    public class NetFwMgrClass : NetFwMgr, INetFwPolicy, INetFwProfile, INetFwRemoteAdminSettings
    {
        public INetFwPolicy LocalPolicy { get { return this; } }
        public INetFwProfile CurrentProfile { get { return this; } }
        /// <summary>
        /// PowerShell-free note aside, the property is read-only here and reads the one shared
        /// Store flag, whereas the Windows profile's FirewallEnabled can also be set.
        /// </summary>
        public bool FirewallEnabled { get { return Store.FirewallEnabled; } }
        public INetFwAuthorizedApplications AuthorizedApplications { get { return new Applications(); } }
        public INetFwOpenPorts GloballyOpenPorts { get { return new Ports(); } }
        public INetFwServices Services { get { return new Services(); } }
        public INetFwRemoteAdminSettings RemoteAdminSettings { get { return this; } }
        public bool Enabled { get { return Store.RemoteAdminEnabled; } set { Store.RemoteAdminEnabled = value; } }

        /// <summary>
        /// Only globally opened ports are consulted, matched on number and protocol. The image
        /// name, IP version and local address are ignored, and restricted is always false. Windows'
        /// check also weighs the application named by imageFileName.
        /// </summary>
        public void IsPortAllowed(string imageFileName, NET_FW_IP_VERSION_ ipVersion, int portNumber, string localAddress, NET_FW_IP_PROTOCOL_ ipProtocol, out object allowed, out object restricted)
        {
            allowed = Store.Ports.Any(p => p.Port == portNumber && p.Protocol == ipProtocol);
            restricted = false;
        }
    }

    public class NetFwPolicy2Class : NetFwPolicy2
    {
        public INetFwRules Rules { get { return new Rules(); } }

        /// <summary>
        /// profileTypesBitmask is ignored, so every rule whose Grouping equals the group exactly is
        /// switched, whatever profiles the caller asked for.
        /// </summary>
        public void EnableRuleGroup(int profileTypesBitmask, string group, bool enable)
        {
            foreach (INetFwRule rule in Store.Rules.Where(r => r.Grouping == group))
                rule.Enabled = enable;
        }
    }

    public class NetFwAuthorizedApplicationClass : NetFwAuthorizedApplication
    {
        public string Name { get; set; }
        public string ProcessImageFileName { get; set; }
        public NET_FW_SCOPE_ Scope { get; set; }
        public NET_FW_IP_VERSION_ IpVersion { get; set; }
        public bool Enabled { get; set; }
    }

    public class NetFwOpenPortClass : NetFwOpenPort
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public NET_FW_SCOPE_ Scope { get; set; }
        public NET_FW_IP_PROTOCOL_ Protocol { get; set; }
        public NET_FW_IP_VERSION_ IpVersion { get; set; }
    }
}
