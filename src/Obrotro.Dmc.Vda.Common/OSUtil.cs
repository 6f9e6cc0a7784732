namespace Obrotro.Dmc.Vda.Common
{
    using System;

    /// <summary>Checks of the operating system's version.</summary>
    public static class OSUtil
    {
        /// <summary>True on Windows 8 (NT 6.2) or later.</summary>
        public static bool IsWindows8OrGreater()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version(6, 2);
        }
    }
}
