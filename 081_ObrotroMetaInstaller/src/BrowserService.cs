namespace Obrotro.MetaInstaller
{
    using System;
    using Microsoft.Win32;
    using Unity;

    /// <summary>
    /// Internet Explorer versions that the console's browser check tells apart.
    /// </summary>
    public enum IEVersion
    {
        None = 0,
        IE7 = 7,
        IE8 = 8,
        IE9 = 9,
        IE10 = 10,
        IE11 = 11
    }

    /// <summary>
    /// Reads the installed browsers' versions from the registry.
    /// </summary>
    public class BrowserService
    {
        public BrowserService(IUnityContainer container)
        {
        }

        public IEVersion ObtainInternetExplorerVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
            {
                var version = (key?.GetValue("svcVersion") ?? key?.GetValue("Version")) as string;
                Version parsed;
                return Version.TryParse(version, out parsed) && Enum.IsDefined(typeof(IEVersion), parsed.Major) ? (IEVersion)parsed.Major : IEVersion.None;
            }
        }

        public string ObtainEdgeVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Edge\BLBeacon"))
            {
                return key?.GetValue("version") as string;
            }
        }
    }
}
