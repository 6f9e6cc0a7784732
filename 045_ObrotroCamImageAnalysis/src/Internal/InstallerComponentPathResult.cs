namespace Obrotro.Cam.ImageAnalysis.Internal
{
    /// <summary>
    /// Defines the information returned when looking up the installer component path.
    /// </summary>
    internal sealed class InstallerComponentPathResult
    {
        /// <summary>
        /// Gets or sets the component's installed path; empty when it is not installed locally.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the component's installation state (INSTALLSTATE).
        /// </summary>
        public int State { get; set; }
    }
}
