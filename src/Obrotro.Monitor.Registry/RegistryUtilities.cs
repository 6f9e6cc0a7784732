using Microsoft.Win32;

namespace Obrotro.Monitor.Registry
{
    /// <summary>Checks on HKEY_LOCAL_MACHINE keys in a given registry view.</summary>
    public static class RegistryUtilities
    {
        /// <summary>True when the key exists under HKLM in <paramref name="view"/> and can be opened for reading.</summary>
        public static bool IsKeyAccessibleForReading(RegistryView view, string path)
        {
            try
            {
                // The keys are left open, as in RegistryWatcher.
                return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(path, false) != null;
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
