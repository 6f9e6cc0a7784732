/*
 * Collects per-session audio status from one of two sources and keeps it for lookup by session ID
 * and device ID. The constructor picks the source from the current session type. For xd it
 * attaches to a named read-only shared-memory segment through AudioSharedMemory, reads a header
 * followed by fixed-size session records, and keeps only the in-use ones. For any other type it
 * walks a registry tree of session subkeys, each holding device subkeys, and parses a
 * comma-separated wire-format string for each device. Both paths clear and refill the same
 * _sessions list, which GetSession and GetDevicesForSession then search.
 */
namespace Obrotro.HDX.WMI.Provider.VC
{
    using Obrotro.HDX.WMI.Provider.IcaClient;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using Obrotro.Utils.Diagnostics;
    using Obrotro.Utils.Kernel32;

    /// <summary>
    /// Each Load method clears _sessions before filling it, so calling one again replaces the whole
    /// list rather than appending to it.
    /// </summary>
    internal class AudioSessionDevices
    {
        /// <summary>
        /// Both paths are relative to HKEY_LOCAL_MACHINE; TryToOpenKey decides which one is tried
        /// first from ProcessHelper.Is64Bit().
        /// </summary>
        public const string AUDIO_STATUS_X64 = @"SOFTWARE\Wow6432Node\Obrotro\Audio\status";
        public const string AUDIO_STATUS_X86 = @"SOFTWARE\Obrotro\Audio\status";

        /// <summary>
        /// Sessions from the most recent load. It can hold several entries with the same SessionID,
        /// because the xd path stamps every in-use record with the current session's ID.
        /// </summary>
        private List<AudioSessionInfo> _sessions = new List<AudioSessionInfo>();

