namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// When an accessor reads its values. Callers spell the same choice in several ways; each
    /// spelling is an alias of one of three behaviours.
    /// </summary>
    public enum CacheSetting
    {
        /// <summary>Each value is read on its first use and kept from then on (the default).</summary>
        Cache = 0,
        ReadFromUM = Cache,

        /// <summary>Every value with a PolicySetting attribute is read once, in Init.</summary>
        Preload = 1,
        PreLoad = Preload,
        CachePreloaded = Preload,
        PreInit = Preload,
        CacheOnly = Preload,
        Prefetch = Preload,
        Enabled = Preload,
        Force = Preload,
        LoadInitial = Preload,

        /// <summary>Every read goes to the registry.</summary>
        NoCache = 2,
        NoCaching = NoCache,
        DISABLED = NoCache,
    }
}
