using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Read-only view of the Flash instrumentation section. It holds a header followed by nEntries
    /// session records, and call order is Attach, GetData, Detach.
    /// </summary>
    class FlashSharedMemory : SharedMemory
    {
        #region Declares

        CTXFLASH_PERFDATA_HEADER _pvData;

        List<CTXFLASH_SESSION_PROPERTIES> _lSessionProperties = new List<CTXFLASH_SESSION_PROPERTIES>();

        int _activeSessionIndex = -1;


        /// <summary>
        /// Pack = 1 with three uints makes the header 12 bytes, with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
        public struct CTXFLASH_PERFDATA_HEADER
        {
            public uint nEntries;              /* total number of concurrent Flash sessions */
            public uint nInUseEntries;         /* number of concurrent Flash sessions in use */
            public uint Mode;                  /* to reflect VDFLASH_MODE = { eModeFlashNone, eModeFlashClientSide, eModeFlashServerSide}*/

        };

        /// <summary>
        /// Pack = 1 makes each record 48 bytes: eight uint/int fields (32), one ulong (8) and a
        /// four-ushort version (8). This must match the writer's layout exactly, or every record
        /// after the first is misread.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
        public struct CTXFLASH_SESSION_PROPERTIES
        {
            public uint bInUse;                             /* session in use or not */
            public uint SequenceNumber;                     /* SessionID counter */
            public uint SessionId;                          /* Session ID */
            public int numSubChannels;                    /* current number of sub channels */
            public uint hdxFlashVersion;                    /* HDX Flash version. */
            public uint scriptingCallsBrowserToFlashPlayer; /* shadow buffer for browser->plugin calls */
            public uint scriptingCallsFlashPlayerToBrowser; /* shadow buffer for plugin->browser calls */
            public uint sscfFetches;                        /* number of fetches made to resource cache */
            public ulong sscfBytes;                          /* total amount of data downloaded from server */
            public HDXFLASHV2_FLASH_VERSION clientFlashPlayerVersion;   /* client flash player version */
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
        public struct HDXFLASHV2_FLASH_VERSION
        {
            public ushort major;    /* updated for a significant new release of the product */
            public ushort minor;    /* updated when new features are added to the product */
            public ushort build;    /* changes with each build of the product */
            public ushort revision; /* changes when an emergency patch is released for the product */
        }
        #endregion

        public void Attach()
        {
            // Does nothing when already attached, so calling Attach twice does not leak a handle.
            if (hHandle != IntPtr.Zero)
            {
                return;
            }

            // get the handle to the shared memory
            string fileName = @"Global\ObrotroFlashInstrumentation";
            hHandle = Kernel32.OpenFileMapping((uint)Kernel32.FileMapAccess.FileMapRead, false, fileName);
            // On failure, the buffer is left unmapped, which GetData treats as having no data.
            if (IntPtr.Zero == hHandle)
            {
                int error = Marshal.GetLastWin32Error();
                return;
            }

            // A size of 0 maps the whole section from offset 0.
            uint dwBytesToMap = 0;

            // now map the section
            pBuffer = Kernel32.MapViewOfFile(hHandle,
                Kernel32.FileMapAccess.FileMapRead,
                0,
                0,
                dwBytesToMap);
        }

        public void Detach()
        {
            // clean up
            if (IntPtr.Zero != pBuffer)
            {
                // The view is unmapped before its handle is closed. Both fields are reset to zero,
                // so calling Detach twice does nothing.
                Kernel32.UnmapViewOfFile(pBuffer);
                pBuffer = IntPtr.Zero;
            }

            if (hHandle != IntPtr.Zero)
            {
                Kernel32.CloseHandle(hHandle);
                hHandle = IntPtr.Zero;
            }

            return;
        }




        public void GetData()
        {
            // Results from an earlier call are reset first, so a failed attach yields an empty
            // list and no active index.
            _activeSessionIndex = -1;
            _lSessionProperties.Clear();


            if (IntPtr.Zero == this.pBuffer)
            {
                return;
            }

            _pvData = (CTXFLASH_PERFDATA_HEADER)Marshal.PtrToStructure(pBuffer, typeof(CTXFLASH_PERFDATA_HEADER));

            if (_pvData.nEntries > 0)
            {
                // Records start right after the header. Example: record i is at base + 12 + 48 *
                // i.
                long recordAddress = pBuffer.ToInt64() + Marshal.SizeOf(_pvData);
                for (int i = 0; i < _pvData.nEntries; i++)
                {
                    CTXFLASH_SESSION_PROPERTIES sessionProperties;
                    sessionProperties = new CTXFLASH_SESSION_PROPERTIES();
                    sessionProperties = (CTXFLASH_SESSION_PROPERTIES)Marshal.PtrToStructure(new IntPtr(recordAddress), sessionProperties.GetType());
                    recordAddress += Marshal.SizeOf(sessionProperties);
                    _lSessionProperties.Add(sessionProperties);

                    // The active index is the first slot that is in use and has a nonzero version.
                    // Later matches do not replace it.
                    if ((sessionProperties.bInUse == 1) && (sessionProperties.hdxFlashVersion > 0) && (_activeSessionIndex < 0))
                    {
                        _activeSessionIndex = i;
                    }
                }
            }

            return;
        }


        /// <summary>
        /// Number of sub channels
        /// </summary>
        public int NumberSubChannels
        {
            get
            {
                if (this._activeSessionIndex > -1)
                {
                    return this._lSessionProperties[this._activeSessionIndex].numSubChannels;
                }
                return 0;
            }
        }

        /// <summary>
        /// HDX Flash version
        /// </summary>
        public uint HDXFlashVersion
        {
            get
            {
                if (this._activeSessionIndex > -1)
                {
                    return this._lSessionProperties[this._activeSessionIndex].hdxFlashVersion;
                }
                return 0;
            }
        }

        /// <summary>
        /// Shadow buffer for browser->plugin calls
        /// </summary>
        public uint ScriptingCallsBrowserToFlashPlayer
        {
            get
            {
                if (this._activeSessionIndex > -1)
                {
                    return this._lSessionProperties[this._activeSessionIndex].scriptingCallsBrowserToFlashPlayer;
                }
                return 0;
            }
        }

        /// <summary>
        /// Shadow buffer for plugin->browser calls
        /// </summary>
        public uint ScriptingCallsFlashPlayerToBrowser
        {
            get
            {
                if (this._activeSessionIndex > -1)
                {
                    return this._lSessionProperties[this._activeSessionIndex].scriptingCallsFlashPlayerToBrowser;
                }
                return 0;
            }
        }

        /// <summary>
        /// SSCF Fetches
        /// </summary>
        public uint SscfFetches
        {
            get
            {
                if (this._activeSessionIndex > -1)
                {
                    return this._lSessionProperties[this._activeSessionIndex].sscfFetches;
                }
                return 0;
            }
        }

        /// <summary>
        /// SSCF Bytes
        /// </summary>
        public ulong sscfBytes
        {
            get
            {
                if (this._activeSessionIndex > -1)
                {
                    return this._lSessionProperties[this._activeSessionIndex].sscfBytes;
                }
                return 0;
            }
        }

        /// <summary>
        /// Client Flash Player Version as a string
        /// </summary>
        public string clientFlashPlayerVersion
        {
            get
            {
                if (this._activeSessionIndex > -1)
                {
                    return new Version((int)_lSessionProperties[_activeSessionIndex].clientFlashPlayerVersion.major,
                                        (int)_lSessionProperties[_activeSessionIndex].clientFlashPlayerVersion.minor, 
                                        (int)_lSessionProperties[_activeSessionIndex].clientFlashPlayerVersion.build,
                                        (int)_lSessionProperties[_activeSessionIndex].clientFlashPlayerVersion.revision).ToString();
                }
                return null;
            }
        }
        /// <summary>
        /// Get or set the currently active session index
        /// </summary>
        public int ActiveSessionIndex
        {
            get
            {
                return _activeSessionIndex;
            }
            set
            {
                _activeSessionIndex = value;
            }
        }

        public CTXFLASH_SESSION_PROPERTIES[] SessionProperties
        {
            get
            {
                return _lSessionProperties.ToArray();
            }
        }
    }
}
