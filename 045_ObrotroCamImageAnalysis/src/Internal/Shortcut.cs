namespace Obrotro.Cam.ImageAnalysis.Internal
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using Obrotro.Cam.ImageAnalysis.Interop;

    /// <summary>
    /// Defines a Windows shortcut and its properties.
    /// </summary>
    internal sealed class Shortcut
    {
        /// <summary>
        /// Evaluates to 1024, so every string read from the link has room for paths longer than the
        /// classic 260-character limit.
        /// </summary>
        private static readonly int BufferSize = Math.Max(260, 1024);

        /// <summary>
        /// Initializes a new instance of the <see cref="Shortcut"/> class.
        /// </summary>
        /// <param name="shortcutPath">The shortcut path.</param>
        public Shortcut(string shortcutPath)
        {
            IShellLinkW shellLink = null;
            try
            {
                shellLink = (IShellLinkW)new ShellLink();
                ((IPersistFile)shellLink).Load(shortcutPath, (uint)STGM.STGM_READ);
                // Must run while the link is still loaded, before the release below.
                Initialize(shortcutPath, shellLink);
            }
            finally
            {
                if (shellLink != null)
                {
                    // Releases the COM object at once instead of waiting for finalization.
                    Marshal.ReleaseComObject(shellLink);
                }
            }
        }

        /// <summary>
        /// Gets the shortcut path.
        /// </summary>
        public string ShortcutPath { get; private set; }
        
        /// <summary>
        /// Gets the target path.
        /// </summary>
        public string TargetPath { get; private set; }
        
        /// <summary>
        /// Gets the arguments.
        /// </summary>
        public string Arguments { get; private set; }
        
        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description { get; private set; }
        
        /// <summary>
        /// Gets the working directory.
        /// </summary>
        public string WorkingDirectory { get; private set; }
        
        /// <summary>
        /// Gets the publisher.
        /// </summary>
        public string Publisher { get; private set; }
        
        /// <summary>
        /// Gets the icon location.
        /// </summary>
        public string IconLocation { get; private set; }
        
        /// <summary>
        /// Gets the icon index.
        /// </summary>
        public int IconIndex { get; private set; }
        
        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <param name="shortcutPath">The shortcut path.</param>
        /// <param name="shellLink">The shell link.</param>
        private void Initialize(string shortcutPath, IShellLinkW shellLink)
        {
            ShortcutPath = shortcutPath;
            
            // Runs first because the icon fallback reads TargetPath.
            InitializeTargetInformation(shellLink);

            var buffer = new StringBuilder(BufferSize);
            // The same buffer is reused; each call overwrites its contents before it is read.
            shellLink.GetArguments(buffer, buffer.Capacity);
            Arguments = buffer.ToString();

            shellLink.GetDescription(buffer, buffer.Capacity);
            Description = buffer.ToString();

            shellLink.GetWorkingDirectory(buffer, buffer.Capacity);
            WorkingDirectory = buffer.ToString();
            
            InitializeIconInformation(shellLink);
        }

        /// <summary>
        /// Initializes the target path and the publisher.
        /// </summary>
        /// <param name="shellLink">The shell link.</param>
        private void InitializeTargetInformation(IShellLinkW shellLink)
        {
            string targetPath;
            string targetPublisher;
            // Installer shortcuts are resolved through the installer first; if that yields no
            // path, the plain link path is used instead, with no publisher.
            if (!IsMsiShortcut(shellLink) || !GetShortcutTarget(ShortcutPath, out targetPath, out targetPublisher))
            {
                var buffer = new StringBuilder(BufferSize);

                WIN32_FIND_DATAW findData;
                // The find data is required by the call but not used.
                shellLink.GetPath(buffer, buffer.Capacity, out findData, SLGP_FLAGS.SLGP_UNCPRIORITY);
                
                targetPath = buffer.ToString();
                targetPublisher = null;
            }

            TargetPath = targetPath;
            Publisher = targetPublisher;
        }
        
        /// <summary>
        /// Initializes the icon information.
        /// </summary>
        /// <param name="shellLink">The shell link.</param>
        private void InitializeIconInformation(IShellLinkW shellLink)
        {
            var iconLocation = new StringBuilder(BufferSize);
            int iconIndex;
            shellLink.GetIconLocation(iconLocation, iconLocation.Capacity, out iconIndex);

            if (iconLocation.Length == 0)
            {
                // With no icon set, an executable target serves as its own icon source at index 0;
                // any other target gets an empty location.
                IconLocation = string.Compare(Path.GetExtension(TargetPath), ".exe", StringComparison.OrdinalIgnoreCase) == 0 ? TargetPath : string.Empty;
                return;
            }

            IconLocation = iconLocation.ToString();
            IconIndex = iconIndex;
        }

        /// <summary>
        /// Determines whether the specified shell link represents a shortcut to an MSI package.
        /// </summary>
        /// <param name="shellLink">The shell link.</param>
        /// <returns><c>true</c> if the shortcut is an MSI shortcut; othewrise, <c>false</c>.</returns>
        private static bool IsMsiShortcut(IShellLinkW shellLink)
        {
            uint flags;
            ((IShellLinkDataList)shellLink).GetFlags(out flags);
            // All bits of the flag must be set for the shortcut to count as an installer shortcut.
            return (flags & NativeMethods.SLDF_HAS_DARWINID) == NativeMethods.SLDF_HAS_DARWINID;
        }
        
        /// <summary>
        /// Gets the target of an MSI shortcut.
        /// </summary>
        /// <param name="shortcutPath">The shortcut path.</param>
        /// <param name="targetPath">The target path.</param>
        /// <param name="targetPublisher">The target publisher.</param>
        /// <returns><c>true</c> if the target was retrieved; otherwise, <c>false</c>.</returns>
        private static bool GetShortcutTarget(string shortcutPath, out string targetPath, out string targetPublisher)
        {
            targetPath = null;
            targetPublisher = null;
            
            var target = Installer.GetShortcutTarget(shortcutPath);
            var componentPathInformation = Installer.GetComponentPath(target.ProductCode, target.ComponentCode);
            // An empty component path means the component is not installed locally, so the caller
            // falls back to the link path.
            if (string.IsNullOrEmpty(componentPathInformation.Path))
            {
                return false;
            }

            targetPath = componentPathInformation.Path;
            // The publisher is looked up only when a component path was found.
            targetPublisher = Installer.GetProductInformation(target.ProductCode, "Publisher", true);
            return true;
        }
    }
}
