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
            // Always opens from HKLM, whatever key this instance holds. A missing subkey still
            // yields a wrapper, one holding null.
            return new WinRegKeyHKLM(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(name, writable));
        }

        public object GetValue(string name)
        {
            return key.GetValue(name);
        }

        public string[] GetSubKeyNames()
        {
            return key.GetSubKeyNames();
        }

        public void Dispose()
        {
            if (key!= null)
                key.Dispose();
        }
    }
}
