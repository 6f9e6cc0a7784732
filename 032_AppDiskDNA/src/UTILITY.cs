/*
 * Enumerations for the inventory parser: record tags for the new and old file formats, state codes
 * for files, folders, registry values and keys, registry value type codes, and the hive mask bits.
 * AppDisk checks record tags against these enums, keeps only the new or changed states, and uses
 * the type codes to convert value bytes.
 */
namespace AppDiskDNA
{
    /// <summary>
    /// Type field of the new-format node and container headers; EnumerateNodes requires a container
    /// header and then node headers in sequence.
    /// </summary>
    internal enum RecordTypes
    {
        RECORD_NODE = 0,
        RECORD_CONTAINER = 1
    }

    /// <summary>
    /// Tags of old-format records. EnumerateNodesOldVer accepts only the folder and key tags for
    /// folders and the file and value tags for nodes; NONE and DATA_STR raise InvalidDataException.
    /// </summary>
    internal enum RecordTypesOldVer
    {
        NONE = 0,
        DATA_STR = 1,
        DATA_FOLDERINFO = 2,
        DATA_FILEINFO = 3,
        DATA_REGKEYINFO = 4,
        DATA_REGVALUE = 5
    }
    
    /// <summary>
    /// Bits of the hives mask that EnumerateRegistryValues reads, one for each hive file.
    /// </summary>
    internal enum hiveType
    {
        HT_REG_USER = AppDiskRegistryHives.SOFTWARE_HIVE,
        HT_REG_SECURITY = AppDiskRegistryHives.SECURITY_HIVE,
        HT_REG_SAM = AppDiskRegistryHives.SAM_HIVE,
        HT_REG_SYSTEM = AppDiskRegistryHives.SYSTEM_CCS_HIVE,
        HT_REG_SCHEMA = AppDiskRegistryHives.SCHEMA_HIVE,
        HT_REG_COMPONENTS = AppDiskRegistryHives.COMPONENTS_HIVE,
        HT_REG_DEFAULT = AppDiskRegistryHives.ALL_USERS_HIVE,
        HT_REG_S19 = AppDiskRegistryHives.S1519_HIVE,
        HT_REG_S20 = AppDiskRegistryHives.S1520_HIVE
    }

    /// <summary>
    /// EnumerateNodes keeps only files in the NEW or REPLACED state.
    /// </summary>
    internal enum FileStates
    {
        FILE_STATE_IGNORE = 0,
        FILE_STATE_NEW = 1,
        FILE_STATE_REPLACED = 2,
        FILE_STATE_DELETED = 3
    }
    
    internal enum FolderStates
    {
        FOLDER_STATE_IGNORE  = 0,
        FOLDER_STATE_NEW  = 1,
        FOLDER_STATE_EXISTED  = 2,
        FOLDER_STATE_REMOVED  = 3
    }
    
    /// <summary>
    /// Only NEW and CHANGED values are returned; removed values are dropped.
    /// </summary>
    internal enum RegValueStates
    {
        REG_VALUE_STATE_IGNORE = 0,
        REG_VALUE_STATE_NEW = 1,
        REG_VALUE_STATE_CHANGED = 2,
        REG_VALUE_STATE_REMOVED = 3
    }

    internal enum RegKeyStates
    {
        REG_KEY_STATE_IGNORE = 0,
        REG_KEY_STATE_NEW  = 1,
        REG_KEY_STATE_CHANGED  = 2,
        REG_KEY_STATE_REMOVED  = 3,
	    REG_KEY_STATE_CREATE  = 4
    }
    
    /// <summary>
    /// Numbered like the Windows registry REG_* type codes; BuildRegValueObject converts the string
    /// types, REG_DWORD and REG_QWORD, and returns raw bytes for the rest.
    /// </summary>
    public enum RegistryValueType
    {
        REG_NONE = 0,
        REG_SZ = 1,
        REG_EXPAND_SZ = 2,
        REG_BINARY = 3,
        REG_DWORD = 4,
        REG_DWORD_BIG_ENDIAN = 5,
        REG_LINK = 6,
        REG_MULTI_SZ = 7,
        REG_RESOURCE_LIST = 8,
        REG_FULL_RESOURCE_DESCRIPTOR = 9,
        REG_RESOURCE_REQUIREMENTS_LIST = 10,
        REG_QWORD = 11
    }
}
