// Stand-in for the App-V client's own state (what its cmdlets change): publishing servers, packages, connection
// groups and client settings, kept in ~/.mono/appv/AppVClient.xml so that every process here sees the same client;
// each script run is appended to ~/.mono/appv/scripts.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace AppVClientStandIn
{
    public class ClientState
    {
        public List<PublishingServer> PublishingServers = new List<PublishingServer>();
        public List<ClientPackage> Packages = new List<ClientPackage>();
        public List<ConnectionGroup> ConnectionGroups = new List<ConnectionGroup>();
        public List<ConfigurationSetting> Configuration = new List<ConfigurationSetting>();

        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono", "appv"); }
        }

        private static string StateFile
        {
            get { return Path.Combine(Folder, "AppVClient.xml"); }
        }

        public static string ScriptLog
        {
            get { return Path.Combine(Folder, "scripts.log"); }
        }

        /// <summary>A client as installed: no servers, packages or groups; its packages go under ~/.mono/appv/App-V.</summary>
        private static ClientState Installed()
        {
            var state = new ClientState();
            // The real App-V client's default installation root lies under %ProgramData%, while
            // here the root is kept in the current user's profile.
            state.Configuration.Add(new ConfigurationSetting { Name = "PackageInstallationRoot", Value = Path.Combine(Folder, "App-V") });
            return state;
        }

        /// <summary>The folder of an added package, named as the code that looks for it joins the names.</summary>
        internal string PackageFolder(ClientPackage package)
        {
            var root = Configuration.First(c => c.Name == "PackageInstallationRoot").Value;
            return Path.Combine(Environment.ExpandEnvironmentVariables(root), package.PackageId + "\\" + package.VersionId);
        }

        public static ClientState Load()
        {
            if (!File.Exists(StateFile))
                return Installed();
            using (var reader = File.OpenText(StateFile))
            {
                var state = (ClientState)new XmlSerializer(typeof(ClientState)).Deserialize(reader);
                state.ConnectionGroups.ForEach(g => g.Owner = state);
                return state;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            // Written aside and put in place in one step: Load, in another process, takes no lock.
            using (var writer = File.CreateText(StateFile + ".new"))
                new XmlSerializer(typeof(ClientState)).Serialize(writer, this);
            if (File.Exists(StateFile))
                File.Replace(StateFile + ".new", StateFile, null);
            else
                File.Move(StateFile + ".new", StateFile);
        }

        /// <summary>Puts the client back as installed, with no scripts logged.</summary>
        public static void Reset()
        {
            Directory.CreateDirectory(Folder);
            using (AcquireLock())
            {
                if (Directory.Exists(Path.Combine(Folder, "App-V")))
                    Directory.Delete(Path.Combine(Folder, "App-V"), true);
                Installed().Save();
                File.Delete(ScriptLog);
            }
        }

        /// <summary>Runs a change on the state under a lock that other processes respect, and saves it.</summary>
        internal static T Change<T>(Func<ClientState, T> change)
        {
            Directory.CreateDirectory(Folder);
            using (AcquireLock())
            {
                var state = Load();
                var result = change(state);
                state.Save();
                return result;
            }
        }

        internal static void Change(Action<ClientState> change)
        {
            Change(state => { change(state); return 0; });
        }

        internal static void Record(string script)
        {
            Directory.CreateDirectory(Folder);
            using (AcquireLock())
                File.AppendAllText(ScriptLog, script.TrimEnd() + Environment.NewLine);
        }

        private static FileStream AcquireLock()
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(Path.Combine(Folder, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < 200)
                {
                    Thread.Sleep(25);
                }
            }
        }
    }

    public class PublishingServer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string URL { get; set; }
        public bool SetByGroupPolicy { get; set; }
        public bool GlobalRefreshEnabled { get; set; }
        public bool GlobalRefreshOnLogon { get; set; }
        public int GlobalRefreshInterval { get; set; }
        public string GlobalRefreshIntervalUnit { get; set; } = "Day";
        public bool UserRefreshEnabled { get; set; }
        public bool UserRefreshOnLogon { get; set; }
        public int UserRefreshInterval { get; set; }
        public string UserRefreshIntervalUnit { get; set; } = "Day";

        public override string ToString()
        {
            return Name;
        }
    }

    public class ClientPackage
    {
        public Guid PackageId { get; set; }
        public Guid VersionId { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Path { get; set; }
        public string DynamicDeploymentConfiguration { get; set; }
        public bool IsPublishedGlobally { get; set; }
        public bool IsPublishedToUser { get; set; }
        public bool InUse { get; set; }
        public bool InUseByCurrentUser { get; set; }
        public bool UserPending { get; set; }
        public bool GlobalPending { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class PackageReference
    {
        public Guid PackageId { get; set; }
        public string VersionId { get; set; }
        public bool IsOptional { get; set; }
    }

    public class ConnectionGroup
    {
        public Guid GroupId { get; set; }
        public Guid VersionId { get; set; }
        public string Name { get; set; }
        public int Priority { get; set; }
        public bool IsEnabledGlobally { get; set; }
        public bool IsEnabledToUser { get; set; }
        public bool InUse { get; set; }
        public bool InUseByCurrentUser { get; set; }
        public bool UserPending { get; set; }
        public bool GlobalPending { get; set; }
        public int PercentLoaded { get; set; }
        public List<PackageReference> Packages { get; set; } = new List<PackageReference>();

        [XmlIgnore]
        internal ClientState Owner;

        /// <summary>The client's packages that the group holds ("*" takes any version of a package).</summary>
        public ClientPackage[] GetPackages()
        {
            return Packages.SelectMany(r => Owner.Packages.Where(p => p.PackageId == r.PackageId
                && (r.VersionId == "*" || Guid.TryParse(r.VersionId, out var v) && v == p.VersionId))).ToArray();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class ConfigurationSetting
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
