/*
 * Turns raw byte slices of AppDisk inventory files into field objects, and holds the constants,
 * hive bit flags and plain data carriers used with them. Each parsing constructor wraps its array
 * in a MemoryStream and BinaryReader and reads little-endian fields strictly in byte order, so the
 * order of the reads, not of the declarations, defines the layout. Composite records cut a
 * fixed-size prefix with ReadBytes and hand it to a nested parser, and records ending in a name or
 * value take every byte left over. Callers must therefore pass each record sliced to its exact
 * length, using the sizes in AppDiskConstants.
 */
using System;
using System.IO;

namespace AppDiskDNA
{
    // This structure defines the header of the AppDisk Inventory
    internal class AppDiskInventoryHeader
    {
        public uint Signature;
        public uint Version;
        public uint Size;
        public uint ContainerCount;
        public UInt64 EOFOffset;

        /// <summary>
        /// Reads 4+4+4+4+8 = 24 bytes, which matches SIZE_APPDISK_INV_HEADER; a shorter array makes
        /// ReadUInt32 or ReadUInt64 throw EndOfStreamException, and extra bytes are ignored.
        /// </summary>
        public AppDiskInventoryHeader(byte[] inventoryHeaderBytes)
        {
            using (var binReader = new BinaryReader(new MemoryStream(inventoryHeaderBytes)))
            {
                Signature = binReader.ReadUInt32();
                Version = binReader.ReadUInt32();
                Size = binReader.ReadUInt32();
                ContainerCount = binReader.ReadUInt32();
                EOFOffset = binReader.ReadUInt64();
            }
        }
    }

    // This structure defines the header of each node in the AppDisk Inventory file
    internal class AppDiskInventoryNodeHeader
    {
        public uint Type;
        public uint HeaderSize;
        public uint DataSize;
        public uint Flags;
        public uint ConfResRuleAction;

        /// <summary>
        /// Five uints make the 20 bytes of SIZE_APPDISK_INV_NODE_HEADER, and the container header
        /// parser depends on that count when it slices its prefix.
        /// </summary>
        public AppDiskInventoryNodeHeader(byte[] inventoryNodeHeaderBytes)
        {
            using (var binReader = new BinaryReader(new MemoryStream(inventoryNodeHeaderBytes)))
            {
                Type = binReader.ReadUInt32();
                HeaderSize = binReader.ReadUInt32();
                DataSize = binReader.ReadUInt32();
                Flags = binReader.ReadUInt32();
                ConfResRuleAction = binReader.ReadUInt32();
            }
        }
    }

    // This structure defines the header of the Container nodes in the AppDisk inventory file
    internal class AppDiskInventoryContainerHeader
    {
        public AppDiskInventoryNodeHeader NodeHeader;

        public uint FirstChildContainerOffset;
        public uint NextPeerContainerOffset;
        public uint SequenceNumber;
        public uint NodeCount;

        public AppDiskInventoryContainerHeader(byte[] inventoryContainerHeaderBytes)
        {
            using (var binReader = new BinaryReader(new MemoryStream(inventoryContainerHeaderBytes)))
            {
                // The first 20 bytes are a full node header, so the container layout is 20 + 4*4 =
                // 36 bytes, the value of SIZE_APPDISK_INV_CONTAINER_HEADER; if fewer than 20 bytes
                // remain, the nested parser receives a short array and throws.
                NodeHeader = new AppDiskInventoryNodeHeader(binReader.ReadBytes(AppDiskConstants.SIZE_APPDISK_INV_NODE_HEADER));
                FirstChildContainerOffset = binReader.ReadUInt32();
                NextPeerContainerOffset = binReader.ReadUInt32();
                SequenceNumber = binReader.ReadUInt32();
                NodeCount = binReader.ReadUInt32();
            }
        }
    }

    // Following structure , defines the structure of Win32 specific information inside the File
    // inventory structure
    internal class WIN32_FILE_DATA
    {
        public uint FileAttributes;
        public UInt64 CreationTime;
        public UInt64 LastAccessTime;
        public UInt64 LastWriteTime;
        /// <summary>
        /// The size is kept as two 32-bit halves, and the full size is (FileSizeHigh &lt;&lt; 32) |
        /// FileSizeLow, so High 1 and Low 0 give 4294967296.
        /// </summary>
        public uint FileSizeHigh;
        public uint FileSizeLow;
        
