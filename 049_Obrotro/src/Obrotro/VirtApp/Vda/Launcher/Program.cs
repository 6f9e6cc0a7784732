namespace Obrotro.VirtApp.Vda.Launcher
{
    /// <summary>
    /// Define the launching mode.
    /// </summary>
    public enum LaunchingMode
    {
        /// <summary>
        /// Launch in single administration mode.
        /// </summary>
        SingleAdmin = 0,

        /// <summary>
        /// Launch in dual administration mode.
        /// </summary>
        DualAdmin
    }

    /// <summary>
    /// Launcher parameters order for single admin mode.
    /// </summary>
    public enum LauncherParamPosition
    {
        /// <summary>
        /// Application VE GUID.
        /// </summary>
        AppId = 0,

        /// <summary>
        /// Publishing server name.
        /// </summary>
        PublishingServer,

        /// <summary>
        /// Package GUID in hashed format.
        /// </summary>
        PackageGuid,

        /// <summary>
        /// Application target path within package in hashed format.
        /// </summary>
        TargetInPackage,

        /// <summary>
        /// Application name, used for searching registry key.
        /// </summary>
        ApplicationName,

        /// <summary>
        /// The hashed parameters count.
        /// </summary>
        HashedParamCount = PackageGuid,
    }

    /// <summary>
    /// Application Library parameters order for single admin mode.
    /// </summary>
    public enum AppLibraryParameterPosition
    {
        /// <summary>
        /// The app id.
        /// </summary>
        ApplicationId = 0,

        /// <summary>
        /// The source path of Msix package.
        /// </summary>
        SourcePath = 1,

        /// <summary>
        /// Application Library PackageGuid.
        /// </summary>
        PackageGuid = 2,

        /// <summary>
        /// Application Library VersionGuid.
        /// </summary>
        VersionGuid = 3,

        /// <summary>
        /// The app name.
        /// </summary>
        ApplicationName = 4,
    }
}
