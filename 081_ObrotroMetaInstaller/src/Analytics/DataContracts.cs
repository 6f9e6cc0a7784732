using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;

namespace Obrotro.MetaInstaller.Analytics
{
    /// <summary>
    /// Core fields that are included for each Core Session DC
    /// </summary>
    [DataContract]
    public class SessionCoreDC
    {
        /// <summary>
        /// Session Id
        /// </summary>
        [DataMember(Name = "iid")]
        public Guid Sid { get; set; }
        
        /// <summary>
        /// MachineId
        /// </summary>
        [DataMember(Name = "mid", IsRequired = false)]
        public Guid MachineId { get; set; } = EnvironmentTools.GetMacMachineId(CoreUtilities.GetMacAddress());

        /// <summary>
        /// ComputerSystemUid
        /// </summary>
        [DataMember(Name = "comsysUid", IsRequired = false)]
        public string ComputerSystemUid { get; set; } = EnvironmentTools.GetComputerSystemUid();

        /// <summary>
        /// cryptoMachineUid
        /// </summary>
        [DataMember(Name = "cryptoUid", IsRequired = false)]
        public string CryptoMachineUid { get; set; } = EnvironmentTools.GetCryptoMachineUid();

        /// <summary>
        /// Product Number as enumerated in Product Archive
        /// </summary>
        [DataMember(Name = "pnum")]
        public short ProductName { get; set; }

        /// <summary>
        /// count of comp groups
        /// </summary>
        [DataMember(Name = "cgnum")]
        public int ComponentGroupsCount { get; set; }

        /// <summary>
        ///  Bit field of groups speced on command line
        /// </summary>
        [DataMember(Name = "cgrps")]
        public long ComponentGroups { get; set; }

        /// <summary>
        ///  Application type. Enumeration
        /// BootStrapper or HandOff
        /// </summary>
        [DataMember(Name = "app")]
        public string ApplicationType { get; set; }
        
        /// <summary>
        ///  Bit field of Options speced on command line
        /// </summary>
        [DataMember(Name = "prod")]
        public string ProductOptions { get; set; }

        /// <summary>
        ///  Version of Product being installed
        /// </summary>
        [DataMember(Name = "pver")]
        public string ProductVersion { get; set; }

        /// <summary>
        ///  Session start time in UTC format
        /// </summary>
        [DataMember(Name = "uts")]
        public string SessionStart { get; set; }

        /// <summary>
        ///  Session end time in UTC format
        /// </summary>
        [DataMember(Name = "ute")]
        public string SessionEnd { get; set; }

        /// <summary>
        ///  Enumeration of session result
        ///  Success,
        ///  AlreadyInstalled,
        ///  RequirementsNotMet,
        ///  CancelledByUser,
        ///  RebootRequired,
        ///  Error,
        ///  UnexpectedError           
        /// </summary>
        [DataMember(Name = "res")]
        public string InstallResult { get; set; }

        /// <summary>
        ///  Reboot count during session
        /// </summary>
        [DataMember(Name = "rbt")]
        public int RebootCount { get; set; }

        /// <summary>
        ///  What kind of installation was being performed
        ///  Install (Registry key does not exist)
        ///  Modify (product version exists, different version)
        ///  Repair (Exists, same version)
        /// </summary>
        [DataMember(Name = "type")]
        public string InstallType { get; set; }

        /// <summary>
        ///  Installation by MI Manager (Normal) or Command Line
        /// </summary>
        [DataMember(Name = "mode")]
        public string InstallMode { get; set; }

        /// <summary>
        ///  Flag indicating installation is for Master Image (/optimize)
        /// </summary>
        [DataMember(Name = "mImg")]
        public bool MasterImage { get; set; }

        /// <summary>
        ///  Farm GUID
        /// </summary>
        [DataMember(Name = "farm")]
        public string FarmGuid { get; set; }

        /// <summary>
        ///  OS Version
        /// </summary>
        [DataMember(Name = "osVer")]
        public string OSVersion { get; set; }

