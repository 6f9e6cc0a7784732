using Obrotro.GroupPolicy.Accessors;

namespace GpAccessors
{
    /// <summary>
    /// How the provider reads machine-wide policy: straight from the registry, each value cached once read.
    /// </summary>
    internal static class _constants
    {
        public const LockSetting COMPUTERLOCK = LockSetting.Registry;
        public const CacheSetting COMPUTERCACHE = CacheSetting.Cache;
    }
}
