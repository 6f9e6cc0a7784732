/*
 * Mirrors AppDataRequests members as int constants so that they can be combined and tested as
 * bits. Because a cast enum constant is itself a constant, each member also works in a switch
 * case.
 */
namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// The bits of an application data request (GetRequestedData), with the values of AppDataRequests.
    /// </summary>
    internal static class Data
    {
        /// <summary>
        /// Each value follows its enum member, so changing AppDataRequests changes these constants
        /// as well.
        /// </summary>
        public const int FTA = (int)AppDataRequests.GetFta;
        public const int ICON = (int)AppDataRequests.GetIcon;
        public const int CMD_LINE_ARG = (int)AppDataRequests.GetArgs;
        public const int SEQ_LOC = (int)AppDataRequests.GetSeqLoc;
        public const int USER_ENTITLEMENT = (int)AppDataRequests.GetUsers;
        public const int PACKAGE_NAME = (int)AppDataRequests.GetPkgName;
        public const int WORK_DIR = (int)AppDataRequests.GetWorkingDir;
        public const int VERSION = (int)AppDataRequests.GetVersion;
        public const int EXEC_PATH = (int)AppDataRequests.GetExecPath;
        public const int NAME = (int)AppDataRequests.GetName;
        public const int TARGETINPACKAGE = (int)AppDataRequests.GetTargetInPackage;
        public const int PACKAGE_VERSION = (int)AppDataRequests.GetPackageVersion;
        public const int PACKAGE_VERSION_ID = (int)AppDataRequests.GetPackageVersionGuid;
        public const int PACKAGE_DESCRIPTION = (int)AppDataRequests.GetPackageDescription;
    }
}
