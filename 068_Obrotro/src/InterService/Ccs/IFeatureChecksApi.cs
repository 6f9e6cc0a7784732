namespace Obrotro.InterService.Ccs {
    using System;
    using System.CodeDom.Compiler;
    
    
    /// <remarks/>
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(int[]))]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="Obrotro.InterService.Ccs.IFeatureChecksApi")]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
    public interface IFeatureChecksApi {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFeatureChecksApi/IsFeatureEnabled", ReplyAction="http://tempuri.org/IFeatureChecksApi/IsFeatureEnabledResponse")]
        bool IsFeatureEnabled(string feature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFeatureChecksApi/IsFeatureDefined", ReplyAction="http://tempuri.org/IFeatureChecksApi/IsFeatureDefinedResponse")]
        bool IsFeatureDefined(string feature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFeatureChecksApi/GetEnabledFeatures", ReplyAction="http://tempuri.org/IFeatureChecksApi/GetEnabledFeaturesResponse")]
        string[] GetEnabledFeatures();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFeatureChecksApi/GetEnabledFeaturesForConfiguration", ReplyAction="http://tempuri.org/IFeatureChecksApi/GetEnabledFeaturesForConfigurationResponse")]
        string[] GetEnabledFeaturesForConfiguration(string productCode, string productEdition, string productVersion, string licensingModel);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFeatureChecksApi/GetDefinedFeatures", ReplyAction="http://tempuri.org/IFeatureChecksApi/GetDefinedFeaturesResponse")]
        string[] GetDefinedFeatures();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFeatureChecksApi/GetLicenseInfo", ReplyAction="http://tempuri.org/IFeatureChecksApi/GetLicenseInfoResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="productCode")]
        string GetLicenseInfo(out string edition, out string version, out string burninDate, out string licenseModel, out string licenseServerAddress, out int licenseServerPort);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFeatureChecksApi/GetSiteInfo", ReplyAction="http://tempuri.org/IFeatureChecksApi/GetSiteInfoResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="siteName")]
        string GetSiteInfo(out System.Guid siteGuid);

        /// <summary>
        /// This method is used to determine whether the zoneUid provided in the input parameter belongs to the provided product
        /// </summary>
        /// <param name="zoneUid"></param>
        /// <returns>bool, true when the zoneUid belongs to the provided product</returns>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IFeatureChecksApi/ZoneExists", ReplyAction = "http://tempuri.org/IFeatureChecksApi/ZoneExistsResponse")]
        bool ZoneExists(System.Guid zoneUid);
    }
}
