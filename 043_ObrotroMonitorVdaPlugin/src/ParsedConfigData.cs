namespace Obrotro.Monitor.VdaPlugin
{
    using System.Collections.Generic;

    /// <summary>
    /// The parsed configuration handed to the data collection engine: timer classes by collection interval, event classes.
    /// </summary>
    public class ParsedConfigData
    {
        public List<ConfigData> EventConfigData { get; set; } = new List<ConfigData>();

        public Dictionary<int, List<ConfigData>> TimerConfigData { get; set; } = new Dictionary<int, List<ConfigData>>();

        public int MaxThreads { get; set; }

        public int StaticDataBatchSize { get; set; }

        public int PayloadChunkSizeKB { get; set; }

        public List<int> PushIntervals { get; set; } = new List<int>();

        public string ConfigVersion { get; set; }
    }
}
