/*
 * Reads telemetry sessions stored as folders under the common application data directory and turns
 * one session into a JSON string. GetSessionDirs lists the session folders. GetSessionBundle reads
 * a session's summary file and, for levels other than 0 and 1, its reboot event files and MSI
 * events file. ConvertBundle then maps that bundle onto a SessionContract and serializes it. All
 * file reads go through one static lock shared by every instance, and most lookup or read failures
 * come back as null instead of exceptions.
 */
using Obrotro.MetaInstaller.Analytics.ColdFire;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Obrotro.MetaInstaller.Core.Telemetry.Engine;

namespace Obrotro.MetaInstaller.Analytics.ColdFire
{
    public class DataParser : ITelemetryParser
    {
        private const string TelemetryFolder = "metainstaller.tmd\\";
        /// <summary>
        /// Static, so reads from separate parser instances are serialized against each other as
        /// well.
        /// </summary>
        private static readonly object lockObject = new Object();
        private const string RebootFileName = "_reboot-event.json";
        private const string RebootEventFilePrefix = "reboot_#";
        private const string MSIEventFilePrefix = "msi_events_";

        /// <summary>
        /// Filter
        /// </summary>
        public string SessionsFilter { get { return "tmd.*"; } }
        
        /// <summary>
        /// Base location
        /// </summary>
        private static string MetainstallerBaseFolder {
            // The trailing backslash lets Path.Combine in Location append TelemetryFolder
            // directly.
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Obrotro\\CTQs\\"; }
        }

        /// <summary>
        /// Base and Telemetry location
        /// </summary>
        public string Location { get { return Path.Combine(MetainstallerBaseFolder, TelemetryFolder); } }
        
        /// <summary>
        /// Get Last Successful Folder
        /// </summary>
        public string GetLastSessionDir() { return null; }

        /// <summary>
        /// Return the list of sessions
        /// </summary>
        public string[] GetSessionDirs()
        {
            // Null means either a missing root folder or a failed enumeration, so callers must
            // null-check and cannot tell the two apart.
            try
            {
                if (Directory.Exists(this.Location))
                {
                    // Only direct children whose names start with "tmd." match, for example
                    // "tmd.abc".
                    return Directory.GetDirectories(this.Location, SessionsFilter, SearchOption.TopDirectoryOnly);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Matches files such as "reboot_#1.json" in the session folder.
        /// </summary>
        private string[] GetRebootNames(string folder) { return GetEventNames(folder, RebootEventFilePrefix, ".json"); }
        private string[] GetMsiEvents(string folder) { return GetEventNames(folder, MSIEventFilePrefix, ".json"); }
        /// <summary>
        /// The search pattern is prefix + "*" + extension, so the defaults give "*.json"; an
        /// invalid or missing folder yields null.
        /// </summary>
        public string[] GetEventNames(string folder, string eventprefix = "", string extension = ".json")
        {
            try
            {
                return Directory.GetFiles(folder, eventprefix + "*" + extension, SearchOption.TopDirectoryOnly);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// There is no catch here, so a missing or malformed session file throws up to
        /// GetSessionBundle, which then returns null.
        /// </summary>
        private SessionData GetSessionData(string fileName)
        {
            lock (lockObject)
            {
                return JsonSerialiser.ToObject<SessionData>(File.ReadAllText(fileName));
            }
        }

        /// <summary>
        /// The delegate chooses which files to read; a file that cannot be read or parsed is
        /// skipped, so the list holds only events that deserialized.
        /// </summary>
        private List<T> GetEvents<T>(string folder, GetEventsDelegate getEventsHandler)
        {
            if (string.IsNullOrEmpty(folder)) { return null; }
            List<T> eventList = new List<T>();
            lock (lockObject)
            {
                string[] eventNames = getEventsHandler.Invoke(folder);
                foreach (string file in eventNames)
                {
                    try
                    {
                        string json = File.ReadAllText(file);
                        eventList.Add(JsonSerialiser.ToObject<T>(json));
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            return eventList;
        }

        /// <summary>
        /// A missing file or bad JSON gives null; GetSessionBundle replaces that with an empty
        /// list.
        /// </summary>
        private List<MsiEvent> GetMsiEventsList(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) { return null; }
            lock (lockObject)
            {
                try
                {
                    if (File.Exists(fileName))
                    {
                        return new List<MsiEvent>(JsonSerialiser.ToObject<List<MsiEvent>>(File.ReadAllText(fileName)));
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }


        /// <summary>
        /// Levels 0 and 1 read only the session file; any other level, including negative ones,
        /// also loads reboots and MSI events.
        /// </summary>
        public string GetSessionBundle<T>(string folder, int level = 2)
        {
            // For folder "...\tmd.abc", name is "abc", so the files read are "session_abc.json"
            // and "msi_events_abc.json".
            string name = Path.GetFileName(folder).Substring(4); //removing 'tmd.'
            DataBundle eventBundle = new DataBundle();
            try
            {
                eventBundle.session = GetSessionData(Path.Combine(folder, "session_" + name + ".json"));
                switch (level)
                {
                    case 0:
                    case 1:
                        break;
                    default:
                        eventBundle.reboots = GetEvents<EventCore>(folder, GetRebootNames).Cast<object>().ToList<object>();
                        // A session without package events has no MSI events file (081 writes none for an empty list).
                        eventBundle.pkgEvents = (GetMsiEventsList(Path.Combine(folder, MSIEventFilePrefix + name + ".json")) ?? new List<MsiEvent>()).Cast<object>().ToList<object>();
                        break;
                }
                // The same level must reach ConvertBundle, because its default branch uses the
                // reboot and event lists that only the default branch above fills.
                return ConvertBundle(eventBundle, level);
            }
            catch (Exception)
            {
                // Any failure while reading or converting makes the whole bundle null.
                return null;
            }
        }

        public string ConvertBundle(DataBundle pkg, int level)
        {
            SessionContract sc = new SessionContract((SessionData)pkg.session);
            switch (level)
            {
                case 0:
                    // Level 0 shrinks the contract before serialization; level 1 keeps it as
                    // constructed without event lists.
                    sc.Minimize();
                    break;
                case 1:
                    break;
                default:
                    // Each stored object is cast to the contract's element type when it is copied
                    // into the contract.
                    sc.RebootList = pkg.reboots.Cast<RebootEvent>().ToList<RebootEvent>();
                    sc.EventList = pkg.pkgEvents.Cast<PkgEvent>().ToList<PkgEvent>();
                    break;
            }
            return JsonSerialiser.ToJson(sc);
        }
    }
}
