/*
 * Keeps one in-memory record of the setup run's telemetry under a lock and rewrites its session
 * JSON file after every change, so the file always holds the latest state. StartSession must come
 * first: until it runs, and again after Close, the session record is null and every method that
 * touches it returns without doing anything. Package events are kept apart, in PkgEventsList, and
 * are written to disk only at Close. Reboots each add a numbered file, and Close fills in the
 * run's final details, saves everything and then starts the upload.
 */
namespace Obrotro.MetaInstaller.Analytics
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Telemetry of the setup run.
    /// </summary>
    public static class Session
    {
        /// <summary>
        /// The telemetry session of one setup run. It writes the session folder DefaultContext.TelemetryRoot\tmd.&lt;id&gt;:
        /// session_&lt;id&gt;.json (SessionCoreDC), reboot_#&lt;n&gt;.json (RebootEvent) and msi_events_&lt;id&gt;.json (the PkgEvents),
        /// the files that the uploader (013's DataParser) packs; on Close it starts the uploader.
        /// </summary>
        public static class Controller
        {
            /// <summary>
            /// Guards the session record and its file writes; the package-event methods do not take
            /// it.
            /// </summary>
            private static readonly object lockObject = new object();
            private static SessionCoreDC session;

            /// <summary>
            /// Made once per process, so every file name and the folder of one run share this id.
            /// </summary>
            public static Guid SessionGuid { get; private set; } = Guid.NewGuid();

            public static Guid MachineGuid { get; set; }

            private static string Name => SessionGuid.ToString("D");

            private static string SessionFolder => Path.Combine(DefaultContext.TelemetryRoot, "tmd." + Name);

            /// <summary>
            /// Replaces any record already open, which resets its counts, including RebootCount;
            /// the immediate Save makes the session file exist from the start.
            /// </summary>
            public static void StartSession()
            {
                lock (lockObject)
                {
                    session = new SessionCoreDC
                    {
                        Sid = SessionGuid,
                        SessionStart = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                        ApplicationType = MetaInstallerApplication.ApplicationType.ToString(),
                        Language = CultureInfo.CurrentUICulture.Name
                    };
                    Save();
                }
            }

            public static void GetComponentGroups(ICollection<IInstallableComponentGroup> componentGroups)
            {
                lock (lockObject)
                {
                    if (session != null)
                    {
                        session.ComponentGroupsCount = componentGroups.Count;
                        Save();
                    }
                }
            }

            /// <summary>
            /// The event is added to the list even when no session is open; it stays open until a
            /// ClosePkgEvent call.
            /// </summary>
            public static PkgEvent NewPkgEvent(string stage, string action, string package)
            {
                var pkgEvent = new PkgEvent(stage, action, package, SessionGuid);
                PkgEventsList.Add(pkgEvent);
                return pkgEvent;
            }

            /// <summary>
            /// A package event that is over as it is recorded.
            /// </summary>
            public static void AddPkgEvent(string stage, string action, string package, int returnCode, string statusText, bool bSuccess)
            {
                ClosePkgEvent(NewPkgEvent(stage, action, package), returnCode, statusText, bSuccess);
            }

            public static void ClosePkgEvent(PkgEvent pkgEvent, int returnCode, string statusText = null, bool? bSuccess = null)
            {
                if (pkgEvent == null)
                {
                    return;
                }

                // With no explicit flag only 0 counts as success; a returnCode of 3010 and a null
                // bSuccess gives Succeeded false.
                pkgEvent.Succeeded = bSuccess ?? returnCode == 0;
                pkgEvent.Close(returnCode, statusText);
            }

            public static void ClosePkgEvent(PkgEvent pkgEvent, string statusText, bool bSuccess = true)
            {
                if (pkgEvent == null)
                {
                    return;
                }

                pkgEvent.Succeeded = bSuccess;
                pkgEvent.Close(statusText);
            }

            /// <summary>
            /// Records the result reached at the given step of the run.
            /// </summary>
            public static void SetResult(InstallResult result, int step)
            {
                lock (lockObject)
                {
                    if (session != null)
                    {
                        session.InstallResult = result.ToString("G");
                        Save();
                    }
                }
            }

            public static void SaveToResumeAfterReboot(InstallResult result)
            {
                lock (lockObject)
                {
                    if (session == null)
                    {
                        return;
                    }

                    // Incremented before the name is built, so the first reboot writes
                    // reboot_#1.json and the second reboot_#2.json.
                    session.RebootCount++;
                    var rebootEvent = new RebootEvent(SessionGuid, result);
                    rebootEvent.Close();
                    rebootEvent.Save(Path.Combine(SessionFolder, "reboot_#" + session.RebootCount.ToString(CultureInfo.InvariantCulture) + ".json"));
                    // SetResult takes lockObject again on the same thread, which lock allows
                    // because Monitor is reentrant.
                    SetResult(result, 0);
                }
            }

            /// <summary>
            /// Ends the session: writes its result and package events, then hands them to the uploader.
            /// </summary>
            public static void Close(InstallResult result)
            {
                lock (lockObject)
                {
                    if (session == null)
                    {
                        return;
                    }

                    // Round-trip ("o") UTC text, the same format StartSession uses for
                    // SessionStart.
                    session.SessionEnd = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

                    // Read at the end: the OS is worked out once, and the switches are parsed after the session starts.
                    session.OSVersion = InstallationEnvironment.OSVersion.ToString();
                    session.InstallMode = InstallationEnvironment.InstallationMode.ToString();
                    session.UIMode = InstallationEnvironment.UserPrefs.UIMode.ToString();
                    session.MasterImage = InstallationEnvironment.UserPrefs.MasterImage;
                    session.InstallResult = result.ToString("G");
                    Save();
                    PkgEventsList.Save(Path.Combine(SessionFolder, "msi_events_" + Name + ".json"));
                    // Later calls become no-ops until StartSession opens a new record.
                    session = null;
                }

                // Runs outside the lock, and only when a session was open, after all its files are
                // on disk.
                SessionHandle.SaveUserPreferencesAndUpload();
            }

            private static void Save()
            {
                // A failure to create the folder or write the file is logged and swallowed, so
                // telemetry errors do not stop the setup.
                try
                {
                    Directory.CreateDirectory(SessionFolder);
                    // Overwrites the whole file each time rather than appending.
                    File.WriteAllText(Path.Combine(SessionFolder, "session_" + Name + ".json"), JsonSerialiser.ToJson(session));
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Could not save the telemetry session: {0}", ex.Message);
                }
            }
        }
    }
}