        /// <summary>
        /// Allocated here and then filled by the constructor's BlockCopy; the whole layout totals 4
        /// + 3*8 + 2*4 + 28 = 64 bytes, which is SIZE_WIN32_FILE_DATA.
        /// </summary>
        public byte[] AlternateFileName = new byte[28];

        public WIN32_FILE_DATA(byte[] win32FileDayaBytes)

        {
            using (var binReader = new BinaryReader(new MemoryStream(win32FileDayaBytes)))
            {
                FileAttributes = binReader.ReadUInt32();
                CreationTime = binReader.ReadUInt64();
                LastAccessTime = binReader.ReadUInt64();
                LastWriteTime = binReader.ReadUInt64();
                FileSizeHigh = binReader.ReadUInt32();
                FileSizeLow = binReader.ReadUInt32();
                // ReadBytes returns a shorter array at end of stream, and BlockCopy then throws
                // ArgumentException because it asks for 28 bytes.
                Buffer.BlockCopy(binReader.ReadBytes(28), 0, AlternateFileName, 0, 28);
            }
        }
    }

    // Following structure defines the fields in File nodes
    internal class AppDiskInventoryFileData
    {
        public long ModTime;
        public uint FileState;
        public uint Reserved;
        public WIN32_FILE_DATA Win32FileData;
        public byte[] Data;
        public uint SDLen;
        public uint FileNameLen;
        public UInt64 FileId;
        public byte[] FileName;

        /// <summary>
        /// The fixed part is 8+4+4+64+32+4+4+8 = 128 bytes, so a 140-byte slice yields a 12-byte
        /// FileName; a slice shorter than 128 bytes throws partway through.
        /// </summary>
        public AppDiskInventoryFileData(byte[] inventoryFileDataBytes)
        {
            using (var binReader = new BinaryReader(new MemoryStream(inventoryFileDataBytes)))
            {
                ModTime = binReader.ReadInt64();
                FileState = binReader.ReadUInt32();
                Reserved = binReader.ReadUInt32();
                // Slices exactly 64 bytes for the nested parser, so the 32-byte Data block that
                // follows starts at offset 80.
                Win32FileData = new WIN32_FILE_DATA(binReader.ReadBytes(AppDiskConstants.SIZE_WIN32_FILE_DATA));
                Data = new byte[32];
                Buffer.BlockCopy(binReader.ReadBytes(32), 0, Data, 0, 32);
                SDLen = binReader.ReadUInt32();
                FileNameLen = binReader.ReadUInt32();
                FileId = binReader.ReadUInt64();
                // The name is every byte left after the 128-byte fixed part rather than
                // FileNameLen bytes, and a slice of exactly 128 bytes yields an empty FileName.
                int nFileNameLen = (int)binReader.BaseStream.Length -(int)binReader.BaseStream.Position;
                FileName = new byte[nFileNameLen];
                Buffer.BlockCopy(binReader.ReadBytes(nFileNameLen), 0, FileName, 0, nFileNameLen);
            }
        }
    }


    // Following structure defines the fields in Folder nodes
    internal class AppDiskInventoryFolderData
    {
        public UInt64 FileInfoObjPtr;
        public uint FolderState;
        public uint Reserved;
        public uint FolderAttributes;
        public long CreationTime;
        public byte[] FolderShortName;
        public uint FolderNameLen;
        public uint FolderSDStringLen;
        public uint FolderReparseDataLen;
        public byte[] FolderName;
        public byte[] FolderData = new byte[24];

