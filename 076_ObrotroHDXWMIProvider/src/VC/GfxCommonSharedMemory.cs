/*
 * Base for readers of a graphics diagnostic section of shared memory whose name the derived class
 * supplies. Attach opens that name read-only, first inside the session's object directory and then
 * in the global one, and maps a view at pBuffer. Derived classes parse pBuffer in their own
 * GetData, and Detach unmaps the view and closes the handle. The nested structs and enums describe
 * the binary layout of these sections, so their field order and sizes must match the mapped bytes.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.Utils.Kernel32;
using Obrotro.HDX.WMI.Provider.VC;
using Obrotro.Ica;
using Obrotro.GroupPolicy;

namespace Obrotro.HDX.WMI.Provider.VC
{
    public abstract class GfxCommonSharedMemory
    {
        protected uint _sessionID;
        protected IntPtr hHandle;
        protected IntPtr pBuffer;
        /// <summary>
        /// Bare object name, combined in Attach with \Sessions\&lt;id&gt;\BaseNamedObjects\ or with
        /// \BaseNamedObjects\.
        /// </summary>
        protected readonly string _sharedMemName;
        /// <summary>
        /// Length of every marshaled GfxMonitor array, and the upper bound for loops over monitors.
        /// </summary>
        public const int FixedMaxMonitors = 64;

        protected GfxCommonSharedMemory(string sharedMemName)
        {
            this._sharedMemName = sharedMemName;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [ComVisible(false)]
        public struct CTXGFXCOMMON_PERFDATA_HEADER
        {
            /// <summary>
            /// Number of records after this header; FramehawkSharedMemory.GetData only tests it
            /// against zero.
            /// </summary>
            public uint nEntries;
            public uint nInUseEntries;
            public uint Mode;
        };

        public enum CodecType
        {
            NotApplicable = 0,
            H264 = 1,
            H265 = 2,
        }

        public enum GfxCaptureMethod
        {
            Unknown = 0,
            RDS = 1,
            DDAPI = 2,
            ObrotroIDD = 3,
            ObrotroDOD = 4,
            Nvidia = 5,
            AMD = 6,
            Intel = 7,
        }

        public struct RECT
        {
            public Int32 left;
            public Int32 top;
            public Int32 right;
            public Int32 bottom;
        };

        /// <summary>
        /// No Pack is set, so default alignment applies; the MarshalAs attributes marshal the two
        /// bools as single bytes.
        /// </summary>
        public struct GfxMonitor
        {
            public RECT Rect;
            public UInt32 VendId;
            public GfxCaptureMethod CaptureMethod;
            public CodecType VideoCodecType;
            public CodecType VideoCodecTypeCurrent;
            [MarshalAs(UnmanagedType.I1)] // Required to use bool!
            public bool HardwareEncodeInUse;
            [MarshalAs(UnmanagedType.I1)] // Required to use bool!
            public bool HardwareEncodeCurrent;
        };

        /// <summary>
        /// Open shared memory 'pagefile backed' section, map a view of the file into our process space
        /// </summary>
        /// <returns>true if handle is open, false if failed</returns>
        public bool Attach(UInt32 sessionID)
        {
            // Refuses while a handle is held; Detach must run first before the instance can be
            // reused for another session.
            if (hHandle != IntPtr.Zero)
                return false;

            UInt32 dwMapSize = 0;

            // Example: session 3 with the name CtxFhDiagnosticData gives
            // \Sessions\3\BaseNamedObjects\CtxFhDiagnosticData.
            string SharedMemName = string.Format(@"\Sessions\{0}\BaseNamedObjects\{1}", sessionID, _sharedMemName);

            uint desiredAccess = 0x80000000;

            System.Text.StringBuilder fullname = new System.Text.StringBuilder(SharedMemName);
            ntdll.OBJECT_ATTRIBUTES objAttributes = new ntdll.OBJECT_ATTRIBUTES(fullname.ToString(), 128);

            UInt32 status = ntdll.NtOpenSection(out hHandle, desiredAccess, ref objAttributes);
            if (0 != status)
            {
                // Falls back to the global object directory. The requested session ID is still
                // recorded below, so GetData reports that ID.
                SharedMemName = string.Format(@"\BaseNamedObjects\{0}", _sharedMemName);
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
            _sessionID = sessionID;

            return true;
        }

        /// <summary>
        /// Close handle
        /// </summary>
        public void Detach()
        {
            // Each resource is released once and its field zeroed, so repeated calls do nothing.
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
    }
}
