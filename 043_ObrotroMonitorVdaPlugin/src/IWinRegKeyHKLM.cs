/*
 * Abstracts a disposable registry key that can open subkeys, read values and list subkey names.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    using System;
    public interface IWinRegKeyHKLM : IDisposable
    {
        IWinRegKeyHKLM OpenSubKey(string name, bool writable);
        object GetValue(string name);
        string[] GetSubKeyNames();
    }
}