        /// <summary>
        /// The fixed part is 24+8+4+4+4+8+28+4+4+4 = 92 bytes, and anything beyond it becomes
        /// FolderName.
        /// </summary>
        public AppDiskInventoryFolderData(byte[] inventoryFolderDataBytes)
        {
            using (var binReader = new BinaryReader(new MemoryStream(inventoryFolderDataBytes)))
            {
                // The 24-byte FolderData block comes first in the bytes even though it is declared
                // last, so FileInfoObjPtr starts at offset 24 and CreationTime at offset 44.
                Buffer.BlockCopy(binReader.ReadBytes(24), 0, FolderData, 0, 24);
                FileInfoObjPtr = binReader.ReadUInt64();
                FolderState = binReader.ReadUInt32();
                Reserved = binReader.ReadUInt32();
                FolderAttributes = binReader.ReadUInt32();
                CreationTime = binReader.ReadInt64();
                FolderShortName = new byte[28];
                Buffer.BlockCopy(binReader.ReadBytes(28), 0, FolderShortName, 0, 28);
                FolderNameLen = binReader.ReadUInt32();
                FolderSDStringLen = binReader.ReadUInt32();
                FolderReparseDataLen = binReader.ReadUInt32();
                // As with file nodes, the name takes all remaining bytes rather than FolderNameLen
                // bytes, so a 92-byte slice gives an empty FolderName.
                int nFolderNameLen = (int)binReader.BaseStream.Length - (int)binReader.BaseStream.Position;
                FolderName = new byte[nFolderNameLen];
                Buffer.BlockCopy(binReader.ReadBytes(nFolderNameLen), 0, FolderName, 0, nFolderNameLen);
            }
        }
    }

    // Following structure defines the fields in RegistryValue nodes
    internal class AppDiskInventoryRegValData
    {
        public uint ValState;
        public uint ValType;
        public uint ValSize;
        /// <summary>
        /// Because this field is named Buffer, it hides the System.Buffer class inside this type,
        /// which is why the constructor writes System.Buffer.BlockCopy in full.
        /// </summary>
        public byte[] Buffer;
        public byte[] OldValue = new byte[16];

        public AppDiskInventoryRegValData(byte[] inventoryRegValDataBytes)
        {
            using (var binReader = new BinaryReader(new MemoryStream(inventoryRegValDataBytes)))
            {
                // The 16-byte OldValue block leads the record, followed by three uints, for a
                // 28-byte fixed part.
                System.Buffer.BlockCopy(binReader.ReadBytes(16), 0, OldValue, 0, 16);
                ValState = binReader.ReadUInt32();
                ValType = binReader.ReadUInt32();
                ValSize = binReader.ReadUInt32();
                // The value bytes are whatever follows the 28-byte fixed part, regardless of
                // ValSize, so a 36-byte slice gives an 8-byte Buffer.
                int nValSize = (int)binReader.BaseStream.Length - (int)binReader.BaseStream.Position;
                Buffer = new byte[nValSize];
                System.Buffer.BlockCopy(binReader.ReadBytes(nValSize), 0, Buffer, 0, nValSize);
            }
        }
    }

    // Following structure defines the fields in RegistryKey nodes
    internal class AppDiskInventoryRegKeyData
    {
        public UInt64 RegKeyValueObjPtr;
        public uint State;
        public byte[] DaclChanged;
        public byte[] Padding;
        public byte[] RegKeyName;

        /// <summary>
        /// The fixed part is 8+4+2+2 = 16 bytes: an 8-byte value and a uint State, then two 2-byte
        /// arrays copied raw.
        /// </summary>
        public AppDiskInventoryRegKeyData(byte[] inventoryRegKeyDataBytes)
        {
            using (var binReader = new BinaryReader(new MemoryStream(inventoryRegKeyDataBytes)))
            {
                RegKeyValueObjPtr = binReader.ReadUInt64();
                State = binReader.ReadUInt32();
                DaclChanged = new byte[2];
                Buffer.BlockCopy(binReader.ReadBytes(2), 0, DaclChanged, 0, 2);
                Padding = new byte[2];
                Buffer.BlockCopy(binReader.ReadBytes(2), 0, Padding, 0, 2);

                // RegKeyName takes every byte after offset 16, so its length is the slice length
                // minus 16, and a 16-byte slice gives an empty name.
                int nRegKeyNameLen = (int)binReader.BaseStream.Length - (int)binReader.BaseStream.Position;
                RegKeyName = new byte[nRegKeyNameLen];
                Buffer.BlockCopy(binReader.ReadBytes(nRegKeyNameLen), 0, RegKeyName, 0, nRegKeyNameLen);
            }
        }
    }

