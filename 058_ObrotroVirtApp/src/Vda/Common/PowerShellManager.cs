using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Obrotro.VirtApp.Vda.Common {
    /// <summary>
    /// Names the registry blob read by GetRegistryBinaryObjectStrings. ApplicationStartDetails
    /// yields the ';' strings that SingleAdminHelper parses.
    /// </summary>
    public enum BlobType { ApplicationStartDetails, IsolationGroup, AppVServers }

    #region AppV Vda related enums

    /// <summary>
    /// A command sent to the App-V management service. We can send instructions for the service to perform a task. The other parameter sent is the value that was passed by 
    /// the controller to be included as the parameter for the task
    /// </summary>
    public enum RequestTask { AddPackageWithUpdatedDynamicDeploymentFile, AddPublishingServerRequest, UpdateIsolationGroupsRequest, RemoveAllPublishingServersRequest, CleanupCacheRequest, ShutdownPipeServerRequest }

    /// <summary>
    /// This enumerator is used by application usage info to determine the type of dynami config file being updated.
    /// </summary>
    public enum DynamicConfigurationFileType { UserConfiguration, DeploymentConfiguration }

    #endregion
}