        /// <summary>
        ///  OS Code 
        ///  Win2019SVRSTD
        ///  Win2016SVRSTD 
        ///  Win2012R2SVRSTD 
        ///  Win2012SVRSTD 
        ///  Win2008R2SVRSTD 
        ///  Win2008R2SVRENT 
        ///  Win2008R2SVRDC 
        ///  Win2008SVRSTD 
        ///  Win2008SVRENT 
        ///  Win2008SVRSTDV 
        ///  Win2008SVRENTV 
        ///  Win2008SVRDC 
        ///  Win7Pro 
        ///  Win7Ent 
        ///  Win7Ult 
        ///  Win81Pro 
        ///  Win81Ent 
        ///  Win81Ult 
        ///  Win10Pro 
        ///  Win10Ent 
        /// </summary>
        [DataMember(Name = "osCode")]
        public string OSCode { get; set; }

        /// <summary>
        ///  OS Bits, 32 / 64
        /// </summary>
        [DataMember(Name = "osBits")]
        public string OSBits { get; set; }

        /// <summary>
        ///  OS Service Pack - 1, 2
        /// </summary>
        [DataMember(Name = "osSP")]
        public string OSServicePack { get; set; }

        /// <summary>
        ///  OS Language - 1033, 2090
        /// </summary>
        [DataMember(Name = "lang")]
        public string Language { get; set; }

        /// <summary>
        ///  UI Mode with wihch the user launched the Installer
        /// </summary>
        [DataMember(Name = "uiMode")]
        public string UIMode { get; set; }

        /// <summary>
        ///  Base Product Version string
        /// </summary>
        [DataMember(Name = "bpvs")]
        public string BaseProductVerString { get; set; }

        /// <summary>
        ///  Current version on the machine before install
        /// </summary>
        [DataMember(Name = "cVer")]
        public string CurrentVersion { get; set; }

        /// <summary>
        ///  CurrentVersion - Build from BuildLab
        /// </summary>
        [DataMember(Name = "cvBld")]
        public int CVerBuildNumber { get; set; }

        /// <summary>
        /// CurrentVersion - BuildLab
        /// </summary>
        [DataMember(Name = "cvRid")]
        public int CVerReleaseId { get; set; }

        /// <summary>
        /// CurrentVersion - UBR
        /// </summary>
        [DataMember(Name = "cvUBR")]
        public uint CVerUBR { get; set; }

        /// <summary>
        /// CurrentVersion - EditionId
        /// </summary>
        [DataMember(Name = "cvEid")]
        public string CVerEditionId { get; set; }

        /// <summary>
        /// OS SKU as received from WMI
        /// </summary>
        [DataMember(Name = "osSKU")]
        public uint OSSKU { get; set; }
    }

    /// <summary>
    /// Reboot event serialised to new files as [session]/re_timestamp.json
    /// </summary>
    [DataContract]
    public class RebootEvent
    {
        /// <summary>
        /// Session Id
        /// </summary>
        [DataMember(Name = "iid")]
        public Guid SessionGuid { get; set; }

        /// <summary>
        /// Time stamp of even in UTC format
        /// </summary>
        [DataMember(Name = "uts")]
        public string Start { get; set; }

        /// <summary>
        /// UTC Time when event was completed
        /// </summary>
        [DataMember(Name = "ute")]
        public string End { get; set; }

        /// <summary>
        ///  Enumeration as installResult
        ///  Success,
        ///  AlreadyInstalled,
        ///  RequirementsNotMet,
        ///  CancelledByUser,
        ///  RebootRequired,
        ///  Error,
        ///  UnexpectedError
        /// </summary>
        [DataMember(Name = "actn")]
        public string Action { get; set; }

        /// <summary>
        /// Enumeration as integer
        ///  Success,
        ///  AlreadyInstalled,
        ///  RequirementsNotMet,
        ///  CancelledByUser,
        ///  RebootRequired,
        ///  Error,
        ///  UnexpectedError
        /// </summary>
        [DataMember(Name = "rCode")]
        public int ReturnCode { get; set; }

        [DataMember(Name = "rMsg")]
        public string ReturnMsg { get; set; }