    /// <summary>
    /// This older node header is four uints, 16 bytes, matching
    /// SIZE_APPDISK_INV_NODE_HEADER_OLD_VER; unlike the 20-byte node header, it starts with Version
    /// and SizeStruct instead of Type, HeaderSize and DataSize.
    /// </summary>
    internal class AppDiskInventoryNodeHeaderOldVer
    {
        public uint Version; // Version of this data structure.
        public uint SizeStruct; // Size of this data structure, not including the string at the end.
        public uint Flags;
        public uint ConfResRuleAction;

        public AppDiskInventoryNodeHeaderOldVer(byte[] inventoryNodeHeaderOldVerBytes)
        {
            using (var binReader = new BinaryReader(new MemoryStream(inventoryNodeHeaderOldVerBytes)))
            {
                Version = binReader.ReadUInt32();
                SizeStruct = binReader.ReadUInt32();
                Flags = binReader.ReadUInt32();
                ConfResRuleAction = binReader.ReadUInt32();
            }
        }
    }

    /// <summary>
    /// Pairs the 16-byte older header with the same file data parser, so an older file record is 16
    /// + 128 bytes plus its name.
    /// </summary>
    internal class AppDiskInventoryFileInfoOldVer
    {
        public AppDiskInventoryNodeHeaderOldVer FileHeader;
        public AppDiskInventoryFileData FileData;

        public AppDiskInventoryFileInfoOldVer(byte[] inventoryFileInfoOldVerBytes)
        {
            using (var binReader = new BinaryReader(new MemoryStream(inventoryFileInfoOldVerBytes)))
            {
                FileHeader = new AppDiskInventoryNodeHeaderOldVer(binReader.ReadBytes(AppDiskConstants.SIZE_APPDISK_INV_NODE_HEADER_OLD_VER));
                // Everything after the header goes to the data parser, which in turn gives its own
                // leftover bytes to the file name.
                int nFileNameSize = (int)binReader.BaseStream.Length - (int)binReader.BaseStream.Position;
                FileData = new AppDiskInventoryFileData(binReader.ReadBytes(nFileNameSize));
            }
        }
    }

    /// <summary>
    /// Uses the same split as the file variant: 16 header bytes, then the folder data parser takes
    /// the rest, so the record needs at least 16 + 92 bytes.
    /// </summary>
    internal class AppDiskInventoryFolderInfoOldVer
    {
        public AppDiskInventoryNodeHeaderOldVer FolderHeader;
        public AppDiskInventoryFolderData FolderData;

        public AppDiskInventoryFolderInfoOldVer(byte[] inventoryFolderInfoOldVerBytes)
        {
            using (var binReader = new BinaryReader(new MemoryStream(inventoryFolderInfoOldVerBytes)))
            {
                FolderHeader = new AppDiskInventoryNodeHeaderOldVer(binReader.ReadBytes(AppDiskConstants.SIZE_APPDISK_INV_NODE_HEADER_OLD_VER));
                int nFolderNameSize = (int)binReader.BaseStream.Length - (int)binReader.BaseStream.Position;
                FolderData = new AppDiskInventoryFolderData(binReader.ReadBytes(nFolderNameSize));
            }
        }
    }

    /// <summary>
    /// Takes 16 header bytes and then the value parser, which needs at least 28 more bytes for its
    /// fixed part before any value bytes.
    /// </summary>
    internal class AppDiskInventoryRegValInfoOldVer
    {
        public AppDiskInventoryNodeHeaderOldVer RegValHeader;
        public AppDiskInventoryRegValData RegValData;

        public AppDiskInventoryRegValInfoOldVer(byte[] inventoryRegValInfoOldVerBytes)
        {
            using (var binReader = new BinaryReader(new MemoryStream(inventoryRegValInfoOldVerBytes)))
            {
                RegValHeader = new AppDiskInventoryNodeHeaderOldVer(binReader.ReadBytes(AppDiskConstants.SIZE_APPDISK_INV_NODE_HEADER_OLD_VER));
                int nRegValDataSize = (int)binReader.BaseStream.Length - (int)binReader.BaseStream.Position;
                RegValData = new AppDiskInventoryRegValData(binReader.ReadBytes(nRegValDataSize));
            }
        }
    }

