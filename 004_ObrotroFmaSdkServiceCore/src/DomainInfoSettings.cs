/*
 * Supplies domain settings through IDomainInfoSettings: two fixed limits plus three settable
 * options that start as false, false and null until assigned.
 */
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using Obrotro.Fma.Sdk.ActiveDirectory;

    public class DomainInfoSettings : IDomainInfoSettings
    {
        /// <summary>
        /// Both limits are constants, so RefreshIntervalMins is always 60 and MaxThreads always 5
        /// for every instance; changing them means editing these values.
        /// </summary>
        private const int DomainTrustMappingRefreshPeriodMins = 60;
        private const int DomainTrustMappingMaxThreads = 5;

        public int RefreshIntervalMins
        {
            get
            {
                return DomainTrustMappingRefreshPeriodMins;
            }
        }

        public int MaxThreads
        {
            get
            {
                return DomainTrustMappingMaxThreads;
            }
        }

        public bool DisableDomainCaching { get; set; }

        public bool DisableAutomaticDomainTrustSearch { get; set; }

        public string TrustedDomainName { get; set; }
    }
}
