/*
 * Reads a per-session media streaming diagnostics table from a named shared memory section and
 * turns it into managed session and stream objects. Callers use three calls in order. Attach opens
 * the section read-only and maps a view into pBuffer, GetData parses that view, and Detach unmaps
 * the view and closes the handle. GetData reads a fixed header and then one packed session record
 * holding twenty inline stream slots, and it copies each occupied slot into a
 * MediaStreamSessionStreamInfo. The packed structs must match the section's byte layout exactly,
 * so field order, field sizes and Pack = 1 can't change on their own.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.HDX.WMI.Provider.VC
{
  /// <summary>
  /// Managed result of one GetData call: the header values of the session record, plus one Streams
  /// entry for each occupied slot, in slot order.
  /// </summary>
  public class MediaStreamSessionInfo
  {
    public uint SessionID { get; set; }
    public bool InUse { get; set; }
    public uint SequenceNumber { get; set; }

    /// <summary>
    /// Initialised here so GetData can Add without a null check; it stays empty when no slot is in
    /// use.
    /// </summary>
    public List<MediaStreamSessionStreamInfo> Streams = new List<MediaStreamSessionStreamInfo>();
  }

  /// <summary>
  /// Managed copy of one occupied stream slot. The enum properties are cast straight from raw uint
  /// values, so a value outside the declared members is kept as an unnamed enum value instead of
  /// being rejected.
  /// </summary>
  public class MediaStreamSessionStreamInfo
  {
    /// <summary>
    /// GetData casts raw values straight into this enum, so member order sets the mapping: 0 is
    /// Playback, 1 is Capture and 2 is ClientsideFetching. Reordering the members changes how
    /// stored values are read.
    /// </summary>
    public enum STREAMTYPE
    {
      Playback,
      Capture,
      ClientsideFetching
    }

    /// <summary>
    /// Same rule as STREAMTYPE: a raw 0 becomes Playing and a raw 5 becomes Prerolling, so
    /// inserting or reordering members shifts every later value.
    /// </summary>
    public enum STREAMSTATE
    {
      Playing,
      Paused,
      Stopped,
      EndOfStream,
      Flushing,
      Prerolling
    }

    public enum COMPRESSIONLEVEL
    {
      /// <summary>
      /// The explicit 0 makes None 1, Poor 2 and Good 3 when raw CompressionLevel values are cast.
      /// </summary>
      Unknown = 0,
      None,
      Poor,
      Good
    }

    public enum FLOWCONTROLTYPE
    {
      Legacy,
      V3,
      Local
    }

    public uint StreamID { get; set; }
    public uint ContextID { get; set; }
    public uint ProcessID { get; set; }
    public bool Connected { get; set; }
    public STREAMSTATE StreamState { get; set; }
    public STREAMTYPE StreamType { get; set; }
    public uint TransformApplied { get; set; }
    public uint TweaksApplied { get; set; }
    public FLOWCONTROLTYPE FlowControlVersion { get; set; }
    public uint SamplesSent { get; set; }
    public uint SamplesAckd { get; set; }
    public uint BytesSent { get; set; }
    public Guid OriginalMajorType { get; set; }
    public Guid OriginalSubType { get; set; }
    public Guid OriginalFormat { get; set; }
    public COMPRESSIONLEVEL OriginalCompressionLevel { get; set; }
    public bool OriginalFixedSizeSamples { get; set; }
    public bool OriginalTemporalCompression { get; set; }
    public uint OriginalSampleByteCount { get; set; }
    public uint OriginalAllocCBuffers { get; set; }
    public uint OriginalAllocBufSize { get; set; }
    /// <summary>
    /// Keeps the raw cbFormat even when it exceeds the bytes actually copied into
    /// OriginalFormatBlock, so this length and the array length can differ.
    /// </summary>
    public uint OriginalFormatBlockLength { get; set; }
    public byte[] OriginalFormatBlock { get; set; }
    public Guid TransformedMajorType { get; set; }
    public Guid TransformedSubType { get; set; }
    public Guid TransformedFormat { get; set; }
    public COMPRESSIONLEVEL TransformedCompressionLevel { get; set; }
    public bool TransformedFixedSizeSamples { get; set; }
    public bool TransformedTemporalCompression { get; set; }
    public uint TransformedSampleByteCount { get; set; }
    public uint TransformedAllocCBuffers { get; set; }
    public uint TransformedAllocBufSize { get; set; }
    public uint TransformedFormatBlockLength { get; set; }
    public byte[] TransformedFormatBlock { get; set; }
  }

  internal class MediaStreamSharedMemory
  {
    /// <summary>
    /// Matches the twenty stream0 to stream19 fields in CTXMEDIASTREAM_SESSION_PROPERTIES and
    /// bounds the slot loop in GetData.
    /// </summary>
    private const uint MAX_STREAMS = 20;
    /// <summary>
    /// Sets the inline FormatBlock length in WMIStreamProps, so every props struct carries 5000
    /// bytes whatever its cbFormat says.
    /// </summary>
    private const int LARGEST_FORMAT_SIZE = 5000;

    /// <summary>
    /// IntPtr.Zero means nothing is open. Attach returns early while hHandle is set, so calling
    /// Attach again without Detach keeps the first mapping.
    /// </summary>
    private IntPtr hHandle = IntPtr.Zero;
    private IntPtr pBuffer = IntPtr.Zero;

    /// <summary>
    /// Layout of one stream slot. With Pack = 1 there is no padding, so a slot is 28 bytes of
    /// leading fields, two 5076-byte props blocks, 8 bytes between them and 20 bytes after, for
    /// 10208 bytes in all. GetData copies a slot only when SlotInUse is nonzero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode), ComVisible(false)]
    public struct WMIStreamInfo
    {
      public uint SlotInUse;
      public uint ProcessID;
      public uint ContextID;
      public uint StreamID;
      /// <summary>
      /// GetData treats only exactly 1 as connected, so any other nonzero value reads as false.
      /// </summary>
      public int Connected;
      public uint StreamState; //MediaStreamSessionStreamInfo.STREAMSTATE
      public uint StreamType; //MediaStreamSessionStreamInfo.STREAMTYPE
      public WMIStreamProps OriginalStreamProps;
      public int TransformApplied;
      public uint TweaksApplied;
      public WMIStreamProps TransformedStreamProps;
      public uint FlowControlVersion;
      public uint SamplesSent;
      public uint SamplesAckd;
      public uint BytesSent;
      public uint CompressorSamplesIn;
    }    
  
    /// <summary>
    /// Three 16-byte GUIDs, seven uints and the inline 5000-byte format array make 48 + 28 + 5000 =
    /// 5076 bytes; cbFormat says how many of the format bytes matter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    public struct WMIStreamProps
    {
      public GUID MajorType;
      public GUID SubType;
      public GUID Format;
      public uint CompressionLevel;
      public uint FixedSizeSamples;
      public uint TemporalCompression;
      public uint SampleByteCount;
      public uint AllocCBuffers;
      public uint AllocBufSize;
      public uint cbFormat;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst= LARGEST_FORMAT_SIZE)]
      public byte[] FormatBlock;
    }

    /// <summary>
    /// Header at the very start of the mapped view. GetData reads its 12 bytes, starts the session
    /// record right after them, and returns null when nEntries is 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)]
    public struct CTXMEDIASTREAM_PERFDATA_HEADER
    {
      public uint nEntries;
      public uint nInUseEntries;
      public uint Mode;
    }

    /// <summary>
    /// One session record: 12 bytes of session fields followed by twenty WMIStreamInfo slots
    /// inline. That gives 12 + 20 × 10208 = 204172 bytes, which the mapped view must hold for
    /// GetData to read it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), ComVisible(false)] 
    public struct CTXMEDIASTREAM_SESSION_PROPERTIES
    {
        public uint InUse;
        public uint SequenceNumber;
        public uint SessionId;
        public WMIStreamInfo stream0;
        public WMIStreamInfo stream1;
        public WMIStreamInfo stream2;
        public WMIStreamInfo stream3;
        public WMIStreamInfo stream4;
        public WMIStreamInfo stream5;
        public WMIStreamInfo stream6;
        public WMIStreamInfo stream7;
        public WMIStreamInfo stream8;
        public WMIStreamInfo stream9;
        public WMIStreamInfo stream10;
        public WMIStreamInfo stream11;
        public WMIStreamInfo stream12;
        public WMIStreamInfo stream13;
        public WMIStreamInfo stream14;
        public WMIStreamInfo stream15;
        public WMIStreamInfo stream16;
        public WMIStreamInfo stream17;
        public WMIStreamInfo stream18;
        public WMIStreamInfo stream19;
    }
  
    [DllImport("coredll.dll", SetLastError=true)]
    static extern int GetLastError();

    /// <summary>
    /// Mirrors the 16-byte native GUID layout; Data4 is marshalled as 8 inline bytes, which
    /// FromGUID then indexes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16), ComVisible(false)]
    public struct GUID
    {
      public int Data1;
      public short Data2;
      public short Data3;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
      public byte[] Data4;
    }
    /// <summary>
    /// Overwritten on each GetData call; its runtime type and marshalled size also drive the
    /// PtrToStructure call and the offset to the session record.
    /// </summary>
    private CTXMEDIASTREAM_PERFDATA_HEADER m_pvData;
    public MediaStreamSharedMemory()
    {
    }
  
    /// <summary>
    /// Copies min(cbFormat, array length) bytes. With a 5000-byte array, cbFormat 18 yields 18
    /// bytes and cbFormat 9000 is clamped to 5000. A null array or a zero cbFormat yields an empty
    /// array, never null.
    /// </summary>
    private static byte[] CopyFormatBlock(byte[] formatBlock, uint cbFormat)
    {
        int available = formatBlock == null ? 0 : formatBlock.Length;
        int length = (int)Math.Min(cbFormat, (uint)available);
        byte[] blockCopy = new byte[length];
        if (length > 0)
        {
            System.Array.Copy(formatBlock, blockCopy, length);
        }
        return blockCopy;
    }

    /// <summary>
    /// Builds a System.Guid from the same components field by field; it needs Data4 to hold at
    /// least 8 bytes, which marshalling from the mapped view provides.
    /// </summary>
    private Guid FromGUID(GUID guid)
    {
        return new Guid(
                guid.Data1, 
                guid.Data2,
                guid.Data3,
                guid.Data4[0],
                guid.Data4[1],
                guid.Data4[2],
                guid.Data4[3],
                guid.Data4[4],
                guid.Data4[5],
                guid.Data4[6],
                guid.Data4[7] );
    }
    /// <summary>
    /// Tries the section name scoped to the given session first and falls back to the unscoped
    /// BaseNamedObjects name. If both opens fail, it returns with no view mapped.
    /// </summary>
    public void Attach(uint sessionID)
    {
      if (IntPtr.Zero != hHandle)
      {
        return;
      }

      uint mapLength = 0; //Map to whole section
      string sectionName = String.Format(@"\Sessions\{0}\BaseNamedObjects\WMI_Diagnostics_MediaStream", sessionID);
      ntdll.ACCESS_MASK uAccessRequest = ntdll.ACCESS_MASK.GENERIC_READ;
      ntdll.OBJECT_ATTRIBUTES objAttributes = new ntdll.OBJECT_ATTRIBUTES(sectionName, ntdll.Attributes.OBJ_OPENIF);
      if (ntdll.NtOpenSection(out hHandle, uAccessRequest, ref objAttributes) != ntdll.NTSTATUS.Success)
      {
        //Managing to get access to the Global namespace seems to be unreliable and uses privs that WMI svc doesn't have
        //so fallback to the local namespace.
        string sectionNameLocalNamespace = String.Format(@"\BaseNamedObjects\WMI_Diagnostics_MediaStream");
        ntdll.OBJECT_ATTRIBUTES objAttributesLocalNamespace = new ntdll.OBJECT_ATTRIBUTES(sectionNameLocalNamespace, ntdll.Attributes.OBJ_OPENIF);
        if (ntdll.NtOpenSection(out hHandle, uAccessRequest, ref objAttributesLocalNamespace) != ntdll.NTSTATUS.Success)
        {
          int err = Marshal.GetLastWin32Error();
          return;
        }
      }

      // MapViewOfFile returns IntPtr.Zero on failure, which leaves pBuffer unset while hHandle
      // stays open until Detach closes it.
      pBuffer = Kernel32.MapViewOfFile(hHandle, Kernel32.FileMapAccess.FileMapRead, 0, 0, mapLength);
    }

    /// <summary>
    /// Unmaps the view before closing the section handle. Each step is guarded and reset to
    /// IntPtr.Zero, so repeated Detach calls do nothing and a later Attach can reopen.
    /// </summary>
    public void Detach()
    {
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
    /// Needs a mapped view from Attach. It returns null when the header reports no entries;
    /// otherwise it returns only the first session record after the header.
    /// </summary>
    public MediaStreamSessionInfo GetData()
    {
      MediaStreamSessionInfo ret = null;

      m_pvData = (CTXMEDIASTREAM_PERFDATA_HEADER)Marshal.PtrToStructure(pBuffer, m_pvData.GetType());
      // The session record starts right after the header, at pBuffer + 12.
      long pCurrent = (pBuffer.ToInt64() + Marshal.SizeOf(m_pvData));

      if (m_pvData.nEntries > 0)
      {
        CTXMEDIASTREAM_SESSION_PROPERTIES element = new CTXMEDIASTREAM_SESSION_PROPERTIES();
        // PtrToStructure copies the whole 204172-byte record into managed memory at once, so the
        // loop below works on a snapshot rather than on the live view.
        element = (CTXMEDIASTREAM_SESSION_PROPERTIES)Marshal.PtrToStructure(new IntPtr(pCurrent), element.GetType());

        ret = new MediaStreamSessionInfo();
        // For an in-use record in an xd session, the stored session id is replaced by the current
        // session identifier's ID, or by 0 when that ID is null.
        if (element.InUse >= 1 && Sessions.Instance.CurrentSessionType == SessionType.xd)
        {
            element.SessionId = Sessions.Instance.CurrentSessionIdentifier.ID ?? 0;
        }
        ret.SessionID = element.SessionId;
        ret.InUse = element.InUse >= 1;
        ret.SequenceNumber = element.SequenceNumber;

        for (uint i = 0; i < MAX_STREAMS; i++)
        {
            WMIStreamInfo mediastream;

            // The twenty slots are separate named fields, so each index is mapped to its field by
            // hand; adding slots means extending both this chain and MAX_STREAMS.
            if (i == 0)
                mediastream = element.stream0;
            else if (i == 1)
                mediastream = element.stream1;
            else if (i == 2)
                mediastream = element.stream2;
            else if (i == 3)
                mediastream = element.stream3;
            else if (i == 4)
                mediastream = element.stream4;
            else if (i == 5)
                mediastream = element.stream5;
            else if (i == 6)
                mediastream = element.stream6;
            else if (i == 7)
                mediastream = element.stream7;
            else if (i == 8)
                mediastream = element.stream8;
            else if (i == 9)
                mediastream = element.stream9;
            else if (i == 10)
                mediastream = element.stream10;
            else if (i == 11)
                mediastream = element.stream11;
            else if (i == 12)
                mediastream = element.stream12;
            else if (i == 13)
                mediastream = element.stream13;
            else if (i == 14)
                mediastream = element.stream14;
            else if (i == 15)
                mediastream = element.stream15;
            else if (i == 16)
                mediastream = element.stream16;
            else if (i == 17)
                mediastream = element.stream17;
            else if (i == 18)
                mediastream = element.stream18;
            else if (i == 19)
                mediastream = element.stream19;
            else
                break;

          // Empty slots are skipped, so Streams positions don't match slot numbers; for example,
          // slots 0 and 3 in use give a two-entry list.
          if (mediastream.SlotInUse >= 1 )
          {
            MediaStreamSessionStreamInfo stream = new MediaStreamSessionStreamInfo();

            stream.StreamID = mediastream.StreamID;
            stream.ContextID = mediastream.ContextID;
            stream.ProcessID = mediastream.ProcessID;
            stream.Connected = mediastream.Connected == 1;
            stream.StreamState = (MediaStreamSessionStreamInfo.STREAMSTATE)mediastream.StreamState;
            stream.StreamType = (MediaStreamSessionStreamInfo.STREAMTYPE)mediastream.StreamType;
            // Explicit int-to-uint cast; in the default unchecked context a stored -1 becomes
            // 4294967295.
            stream.TransformApplied = (uint)mediastream.TransformApplied;
            stream.TweaksApplied = mediastream.TweaksApplied;
            stream.FlowControlVersion = (MediaStreamSessionStreamInfo.FLOWCONTROLTYPE)mediastream.FlowControlVersion;
            stream.SamplesSent = mediastream.SamplesSent;
            stream.SamplesAckd = mediastream.SamplesAckd;
            stream.BytesSent = mediastream.BytesSent;
            stream.OriginalMajorType = FromGUID(mediastream.OriginalStreamProps.MajorType);
            stream.OriginalSubType = FromGUID(mediastream.OriginalStreamProps.SubType);
            stream.OriginalFormat = FromGUID(mediastream.OriginalStreamProps.Format);
            stream.OriginalCompressionLevel = (MediaStreamSessionStreamInfo.COMPRESSIONLEVEL)mediastream.OriginalStreamProps.CompressionLevel;
            stream.OriginalFixedSizeSamples = mediastream.OriginalStreamProps.FixedSizeSamples == 1;
            stream.OriginalTemporalCompression = mediastream.OriginalStreamProps.TemporalCompression == 1;
            stream.OriginalSampleByteCount = mediastream.OriginalStreamProps.SampleByteCount;
            stream.OriginalAllocCBuffers = mediastream.OriginalStreamProps.AllocCBuffers;
            stream.OriginalAllocBufSize = mediastream.OriginalStreamProps.AllocBufSize;
            stream.OriginalFormatBlockLength = mediastream.OriginalStreamProps.cbFormat;
            // Trims the 5000-byte inline array to cbFormat bytes, clamped as shown in
            // CopyFormatBlock.
            byte[] BlockCopy = CopyFormatBlock(mediastream.OriginalStreamProps.FormatBlock, mediastream.OriginalStreamProps.cbFormat);
            stream.OriginalFormatBlock = BlockCopy;
            stream.TransformedMajorType = FromGUID(mediastream.TransformedStreamProps.MajorType);
            stream.TransformedSubType = FromGUID(mediastream.TransformedStreamProps.SubType);
            stream.TransformedFormat = FromGUID(mediastream.TransformedStreamProps.Format);
            stream.TransformedCompressionLevel = (MediaStreamSessionStreamInfo.COMPRESSIONLEVEL)mediastream.TransformedStreamProps.CompressionLevel;
            stream.TransformedFixedSizeSamples = mediastream.TransformedStreamProps.FixedSizeSamples == 1;
            stream.TransformedTemporalCompression = mediastream.TransformedStreamProps.TemporalCompression == 1;
            stream.TransformedSampleByteCount = mediastream.TransformedStreamProps.SampleByteCount;
            stream.TransformedAllocCBuffers = mediastream.TransformedStreamProps.AllocCBuffers;
            stream.TransformedAllocBufSize = mediastream.TransformedStreamProps.AllocBufSize;
            stream.TransformedFormatBlockLength = mediastream.TransformedStreamProps.cbFormat;
            BlockCopy = CopyFormatBlock(mediastream.TransformedStreamProps.FormatBlock, mediastream.TransformedStreamProps.cbFormat);
            stream.TransformedFormatBlock = BlockCopy;

            ret.Streams.Add(stream);
          }
        }
      }

      return ret;
    }
  }

}