    /// <summary>
    /// Takes 16 header bytes and then the key parser, which needs at least 16 more bytes before the
    /// key name.
    /// </summary>
    internal class AppDiskInventoryRegKeyInfoOldVer
    {
        public AppDiskInventoryNodeHeaderOldVer RegKeyHeader;
        public AppDiskInventoryRegKeyData RegKeyData;

        public AppDiskInventoryRegKeyInfoOldVer(byte[] inventoryRegKeyInfoOldVerBytes)
        {
            using (var binReader = new BinaryReader(new MemoryStream(inventoryRegKeyInfoOldVerBytes)))
            {
                RegKeyHeader = new AppDiskInventoryNodeHeaderOldVer(binReader.ReadBytes(AppDiskConstants.SIZE_APPDISK_INV_NODE_HEADER_OLD_VER));
                int nRegKeyDataSize = (int)binReader.BaseStream.Length - (int)binReader.BaseStream.Position;
                RegKeyData = new AppDiskInventoryRegKeyData(binReader.ReadBytes(nRegKeyDataSize));
            }
        }
    }

    internal class AppDiskInventoryContext
    {
        public int InvType;
        public string InvPath;
    }

    /// <summary>
    /// Holds shared sizes and relative paths for the inventory; each SIZE_ constant must equal the
    /// byte count its matching constructor reads, or the slicing in the composite parsers shifts
    /// every later field.
    /// </summary>
    internal class AppDiskConstants
    {
        /// <summary>
        /// Bytes per UTF-16 code unit.
        /// </summary>
        public const int UNICODE_CHAR_SIZE = 2;
        public const uint INVENTORY_SIGNATURE = 0x4652534E; // "NSRF"
        public const int INVENTORY_VERSION = 2;
        public const string APP_DISK_METADATA_FILE_PATH = "\\AppDiskMetadata.xml";

        /// <summary>
        /// Every inventory path below is built from this folder and begins with a backslash, so
        /// none names a drive or root; current file names end in .DRV.DAT and their _OLD_VER
        /// counterparts in .DAT.
        /// </summary>
        private const string INVENTORY_FOLDER_PATH = "\\ObrotroPvD\\Settings\\LayerDef";
        public const string INVENTORY_FS_PATH = INVENTORY_FOLDER_PATH + "\\SNAPSHOT.DRV.DAT";
        public const string INVENTORY_SOFTWARE_HIVE_PATH = INVENTORY_FOLDER_PATH + "\\SOFTWARE.DRV.DAT";
        public const string INVENTORY_SECURITY_HIVE_PATH = INVENTORY_FOLDER_PATH + "\\SECURITY.DRV.DAT";
        public const string INVENTORY_SAM_HIVE_PATH = INVENTORY_FOLDER_PATH + "\\SAM.DRV.DAT";
        public const string INVENTORY_SYSTEM_CCS_HIVE_PATH = INVENTORY_FOLDER_PATH + "\\SYSTEM.CurrentControlSet.DRV.DAT";
        public const string INVENTORY_SCHEMA_HIVE_PATH = INVENTORY_FOLDER_PATH + "\\SCHEMA.DRV.DAT";
        public const string INVENTORY_COMPONENTS_HIVE_PATH = INVENTORY_FOLDER_PATH + "\\COMPONENTS.DRV.DAT";
        public const string INVENTORY_ALL_USERS_HIVE_PATH = INVENTORY_FOLDER_PATH + "\\DEFAULT.DRV.DAT";
        public const string INVENTORY_S1519_HIVE_PATH = INVENTORY_FOLDER_PATH + "\\S-1-5-19.DRV.DAT";
        public const string INVENTORY_S1520_HIVE_PATH = INVENTORY_FOLDER_PATH + "\\S-1-5-20.DRV.DAT";

