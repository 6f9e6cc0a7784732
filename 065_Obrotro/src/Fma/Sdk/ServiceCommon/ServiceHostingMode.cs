namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// This enum specifies the way a FMA SDK service was hosted
    /// </summary>
    public enum ServiceHostingMode
    {
        /// <summary>
        /// Service was hosted as a windows service
        /// </summary>
        WindowsService = 0,

        /// <summary>
        /// Service was hosted as a windows service inside container (like Docker etc.)
        /// </summary>
        WindowsServiceInContainer = 1,

        /// <summary>
        /// Service was hosted as a console service
        /// </summary>
        Console = 2,

        /// <summary>
        /// Service was hosted as a console service inside container
        /// </summary>
        ConsoleInContainer = 3,

        Service = WindowsService,

        ContainerService = WindowsServiceInContainer,

        Local = Console,

        ContainerApp = ConsoleInContainer,

        Standalone,

        SharedHosting,

        ExeHosting,

        IIS_Hosted_Both,

        IIS_Hosted_NetTcp
    }
}
