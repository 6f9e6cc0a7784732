namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// ManifestApplication
    /// </summary>
    public class ManifestApplication
    {
        /// <summary>
        /// Gets or sets the application id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the name of the application
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the version
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the full executable path to the target
        /// </summary>
        public string Target { get; set; }

        /// <summary>
        /// Gets or sets boolean to determine if application Target is in the package
        /// </summary>
        public bool TargetInPackage { get; set; }

        /// <summary>
        /// Gets or sets the full icon path if present
        /// </summary>
        public string IconPath { get; set; }
    }
}
