namespace Obrotro.MetaInstaller.Analytics
{
    /// <summary>
    /// Stage names of package events (PkgEvent.Package).
    /// </summary>
    public static class BlockType
    {
        public const string ICACfg = "ICACfg";
        public const string MSICfgBA = "MSICfgBA";
    }

    /// <summary>
    /// Actions of package events (PkgEvent.Action).
    /// </summary>
    public static class BlockAction
    {
        public const string config = "config";
    }

    /// <summary>
    /// Files (tools) of package events (PkgEvent.FileName).
    /// </summary>
    public static class BlockName
    {
        public const string IcaConfigTool = "IcaConfigTool";
        public const string BrokerAgent = "BrokerAgent";
    }
}
