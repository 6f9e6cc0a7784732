/*
 * Reads smart card instrumentation that another process publishes in a named, read-only file
 * mapping, and turns it into SmartCardSessionInfo objects. Attach opens the mapping and maps a
 * view into the inherited hHandle and pBuffer. GetData walks that view as a 12-byte header
 * followed by fixed-size session records, and Detach unmaps the view and closes the handle. The
 * calls must run in the order Attach, GetData, Detach. Attach does nothing while a handle is held,
 * so Detach has to run before attaching again. The constants size the fixed arrays inside each
 * record, and the structs mirror that byte layout.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.Utils.Kernel32;

namespace Obrotro.HDX.WMI.Provider.VC
{
    class SmartCardSharedMemory : SharedMemory
    {
        /// <summary>
        /// Each session record always holds eight reader slots, reader0 to reader7; numReaders says
        /// how many are filled, and GetData clamps it to this limit.
        /// </summary>
        public const Int32 SCardInstMaxReaders = 8;
        /// <summary>
        /// This counts UTF-16 characters, so the readerName buffer takes 512 bytes.
        /// </summary>
        public const Int32 SCardInstMaxReaderNameSize = 256;
        public const Int32 SCardInstMaxAtrSize = 36;
        // definition of smart card session share memory
        [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
        public struct CTXSHAREDMEM_HEADER
        {
            /// <summary>
            /// This is the number of session records that follow the header, and it is the only
            /// header field GetData reads.
            /// </summary>
            public UInt32 nEntries;
            public UInt32 nInUseEntries;
            public UInt32 Mode;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
        public struct CTXSHAREDMEM_SESSION_PROPERTIES
        {
            public UInt32 bInUse;
            public UInt32 SequenceNumber;
            public UInt32 SessionId;
        }

        /// <summary>
        /// Pack = 1 removes padding, so each offset is a plain sum of field sizes: updateSeqNumber
        /// at 0, readerName at 4, stateBitMask at 516, atr at 520, atrSize at 556, and 560 bytes in
        /// all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
        private unsafe struct SCardInstReader
        {
            public Int32 updateSeqNumber;
            public fixed UInt16 readerName[SCardInstMaxReaderNameSize];
            public UInt32 stateBitMask;
            public fixed byte atr[SCardInstMaxAtrSize];
            public UInt32 atrSize;
        }

        /// <summary>
        /// This struct is also packed: four 4-byte fields put reader0 at offset 16, the eight
        /// 560-byte readers end at 4496, and the four counters bring the record to 4512 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
        private struct SCardInstSessionProperties
        {
            public UInt32 bInUse;
            public UInt32 SequenceNumber;
            public UInt32 SessionId;
            public Int32 numReaders;

            public SCardInstReader reader0;
            public SCardInstReader reader1;
            public SCardInstReader reader2;
            public SCardInstReader reader3;
            public SCardInstReader reader4;
            public SCardInstReader reader5;
            public SCardInstReader reader6;
            public SCardInstReader reader7;

            public Int32 numExecutedSCardCalls;
            public Int32 numPendingGetStatusChanges;
            public Int32 numPendingTransactions;
            public Int32 numPendingResourceManagerQueryRunnings;
        }

        /// <summary>
        /// <see cref="SharedMemory.Attach" />
        /// </summary>
        public void Attach()
        {
            string smartcardSMName = @"Global\ObrotroSmartCardInstrumentation";
            // A size of zero makes MapViewOfFile map from the offset to the end of the mapping, so
            // the view covers every record however many there are.
            UInt32 memSize = 0;
            // When already attached, returning early keeps the current handle and view instead of
            // opening a second pair.
            if (hHandle != IntPtr.Zero)
                return;
            // Read access is enough because GetData only copies data out; the Global\ prefix looks
            // the name up in the namespace shared by all sessions.
            hHandle = Kernel32.OpenFileMapping((uint)Kernel32.FileMapAccess.FileMapRead, false, smartcardSMName);
            if (hHandle == IntPtr.Zero)
            {
                // The Win32 error code is put into the exception message, so the caller can tell a
                // mapping that does not exist from one it may not open.
                int err = Marshal.GetLastWin32Error();
                throw new Exception($"Attach error {err}");
            }
            pBuffer = Kernel32.MapViewOfFile(
                            hHandle,
                            Kernel32.FileMapAccess.FileMapRead,
                            0,
                            0,
                            memSize
                            );
        }

        /// <summary>
        /// <see cref="SharedMemory.Detach" />
        /// </summary>
        /// <summary>
        /// The session records after the header, each with its readers.
        /// </summary>
        public SmartCardSessionInfo[] GetData()
        {
            // This needs a successful Attach, because everything is read relative to pBuffer; the
            // result has one slot per nEntries and is empty when nEntries is zero.
            CTXSHAREDMEM_HEADER header = (CTXSHAREDMEM_HEADER)Marshal.PtrToStructure(pBuffer, typeof(CTXSHAREDMEM_HEADER));
            SmartCardSessionInfo[] sessions = new SmartCardSessionInfo[header.nEntries];
            int recordSize = Marshal.SizeOf(typeof(SCardInstSessionProperties));
            int readerSize = Marshal.SizeOf(typeof(SCardInstReader));
            int readersOffset = Marshal.OffsetOf(typeof(SCardInstSessionProperties), "reader0").ToInt32();
            for (int i = 0; i < sessions.Length; i++)
            {
                // Records start right after the 12-byte header, so session 2 lies at pBuffer + 12
                // + 2 * 4512 = pBuffer + 9036.
                IntPtr record = new IntPtr(pBuffer.ToInt64() + Marshal.SizeOf(header) + (long)i * recordSize);
                SCardInstSessionProperties data = (SCardInstSessionProperties)Marshal.PtrToStructure(record, typeof(SCardInstSessionProperties));
                // numReaders is clamped to 0..8, so a value of 10 yields eight readers and -1
                // yields none, and only slots inside the record are read.
                SmartCardDeviceInfo[] readers = new SmartCardDeviceInfo[Math.Max(0, Math.Min(data.numReaders, SCardInstMaxReaders))];
                for (int r = 0; r < readers.Length; r++)
                {
                    // Reader r sits at record + 16 + r * 560, so reader 3 is at offset 1696 of its
                    // record.
                    IntPtr reader = new IntPtr(record.ToInt64() + readersOffset + (long)r * readerSize);
                    SCardInstReader info = (SCardInstReader)Marshal.PtrToStructure(reader, typeof(SCardInstReader));
                    // atrSize is clamped to the 36-byte buffer and only that many bytes are copied
                    // from offset 520; for example, an atrSize of 20 gives a 20-byte Atr.
                    byte[] atr = new byte[Math.Min(info.atrSize, (uint)SCardInstMaxAtrSize)];
                    Marshal.Copy(new IntPtr(reader.ToInt64() + Marshal.OffsetOf(typeof(SCardInstReader), "atr").ToInt64()), atr, 0, atr.Length);
                    // The name is read as a null-terminated UTF-16 string starting at offset 4,
                    // and the raw state bits are cast straight to SmartCardState.
                    readers[r] = new SmartCardDeviceInfo
                    {
                        UpdateSeqNumber = info.updateSeqNumber,
                        ReaderName = Marshal.PtrToStringUni(new IntPtr(reader.ToInt64() + Marshal.OffsetOf(typeof(SCardInstReader), "readerName").ToInt64())),
                        StateBitMask = (Obrotro.HDX.WMI.Provider.Interop.SmartCardState)info.stateBitMask,
                        Atr = atr,
                    };
                }
                // InUse is true only when bInUse equals exactly 1, so any other nonzero value
                // reads as false.
                sessions[i] = new SmartCardSessionInfo
                {
                    Readers = readers,
                    SessionID = data.SessionId,
                    InUse = data.bInUse == 1,
                    SequenceNumber = data.SequenceNumber,
                    NumExecutedSCardCalls = data.numExecutedSCardCalls,
                    NumPendingGetStatusChanges = data.numPendingGetStatusChanges,
                    NumPendingTransactions = data.numPendingTransactions,
                    NumPendingResourceManagerQueryRunnings = data.numPendingResourceManagerQueryRunnings,
                };
            }
            return sessions;
        }

        public void Detach()
        {
            // The view is unmapped before the handle is closed, and each field is zeroed after
            // release. Calling Detach twice, or without Attach, therefore does nothing, and a
            // later Attach starts fresh.
            if (pBuffer != IntPtr.Zero)
            {
                Kernel32.UnmapViewOfFile(pBuffer);
                pBuffer = IntPtr.Zero;
            }
            if (hHandle != IntPtr.Zero)
            {
                Kernel32.CloseHandle(hHandle);
                hHandle = IntPtr.Zero;
            }
        }
    }
}
