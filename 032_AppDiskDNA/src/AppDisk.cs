/*
 * Reads an app disk's metadata XML and its binary inventory files, and turns them into lists of
 * added or changed files and registry values. Open builds an AppDisk, and the constructor parses
 * the metadata at once; Open returns null when that fails or ProtocolVersion is 0. EnumerateFiles
 * and EnumerateRegistryValues pick the new or old inventory paths by ProtocolVersion. They set the
 * shared inventory context through SetFSContext or SetRegContext, then call EnumerateNodes or
 * EnumerateNodesOldVer to fill the instance lists. Those two methods open and close the inventory
 * file on each call, and they throw InvalidDataException on malformed records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;

namespace AppDiskDNA
{
    /// <summary>
    /// Tells EnumerateNodes how to decode container and node data, since the new format carries no
    /// per-record tag saying whether a record is a folder or a registry key.
    /// </summary>
    internal enum InventoryTypes
    {
        INV_FS = 0,
        INV_REG = 1
    }
    public sealed class AppDisk : IDisposable
    {
        /// <summary>
        /// Appended to AppDiskPath without passing through the context setters, so the metadata
        /// file is looked up at the disk root in both layouts.
        /// </summary>
        private const string APPDISKMETADATAXMLPATH = @"\AppDiskMetadata.xml";
        /// <summary>
        /// Old-format inventory files, used whenever ProtocolVersion is anything other than 2 and
        /// parsed by EnumerateNodesOldVer.
        /// </summary>
        private const string FS_INVENTORY_FILENAME = @"\ObrotroPvD\Settings\LayerDef\SNAPSHOT.DAT";
        private const string REG_USERHIVE_FILENAME = @"\ObrotroPvD\Settings\LayerDef\SOFTWARE.DAT";
        private const string REG_SECURITYHIVE_FILENAME = @"\ObrotroPvD\Settings\LayerDef\SECURITY.DAT";
        private const string REG_SAMHIVE_FILENAME = @"\ObrotroPvD\Settings\LayerDef\SAM.DAT";
        private const string REG_SYSTEMHIVE_FILENAME = @"\ObrotroPvD\Settings\LayerDef\SYSTEM.CurrentControlSet.DAT";
        private const string REG_SCHEMAHIVE_FILENAME = @"\ObrotroPvD\Settings\LayerDef\SCHEMA.DAT";
        private const string REG_COMPONENTSHIVE_FILENAME = @"\ObrotroPvD\Settings\LayerDef\COMPONENTS.DAT";
        private const string REG_DEFAULTHIVE_FILENAME = @"\ObrotroPvD\Settings\LayerDef\DEFAULT.DAT";
        private const string REG_S19HIVE_FILENAME = @"\ObrotroPvD\Settings\LayerDef\S-1-5-19.DAT";
        private const string REG_S20HIVE_FILENAME = @"\ObrotroPvD\Settings\LayerDef\S-1-5-20.DAT";

        /// <summary>
        /// New-format inventory files with the DRV suffix, used only when ProtocolVersion is 2 and
        /// parsed by EnumerateNodes.
        /// </summary>
        private const string FS_INVENTORY_FILENAME_NEW = @"\ObrotroPvD\Settings\LayerDef\SNAPSHOT.DRV.DAT";
        private const string REG_USERHIVE_FILENAME_NEW = @"\ObrotroPvD\Settings\LayerDef\SOFTWARE.DRV.DAT";
        private const string REG_SECURITYHIVE_FILENAME_NEW = @"\ObrotroPvD\Settings\LayerDef\SECURITY.DRV.DAT";
        private const string REG_SAMHIVE_FILENAME_NEW = @"\ObrotroPvD\Settings\LayerDef\SAM.DRV.DAT";
        private const string REG_SYSTEMHIVE_FILENAME_NEW = @"\ObrotroPvD\Settings\LayerDef\SYSTEM.CurrentControlSet.DRV.DAT";
        private const string REG_SCHEMAHIVE_FILENAME_NEW = @"\ObrotroPvD\Settings\LayerDef\SCHEMA.DRV.DAT";
        private const string REG_COMPONENTSHIVE_FILENAME_NEW = @"\ObrotroPvD\Settings\LayerDef\COMPONENTS.DRV.DAT";
        private const string REG_DEFAULTHIVE_FILENAME_NEW = @"\ObrotroPvD\Settings\LayerDef\DEFAULT.DRV.DAT";
        private const string REG_S19HIVE_FILENAME_NEW = @"\ObrotroPvD\Settings\LayerDef\S-1-5-19.DRV.DAT";
        private const string REG_S20HIVE_FILENAME_NEW = @"\ObrotroPvD\Settings\LayerDef\S-1-5-20.DRV.DAT";

        // The signature is the four character ASCII string "NSRF" stored in little-endian order.
        private const uint DNA_HEADER_SIGNATURE = 0x4652534E;
        // The dna header size is 24 bytes.
        private const int DNA_HEADER_SIZE = 24;
        // The dna container header size is 36 bytes.
        private const int DNA_CONTAINER_RECORD_HEADER_SIZE = 36;
        // The dna node header size is 20 bytes.
        private const int DNA_NODE_RECORD_HEADER_SIZE = 20;

        /// <summary>
        /// Root folder that every constant path is joined to by plain string concatenation. That is
        /// why each constant begins with a backslash, for example "D:\disk" +
        /// "\AppDiskMetadata.xml".
        /// </summary>
        private string AppDiskPath;

        /// <summary>
        /// Null when ReadMetadataXml failed; Open then returns null, so a caller never gets an
        /// instance with null metadata.
        /// </summary>
        private AppDiskMetadata AppDiskMetadataInfo;

        /// <summary>
        /// Filled by the parsers and returned as-is by EnumerateFiles, so the caller holds this
        /// same list. It is cleared and refilled on the next EnumerateFiles call.
        /// </summary>
        private List<AppDiskFileInfo> AppDiskFiles;

        /// <summary>
        /// Holds only the hive currently being parsed; SetRegContext clears it before each hive,
        /// and EnumerateRegistryValues copies it out before moving on.
        /// </summary>
        private List<AppDiskRegistryValueInfo> AppDiskCurrentHiveValues;

        /// <summary>
        /// Shared state between the context setters and the parsers: InvPath picks the file and
        /// InvType the decoding. A setter must run before each parse call.
        /// </summary>
        private AppDiskInventoryContext AppDiskInvContext;

        /// <summary>
        /// Set by Open(Guid): an attached volume keeps its LayerDef folder in the MetaData folder
        /// given as the layer path, where a mounted disk has it under ObrotroPvD.
        /// </summary>
        private bool VolumeLayout;

        /// <summary>
        /// Points the next parse at a file-system inventory and empties AppDiskFiles, so each
        /// EnumerateFiles call returns only that call's results.
        /// </summary>
        private void SetFSContext(String invPath)
        {
            AppDiskInvContext.InvType = (int)InventoryTypes.INV_FS;
            // For an attached volume, this drops the extra leading folder from the constant path
            // so it resolves to Settings\LayerDef directly under the MetaData folder.
            AppDiskInvContext.InvPath = VolumeLayout ? invPath.Replace(@"\ObrotroPvD", "") : invPath;

            AppDiskFiles.Clear();
        }

        /// <summary>
        /// Points the next parse at one registry hive file and empties the per-hive list, so values
        /// from the previous hive are not counted twice.
        /// </summary>
        private void SetRegContext(String invPath)
        {
            AppDiskInvContext.InvType = (int)InventoryTypes.INV_REG;
            AppDiskInvContext.InvPath = VolumeLayout ? invPath.Replace(@"\ObrotroPvD", "") : invPath;

            AppDiskCurrentHiveValues.Clear();
        }

        /// <summary>
        /// Rejects a record length that is negative or larger than the bytes left in the stream.
        /// For example, with length 100 and position 40, a size of 70 throws InvalidDataException
        /// instead of ReadBytes silently returning a short array.
        /// </summary>
        private static int CheckedLength(long size, BinaryReader reader)
        {
            if (size < 0 || size > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException();
            return (int)size;
        }

        /// <summary>
        /// Converts raw value bytes to a typed object according to the registry type code: strings
        /// for the string types, Int32 for DWORD, Int64 for QWORD, and the byte array otherwise. An
        /// empty buffer gives null whatever the type.
        /// </summary>
        private Object BuildRegValueObject(Byte[] val, int valType, int valSize)
        {
            if (val.Length == 0)
                return null;

            Object valObj = new Object();

            switch ((RegistryValueType)valType)
            {
                case RegistryValueType.REG_SZ:
                case RegistryValueType.REG_MULTI_SZ:
                case RegistryValueType.REG_EXPAND_SZ:
                case RegistryValueType.REG_LINK:
                    String strVal = "";
                    // UTF-16 needs whole byte pairs, so an odd size drops its last byte; for
                    // example, 7 bytes decode as 6 bytes, which is 3 characters.
                    if ((valSize % 2) == 1)
                            valSize -= 1;

                    strVal = Encoding.Unicode.GetString(val, 0, valSize);
                    // Only trailing NULs are removed, so the NUL separators inside a REG_MULTI_SZ
                    // value stay in the returned string.
                    valObj = strVal.TrimEnd('\0');
                    break;
                case RegistryValueType.REG_DWORD:
                    // A DWORD buffer shorter than 4 bytes cannot be converted and is returned as
                    // its raw bytes instead; the QWORD case below does the same below 8 bytes.
                    valObj = val.Length >= 4 ? (Object)BitConverter.ToInt32(val, 0) : val;
                    break;
                case RegistryValueType.REG_QWORD:
                    valObj = val.Length >= 8 ? (Object)BitConverter.ToInt64(val, 0) : val;
                    break;
                // REG_BINARY, REG_DWORD_BIG_ENDIAN, REG_NONE and unknown codes are all returned as
                // the raw byte array.
                default:
                    valObj = val;
                    break;
            }
            return valObj;
        }

        /// <summary>
        /// Parses the old inventory layout, which starts with a UInt32 folder count. Each folder is
        /// a tag (folder or registry key), a UInt32 length and its data, then a UInt32 node count
        /// and that many nodes, each again a tag, a length and data. Each record is decoded by its
        /// own tag, not by InvType.
        /// </summary>
        private void EnumerateNodesOldVer()
        {
            try
            {
                BinaryReader reader = null;

                reader = new BinaryReader(File.Open(AppDiskPath + AppDiskInvContext.InvPath, FileMode.Open, FileAccess.Read));

                using (reader)
                {
                    //Read header
                    UInt32 folderCount = reader.ReadUInt32();

                    // A folder count of 0 gives an empty result. A file that ends before the count
                    // is used up throws EndOfStreamException from ReadUInt32.
                    while (folderCount != 0)
                    {
                        folderCount--;

                        UInt32 tag = reader.ReadUInt32();
                        // Only folder and registry key tags may start a folder record; any other
                        // tag, including DATA_STR, ends the parse with InvalidDataException.
                        switch(tag)
                        {
                            case (UInt32)RecordTypesOldVer.DATA_FOLDERINFO:
                            case (UInt32)RecordTypesOldVer.DATA_REGKEYINFO:
                                break;
                            default:
                                throw new InvalidDataException();
                        }

                        // A zero length is rejected too, because every folder record must carry a
                        // name.
                        int dataLength = CheckedLength(reader.ReadUInt32(), reader);

                        if (dataLength == 0)
                            throw new InvalidDataException();

                        Byte[] data = reader.ReadBytes(dataLength);

                        String folderName;

                        //get folder name
                        if (tag == (UInt32)RecordTypesOldVer.DATA_FOLDERINFO)
                        {
                            AppDiskInventoryFolderInfoOldVer FolderInfo = new AppDiskInventoryFolderInfoOldVer(data);
                            int folderNameLen = (int)FolderInfo.FolderData.FolderNameLen;

                            // FolderNameLen counts UTF-16 characters, so it is doubled to get
                            // bytes; for example, a length of 5 decodes 10 bytes of the name
                            // buffer.
                            folderName = Encoding.Unicode.GetString(FolderInfo.FolderData.FolderName, 0, folderNameLen * 2);
                        }
                        else
                        {
                            AppDiskInventoryRegKeyInfoOldVer RegKeyInfo = new AppDiskInventoryRegKeyInfoOldVer(data);
                            // A registry key name is decoded from its whole buffer, with trailing
                            // NUL padding trimmed.
                            folderName = Encoding.Unicode.GetString(RegKeyInfo.RegKeyData.RegKeyName).TrimEnd('\0');
                        }

                        // The node count comes right after the folder data, so a folder's records
                        // must be read in full before its nodes.
                        UInt32 nodeCount = reader.ReadUInt32();

                        while (nodeCount != 0)
                        {
                            nodeCount--;

                            tag = reader.ReadUInt32();
                            switch (tag)
                            {
                                case (UInt32)RecordTypesOldVer.DATA_FILEINFO:
                                case (UInt32)RecordTypesOldVer.DATA_REGVALUE:
                                    break;
                                default:
                                    throw new InvalidDataException();
                            }

                            dataLength = CheckedLength(reader.ReadUInt32(), reader);

                            if (dataLength == 0)
                                throw new InvalidDataException();

                            data = reader.ReadBytes(dataLength);

                            //get file info or registry value data
                            if (tag == (UInt32)RecordTypesOldVer.DATA_FILEINFO)
                            {
                                AppDiskInventoryFileInfoOldVer FileInfo = new AppDiskInventoryFileInfoOldVer(data);
                                int fileState = (int)FileInfo.FileData.FileState;

                                // Only new or replaced files are collected; ignored and deleted
                                // entries are read past but skipped.
                                if (fileState == (int)FileStates.FILE_STATE_NEW || fileState == (int)FileStates.FILE_STATE_REPLACED)
                                {
                                    //get file name, file path and file size
                                    String strFileName = Encoding.Unicode.GetString(FileInfo.FileData.FileName).TrimEnd('\0');
                                    UInt32 highInt = FileInfo.FileData.Win32FileData.FileSizeHigh;
                                    int lowInt = (int)FileInfo.FileData.Win32FileData.FileSizeLow;
                                    // The cast back to uint stops sign extension: low 0x80000000
                                    // becomes negative as an int and would set all upper 32 bits
                                    // in the OR. With high 1 and low 0x10 the size is 4294967312.
                                    Int64 fileSize = ((long)highInt << 32) | (uint)lowInt;

                                    // The full path is the folder name and file name joined
                                    // directly, with no separator inserted here.
                                    AppDiskFileInfo item = new AppDiskFileInfo(strFileName, folderName, folderName + strFileName, fileSize, fileState);
                                    AppDiskFiles.Add(item);
                                }
                            }
                            else
                            {
                                AppDiskInventoryRegValInfoOldVer RegValInfo = new AppDiskInventoryRegValInfoOldVer(data);
                                int valState = (int)RegValInfo.RegValData.ValState;

                                // Only new or changed values are collected; ignored and removed
                                // values are skipped.
                                if (valState == (int)RegValueStates.REG_VALUE_STATE_NEW || valState == (int)RegValueStates.REG_VALUE_STATE_CHANGED)
                                {
                                    int valType = (int)RegValInfo.RegValData.ValType;
                                    int valSize = (int)RegValInfo.RegValData.ValSize;
                                    
                                    // ValSize must fit inside the buffer, because the value bytes
                                    // are copied from its start.
                                    if (valSize < 0 || valSize > RegValInfo.RegValData.Buffer.Length)
                                        throw new InvalidDataException();

                                    Byte[] value = new Byte[valSize];
                                    Buffer.BlockCopy(RegValInfo.RegValData.Buffer, 0, value, 0, valSize);
                                    Object valObj = BuildRegValueObject(value, valType, valSize);

                                    // The value name follows the value bytes, aligned to an even
                                    // offset. For example, valSize 5 puts the name at offset 6,
                                    // and with a 20-byte buffer the name takes the remaining 14
                                    // bytes, which is 7 characters.
                                    int nameOffset = valSize;
                                    if ((valSize % 2) == 1)
                                        nameOffset += 1;

                                    if (nameOffset > RegValInfo.RegValData.Buffer.Length)
                                        throw new InvalidDataException();

                                    int nameSize = RegValInfo.RegValData.Buffer.Length - nameOffset;

                                    byte[] valName = new byte[nameSize];
                                    Buffer.BlockCopy(RegValInfo.RegValData.Buffer, nameOffset, valName, 0, nameSize);
                                    String strValName = Encoding.Unicode.GetString(valName).TrimEnd('\0');

                                    AppDiskRegistryValueInfo item = new AppDiskRegistryValueInfo(folderName, strValName, valType, valSize, valState, valObj);

                                    AppDiskCurrentHiveValues.Add(item);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any read or format error reaches the caller of EnumerateFiles or
                // EnumerateRegistryValues unchanged; the using block has already closed the file.
                throw;
            }
            return;
        }

        /// <summary>
        /// Parses the new inventory layout. A 24-byte header holds the signature and container
        /// count. Each container is a 36-byte header with type, data size and node count, followed
        /// by its data and then its nodes. Each node is a 20-byte header with type and data size,
        /// followed by its data.
        /// </summary>
        private void EnumerateNodes()
        {
            try
            {
                BinaryReader reader = new BinaryReader(File.Open(AppDiskPath + AppDiskInvContext.InvPath, FileMode.Open, FileAccess.Read));

                using (reader)
                {
                    //Read header
                    AppDiskInventoryHeader InvHeader = new AppDiskInventoryHeader(reader.ReadBytes(DNA_HEADER_SIZE));

                    // A signature mismatch means the file is not in the new format, so parsing
                    // stops before any records are read.
                    if (InvHeader.Signature != DNA_HEADER_SIGNATURE)
                    {
                        throw new InvalidDataException();
                    }

                    //read container info
                    UInt32 containerCount = InvHeader.ContainerCount;

                    while (containerCount != 0)
                    {
                        containerCount--;

                        AppDiskInventoryContainerHeader ContainerHeader = new AppDiskInventoryContainerHeader(reader.ReadBytes(DNA_CONTAINER_RECORD_HEADER_SIZE));

                        // Every container header must carry the container type, which catches a
                        // count that does not match the records that follow.
                        if (ContainerHeader.NodeHeader.Type != (UInt32)RecordTypes.RECORD_CONTAINER)
                        {
                            throw new InvalidDataException();
                        }

                        UInt32 nodeCount = ContainerHeader.NodeCount;

                        // The data size is checked against the bytes left in the stream before it
                        // is read.
                        Byte[] data = reader.ReadBytes(CheckedLength((long)ContainerHeader.NodeHeader.DataSize, reader));

                        String containerName;

                        //get folder info
                        if (AppDiskInvContext.InvType == (int)InventoryTypes.INV_FS)
                        {
                            // Unlike the old format, the container data is decoded as a folder or
                            // registry key according to InvType, so the context must match the
                            // file being read.
                            AppDiskInventoryFolderData result = new AppDiskInventoryFolderData(data);
                            containerName = Encoding.Unicode.GetString(result.FolderName, 0, (int)result.FolderNameLen * 2);
                        }
                        else
                        {
                            AppDiskInventoryRegKeyData result = new AppDiskInventoryRegKeyData(data);
                            containerName = Encoding.Unicode.GetString(result.RegKeyName).TrimEnd('\0');
                        }

                        while (nodeCount != 0)
                        {
                            nodeCount--;

                            //read data
                            AppDiskInventoryNodeHeader DataHeader = new AppDiskInventoryNodeHeader(reader.ReadBytes(DNA_NODE_RECORD_HEADER_SIZE));

                            // Each node header must carry the node type; a container record here
                            // means the container's node count was wrong.
                            if (DataHeader.Type != (UInt32)RecordTypes.RECORD_NODE)
                            {
                                throw new InvalidDataException();
                            }

                            data = reader.ReadBytes(CheckedLength((long)DataHeader.DataSize, reader));

                            //get file info or registry value data
                            if (AppDiskInvContext.InvType == (int)InventoryTypes.INV_FS)
                            {
                                // Files are filtered and sized exactly as in EnumerateNodesOldVer;
                                // only the record wrapping differs.
                                AppDiskInventoryFileData FileInfo = new AppDiskInventoryFileData(data);
                                int fileState = (int)FileInfo.FileState;

                                if (fileState == (int)FileStates.FILE_STATE_NEW || fileState == (int)FileStates.FILE_STATE_REPLACED)
                                {
                                    //get file name, file path and file size
                                    String strFileName = Encoding.Unicode.GetString(FileInfo.FileName).TrimEnd('\0');
                                    UInt32 highInt = FileInfo.Win32FileData.FileSizeHigh;
                                    int lowInt = (int)FileInfo.Win32FileData.FileSizeLow;
                                    Int64 fileSize = ((long)highInt << 32) | (uint)lowInt;

                                    AppDiskFileInfo item = new AppDiskFileInfo(strFileName, containerName, containerName + strFileName, fileSize, fileState);
                                    AppDiskFiles.Add(item);
                                }
                            }
                            else
                            {
                                // Registry values use the same buffer layout as the old format:
                                // value bytes first, then the name at an even offset.
                                AppDiskInventoryRegValData RegValInfo = new AppDiskInventoryRegValData(data);
                                int valState = (int)RegValInfo.ValState;

                                if (valState == (int)RegValueStates.REG_VALUE_STATE_NEW || valState == (int)RegValueStates.REG_VALUE_STATE_CHANGED)
                                {
                                    int valType = (int)RegValInfo.ValType;
                                    int valSize = (int)RegValInfo.ValSize;

                                    if (valSize < 0 || valSize > RegValInfo.Buffer.Length)
                                        throw new InvalidDataException();

                                    Byte[] value = new Byte[valSize];
                                    Buffer.BlockCopy(RegValInfo.Buffer, 0, value, 0, valSize);
                                    Object valObj = BuildRegValueObject(value, valType, valSize);

                                    int nameOffset = valSize;
                                    if ((valSize % 2) == 1)
                                        nameOffset += 1;

                                    if (nameOffset > RegValInfo.Buffer.Length)
                                        throw new InvalidDataException();

                                    int nameSize = RegValInfo.Buffer.Length - nameOffset;

                                    byte[] valName = new byte[nameSize];
                                    Buffer.BlockCopy(RegValInfo.Buffer, nameOffset, valName, 0, nameSize);
                                    String strValName = Encoding.Unicode.GetString(valName).TrimEnd('\0');

                                    AppDiskRegistryValueInfo item = new AppDiskRegistryValueInfo(containerName, strValName, valType, valSize, valState, valObj);

                                    AppDiskCurrentHiveValues.Add(item);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            return;
        }

        /// <summary>
        /// Private, so instances come only from Open. The metadata is parsed here, before the
        /// protocol version that Open checks is known.
        /// </summary>
        private AppDisk(String appDiskPath)
        {
            AppDiskPath = appDiskPath;
            AppDiskFiles = new List<AppDiskFileInfo> ();
            AppDiskCurrentHiveValues = new List<AppDiskRegistryValueInfo>();
            AppDiskInvContext = new AppDiskInventoryContext();

            AppDiskMetadataInfo = ReadMetadataXml();
        }
                                    
        /// <summary>
        /// Reads the metadata with a forward-only XmlReader, matching elements by name wherever
        /// they appear in the document. Text elements set OS, disk and protocol fields, and each
        /// Application element is added as one entry.
        /// </summary>
        private AppDiskMetadata ReadMetadataXml()
        {
            AppDiskMetadata result = new AppDiskMetadata();

            try
            {
                using (FileStream metadata = File.OpenRead(AppDiskPath + APPDISKMETADATAXMLPATH))
                using (XmlReader reader = XmlReader.Create(metadata))
                {
                    AppDiskApplicationInfo AppInfo = new AppDiskApplicationInfo();

                    while (reader.Read())
                    {
                        // Skips whitespace, comments and processing instructions, so the checks
                        // below see an element or text.
                        reader.MoveToContent();

                        // Keeps start elements, plus end elements named Application so that a
                        // finished application can be stored; every other node, such as text
                        // already consumed, is skipped.
                        if (!reader.IsStartElement() && reader.Name != "Application")
                        {
                            continue;
                        }

                        switch (reader.Name)
                        {
                            case "BuildNumber":     //Parse OS BuildNumber node
                                // An empty element or the end of the document leaves the field
                                // unchanged; otherwise Read moves onto the element's text, whose
                                // Value is stored trimmed.
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                result.OSInfo.BuildNumber = reader.Value.Trim();
                                break;
                            case "MajorVersion":    //Parse OS MajorVersion node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                result.OSInfo.MajorVersion = reader.Value.Trim();
                                break;
                            case "MinorVersion":    //Parse OS MinorVersion node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                result.OSInfo.MinorVersion = reader.Value.Trim();
                                break;
                            case "ProcessorArchitecture":   //Parse OS ProcessorArchitecture node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                result.OSInfo.ProcessorArchitecture = reader.Value.Trim();
                                break;
                            case "ServicePackLevel":        //Parse OS ServicePackLevel node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                result.OSInfo.ServicePackLevel = reader.Value.Trim();
                                break;
                            case "ServicePackMajorVersion":     //Parse OS ServicePackMajorVersion node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                result.OSInfo.ServicePackMajorVersion = reader.Value.Trim();
                                break;
                            case "ServicePackMinorVersion":     //Parse OS ServicePackMinorVersion node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                result.OSInfo.ServicePackMinorVersion = reader.Value.Trim();
                                break;
                            case "AppDiskGUID":     //Parse AppDisk GUID node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                result.AppDiskGUID = reader.Value.Trim();
                                break;
                            case "AppDiskVersionGUID":     //Parse AppDisk VersionGUID node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                result.AppDiskVersionGUID = reader.Value.Trim();
                                break;
                            case "AppDiskPreviousVersionGUID":     //Parse AppDisk PreviousVersionGUID node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                result.AppDiskPreviousVersionGUID = reader.Value.Trim();
                                break;
                            case "ProtocolVersion":  //Parse AppDisk ProtocolVersion node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                // A non-numeric ProtocolVersion or LayerPriority throws
                                // FormatException, which the catch below turns into a null result.
                                result.ProtocolVersion = Convert.ToInt32(reader.Value.Trim());
                                break;
                            case "LayerPriority":  //Parse AppDisk LayerPriority node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                result.AppDiskPriority = Convert.ToInt32(reader.Value.Trim());
                                break;
                            // The start tag resets the shared AppInfo and the end tag stores a
                            // copy of it. A self-closing Application element has no end tag, so it
                            // adds nothing.
                            case "Application":     //Parse Application node
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    AppInfo.ClearApplicationInfo();
                                }
                                else if (reader.NodeType == XmlNodeType.EndElement)
                                {
                                    // A copy is stored because AppInfo is reused and cleared for
                                    // the next Application element.
                                    result.InstalledApplicationsInfo.Add(new AppDiskApplicationInfo(AppInfo));
                                }
                                break;
                            case "Name":    //Parse Application Name node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                AppInfo.Name = reader.Value.Trim();
                                break;
                            case "Publisher":   //Parse Application Publisher node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                AppInfo.Publisher = reader.Value.Trim();
                                break;
                            case "Version":     //Parse Application Version node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                AppInfo.Version = reader.Value.Trim();
                                break;
                            case "Size":        //Parse Application Size node
                                if (reader.IsEmptyElement || !reader.Read())
                                    continue;
                                AppInfo.Size = reader.Value.Trim();
                                break;
                        }
                    }
                }
            }
            catch(System.Exception)
            {
                // A missing file, malformed XML or bad number all give null rather than a partial
                // result.
                return null;
            }

            return result;
        }

        /// <summary>
        /// Returns null when the metadata could not be read or ProtocolVersion is 0.
        /// ProtocolVersion 2 selects the new inventory format; any other value selects the old one.
        /// </summary>
        public static AppDisk Open(String appDiskPath)
        {
            AppDisk appDisk = new AppDisk(appDiskPath);

            if (appDisk.AppDiskMetadataInfo == null || appDisk.AppDiskMetadataInfo.ProtocolVersion == 0)
                return null;

            return appDisk;
        }

        /// <summary>
        /// Opens the volume attached under %ProgramData%\Obrotro\AppDisks\Volumes\{guid}, whose
        /// metadata and LayerDef folder lie in its MetaData folder.
        /// </summary>
        public static AppDisk Open(Guid volumeGuid)
        {
            // ToString("B") gives the braced GUID form for the folder name. Metadata is read
            // before VolumeLayout is set, which works because the metadata path is never
            // rewritten.
            AppDisk appDisk = Open(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro", "AppDisks", "Volumes", volumeGuid.ToString("B"), "MetaData"));
            if (appDisk != null)
                appDisk.VolumeLayout = true;
            return appDisk;
        }

        /// <summary>
        /// Each read opens and closes its own file, so nothing is held between calls.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Never null for an instance returned by Open.
        /// </summary>
        public AppDiskMetadata QueryMetadata()
        {
            return AppDiskMetadataInfo;
        }

        /// <summary>
        /// Each call re-reads the inventory file and returns the instance's own list, which the
        /// next call clears and refills.
        /// </summary>
        public List<AppDiskFileInfo> EnumerateFiles()
        {
            if (AppDiskMetadataInfo.ProtocolVersion == 2)
            {
                SetFSContext(FS_INVENTORY_FILENAME_NEW);
                EnumerateNodes();
            }
            else
            {
                SetFSContext(FS_INVENTORY_FILENAME);
                EnumerateNodesOldVer();
            }
            return AppDiskFiles;
        }

        /// <summary>
        /// Reads each hive whose bit is set in the mask, in a fixed order, appending the values of
        /// each to one combined list. A mask with none of the hive bits set returns an empty list.
        /// </summary>
        public List<AppDiskRegistryValueInfo> EnumerateRegistryValues(int hives = 0x01FF)
        {
            List<AppDiskRegistryValueInfo> registryValueinfo = new List<AppDiskRegistryValueInfo>();

            if ((hives & (int)hiveType.HT_REG_USER) != 0)
            {
                if (AppDiskMetadataInfo.ProtocolVersion == 2)
                {
                    SetRegContext(REG_USERHIVE_FILENAME_NEW);
                    EnumerateNodes();
                }
                else
                {
                    SetRegContext(REG_USERHIVE_FILENAME);
                    EnumerateNodesOldVer();
                }

                // Concat with ToList copies the per-hive values, so clearing that list for the
                // next hive leaves the combined result intact.
                registryValueinfo = registryValueinfo.Concat(AppDiskCurrentHiveValues).ToList();
            }

            if ((hives & (int)hiveType.HT_REG_SECURITY) != 0)
            {
                if (AppDiskMetadataInfo.ProtocolVersion == 2)
                {
                    SetRegContext(REG_SECURITYHIVE_FILENAME_NEW);
                    EnumerateNodes();
                }
                else
                {
                    SetRegContext(REG_SECURITYHIVE_FILENAME);
                    EnumerateNodesOldVer();
                }

                registryValueinfo = registryValueinfo.Concat(AppDiskCurrentHiveValues).ToList();
            }

            if ((hives & (int)hiveType.HT_REG_SAM) != 0)
            {
                if (AppDiskMetadataInfo.ProtocolVersion == 2)
                {
                    SetRegContext(REG_SAMHIVE_FILENAME_NEW);
                    EnumerateNodes();
                }
                else
                {
                    SetRegContext(REG_SAMHIVE_FILENAME);
                    EnumerateNodesOldVer();
                }

                registryValueinfo = registryValueinfo.Concat(AppDiskCurrentHiveValues).ToList();
            }

            if ((hives & (int)hiveType.HT_REG_SYSTEM) != 0)
            {
                if (AppDiskMetadataInfo.ProtocolVersion == 2)
                {
                    SetRegContext(REG_SYSTEMHIVE_FILENAME_NEW);
                    EnumerateNodes();
                }
                else
                {
                    SetRegContext(REG_SYSTEMHIVE_FILENAME);
                    EnumerateNodesOldVer();
                }

                registryValueinfo = registryValueinfo.Concat(AppDiskCurrentHiveValues).ToList();
            }

            if ((hives & (int)hiveType.HT_REG_SCHEMA) != 0)
            {
                if (AppDiskMetadataInfo.ProtocolVersion == 2)
                {
                    SetRegContext(REG_SCHEMAHIVE_FILENAME_NEW);
                    EnumerateNodes();
                }
                else
                {
                    SetRegContext(REG_SCHEMAHIVE_FILENAME);
                    EnumerateNodesOldVer();
                }

                registryValueinfo = registryValueinfo.Concat(AppDiskCurrentHiveValues).ToList();
            }

            if ((hives & (int)hiveType.HT_REG_COMPONENTS) != 0)
            {
                if (AppDiskMetadataInfo.ProtocolVersion == 2)
                {
                    SetRegContext(REG_COMPONENTSHIVE_FILENAME_NEW);
                    EnumerateNodes();
                }
                else
                {
                    SetRegContext(REG_COMPONENTSHIVE_FILENAME);
                    EnumerateNodesOldVer();
                }

                registryValueinfo = registryValueinfo.Concat(AppDiskCurrentHiveValues).ToList();
            }

            if ((hives & (int)hiveType.HT_REG_DEFAULT) != 0)
            {
                if (AppDiskMetadataInfo.ProtocolVersion == 2)
                {
                    SetRegContext(REG_DEFAULTHIVE_FILENAME_NEW);
                    EnumerateNodes();
                }
                else
                {
                    SetRegContext(REG_DEFAULTHIVE_FILENAME);
                    EnumerateNodesOldVer();
                }

                registryValueinfo = registryValueinfo.Concat(AppDiskCurrentHiveValues).ToList();
            }

            if ((hives & (int)hiveType.HT_REG_S19) != 0)
            {
                if (AppDiskMetadataInfo.ProtocolVersion == 2)
                {
                    SetRegContext(REG_S19HIVE_FILENAME_NEW);
                    EnumerateNodes();
                }
                else
                {
                    SetRegContext(REG_S19HIVE_FILENAME);
                    EnumerateNodesOldVer();
                }

                registryValueinfo = registryValueinfo.Concat(AppDiskCurrentHiveValues).ToList();
            }

            if ((hives & (int)hiveType.HT_REG_S20) != 0)
            {
                if (AppDiskMetadataInfo.ProtocolVersion == 2)
                {
                    SetRegContext(REG_S20HIVE_FILENAME_NEW);
                    EnumerateNodes();
                }
                else
                {
                    SetRegContext(REG_S20HIVE_FILENAME);
                    EnumerateNodesOldVer();
                }

                registryValueinfo = registryValueinfo.Concat(AppDiskCurrentHiveValues).ToList();
            }

            return registryValueinfo;
        }

        /// <summary>
        /// The hive enum value is cast to int and used directly as the bit mask for the overload
        /// above.
        /// </summary>
        public List<AppDiskRegistryValueInfo> EnumerateRegistryValues(AppDiskRegistryValueInfo.AppDiskRegistryHive hive)
        {
            return EnumerateRegistryValues((int)hive);
        }
    }
}
