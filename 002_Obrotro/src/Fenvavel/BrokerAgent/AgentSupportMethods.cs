using System;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>Facts about this machine that the agent reads, where Windows keeps them.</summary>
    public static class AgentSupportMethods
    {
        /// <summary>The product name of the OS (HKLM\Software\Microsoft\Windows NT\CurrentVersion), else its version string.</summary>
        public static string OSVersion
        {
            get
            {
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion", "ProductName", null) as string
                    ?? Environment.OSVersion.VersionString;
            }
        }

        /// <summary>A workstation OS: ProductType WinNT under HKLM\System\CurrentControlSet\Control\ProductOptions.</summary>
        public static bool IsClientOS
        {
            get
            {
                return string.Equals(Registry.GetValue(@"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\ProductOptions", "ProductType", null) as string,
                    "WinNT", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>The folder of the agent's saved state, under the common application data.</summary>
        public static string PersistentDataLocation
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro", "VirtualDesktopAgent"); }
        }

        /// <summary>Whether an IPv6 address lies in a subnet written prefix/length (a bare address counts as /128).</summary>
        public static bool IsIpv6WithinSubnetMask(string address, string subnetMask)
        {
            string[] parts = subnetMask.Split('/');
            int length = parts.Length > 1 ? int.Parse(parts[1]) : 128;
            byte[] a = IPAddress.Parse(address.Split('%')[0]).GetAddressBytes();
            byte[] m = IPAddress.Parse(parts[0]).GetAddressBytes();
            if (a.Length != m.Length)
            {
                return false;
            }
            for (int bit = 0; bit < length; bit++)
            {
                int mask = 0x80 >> (bit % 8);
                if ((a[bit / 8] & mask) != (m[bit / 8] & mask))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
