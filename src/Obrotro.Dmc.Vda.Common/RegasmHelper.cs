namespace Obrotro.Dmc.Vda.Common
{
    using System;
    using Microsoft.Win32;

    /// <summary>
    /// Registers a COM class that regasm registered as in-process as served by this assembly's local server instead:
    /// HKCR\CLSID\{clsid}\LocalServer32 names the executable, and the InprocServer32 key goes.
    /// </summary>
    public static class RegasmHelper
    {
        public static void RegasmRegisterLocalServer(Type t)
        {
            using (RegistryKey clsid = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + t.GUID.ToString("B")))
            {
                clsid.DeleteSubKeyTree("InprocServer32", false);
                using (RegistryKey server = clsid.CreateSubKey("LocalServer32"))
                {
                    server.SetValue(string.Empty, t.Assembly.Location);
                }
            }
        }

        public static void RegasmUnregisterLocalServer(Type t)
        {
            Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + t.GUID.ToString("B"), false);
        }
    }
}