        public AudioSessionDevices()
        {
            // Any exception from either loader is discarded here, so construction always succeeds.
            // For example, a non-numeric value in a registry wire format is swallowed, and the
            // list may be empty or hold only the sessions added before the failure.
            try
            {
                if (Sessions.Instance.CurrentSessionType == SessionType.xd)
                {
                    LoadSessionsXD();
                }
                else
                {
                    LoadSessionsXA();
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the audio session information from the system registry
        /// </summary>
        public void LoadSessionsXA()
        {
            // The list is cleared before the key is opened, so a missing key leaves it empty
            // instead of holding sessions from an earlier load.
            _sessions.Clear();

            //use the correct path for the operating system platform
            RegistryKey keyStatus = TryToOpenKey();
            if (keyStatus == null)
            {
                return;        //data not available
            }
            try
            {
                // Each subkey is one session, named in the form shown in ParseID; a status key
                // with no subkeys yields no sessions.
                string[] sessionKeyNames = keyStatus.GetSubKeyNames();
                if (sessionKeyNames != null && sessionKeyNames.Length > 0)
                {
                    foreach (string name in sessionKeyNames)
                    {
                        LoadSessionXA(keyStatus, name);
                    }
                }
            }
            finally
            {
                // Closed in finally so the key is released even when a session's parsing throws;
                // the exception still travels up to the constructor.
                keyStatus.Close();
            }
        }

        /// <summary>
        /// Load session properties from the registry key
        /// </summary>
        /// <param name="statusKey">key containing subkeys representing each audio session</param>
        /// <param name="sessionKeyName">name of the session subkey</param>
        private void LoadSessionXA(RegistryKey statusKey, string sessionKeyName)
        {
            if (statusKey == null)
                return;

            // OpenSubKey returns null for a subkey that cannot be found, and such a session is
            // skipped without any trace.
            RegistryKey sessionKey = statusKey.OpenSubKey(sessionKeyName);
            if (sessionKey == null)
                return;
            try
            {
                AudioSessionInfo session = new AudioSessionInfo();
                SetUpSessionProperties(sessionKeyName, sessionKey, session);

                //now load the session's individual device properties
                string[] deviceKeyNames = sessionKey.GetSubKeyNames();
                if (deviceKeyNames != null && deviceKeyNames.Length > 0)
                {
                    foreach (string name in deviceKeyNames)
                    {
                        // The device object is created before its key is opened. A device subkey
                        // that fails to open is therefore still added, with default values:
                        // DeviceID 0 and null strings.
                        AudioSessionDeviceInfo device = new AudioSessionDeviceInfo();
                        RegistryKey deviceKey = sessionKey.OpenSubKey(name);
                        if (deviceKey != null)
                        {
                            try
                            {
                                SetUpSDeviceProperties(name, deviceKey, device);
                            }
                            finally
                            {
                                deviceKey.Close();
                            }
                        }
                        session.Devices.Add(device);
                    }
                }

                // The session is added only after all of its devices are read. If a device's
                // parsing throws, this session is not added, and the exception leaves through the
                // finally below.
                _sessions.Add(session);
            }
            finally
            {
                sessionKey.Close();
            }
        }

        private void SetUpSessionProperties(string sessionKeyName, RegistryKey sessionKey, AudioSessionInfo session)
        {
            if (sessionKey == null)
                return;

            // The session ID comes from the subkey's name, not from a value stored inside the key.
            session.SessionID = ParseID(sessionKeyName);
            session.Session_AudioDisabled = RegistryHelper.GetBooleanValue(sessionKey, "Audio Disabled");
            session.Session_AudioInputDisabled = RegistryHelper.GetBooleanValue(sessionKey, "Audio Input Disabled");
            session.Session_CodecsDisabled = RegistryHelper.GetBooleanValue(sessionKey, "Codecs Disabled");
            session.Session_MaxSupportedFormat = RegistryHelper.GetStringValue(sessionKey, "Max Supported Format");
        }

        private void SetUpSDeviceProperties(string deviceKeyName, RegistryKey deviceKey, AudioSessionDeviceInfo device)
        {
            if (deviceKey == null)
                return;

            // The registry holds the ID as an integer, which is cast to uint to match the type
            // used on the shared-memory path.
            device.DeviceID = (uint)RegistryHelper.GetIntValue(deviceKey, "Device ID");
            device.ApplicationFormat = RegistryHelper.GetStringValue(deviceKey, "Application Format");
            device.Name = RegistryHelper.GetStringValue(deviceKey, "Device Name");
            device.Roles = RegistryHelper.GetIntValue(deviceKey, "Device Roles");
            device.State = RegistryHelper.GetIntValue(deviceKey, "Device State");
            device.Type = RegistryHelper.GetIntValue(deviceKey, "Device Type");
            device.MaxPacketSize = RegistryHelper.GetIntValue(deviceKey, "Max Packet Size");
            device.MaxPackets = RegistryHelper.GetIntValue(deviceKey, "Max Packets");
            device.Opened = RegistryHelper.GetBooleanValue(deviceKey, "Opened");

            // Expected as comma-separated name=value pairs, for example "wFormatTag=1,
            // nChannels=2, nSamplesPerSec=44100". Names are matched after trimming, unknown names
            // are ignored, and any field not named keeps its zero default in the structures below.
            string wireFormatStr = RegistryHelper.GetStringValue(deviceKey, "Wire Format");

            WindowsMM.WAVEFORMATEXTENSIBLE waveformat = new WindowsMM.WAVEFORMATEXTENSIBLE();
            vdcam.FORMAT_ID format = new vdcam.FORMAT_ID();

            // A null string is treated as empty, which yields a single empty pair that the length
            // check then discards.
            foreach (string param in (wireFormatStr ?? string.Empty).Split(','))
            {
                // Only the text before the first '=' and the text between the first and second '='
                // are used; anything after a second '=' is dropped.
                string[] token = param.Split('=');

                // A pair without '=' carries no value and is skipped.
                if (token.Length < 2)
                    continue;
                string value = token[1].Trim();
                switch (token[0].Trim())
                {
                    case "wFormatTag":
                        // Numeric fields are parsed as decimal, so a non-numeric or out-of-range
                        // value throws out of this method and ends the loading of the enclosing
                        // session.
                        waveformat.Format.wFormatTag = ushort.Parse(value);
                        break;
                    case "nChannels":
                        waveformat.Format.nChannels = ushort.Parse(value);
                        break;
                    case "wBitsPerSample":
                        waveformat.Format.wBitsPerSample = ushort.Parse(value);
                        break;
                    case "nSamplesPerSec":
                        waveformat.Format.nSamplesPerSec = uint.Parse(value);
                        break;
                    case "nBlockAlign":
                        waveformat.Format.nBlockAlign = ushort.Parse(value);
                        break;
                    case "nAvgBytesPerSec":
                        waveformat.Format.nAvgBytesPerSec = uint.Parse(value);
                        break;
                    case "CAM Format":
                        // CAM Format and CAM Subformat fill the wire-side FORMAT_ID, while every
                        // other recognized name fills the driver-side WAVEFORMATEXTENSIBLE.
                        format.iFormat = ushort.Parse(value);
                        break;
                    case "CAM Subformat":
                        // The subformat is written in hex with an 'x' separator: "0x1A" splits
                        // into "0" and "1A", and "1A" parses as 26. A value with no 'x', or with
                        // more than one, leaves wSubFormat at 0.
                        string[] tokens = value.Split('x');
                        if (tokens != null && tokens.Length == 2)
                        {
                            format.wSubFormat = ushort.Parse(tokens[1],
                                                             System.Globalization.NumberStyles.HexNumber); //convert
                        }
                        break;
                    default:
                        break;
                }
            }

            // Both formats are copied into the device only after every pair has been processed.
            device.DriverFormat = waveformat;
            device.WireFormat = format;
        }

        /// <summary>
        /// Extract the Session ID from the Session name
        /// </summary>
        private uint ParseID(string sessionName)
        {
            // Returns 0 when the name has no space or the text after the last space is not a
            // number. That failure is only traced, so a returned 0 cannot be told apart from a
            // real session 0.
            uint id = 0;

            //example: Console (15)
            int pos = sessionName.LastIndexOf(" ");
            if (pos > -1)
            {
                // Example: in "Console (15)" the last space is at index 7, so Substring gives
                // "(15)", trimming the parentheses leaves "15", and the result is 15.
                string idText = sessionName.Substring(pos + 1).Trim().Trim('(', ')');
                try
                {
                    id = uint.Parse(idText);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                }
            }

            return id;
        }

        /// <summary>
        /// The hive changed in different versions of the OS.  Try both to see which one works
        /// </summary>
        private RegistryKey TryToOpenKey()
        {
            RegistryKey key = null;

            // The path that matches ProcessHelper.Is64Bit() is tried first, with the other path as
            // a fallback. Null means neither path exists; otherwise the caller owns the returned
            // key and closes it.
            string keyName = ProcessHelper.Is64Bit() ? AUDIO_STATUS_X64 : AUDIO_STATUS_X86;
            key = Registry.LocalMachine.OpenSubKey(keyName);
            if (key == null)
            {
                keyName = ProcessHelper.Is64Bit() ? AUDIO_STATUS_X86 : AUDIO_STATUS_X64;
                key = Registry.LocalMachine.OpenSubKey(keyName);
            }

            return key;
        }

        /// <summary>
        /// Reads the audio session information from the shared memory segment
        /// </summary>
        public void LoadSessionsXD()
        {
            // The list is cleared first, so a failed attach or read leaves no sessions from an
            // earlier load.
            _sessions.Clear();

            // A new AudioSharedMemory is used for each load. Detach in finally releases the view
            // and the handle whether the read succeeds or fails.
            AudioSharedMemory audioSharedMemory = new AudioSharedMemory();
            try
            {
                audioSharedMemory.Attach();
                // GetData returns every record in the segment, and only those flagged in use are
                // kept. Their SessionID has already been replaced with the current session's ID.
                AudioSessionInfo[] data = audioSharedMemory.GetData();
                if (data != null && data.Length > 0)
                {
                    foreach(AudioSessionInfo session in data)
                    {
                        if (session.InUse)
                        {
                            _sessions.Add(session);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while mapping or reading the segment ends the load with no sessions
                // added; the finally still runs Detach.
                return;
            }
            finally
            {
                audioSharedMemory.Detach();
            }
        }

        /// <summary>
        /// Only the first session with a matching ID is searched, and Session is set to it. Device
        /// becomes that session's first non-null device when deviceID is null, or otherwise the
        /// first device with that DeviceID. If nothing matches, the ref arguments keep the values
        /// the caller passed in.
        /// </summary>
        public void GetSession(uint sessionID, uint? deviceID, ref AudioSessionInfo Session, ref AudioSessionDeviceInfo Device)
        {
            foreach(AudioSessionInfo session in _sessions)
            {
                if (session != null && session.SessionID == sessionID)
                {
                    Session = session;
                    foreach (AudioSessionDeviceInfo device in session.Devices)
                    {
                        if (device != null)
                        {
                            if (deviceID.HasValue && device.DeviceID != deviceID) continue;
                            Device = device;
                            break;
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Unlike GetSession, this collects device IDs from every session with the matching ID.
        /// Duplicates can appear when several in-use shared-memory records share the current
        /// session's ID, and the result is an empty list when nothing matches.
        /// </summary>
        public List<uint> GetDevicesForSession(uint sessionID)
        {
            List<uint> devices = new List<uint>();

            foreach (AudioSessionInfo session in _sessions)
            {
                if (session != null && session.SessionID == sessionID)
                {                    
                    foreach (AudioSessionDeviceInfo device in session.Devices)
                    {
                        if (device != null)
                        {
                            devices.Add(device.DeviceID);
                        }
                    }
                }
            }

            return devices;
        }
    }

    /// <summary>
    /// The registry path sets SessionID, Devices and the Session_ properties. The shared-memory
    /// path sets SessionID, Devices, the counters, the flags and RtpAudioInfo. Anything the active
    /// path does not set keeps its default.
    /// </summary>
    internal class AudioSessionInfo
    {
        public uint SessionID { get; set; }
        /// <summary>
        /// When filled from shared memory, this list holds the render devices first and then the
        /// capture devices, with nothing marking which group a device came from.
        /// </summary>
        public List<AudioSessionDeviceInfo> Devices = new List<AudioSessionDeviceInfo>();
        public bool InUse { get; set; }
        public uint SequenceNumber { get; set; }
        public bool CaptureEnabled { get; set; }
        public bool ServerPolicyClientAudioDisabled { get; set; }
        public bool ServerPolicyStateClientMicrophoneOn { get; set; }
        public bool ServerPolicyValueClientMicrophoneOn { get; set; }
        public uint ServerPolicyStateClientAudioQuality { get; set; }
        public uint ServerPolicyValueClientAudioQuality { get; set; }
        public uint ServerPolicyValueAudioBandwidthLimit { get; set; }       
        public uint ServerPolicyStateClientPlugNPlay { get; set; }
        public uint ServerPolicyValueClientPlugNPlay { get; set; }
        public uint BytesSent { get; set; }
        public uint BytesReceived { get; set; }
        public uint PreCompressedBytesSent { get; set; }
        public uint PostCompressedBytesSent { get; set; }
        public uint PreExpansionBytesReceived { get; set; }
        public uint PostExpansionBytesReceived { get; set; }
        public uint ClientResetReceivedNone { get; set; }
        public uint ClientResetsReceivedRender { get; set; }
        public uint ClientResetsReceivedCapture { get; set; }
        public uint ClientRecordDeviceOpenFailureCount { get; set; }
        public bool NetworkReaderThreadRunning { get; set; }
        public bool NetworkWriterThreadRunning { get; set; }
        public bool InvalidBufferedCommandFound { get; set; }
        public bool DefaultDeviceSetSuccessfully { get; set; }
        public bool RenderEndpointFormatSetSuccessfully { get; set; }
        public bool CaptureEndpointFormatSetSuccessfully { get; set; }
        public uint ClientCaps { get; set; }

        public AudioSharedMemory.RTPAUDIO_PROPERTIES RtpAudioInfo { get; set; }
        public byte DriverRenderDevices { get; set; }
        public byte DriverCaptureDevices { get; set; }

        public bool Session_AudioDisabled { get; set; }
        public bool Session_AudioInputDisabled { get; set; }
        public bool Session_CodecsDisabled { get; set; }
        public string Session_MaxSupportedFormat { get; set; }
    }

    internal class AudioSessionDeviceInfo
    {
        public uint DeviceID { get; set; }
        public string ApplicationFormat { get; set; }
        public string Name { get; set; }
        public int Roles { get; set; }
        public int State { get; set; }
        public int Type { get; set; }
        public int MaxPacketSize { get; set; }
        public int MaxPackets { get; set; }
        public bool Opened { get; set; }

        /// <summary>
        /// WireFormat is a field; BitRate and Codec are recomputed from it through vdcam on every
        /// read.
        /// </summary>
        public vdcam.FORMAT_ID WireFormat;
        public WindowsMM.WAVEFORMATEXTENSIBLE DriverFormat { get; set; }
        public uint BitRate { get { return vdcam.GetBitRate(WireFormat); } }
        public string Codec { get { return vdcam.GetCodec(WireFormat); } }
    }

    /// <summary>
    /// Reads a named shared-memory segment read-only. Attach must succeed before GetData is called.
    /// Detach unmaps the view, closes the mapping handle and resets both to zero, so the same
    /// object can attach again.
    /// </summary>
    internal class AudioSharedMemory
    {
        private const uint MAX_RENDER_DEVICES = 8;
        private const uint MAX_CAPTURE_DEVICES = 8;
        /// <summary>
        /// The marshaled device name is DEVICE_NAME_LENGTH + 1 UTF-16 characters, that is 256
        /// characters or 512 bytes.
        /// </summary>
        private const int DEVICE_NAME_LENGTH = 255;

        private IntPtr hHandle = IntPtr.Zero;
        private IntPtr pBuffer = IntPtr.Zero;

        /// <summary>
        /// Holds the header read by the last GetData call; its nEntries decides how many session
        /// records are read.
        /// </summary>
        private CTXAUDIO_PERFDATA_HEADER m_pvData;

        #region P/Invokes

        [DllImport("coredll.dll", SetLastError = true)]
        static extern int GetLastError();

        #endregion

        public void Attach()
        {
            string perfDataSegmentName = "Global\\SpectrumPerfData";
            uint noOfBytesToMap = 0; //map the whole file

            // A non-zero handle means this object is already attached, so the existing handle and
            // view are reused.
            if (IntPtr.Zero != hHandle)
                return;

            hHandle = Kernel32.OpenFileMapping(
                       (uint)Kernel32.FileMapAccess.FileMapRead,      // Only need read access to the memory.
                       false,                   // Child processes should not inherit the file mapping handle.
                       perfDataSegmentName);                     // Name of the file mapping object to open.
            // If the segment cannot be opened, Attach returns without mapping anything and pBuffer
            // stays zero.
            if (IntPtr.Zero == hHandle)
            {
                int error = Marshal.GetLastWin32Error();
                return;
            }

            // A size of 0 maps the whole mapping, from offset 0 to its end.
            pBuffer = Kernel32.MapViewOfFile(hHandle, Kernel32.FileMapAccess.FileMapRead, 0, 0, noOfBytesToMap);
        }

        public void Detach()
        {
            // The view is unmapped before the handle is closed. Each is reset to zero, so a second
            // Detach call does nothing.
            if (IntPtr.Zero != pBuffer)
            {
                //Unmapping here call works after mapping
                Kernel32.UnmapViewOfFile(pBuffer);
                pBuffer = IntPtr.Zero;
            }

            if (IntPtr.Zero != hHandle)
            {
                //Closing file handle here call works after opening the file handle needs file handle.
                Kernel32.CloseHandle(hHandle);
                hHandle = IntPtr.Zero;
            }
        }

        public AudioSessionInfo[] GetData()
        {
            List<AudioSessionInfo> sessions = new List<AudioSessionInfo>();

            // The header is read from the start of the view. Because Pack = 1 leaves no padding,
            // the first session record begins right after its three uints, at byte 12.
            m_pvData = (CTXAUDIO_PERFDATA_HEADER)Marshal.PtrToStructure(pBuffer, m_pvData.GetType());
            IntPtr recordAddress = IntPtr.Add(pBuffer, Marshal.SizeOf(m_pvData));

            // Records are read back to back, each step advancing by the marshaled size of
            // CTXAUDIO_SESSION_PROPERTIES, so that struct must match the writer's layout exactly.
            // All nEntries records are returned, whether in use or not.
            for (int j = 0; j < m_pvData.nEntries; j++)
            {
                CTXAUDIO_SESSION_PROPERTIES data = new CTXAUDIO_SESSION_PROPERTIES();
                data = (CTXAUDIO_SESSION_PROPERTIES)Marshal.PtrToStructure(recordAddress, data.GetType());
                recordAddress = IntPtr.Add(recordAddress, Marshal.SizeOf(data));

                AudioSessionInfo session = new AudioSessionInfo();
                // For an xd session, every in-use record is relabelled with the current session's
                // ID, or 0 if that ID is null. Lookups by the current ID then find these records
                // whatever ID the segment stored.
                if (data.bInUse == 1 && Sessions.Instance.CurrentSessionType == SessionType.xd)
                    data.SessionId = Sessions.Instance.CurrentSessionIdentifier.ID ?? 0;
                session.SessionID = data.SessionId;
                session.InUse = (data.bInUse == 1);
                session.SequenceNumber = data.SequenceNumber;
                session.CaptureEnabled = (data.bCaptureEnabled != 0);
                session.ServerPolicyClientAudioDisabled = (data.ServerPolicyClientAudioDisabled != 0);
                session.ServerPolicyStateClientMicrophoneOn = (data.ServerPolicyStateClientMicrophoneOn != 0);
                session.ServerPolicyValueClientMicrophoneOn = (data.ServerPolicyValueClientMicrophoneOn != 0);
                session.ServerPolicyStateClientAudioQuality = data.ServerPolicyStateClientAudioQuality;
                session.ServerPolicyValueClientAudioQuality = data.ServerPolicyValueClientAudioQuality;
                session.ServerPolicyValueAudioBandwidthLimit = data.ServerPolicyValueAudioBandwidthLimit;
                session.ServerPolicyStateClientPlugNPlay = data.ServerPolicyStateClientPlugNPlay;
                session.ServerPolicyValueClientPlugNPlay = data.ServerPolicyValueClientPlugNPlay;
                session.BytesSent = data.BytesSent;
                session.BytesReceived = data.BytesReceived;
                session.PreCompressedBytesSent = data.PreCompressedBytesSent;
                session.PostCompressedBytesSent = data.PostCompressedBytesSent;
                session.PreExpansionBytesReceived = data.PreExpansionBytesReceived;
                session.PostExpansionBytesReceived = data.PostExpansionBytesReceived;
                session.ClientResetReceivedNone = data.ClientResetReceivedNone;
                session.ClientResetsReceivedRender = data.ClientResetsReceivedRender;
                session.ClientResetsReceivedCapture = data.ClientResetsReceivedCapture;
                session.ClientRecordDeviceOpenFailureCount = data.ClientRecordDeviceOpenFailureCount;
                session.NetworkReaderThreadRunning = (data.bNetworkReaderThreadRunning != 0);
                session.NetworkWriterThreadRunning = (data.bNetworkWriterThreadRunning != 0);
                session.InvalidBufferedCommandFound = (data.bInvalidBufferedCommandFound != 0);
                session.DefaultDeviceSetSuccessfully = (data.bDefaultDeviceSetSuccessfully != 0);
                session.RenderEndpointFormatSetSuccessfully = (data.bRenderEndpointFormatSetSuccessfully != 0);
                session.CaptureEndpointFormatSetSuccessfully = (data.bCaptureEndpointFormatSetSuccessfully != 0);
                session.ClientCaps = data.ClientCaps;

                session.RtpAudioInfo = data.RtpAudioInfo;

                // The slots are numbered fields rather than an array, so each index is mapped to
                // its field by hand. A count above 8 stops after the eighth slot.
                for (int i = 0; i < data.DriverRenderDevices; i++)
                {
                    AudioSessionDeviceInfo device = new AudioSessionDeviceInfo();
                    CTXAUDIO_DEVICE renderDevice;
                    if (i == 0) renderDevice = data.RenderDeviceFormat0;
                    else if (i == 1) renderDevice = data.RenderDeviceFormat1;
                    else if (i == 2) renderDevice = data.RenderDeviceFormat2;
                    else if (i == 3) renderDevice = data.RenderDeviceFormat3;
                    else if (i == 4) renderDevice = data.RenderDeviceFormat4;
                    else if (i == 5) renderDevice = data.RenderDeviceFormat5;
                    else if (i == 6) renderDevice = data.RenderDeviceFormat6;
                    else if (i == 7) renderDevice = data.RenderDeviceFormat7;
                    else break;
                    device.DeviceID = renderDevice.DeviceID;
                    device.WireFormat = renderDevice.WireFormat;
                    device.DriverFormat = renderDevice.DriverFormat;
                    device.Name = renderDevice.DeviceName;
                    device.Roles = renderDevice.DefaultRoles;
                    device.State = renderDevice.DeviceState;
                    device.Type = renderDevice.DeviceType;

                    session.Devices.Add(device);
                }
                // Capture devices are handled the same way and appended after the render devices
                // in the same Devices list.
                for (int i = 0; i < data.DriverCaptureDevices; i++)
                {
                    AudioSessionDeviceInfo device = new AudioSessionDeviceInfo();
                    CTXAUDIO_DEVICE captureDevice;
                    if (i == 0) captureDevice = data.CaptureDeviceFormat0;
                    else if (i == 1) captureDevice = data.CaptureDeviceFormat1;
                    else if (i == 2) captureDevice = data.CaptureDeviceFormat2;
                    else if (i == 3) captureDevice = data.CaptureDeviceFormat3;
                    else if (i == 4) captureDevice = data.CaptureDeviceFormat4;
                    else if (i == 5) captureDevice = data.CaptureDeviceFormat5;
                    else if (i == 6) captureDevice = data.CaptureDeviceFormat6;
                    else if (i == 7) captureDevice = data.CaptureDeviceFormat7;
                    else break;
                    device.DeviceID = captureDevice.DeviceID;
                    device.WireFormat = captureDevice.WireFormat;
                    device.DriverFormat = captureDevice.DriverFormat;
                    device.Name = captureDevice.DeviceName;
                    device.Roles = captureDevice.DefaultRoles;
                    device.State = captureDevice.DeviceState;
                    device.Type = captureDevice.DeviceType;

                    session.Devices.Add(device);
                }
                sessions.Add(session);
            }

            return sessions.ToArray();
        }

        /// <summary>
        /// One device slot as stored in shared memory. With Pack = 1 the fields sit byte after
        /// byte, and the name is a fixed 256-character UTF-16 buffer that is marshaled into a
        /// string ending at the first null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode), ComVisible(false)]
        public struct CTXAUDIO_DEVICE
        {
            public byte DeviceID;
            public byte Reserved1;
            public byte DeviceType;
            public byte DeviceState;
            public byte DefaultRoles;
            public byte Reserved2;
            public ushort Reserved3;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEVICE_NAME_LENGTH + 1)]
            public String DeviceName;
            public vdcam.FORMAT_ID WireFormat;
            public WindowsMM.WAVEFORMATEXTENSIBLE DriverFormat;        
        }

        /// <summary>
        /// Only nEntries is read, and it counts the session records that follow the header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
        public struct CTXAUDIO_PERFDATA_HEADER
        {
            public uint nEntries;
            public uint nInUseEntries;
            public uint nMode;
        }

        /// <summary>
        /// Field order and sizes must match the writer exactly, because GetData steps through the
        /// records using this struct's marshaled size. Flags with a b prefix are read as true when
        /// nonzero, except bInUse, which must equal exactly 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
        public struct CTXAUDIO_SESSION_PROPERTIES
        {
            public uint bInUse;
            public uint SequenceNumber;
            public uint SessionId;
            public uint bPipeServerThreadRunning;
            public uint bCaptureEnabled;

            public uint ServerPolicyClientAudioDisabled;
            public uint ServerPolicyStateClientMicrophoneOn;
            public uint ServerPolicyValueClientMicrophoneOn;
            public uint ServerPolicyStateClientAudioQuality;
            public uint ServerPolicyValueClientAudioQuality;
            public uint ServerPolicyValueAudioBandwidthLimit;           
            public uint ServerPolicyStateClientPlugNPlay;
            public uint ServerPolicyValueClientPlugNPlay;

            public uint BytesSent;
            public uint BytesReceived;
            public uint PreCompressedBytesSent;
            public uint PostCompressedBytesSent;
            public uint PreExpansionBytesReceived;
            public uint PostExpansionBytesReceived;
            public uint ClientResetReceivedNone;
            public uint ClientResetsReceivedRender;
            public uint ClientResetsReceivedCapture;
            public uint ClientRecordDeviceOpenFailureCount;

            public uint bNetworkReaderThreadRunning;
            public uint bNetworkWriterThreadRunning;
            public uint bInvalidBufferedCommandFound;

            public uint bDefaultDeviceSetSuccessfully;
            public uint bRenderEndpointFormatSetSuccessfully;
            public uint bCaptureEndpointFormatSetSuccessfully;

            public uint ClientCaps;

            public RTPAUDIO_PROPERTIES RtpAudioInfo;

            /// <summary>
            /// These are the counts of valid slots among the eight render and eight capture fields
            /// below; GetData reads no slot beyond them.
            /// </summary>
            public byte DriverRenderDevices;
            public byte DriverCaptureDevices;

            /* This reserved area can be used for any additional fields that we want to save to shared memory but we
             * don't have a way to update the version of the struct used by the WMI provider dynamically, and
             * therefore the size of this structure must not change or the WMI provider will mis-align all further
             * members
             */
            public ushort Reserved;

            public CTXAUDIO_DEVICE RenderDeviceFormat0;
            public CTXAUDIO_DEVICE RenderDeviceFormat1;
            public CTXAUDIO_DEVICE RenderDeviceFormat2;
            public CTXAUDIO_DEVICE RenderDeviceFormat3;
            public CTXAUDIO_DEVICE RenderDeviceFormat4;
            public CTXAUDIO_DEVICE RenderDeviceFormat5;
            public CTXAUDIO_DEVICE RenderDeviceFormat6;
            public CTXAUDIO_DEVICE RenderDeviceFormat7;

            public CTXAUDIO_DEVICE CaptureDeviceFormat0;
            public CTXAUDIO_DEVICE CaptureDeviceFormat1;
            public CTXAUDIO_DEVICE CaptureDeviceFormat2;
            public CTXAUDIO_DEVICE CaptureDeviceFormat3;
            public CTXAUDIO_DEVICE CaptureDeviceFormat4;
            public CTXAUDIO_DEVICE CaptureDeviceFormat5;
            public CTXAUDIO_DEVICE CaptureDeviceFormat6;
            public CTXAUDIO_DEVICE CaptureDeviceFormat7;
        }

        /// <summary>
        /// This struct is nested inside each session record and copied unchanged into
        /// AudioSessionInfo.RtpAudioInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
        public struct RTPAUDIO_PROPERTIES
        {
            public uint bRTPEnabled;
            public uint bHandShakeSuccess;
            public uint bRTPInUse;
            public uint bRTPClientCaps;
            public uint bServerPolicyValueRTPEnabled;
            public uint ServerPolicyPortLowest;
            public uint ServerPolicyPortHighest;
            public uint ServerPortUsedUDP;
            public uint UDPHandshakeProgress;
        }
    }
}
