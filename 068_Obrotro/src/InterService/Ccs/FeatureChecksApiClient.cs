namespace Obrotro.InterService.Ccs
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.ServiceModel;
    using Obrotro.Fma.Sdk.InterServiceManager;
    using System.ServiceModel.Channels;

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    public class FeatureChecksApiClient : Obrotro.InterService.Ccs.IFeatureChecksApi
    {
        readonly WcfClientBase<Obrotro.InterService.Ccs.IFeatureChecksApi> proxy;

        public IEnumerable<MessageHeader> ExtraHeadersToSend
        {
            set { proxy.ExtraHeadersToSend = value; }
        }

        public FeatureChecksApiClient(IInterServiceManager ism)
        {
            this.proxy = ism.GetClient<IFeatureChecksApi>("Config", "FeatureChecks", 1, 1);
        }

        public bool IsFeatureEnabled(string feature)
        {
            return proxy.CallAndRetry(c => c.IsFeatureEnabled(feature));
        }

        public bool IsFeatureDefined(string feature)
        {
            return proxy.CallAndRetry(c => c.IsFeatureDefined(feature));
        }

        public string[] GetEnabledFeatures()
        {
            return proxy.CallAndRetry(c => c.GetEnabledFeatures());
        }

        public string[] GetEnabledFeaturesForConfiguration(string productCode, string productEdition, string productVersion, string licensingModel)
        {
            return proxy.CallAndRetry(c => c.GetEnabledFeaturesForConfiguration(productCode, productEdition, productVersion, licensingModel));
        }

        public string[] GetDefinedFeatures()
        {
            return proxy.CallAndRetry(c => c.GetDefinedFeatures());
        }

        public string GetLicenseInfo(out string edition, out string version, out string burninDate, out string licenseModel, out string licenseServerAddress, out int licenseServerPort)
        {
            string editionTemp = null;
            string versionTemp = null;
            string burninDateTemp = null;
            string licenseModelTemp = null;
            string licenseServerAddressTemp = null;
            int licenseServerPortTemp = 0;

            string result = proxy.CallAndRetry<string>(c => c.GetLicenseInfo(out editionTemp, out versionTemp, out burninDateTemp, out licenseModelTemp, out licenseServerAddressTemp, out licenseServerPortTemp));

            edition = editionTemp;
            version = versionTemp;
            burninDate = burninDateTemp;
            licenseModel = licenseModelTemp;
            licenseServerAddress = licenseServerAddressTemp;
            licenseServerPort = licenseServerPortTemp;

            return result;
        }

        public string GetSiteInfo(out Guid siteGuid)
        {
            Guid siteGuidTemp = new Guid();

            string result = proxy.CallAndRetry(c => c.GetSiteInfo(out siteGuidTemp));

            siteGuid = siteGuidTemp;

            return result;
        }

        public bool ZoneExists(Guid zoneUid)
        {
            return proxy.CallAndRetry<bool>(c => c.ZoneExists(zoneUid));
        }
    }
}
