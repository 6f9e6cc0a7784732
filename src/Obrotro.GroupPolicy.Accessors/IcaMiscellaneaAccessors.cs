namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>The ICA listener's ports, each read from the policy value of its own name.</summary>
    public class IcaMiscellaneaAccessors : PolicySettingsBase
    {
        public IcaMiscellaneaAccessors(LockSetting locking, CacheSetting caching)
        {
            Locking = locking;
            Caching = caching;
            Init();
        }

        public int IcaListenerPortNumber
        {
            get { return FindSetting<int>(); }
        }

        public int SessionReliabilityPort
        {
            get { return FindSetting<int>(); }
        }
    }
}
