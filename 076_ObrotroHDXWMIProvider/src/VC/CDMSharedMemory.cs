/*
 * Reads one session's client-drive diagnostic records from a named, read-only section of shared
 * memory. Attach opens the section by name, first under the session's own object directory and
 * then under the global one, and maps a read view of it. GetData parses the mapped bytes as a
 * header followed by fixed-size session records and turns the matching record's drive entries into
 * CDMSessionInfo and CDMSessionDriveInfo objects. Detach unmaps the view and closes the handle.
 * Calls go Attach, GetData, Detach; one instance can serve several sessions only if Detach runs
 * between them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Obrotro.Utils.Kernel32;
using Obrotro.HDX.WMI.Provider.VC;
using Obrotro.Ica;
using System.Security.Policy;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Access read only data stored in shared memory
    /// with a bit of interop - C++ structs to C#, etc.
    /// </summary>
    public class CDMSharedMemory
    {
        #region CDM Session

        /// <summary>
        ///  Structure for cdm Config Session
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [ComVisible(false)]
        public struct CTXCDM_PERFDATA_HEADER
        {
            /// <summary>
            /// Count of session records that follow this header; GetData walks exactly this many.
            /// </summary>
            public uint nEntries;
            public uint nInUseEntries;
            public uint nMode;
        };

        /// <summary>
        /// One fixed-size record per session. Pack = 1 and the 26-element DriveInfo array give
        /// Marshal.SizeOf the stride GetData steps by, so field order and sizes must match the
        /// bytes in the section exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [ComVisible(false)]
        public struct CTXCDM_SESSION_PROPERTIES
        {
            public uint bInUse;
            public uint SequenceNumber;
            public uint SessionId;
            /// <summary>
            /// Number of valid entries at the front of DriveInfo; GetData reads DriveInfo[0]
            /// through DriveInfo[DriveCount-1].
            /// </summary>
            public UInt16 DriveCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26, ArraySubType = UnmanagedType.Struct)]
            public CTXCDM_DRIVE[] DriveInfo;
        }
        /// <summary>
        /// Driver info: ID and flags
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [ComVisible(false)]
        public struct CTXCDM_DRIVE
        {
            public UInt16 ID;    //!< Drive ID - aka 'A' / 'B' / 'C'
            public UInt16 Flags; //!< Flags    - e.g. CDM_REMOVEABLE | CDM_FIXED | CDM_READONLY
        }

        /// <summary>
        /// Bit values tested in GetData against CTXCDM_DRIVE.Flags. A drive may carry several bits
        /// at once, and the order of the tests in GetData decides which one wins.
        /// </summary>
        public enum CdmDriveFlags
        {
            CDM_REMOVEABLE = 0x1,
            CDM_FIXED = 0x2,
            CDM_REMOTE = 0x4,
            CDM_CDROM = 0x8,
            CDM_USB = 0x40,
            CDM_READONLY = 0x80,
        }
        #endregion

        /// <summary>
        /// Session ID passed to the last successful Attach; GetData keeps only records carrying
        /// this ID.
        /// </summary>
        uint _sessionID;

        /// <summary>
        /// Section handle. A non-zero value means the instance is attached, and Attach refuses a
        /// second open until Detach clears it.
        /// </summary>
        IntPtr hHandle;
        /// <summary>
        /// Base address of the mapped read-only view; GetData reads the header and every record
        /// relative to it.
        /// </summary>
        IntPtr pBuffer;
        CTXCDM_PERFDATA_HEADER m_pvData;


        /// <summary>
        /// return Last Win32 Error code
        /// </summary>
        /// <returns></returns>
        [DllImport("coredll.dll", EntryPoint = "GetLastError", SetLastError = true)]
        private static extern int GetLastError();
        
        /// <summary>
        /// Open shared memory 'pagefile backed' section, map a view of the file into our process space
        /// </summary>
        /// <returns>true if handle is open, false if failed</returns>
        public bool Attach(UInt32 sessionID)
        {
            // Already attached: returns false and leaves the current mapping in place.
            if (hHandle != IntPtr.Zero)
                return false;
            
            // A size of zero maps the view from the offset to the end of the section.
            UInt32 dwMapSize = 0;

            string SharedMemName = string.Format(@"\Sessions\{0}\BaseNamedObjects\CtxCdmDiagnosticData", sessionID);
            
            uint desiredAccess = 0x80000000;

            System.Text.StringBuilder fullname = new System.Text.StringBuilder(SharedMemName);
            ntdll.OBJECT_ATTRIBUTES objAttributes = new ntdll.OBJECT_ATTRIBUTES(fullname.ToString(), 128);

            // A non-zero NTSTATUS means the per-session name could not be opened, so the global
            // name is tried next.
            UInt32 status = ntdll.NtOpenSection(out hHandle, desiredAccess, ref objAttributes);
            if (0 != status)
            {
                SharedMemName = string.Format(@"\BaseNamedObjects\CtxCdmDiagnosticData");
                fullname.Clear();
                fullname.Append(SharedMemName);
                ntdll.OBJECT_ATTRIBUTES objAttributes1 = new ntdll.OBJECT_ATTRIBUTES(fullname.ToString(), 128);

                status = ntdll.NtOpenSection(out hHandle, desiredAccess, ref objAttributes1);
                if (0 != status)
                {
                    Marshal.GetLastWin32Error();
                    return false;
                }
            }

            pBuffer = Kernel32.MapViewOfFile(hHandle, Kernel32.FileMapAccess.FileMapRead, 0, 0, dwMapSize);
            // _sessionID is recorded only after a section handle has been opened.
            _sessionID = sessionID;

            return true;
        }

        /// <summary>
        /// Close handle
        /// </summary>
        public void Detach()
        {
            // Unmaps the view before closing the handle. Each step zeroes its field, so Detach has
            // no effect when repeated or called without a prior Attach.
            if (IntPtr.Zero != pBuffer)
            {
                Kernel32.UnmapViewOfFile(pBuffer);
                pBuffer = IntPtr.Zero;
            }

            if (IntPtr.Zero != hHandle)
            {
                ntdll.NtClose(hHandle);
                hHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Load the data from shared memory.
        /// </summary>
        /// <returns></returns>
        public CDMSessionInfo GetData()
        {
            CDMSessionInfo sess = null;
            
            // The header sits at offset 0 of the view, and its nEntries bounds the loop below.
            m_pvData = (CTXCDM_PERFDATA_HEADER)Marshal.PtrToStructure(pBuffer, this.m_pvData.GetType());

            // Pointer arithmetic through ToInt64 allows the view to lie anywhere in the address
            // space.
            long recordAddress = pBuffer.ToInt64() + Marshal.SizeOf(m_pvData);
            // The offset advances one record per pass; records of other sessions are skipped and
            // the last matching record's result is returned.
            for (int i = 0; i < m_pvData.nEntries; ++i)
            {
                CTXCDM_SESSION_PROPERTIES sessdata = new CTXCDM_SESSION_PROPERTIES();
                // PtrToStructure copies the record out of the view, so sessdata does not change if
                // the shared memory changes afterwards.
                sessdata = (CTXCDM_SESSION_PROPERTIES)(Marshal.PtrToStructure(new IntPtr(recordAddress), sessdata.GetType()));
                // The offset advances by the full record size, all 26 drive slots included, before
                // the session check. Example: with Pack = 1 a record is 4+4+4+2+26*4 = 118 bytes,
                // so record i starts at pBuffer + 12 + 118*i.
                recordAddress += Marshal.SizeOf(sessdata.GetType());
                if (sessdata.SessionId != _sessionID)
                    continue;
                sess = new CDMSessionInfo();
                sess.SessionID = _sessionID;
                sess.DriveCount = sessdata.DriveCount;
                int n = 0;
                // driveid counts only the drives that are kept, so IDs stay consecutive from 0
                // even when entries are skipped. Example: flags fixed, none, USB give IDs 0 and 1.
                uint driveid = 0;
                var sessionParameters = new Obrotro.Ica.SessionParametersAccessors((int)_sessionID);
                string clientname = sessionParameters.ClientName;
                // Falls back to the fixed text CLIENT when the session reports no client name.
                if (clientname == null)
                    clientname = "CLIENT";
                while (n < sessdata.DriveCount)
                {
                    CDMSessionDriveInfo drive = new CDMSessionDriveInfo();
                    CTXCDM_DRIVE driveInfo = sessdata.DriveInfo[n];
                    drive.ID = driveid; ;
                    drive.IsValid = true;
                    // The 16-bit ID is taken as a character code, so 67 becomes "C:".
                    drive.NameOnClient = string.Format("{0}:", (Char)driveInfo.ID);
                    
                    // The tests run in this order and the first hit wins: fixed, USB, removable
                    // plus CD-ROM together, remote, then removable alone. Example: Flags 0x41
                    // (removable and USB) is reported as Removable Disk rather than Floppy Disk,
                    // because the USB test comes first.
                    if ((driveInfo.Flags & (ushort)CdmDriveFlags.CDM_FIXED) == (ushort)(CdmDriveFlags.CDM_FIXED))
                    {
                        drive.Type = System.IO.DriveType.Fixed.ToString();
                        drive.VolumeLabel = "Local Disk";
                    }
                    else
                    if ((driveInfo.Flags & (ushort)(CdmDriveFlags.CDM_USB)) == (ushort)(CdmDriveFlags.CDM_USB))
                    {
                        drive.Type = System.IO.DriveType.Removable.ToString();
                        drive.VolumeLabel = "Removable Disk";
                    }
                    else
                    if ((driveInfo.Flags & ((ushort)CdmDriveFlags.CDM_REMOVEABLE |
                                            (ushort)CdmDriveFlags.CDM_CDROM)) == ((ushort)CdmDriveFlags.CDM_REMOVEABLE |
                                            (ushort)CdmDriveFlags.CDM_CDROM))
                    {
                        // Both the removable and the CD-ROM bits must be set here; a CD-ROM bit on
                        // its own falls through to the later tests.
                        drive.Type = System.IO.DriveType.CDRom.ToString();
                        drive.VolumeLabel = "CD/DVD Drive";
                    }
                    else
                    if ((driveInfo.Flags & (ushort)CdmDriveFlags.CDM_REMOTE) == (ushort)CdmDriveFlags.CDM_REMOTE)
                    {
                        drive.Type = System.IO.DriveType.Network.ToString();
                        drive.VolumeLabel = "Network Drive";
                    }
                    else
                    if ((driveInfo.Flags & (ushort)CdmDriveFlags.CDM_REMOVEABLE) == (ushort)CdmDriveFlags.CDM_REMOVEABLE)
                    {
                        drive.Type = System.IO.DriveType.Removable.ToString();
                        drive.VolumeLabel = "Floppy Disk";
                    }
                    else
                    {
                        // A drive that matches no test is dropped: n still advances, but driveid
                        // does not, and nothing is added to Drives.
                        n++;
                        continue; //unsupported CDM file system type...
                    }
                    // The final label combines kind, drive letter and client, e.g. "Local Disk (C:
                    // on CLIENT)" when the session gave no client name.
                    drive.VolumeLabel = string.Format("{0} ({1} on {2})", drive.VolumeLabel, drive.NameOnClient, clientname);
                    sess.Drives.Add(drive);
                    driveid++;
                    n++;
                }
            }
            // Null when no record carries the attached session ID.
            return sess;
        }
    }
}
