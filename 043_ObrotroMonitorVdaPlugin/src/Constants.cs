namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Defines common constants for VdaPlugin
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Invalid string
        /// </summary>
        public const string STR_INVALID = "Invalid";

        /// <summary>
        /// Invalid integer
        /// </summary>
        public const int INT_INVALID = int.MaxValue;

        /// <summary>
        /// Minimum push interval 
        /// </summary>
        public const int MIN_PUSH_INTERVAL = 300;

        /// <summary>
        /// Vda Configuration Registry path
        /// </summary>
        public static readonly string VDA_CONFIG_REGISTRY_PATH = @"SOFTWARE\Policies\Obrotro\VdaDataCollection\Config";

        /// <summary>
        /// Vda Configuration Data Collection Registry path
        /// </summary>
        public static readonly string VDA_DATA_COLLECTION_REGISTRY_PATH = @"SOFTWARE\Policies\Obrotro\VdaDataCollection";

        /// <summary>
        /// Automation Vda Configuration Registry path
        /// </summary>
        public static readonly string AUTOMATION_VDA_CONFIG_REGISTRY_PATH = @"SOFTWARE\Automation\VdaDataCollection\Config";

        /// <summary>
        /// Automation Vda Configuration Data Collection Registry path
        /// </summary>
        public static readonly string AUTOMATION_VDA_DATA_COLLECTION_REGISTRY_PATH = @"SOFTWARE\Automation\VdaDataCollection";

        /// <summary>
        /// Configuration version config identifier
        /// </summary>
        public static readonly string CONFIG_VERSION = "ConfigVersion";

        /// <summary>
        /// Data collection config operation type identifier
        /// </summary>
        public static readonly string OPERATION_TYPE = "OperationType";

        /// <summary>
        /// Data collection config collection interval identifier
        /// </summary>
        public static readonly string COLLECTION_INTERVAL = "CollectionInterval";

        /// <summary>
        /// Data collection config push interval identifier
        /// </summary>
        public static readonly string PUSH_INTERVAL = "PushInterval";

        /// <summary>
        /// Data collection config event type identifier
        /// </summary>
        public static readonly string EVENT_TYPE = "EventType";

        /// <summary>
        /// Data collection config name space identifier
        /// </summary>
        public static readonly string NAMESPACE = "NameSpace";

        /// <summary>
        /// Data collection config class name identifier
        /// </summary>
        public static readonly string CLASS_NAME = "ClassName";

        /// <summary>
        /// Data collection config class id identifier
        /// </summary>
        public static readonly string CLASS_ID = "ClassId";

        /// <summary>
        /// Data collection config aggregate type identifier
        /// </summary>
        public static readonly string AGGREGATE = "Aggregate";

        /// <summary>
        /// Data collection config properties identifier
        /// </summary>
        public static readonly string PROPERTIES = "Properties";

        /// <summary>
        /// Vda Data Collection config max thread identifier
        /// </summary>
        public static readonly string MAX_THREADS = "MaxThreads";

        /// <summary>
        /// Vda Data Collection config data size identifier
        /// </summary>
        public static readonly string CONFIG_DATA_SIZE = "ConfigDataSize";

        /// <summary>
        /// Vda Data Collection static data batch size identifier
        /// </summary>
        public static readonly string STATIC_DATA_BATCH_SIZE = "StaticDataBatchSize";

        /// <summary>
        /// Vda Data Collection payload chunk size identifier
        /// </summary>
        public static readonly string PAYLOAD_CHUNK_SIZE_KB = "PayloadChunkSizeKB";

        /// <summary>
        /// Vda Data Collection setting Id
        /// </summary>
        public static readonly string VDC_SETTING = "VDCSetting";

        /// <summary>
        /// Vda Configuration Version Registry path
        /// </summary>
        public static readonly string VDA_CONFIG_VERSION_REGISTRY_PATH = VDA_DATA_COLLECTION_REGISTRY_PATH + @"\" + CONFIG_VERSION;

        /// <summary>
        /// Automation Vda Configuration Version Registry path
        /// </summary>
        public static readonly string AUTOMATION_VDA_CONFIG_VERSION_REGISTRY_PATH = AUTOMATION_VDA_DATA_COLLECTION_REGISTRY_PATH + @"\" + CONFIG_VERSION;
    };
}
