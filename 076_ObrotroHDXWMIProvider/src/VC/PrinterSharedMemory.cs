/*
 * Reads the printer names of all sessions from one global shared-memory section. Attach opens that
 * section read-only and maps it, throwing when the open fails. GetData parses the header and every
 * session record that follows, and Detach releases the view and the handle. The section name has
 * no per-session form and no fallback, and hHandle and pBuffer come from the SharedMemory base.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Obrotro.HDX.WMI.Provider.VC
{
    internal class PrinterSharedMemory : SharedMemory
    {
        /// <summary>
        /// Number of PrinterInfo slots in each session record; GetData reads no more than this many
        /// names, even when count is larger.
        /// </summary>
        public const int MAX_PRINTERS = 12;
        /// <summary>
        /// UTF-16 characters per printer name slot, so each PrinterInfo takes 520 bytes.
        /// </summary>
        public const int DEVICE_NAME_LENGTH = 260;

        #region SharedMem
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [ComVisible(false)]
        public struct CTXSHAREDMEM_HEADER
        {//Object represents the shared memory HEADER
            public uint nEntries;
            public uint nInUseEntries;
            public uint Mode;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [ComVisible(false)]
        public struct CTXSHAREDMEM_SESSION_PROPERTIES
        {
            public uint bInUse;
            public uint SequenceNumber;
            public uint SessionId;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [ComVisible(false)]
        public unsafe struct PrinterInfo
        {
            /// <summary>
            /// The fixed buffer keeps the name inline, which gives every record a constant size.
            /// </summary>
            public fixed UInt16 name[DEVICE_NAME_LENGTH];
        }
        /// <summary>
        /// With Pack = 1 this record is 16 + 12 * 520 = 6256 bytes, the stride GetData uses between
        /// records.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        [ComVisible(false)]
        public struct SESSION_PRINTERS_PROPERTIES
        {
            public uint bInUse;
            public uint SequenceNumber;
            public uint SessionId;
            public uint count;
            public PrinterSharedMemory.PrinterInfo printer0;
            public PrinterSharedMemory.PrinterInfo printer1;
            public PrinterSharedMemory.PrinterInfo printer2;
            public PrinterSharedMemory.PrinterInfo printer3;
            public PrinterSharedMemory.PrinterInfo printer4;
            public PrinterSharedMemory.PrinterInfo printer5;
            public PrinterSharedMemory.PrinterInfo printer6;
            public PrinterSharedMemory.PrinterInfo printer7;
            public PrinterSharedMemory.PrinterInfo printer8;
            public PrinterSharedMemory.PrinterInfo printer9;
            public PrinterSharedMemory.PrinterInfo printer10;
            public PrinterSharedMemory.PrinterInfo printer11;

        }
        #endregion

        /// <summary>
        /// Does nothing when already attached; a failed open throws, with the last Win32 error in
        /// the message.
        /// </summary>
        public void Attach()
        {
            UInt32 dwMapSize = 0;
            if (hHandle != IntPtr.Zero)
                return;

            string SharedMemName = string.Format(@"\BaseNamedObjects\Ctx_Printing");
            uint desiredAccess = 0x80000000;

            System.Text.StringBuilder fullname = new System.Text.StringBuilder(SharedMemName);
            ntdll.OBJECT_ATTRIBUTES objAttributes = new ntdll.OBJECT_ATTRIBUTES(fullname.ToString(), 128);

            UInt32 status = ntdll.NtOpenSection(out hHandle, desiredAccess, ref objAttributes);
            if (0 != status)
            {
                int lastError = Marshal.GetLastWin32Error();
                throw new Exception(string.Format("Attach error {0}", lastError));
            }
            pBuffer = Obrotro.Utils.Kernel32.Kernel32.MapViewOfFile(hHandle, Obrotro.Utils.Kernel32.Kernel32.FileMapAccess.FileMapRead, 0, 0, dwMapSize);
        }

        /// <summary>
        /// The session records after the header, each with its printers' names.
        /// </summary>
        public PrinterSessionInfo[] GetData()
        {
            CTXSHAREDMEM_HEADER header = (CTXSHAREDMEM_HEADER)Marshal.PtrToStructure(pBuffer, typeof(CTXSHAREDMEM_HEADER));
            // One result per header entry, including entries whose bInUse is not 1; callers can
            // filter those out through InUse.
            PrinterSessionInfo[] sessions = new PrinterSessionInfo[header.nEntries];
            int recordSize = Marshal.SizeOf(typeof(SESSION_PRINTERS_PROPERTIES));
            // Names are read straight from the view at this offset, which is 16 with Pack = 1,
            // plus 520 bytes for each slot.
            int printersOffset = Marshal.OffsetOf(typeof(SESSION_PRINTERS_PROPERTIES), "printer0").ToInt32();
            for (int i = 0; i < sessions.Length; i++)
            {
                // Record i starts at pBuffer + 12 + i * 6256; the product is computed as a long,
                // so it does not overflow int for large i.
                IntPtr record = new IntPtr(pBuffer.ToInt64() + Marshal.SizeOf(header) + (long)i * recordSize);
                SESSION_PRINTERS_PROPERTIES data = (SESSION_PRINTERS_PROPERTIES)Marshal.PtrToStructure(record, typeof(SESSION_PRINTERS_PROPERTIES));
                sessions[i] = new PrinterSessionInfo { SessionID = data.SessionId, InUse = data.bInUse == 1, SequenceNumber = data.SequenceNumber, Count = data.count, Printers = new List<PrinterDeviceInfo>() };
                for (uint p = 0; p < data.count && p < MAX_PRINTERS; p++)
                {
                    IntPtr name = new IntPtr(record.ToInt64() + printersOffset + p * Marshal.SizeOf(typeof(PrinterInfo)));
                    // Printer IDs are the slot positions, running from 0 to count-1 and capped at
                    // 11.
                    sessions[i].Printers.Add(new PrinterDeviceInfo { PrinterID = p, PrinterName = Marshal.PtrToStringUni(name) });
                }
            }
            return sessions;
        }

        /// <summary>
        /// Close handle
        /// </summary>
        public void Detach()
        {
            // Unmaps the view before closing the handle and zeroes each field, so calling Detach
            // again has no effect.
            if (IntPtr.Zero != pBuffer)
            {
                Obrotro.Utils.Kernel32.Kernel32.UnmapViewOfFile(pBuffer);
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
