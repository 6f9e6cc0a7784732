using System;
using System.Drawing;
using System.IO;
using System.Text;
using Obrotro.Fenvavel.ShortcutDiscovery.Interop;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    /// <summary>
    /// A start-menu shortcut (.lnk) as the shell's link object reads it.
    /// </summary>
    public sealed class Shortcut
    {
        private const int BufferSize = 1024;

        public Shortcut(string shortcutPath)
        {
            var shellLink = new ShellLink();
            ((IPersistFile)shellLink).Load(shortcutPath, 0);
            IShellLinkW link = shellLink;
            var buffer = new StringBuilder(BufferSize);
            ShortcutPath = shortcutPath;
            link.GetPath(buffer, BufferSize, IntPtr.Zero, 0);
            TargetPath = buffer.ToString();
            link.GetArguments(buffer, BufferSize);
            Arguments = buffer.ToString();
            link.GetDescription(buffer, BufferSize);
            Description = buffer.ToString();
            link.GetWorkingDirectory(buffer, BufferSize);
            WorkingDirectory = buffer.ToString();
            int iconIndex;
            link.GetIconLocation(buffer, BufferSize, out iconIndex);
            IconLocation = buffer.ToString();
        }

        /// <summary>True on the Windows 10 family (Windows 10, Server 2016 and later: version 10).</summary>
        public static bool Os10Family
        {
            get { return System.Environment.OSVersion.Platform == PlatformID.Win32NT && System.Environment.OSVersion.Version.Major == 10; }
        }

        public string ShortcutPath { get; private set; }

        public string TargetPath { get; private set; }

        public string Arguments { get; private set; }

        public string Description { get; private set; }

        public string WorkingDirectory { get; private set; }

        public string IconLocation { get; private set; }

        /// <summary>A UWA app's shortcut path is its app user model id followed by "UWAHint".</summary>
        public static bool IsUWAShortcut(string shortcutPath)
        {
            return shortcutPath != null && shortcutPath.EndsWith("UWAHint", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The shortcut's icon (from its icon location, else from its target) as .ico bytes.</summary>
        public byte[] GetIcon()
        {
            using (Icon icon = Icon.ExtractAssociatedIcon(string.IsNullOrEmpty(IconLocation) ? TargetPath : IconLocation))
            using (var stream = new MemoryStream())
            {
                icon.Save(stream);
                return stream.ToArray();
            }
        }
    }
}
