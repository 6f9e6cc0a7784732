using System;
using System.Management.Automation;

namespace Obrotro.VirtApp.Vda.Common {
    #region AppVServer

    /// <summary>
    /// An enum that holds values for appv version control for VDA
    /// </summary>
    public enum AppVFeature { DynamicUserConfigurationFileSupport, DynamicDeploymentConfigurationFileSupport, ShortcutEnumerationSupport, RedundantPackageCleanup, BypassAppVPackageCheck, OptimizedPackageDetection, PackageRemoval }

    /// <summary>
    /// An enumeration used to indicate the order of tokens when making an application start detail string.
    /// </summary>
    public enum ApplicationStartDetailsFormatPosition { ApplicationGuid, SourcePath, PackageGuid, VersionGuid, ApplicationId }

    /// <summary>
    /// Isolation group policy parameter positions.
    /// </summary>
    public enum IsolationGroupPolicyFormatPosition { Metadata, ApplicationStartDetailsBegin }

    /// <summary>
    /// This enumeration is used to indicate the format of isolation group metadata policy element positions for Add/Update operations
    /// </summary>
    public enum IsolationGroupPolicyMetadataFormatPosition { Guid, Name, Description }

    #endregion
}