        internal const string DefaultActiveRebootFile = "_reboot.json";
        private const string _prefix = "re_";

        /// <summary>
        /// The name has one-second resolution, so two reboot events closed within the same second
        /// overwrite each other, for example "re_143005.json".
        /// </summary>
        internal static string CurrentFile => _prefix + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture) + ".json";

        /// <summary>
        /// Without a session id, the event gets a fresh Guid that matches no session.
        /// </summary>
        public RebootEvent() : this(Guid.NewGuid())
        {
        }

        /// <summary>
        /// Creates a new reboot event
        /// </summary>
        /// <param name="sessionGuid">Guid of the parent session</param>
        /// <param name="code">Enumerated value marking the action taken at the event</param>
        public RebootEvent(Guid sessionGuid, InstallResult code = InstallResult.Success)
        {
            // "G" stores the enum name, for example "Success", and ReturnCode stores its numeric
            // value.
            Action = code.ToString("G");
            ReturnCode = (int)code;
            SessionGuid = sessionGuid;
            Start = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Closes the event by setting the return code and saving the object
        /// </summary>
        /// <param name="msg">installed status followed by product name</param>
        /// <param name="folder">Folder in which to save </param>
        public void Close(string msg = null, string folder = null)
        {
            Close(ReturnCode, msg, folder);
        }

        public void Close(int code, string msg, string folder = null)
        {
            ReturnCode = code;
            // Messages over 512 characters are cut to their first 512; null stays null.
            ReturnMsg = msg != null && msg.Length > 512 ? msg.Substring(0, 512) : msg;
            End = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            
            // With no folder, the event is closed in memory but not written.
            if (!string.IsNullOrEmpty(folder))
            {
                Save(Path.Combine(folder, CurrentFile));
            }
        }

        public bool Save(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }
            // Locking on this serializes saves of the same event, but any outside code that locks
            // the same instance shares the lock.
            lock (this)
            {
                try
                {
                    if (!Directory.Exists(Path.GetDirectoryName(fileName)))
                        Directory.CreateDirectory(Path.GetDirectoryName(fileName));

                    File.WriteAllText(fileName, JsonSerialiser.ToJson(this));
                    return true;
                }
                catch (Exception)
                {
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Package Event
    /// </summary>
    [DataContract]
    public class PkgEvent
    {
        internal const string _prefix = "pkg[";

        [DataMember(Name = "type")]
        public string Package { get; set; }

        [DataMember(Name = "file")]
        public string FileName { get; set; }

        [DataMember(Name = "succ")]
        public bool Succeeded { get; set; }

        [DataMember(Name = "iid")]
        public Guid SessionGuid { get; set; }

        /// <summary>
        /// Time stamp of event in UTC format
        /// </summary>
        [DataMember(Name = "uts")]
        public string Start { get; set; }

        /// <summary>
        /// UTC Time when event was completed
        /// </summary>
        [DataMember(Name = "ute")]
        public string End { get; set; }

        /// <summary>
        ///  Enumeration as installResult
        ///  Success,
        ///  AlreadyInstalled,
        ///  RequirementsNotMet,
        ///  CancelledByUser,
        ///  RebootRequired,
        ///  Error,
        ///  UnexpectedError
        /// </summary>
        [DataMember(Name = "actn")]
        public string Action { get; set; }

        /// <summary>
        /// Enumeration as integer
        ///  Success,
        ///  AlreadyInstalled,
        ///  RequirementsNotMet,
        ///  CancelledByUser,
        ///  RebootRequired,
        ///  Error,
        ///  UnexpectedError
        /// </summary>
        [DataMember(Name = "rCode")]
        public int ReturnCode { get; set; }

        [DataMember(Name = "rMsg")]
        public string ReturnMsg { get; set; }

        public PkgEvent(Guid sessionGuid, InstallResult code = InstallResult.Success)
        {
            Action = code.ToString("G");
            ReturnCode = (int)code;
            SessionGuid = sessionGuid;
            Start = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This constructor leaves ReturnCode at 0 and takes Action as given, not from an
        /// InstallResult.
        /// </summary>
        internal PkgEvent(string package, string action, string pkgPath, Guid sessionguid)
        {
            SessionGuid = sessionguid;
            Start = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            Package = package;
            Action = action;
            // Only the file name is kept, so the directory part of pkgPath is never serialized.
            FileName = Path.GetFileName(pkgPath);
        }
 
        public virtual void Close(string msg = null, string sessionFolder = null)
        {
            Close(ReturnCode, msg, sessionFolder);
        }

        public void Close(int code, string msg = null, string sessionFolder = null)
        {
            ReturnCode = code;
            ReturnMsg = msg;
            End = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(sessionFolder))
            {
                Save(sessionFolder);
            }
        }

        public void Save(string folder)
        {
            // Unlike RebootEvent, this never creates the folder; an event without a FileName or
            // with a missing folder is silently not saved.
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(FileName) || !Directory.Exists(folder))
            {
                return;
            }

            // The prefix holds random characters, so each call builds a new name, for example
            // "pkg[Sab]setup.msi.json", and an earlier file is seldom overwritten.
            var fullPath = Path.Combine(folder, PkgFilePrefix + FileName + ".json");
            
            lock (this)
            {
                try
                {
                    var json = JsonSerialiser.ToJson(this);
                    // An existing file is copied to a timestamped .bak before it is overwritten,
                    // and a backup from the same second is replaced.
                    if (File.Exists(fullPath))
                    {
                        File.Copy(fullPath, Path.Combine(Path.GetDirectoryName(fullPath),
                            Path.GetFileNameWithoutExtension(fullPath) + DateTime.Now.ToString("-HHmmss", CultureInfo.InvariantCulture) + ".bak"), true);
                    }
                    File.WriteAllText(fullPath, json);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Uses the first character of Action, or "_" when Action is empty, followed by two random
        /// characters inside brackets.
        /// </summary>
        private string PkgFilePrefix => !string.IsNullOrEmpty(Action)
            ? (_prefix + Action[0] + Utils.RandomString(2) + "]")
            : ("pkg[_" + Utils.RandomString(2) + "]");
    }

    /// <summary>
    /// Maintains list of Package Events
    /// </summary>
    [DataContract]
    static class PkgEventsList
    {
        private static readonly object lockObject = new object();
        /// <summary>
        /// DataContract serialization ignores static members, so this attribute has no effect; Save
        /// serializes the list directly.
        /// </summary>
        [DataMember]
        private static System.Collections.Generic.List<PkgEvent> pkgList = new System.Collections.Generic.List<PkgEvent>();

        public static void Add(PkgEvent newEvent)
        {
            if (newEvent == null)
                return;

            // Adding is not done under lockObject, so Add running alongside Save can change the
            // list while it is being serialized.
            pkgList.Add(newEvent);
        }

        public static void Save(string fileName)
        {
            // With no events, Save writes nothing and leaves any existing file as it is.
            if (pkgList.Count == 0)
                return;

            lock (lockObject)
            {
                try
                {
                    if (File.Exists(fileName))
                    {
                        File.Copy( fileName,
                            Path.Combine(Path.GetDirectoryName(fileName),
                                Path.GetFileNameWithoutExtension(fileName) + DateTime.Now.ToString("-HHmmss", CultureInfo.InvariantCulture) + ".bak"), true);
                    }

                    if (!Directory.Exists(Path.GetDirectoryName(fileName)))
                        Directory.CreateDirectory(Path.GetDirectoryName(fileName));

                    File.WriteAllText(fileName, JsonSerialiser.ToJson(pkgList));
                }
                catch (Exception)
                {
                }
            }
        }

        public static System.Collections.Generic.List<T> LoadEventsList<T>(string fileName)
        {
            if (!File.Exists(fileName))
                return null;

            System.Collections.Generic.List<T> rv = null;
            lock (lockObject)
            {
                try
                {
                    if (File.Exists(fileName))
                    {
                        rv = JsonSerialiser.ToObject<System.Collections.Generic.List<T>>(File.ReadAllText(fileName));
                        var newFileName = Path.Combine(Path.GetDirectoryName(fileName),
                            Path.GetFileNameWithoutExtension(fileName) + DateTime.Now.ToString("-HHmmss", CultureInfo.InvariantCulture) + ".bak");
                        // After a successful read the file is renamed to .bak so the same events
                        // are not loaded twice; if the rename fails, null is returned even though
                        // the read worked.
                        File.Move(fileName, newFileName);
                    }
                    return rv;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Encapsulates data to be uploaded to MCP on specialised MCP Side feed 
    /// </summary>
    [DataContract]
    public class SiteUpgradeDC
    {
        /// <summary>
        /// Session Guid
        /// </summary>
        [DataMember(Name = "iid")]
        public Guid Sid { get; set; }

        /// <summary>
        /// ComputerSystem UID
        /// </summary>
        [DataMember(Name = "comsysUid")]
        public string ComputerSystemUid { get; set; }

        /// <summary>
        /// Crypto Machine UID
        /// </summary>
        [DataMember(Name = "cryptoUid")]
        public string CryptoMachineUid { get; set; }

        /// <summary>
        /// Time stamp of session start in UTC format
        /// </summary>
        [DataMember(Name = "uts")]
        public string TimeStart { get; set; }

        /// <summary>
        /// Time stamp of end of session in UTC format
        /// </summary>
        [DataMember(Name = "ute")]
        public string TimeEnd { get; set; }

        /// <summary>
        /// Site GUID
        /// </summary>
        [DataMember(Name = "sid")]
        public string SiteGuid { get; set; }

        /// <summary>
        /// Version of the Base Product that triggert the upgrade
        /// </summary>
        [DataMember(Name = "sver")]
        public string BaseVersion { get; set; }

        /// <summary>
        /// Version of Controller at Start of session
        /// </summary>
        [DataMember(Name = "csver")]
        public string ControllerSrcVersion { get; set; }

        /// <summary>
        /// Milestone or Release to Upgrade To
        /// </summary>
        [DataMember(Name = "ctver")]
        public string ControllerTargetVersion { get; set; }

        /// <summary>
        /// Source of Trigger for Upgrade Test popup
        /// </summary>
        [DataMember(Name = "src")]
        public long TriggerSrc { get; set; }

        /// <summary>
        /// Result of Test 
        /// </summary>
        [DataMember(Name = "res")]
        public string TestResult { get; set; }

        /// <summary>
        /// When test fails and there is no further action possible
        /// </summary>
        [DataMember(Name = "ign")]
        public string IgnoreReason { get; set; }

        /// <summary>
        /// Count of all tests
        /// </summary>
        [DataMember(Name = "tnum")]
        public int TotalTestCount { get; set; }

        /// <summary>
        /// Count of test that Succeeds
        /// </summary>
        [DataMember(Name = "pnum")]
        public int SuccessfullCount { get; set; }

        /// <summary>
        /// Count of test that Failed
        /// </summary>
        [DataMember(Name = "fnum")]
        public int FailedCount { get; set; }

        /// <summary>
        /// Count of tests that got a warning
        /// </summary>
        [DataMember(Name = "wnum")]
        public int WarningCount { get; set; }

        /// <summary>
        /// Count of test that were not run
        /// </summary>
        [DataMember(Name = "nnum")]
        public int NotRunCount { get; set; }

        /// <summary>
        /// Comma separated list
        /// </summary>
        [DataMember(Name = "ftest")]
        public string FailedTests { get; set; }

        /// <summary>
        /// Comma separated list
        /// </summary>
        [DataMember(Name = "wtest")]
        public string WarningTests { get; set; }

        /// <summary>
        /// Comma separated list
        /// </summary>
        [DataMember(Name = "ntest")]
        public string NotRunTests { get; set; }

        /// <summary>
        /// UpgradeInfo
        /// </summary>
        [DataMember(Name = "uinf")]
        public string UpgradeInfo { get; set; }

        /// <summary>
        /// UpgradeInfo value for upgrades migrated from 7.17 CIS
        /// </summary>
        [DataMember(Name = "ulinf")]
        public long UpgradeValueInfo { get; set; }
    }
}
