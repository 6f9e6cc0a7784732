using System;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// Facts about the running process's platform.
    /// </summary>
    public static class ProcessHelper
    {
        public static bool Is64Bit()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
