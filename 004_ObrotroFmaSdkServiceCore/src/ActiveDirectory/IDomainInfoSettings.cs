namespace Obrotro.Fma.Sdk.ActiveDirectory
{
    /// <summary>How the service caches domains and searches their trusts.</summary>
    public interface IDomainInfoSettings
    {
        int RefreshIntervalMins { get; }

        int MaxThreads { get; }

        bool DisableDomainCaching { get; set; }

        bool DisableAutomaticDomainTrustSearch { get; set; }

        string TrustedDomainName { get; set; }
    }
}
