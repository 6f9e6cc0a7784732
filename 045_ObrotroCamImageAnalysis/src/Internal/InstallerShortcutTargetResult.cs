namespace Obrotro.Cam.ImageAnalysis.Internal
{
    /// <summary>
    /// Defines the information returned when looking up the installer shortcut target.
    /// </summary>
    internal sealed class InstallerShortcutTargetResult
    {
        /// <summary>
        /// Gets or sets the product code.
        /// </summary>
        public string ProductCode { get; set; }

        /// <summary>
        /// Gets or sets the component code.
        /// </summary>
        public string ComponentCode { get; set; }
    }
}
