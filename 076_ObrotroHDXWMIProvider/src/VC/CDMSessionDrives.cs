/*
 * Builds an in-memory snapshot of the client drives mapped into each session and answers lookups
 * against it. LoadSessions asks Sessions.Instance for the current sessions and attaches one
 * CDMSharedMemory object to each session's section in turn. It keeps every non-null CDMSessionInfo
 * that comes back and detaches before moving to the next session. GetSession and
 * GetDrivesForSession only search that snapshot, so they see nothing newer than the last
 * LoadSessions call. The constructor makes the first call and swallows any exception, which can
 * leave the snapshot empty.
 */
using Obrotro.Ica;
using System;
using System.Collections.Generic;
using System.IO;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Session - Client drive mapping class
    /// </summary>
    public class CDMSessionDrives
    {
        /// <summary>
        /// Snapshot filled by LoadSessions; each reload clears it first, so a reload replaces the
        /// entries rather than merging with them.
        /// </summary>
        List<CDMSessionInfo> _sessions = new List<CDMSessionInfo>();


        /// <summary>
        /// ctor - Load Session data
        /// </summary>
        public CDMSessionDrives()
        {
            try
            {
                LoadSessions();
            }catch { }
        }


        /// <summary>
        /// Load Session/Drive list
        /// </summary>
        public void LoadSessions()
        {
            _sessions.Clear();

            CDMSharedMemory sharedMem = new CDMSharedMemory();
            Session[] list = Sessions.Instance.GetSessions();
            // No sessions to read, so the snapshot stays empty after the Clear above.
            if (list == null || (list != null && list.Length == 0))
                return;

            foreach (var session in list)
            {
                try
                {
                    // The same CDMSharedMemory instance is reused for every session; the Detach in
                    // finally resets its handle, since Attach returns false while a handle is
                    // still held.
                    sharedMem.Attach(session.ID);
                    CDMSessionInfo sess = sharedMem.GetData();
                    if (sess != null)
                        _sessions.Add(sess);
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    sharedMem.Detach();
                }
            }
        }

        /// <summary>
        /// Writes the first snapshot entry with this session ID to Session. Within that entry,
        /// Drive gets the first drive whose ID equals driveID, or simply the first drive when
        /// driveID is null. When nothing matches, the ref arguments keep whatever the caller passed
        /// in. Example: driveID 2 over drives with IDs 0, 1 and 2 sets Drive to the third drive.
        /// </summary>
        public void GetSession(uint sessionID, uint? driveID, ref CDMSessionInfo Session, ref CDMSessionDriveInfo Drive)
        {
            foreach (var item in _sessions)
            {
                if (item != null && item.SessionID == sessionID)
                {
                    Session = item;
                    foreach (var drive in item.Drives)
                    {
                        if (driveID != null && drive.ID != driveID)
                            continue;
                        Drive = drive;
                        break;
                    }
                    // Stops after the first matching session even when no drive in it matched.
                    break;
                }
            }
        }

        /// <summary>
        /// Collects the non-null drives of every snapshot entry with this session ID, in snapshot
        /// order; returns an empty list when no entry matches.
        /// </summary>
        public List<CDMSessionDriveInfo> GetDrivesForSession(uint sessionID)
        {
            List<CDMSessionDriveInfo> retval = new List<CDMSessionDriveInfo>();
            foreach (var item in _sessions)
            {
                if (item != null && item.SessionID == sessionID)
                {
                    foreach (var drive in item.Drives)
                    {
                        if (drive != null)
                            retval.Add(drive);
                    }
                }
            }
            return retval;
        }
    }

    /// <summary>
    /// CDM session info
    /// </summary>
    public class CDMSessionInfo
    {
        /// <summary>
        /// ctor
        /// </summary>
        public CDMSessionInfo() { }
        /// <summary>
        /// ID
        /// </summary>
        public UInt32 SessionID { get; set; }
        /// <summary>
        /// Nr of drives
        /// </summary>
        public UInt32 DriveCount { get; set; }
        /// <summary>
        /// Drive list
        /// </summary>
        public List<CDMSessionDriveInfo> Drives = new List<CDMSessionDriveInfo>();
    }

    /// <summary>
    /// CDM session client drive
    /// </summary>
    public class CDMSessionDriveInfo : IEquatable<CDMSessionDriveInfo>
    {
        /// <summary>
        /// ctor
        /// </summary>
        public CDMSessionDriveInfo()
        {
            // Type holds a DriveType name as text; it stays Unknown until CDMSharedMemory.GetData
            // assigns a real kind.
            Type = System.IO.DriveType.Unknown.ToString();
        }
        /// <summary>
        /// ctor with VolumeLabel
        /// </summary>
        public CDMSessionDriveInfo(string name)
        {
            Type = System.IO.DriveType.Unknown.ToString();
            this.VolumeLabel = name;
        }
        /// <summary>
        /// label
        /// </summary>
        public string VolumeLabel { get; set; }
        /// <summary>
        /// Type
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// ID
        /// </summary>
        public UInt32 ID { get; set; }
        /// <summary>
        /// Drive letter
        /// </summary>
        public string NameOnClient { get; set; }
        /// <summary>
        /// Valid?
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// List compare
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(CDMSessionDriveInfo other)
        {
            // Equality, as used by list methods such as Contains, rests on VolumeLabel alone; ID,
            // Type and NameOnClient are ignored, and two null labels compare equal.
            if (this.VolumeLabel == other.VolumeLabel)
                return true;
            else
                return false;
        }
    }
}