        /// <summary>
        /// Each value is the sum of the reads in its parser: 24 for the inventory header, 20 for a
        /// node header, 36 for a container header and 64 for WIN32_FILE_DATA.
        /// </summary>
        public const int SIZE_APPDISK_INV_HEADER = 24;
        public const int SIZE_APPDISK_INV_NODE_HEADER = 20;
        public const int SIZE_APPDISK_INV_CONTAINER_HEADER = 36;
        public const int SIZE_WIN32_FILE_DATA = 64;

        public const string INVENTORY_FS_PATH_OLD_VER = INVENTORY_FOLDER_PATH + "\\SNAPSHOT.DAT";
        public const string INVENTORY_SOFTWARE_HIVE_PATH_OLD_VER = INVENTORY_FOLDER_PATH + "\\SOFTWARE.DAT";
        public const string INVENTORY_SECURITY_HIVE_PATH_OLD_VER = INVENTORY_FOLDER_PATH + "\\SECURITY.DAT";
        public const string INVENTORY_SAM_HIVE_PATH_OLD_VER = INVENTORY_FOLDER_PATH + "\\SAM.DAT";
        public const string INVENTORY_SYSTEM_CCS_HIVE_PATH_OLD_VER = INVENTORY_FOLDER_PATH + "\\SYSTEM.CurrentControlSet.DAT";
        public const string INVENTORY_SCHEMA_HIVE_PATH_OLD_VER = INVENTORY_FOLDER_PATH + "\\SCHEMA.DAT";
        public const string INVENTORY_COMPONENTS_HIVE_PATH_OLD_VER = INVENTORY_FOLDER_PATH + "\\COMPONENTS.DAT";
        public const string INVENTORY_ALL_USERS_HIVE_PATH_OLD_VER = INVENTORY_FOLDER_PATH + "\\DEFAULT.DAT";
        public const string INVENTORY_S1519_HIVE_PATH_OLD_VER = INVENTORY_FOLDER_PATH + "\\S-1-5-19.DAT";
        public const string INVENTORY_S1520_HIVE_PATH_OLD_VER = INVENTORY_FOLDER_PATH + "\\S-1-5-20.DAT";
        public const int SIZE_APPDISK_INV_NODE_HEADER_OLD_VER = 16;
    }

    /// <summary>
    /// These are single-bit flags, one per hive, so several can be combined with OR and tested with
    /// AND; ALL_HIVES is the OR of all nine bits from 0x001 through 0x100, which is 0x01FF.
    /// </summary>
    public class AppDiskRegistryHives
    {
        public const int SOFTWARE_HIVE = 0x0001;
        public const int SECURITY_HIVE = 0x0002;
        public const int SAM_HIVE = 0x0004;
        public const int SYSTEM_CCS_HIVE = 0x0008;
        public const int SCHEMA_HIVE = 0x0010;
        public const int COMPONENTS_HIVE = 0x0020;
        public const int ALL_USERS_HIVE = 0x0040;
        public const int S1519_HIVE = 0x0080;
        public const int S1520_HIVE = 0x0100;
        public const int ALL_HIVES = 0x01FF;
    }

    public class OSVersionInfo
    {
        public string BuildNumber;
        public string MajorVersion;
        public string MinorVersion;
        public string ProcessorArchitecture;
        public string ServicePackLevel;
        public string ServicePackMajorVersion;
        public string ServicePackMinorVersion;
    }

    public class AppDiskFileInfo
    {
        /// <summary>
        /// The file's state as the inventory stores it (FileStates).
        /// </summary>
        public enum AppDiskFileState
        {
            Ignore = (int)FileStates.FILE_STATE_IGNORE
        }

        public string Name;
        public string Path;
        public string FullName;
        public long Size;
        public AppDiskFileState State;

        /// <summary>
        /// The int state is cast without a check, so any value is stored; values other than
        /// FILE_STATE_IGNORE become unnamed AppDiskFileState values rather than raising an error.
        /// </summary>
        public AppDiskFileInfo(string name, string path, string fullName, long size, int state)
        {
            Name = name;
            Path = path;
            FullName = fullName;
            Size = size;
            State = (AppDiskFileState)state;
        }
    }

