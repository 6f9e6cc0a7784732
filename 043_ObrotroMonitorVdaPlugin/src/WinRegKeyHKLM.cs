/*
 * Wraps HKLM registry access behind IWinRegKeyHKLM. A parameterless instance holds no key and only
 * opens subkeys; the wrappers it returns answer GetValue and GetSubKeyNames.
 */
using Microsoft.Win32;

namespace Obrotro.Monitor.VdaPlugin
{
    public class WinRegKeyHKLM : IWinRegKeyHKLM
    {
        private RegistryKey key;

        public WinRegKeyHKLM()
        {
        }
        private WinRegKeyHKLM(RegistryKey key)
        {
           this.key = key;
        }

        public IWinRegKeyHKLM OpenSubKey(string name, bool writable)
        {
            // Always opens from HKLM, whatever key this instance holds. A missing subkey yields
            // null, as RegistryKey.OpenSubKey does.
            var subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(name, writable);
            return subKey == null ? null : new WinRegKeyHKLM(subKey);
        }

        public object GetValue(string name)
        {
            return key.GetValue(name);
        }

        public string[] GetSubKeyNames()
        {
            return key.GetSubKeyNames();
        }

        /// <summary>
        /// Disposes the wrapped key if there is one, so each wrapper returned by OpenSubKey is
        /// disposed by its caller.
        /// </summary>
        public void Dispose()
        {
            if (key!= null)
                key.Dispose();
        }
    }
}