    public class AppDiskRegistryValueInfo
    {
        /// <summary>
        /// One hive each, as a bit of the EnumerateRegistryValues mask.
        /// </summary>
        public enum AppDiskRegistryHive
        {
            /// <summary>
            /// Each member takes its hive's bit, so members can be combined into a mask;
            /// SCHEMA_HIVE and COMPONENTS_HIVE have no member here.
            /// </summary>
            Software = AppDiskRegistryHives.SOFTWARE_HIVE,
            Security = AppDiskRegistryHives.SECURITY_HIVE,
            SAM = AppDiskRegistryHives.SAM_HIVE,
            System = AppDiskRegistryHives.SYSTEM_CCS_HIVE,
            NtdllDefault = AppDiskRegistryHives.ALL_USERS_HIVE,
            NtuserLocalService = AppDiskRegistryHives.S1519_HIVE,
            NtuserNetworkService = AppDiskRegistryHives.S1520_HIVE
        }

        /// <summary>
        /// The value's type as the inventory stores it (RegistryValueType).
        /// </summary>
        public enum AppDiskRegistryValueType
        {
            RegSz = (int)RegistryValueType.REG_SZ,
            RegExpandSz = (int)RegistryValueType.REG_EXPAND_SZ,
            RegBinary = (int)RegistryValueType.REG_BINARY,
            RegDword = (int)RegistryValueType.REG_DWORD,
            RegMultiSz = (int)RegistryValueType.REG_MULTI_SZ,
            RegQword = (int)RegistryValueType.REG_QWORD
        }

        public string Key;
        public string Name;
        public AppDiskRegistryValueType ValueType;
        public int ValueSize;
        public int ValueState;
        public object Value;

        /// <summary>
        /// valType is cast without a check, so a type outside the six named members is kept as an
        /// unnamed AppDiskRegistryValueType, and Value is stored exactly as passed.
        /// </summary>
        public AppDiskRegistryValueInfo(string key, string name, int valType, int valSize, int valueState, object val)
        {
            Key = key;
            Name = name;
            ValueType = (AppDiskRegistryValueType)valType;
            ValueSize = valSize;
            ValueState = valueState;
            Value = val;
        }
    }

    public class AppDiskMetadata
    {
        public string AppDiskGUID;
        public string AppDiskVersionGUID;
        public string AppDiskPreviousVersionGUID;
        public int AppDiskPriority;
        public int ProtocolVersion;
        public OSVersionInfo OSInfo;
        public System.Collections.Generic.List<AppDiskApplicationInfo> InstalledApplicationsInfo;

        /// <summary>
        /// Allocates the list and OSInfo so callers can add applications and set OS fields without
        /// null checks, while the GUID strings stay null and the ints zero.
        /// </summary>
        public AppDiskMetadata()
        {
            InstalledApplicationsInfo = new System.Collections.Generic.List<AppDiskApplicationInfo>();
            OSInfo = new OSVersionInfo();
        }
    }

    public class AppDiskApplicationInfo
    {
        public string Name;
        public string Publisher;
        public string Version;
        public string Size;

        /// <summary>
        /// Starts with empty strings rather than null by reusing ClearApplicationInfo.
        /// </summary>
        public AppDiskApplicationInfo()
        {
            ClearApplicationInfo();
        }

        public AppDiskApplicationInfo(string name, string publisher, string version, string size)
        {
            Name = name;
            Publisher = publisher;
            Version = version;
            Size = size;
        }

        /// <summary>
        /// Copies the four string fields from another instance, and because strings are immutable
        /// the copy shares no mutable state; a null argument throws NullReferenceException when its
        /// Name is read.
        /// </summary>
        public AppDiskApplicationInfo(AppDiskApplicationInfo appInfo)
            :this(appInfo.Name, appInfo.Publisher, appInfo.Version, appInfo.Size)
        {
        }

        /// <summary>
        /// Sets all four fields to string.Empty, the same state the parameterless constructor
        /// produces.
        /// </summary>
        public void ClearApplicationInfo()
        {
            Name = string.Empty; ;
            Publisher = string.Empty;
            Version = string.Empty;
            Size = string.Empty;
        }
    }
}
