using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Obrotro.Fma.Sdk.Utilities.Config
{
    /// <summary>Gives a Windows service its own SID and the SDDL that grants that SID access.</summary>
    public static class ServiceSecurity
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        /// <summary>
        /// Makes the service's token carry its own SID, NT SERVICE\name (ServiceSidType 1,
        /// SERVICE_SID_TYPE_UNRESTRICTED, read by the service control manager at the service's next
        /// start), so access can be granted to this service alone. False when the service is not registered.
        /// </summary>
        public static bool HardenService(string serviceName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + serviceName, true))
            {
                if (key == null)
                {
                    Log.TraceMsg("HardenService: service {0} is not registered", serviceName);
                    return false;
                }

                key.SetValue("ServiceSidType", 1, RegistryValueKind.DWord);
                return true;
            }
        }

        /// <summary>SDDL granting generic execute to the service SID, e.g. for a URL reservation.</summary>
        public static string ComputeServiceSddlFromName(string serviceName)
        {
            return "D:(A;;GX;;;" + ComputeServiceSid(serviceName) + ")";
        }

        /// <summary>
        /// S-1-5-80- followed by the SHA-1 hash of the upper-cased service name (UTF-16LE) read as five
        /// little-endian 32-bit sub-authorities.
        /// </summary>
        private static string ComputeServiceSid(string serviceName)
        {
            using (var sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.Unicode.GetBytes(serviceName.ToUpperInvariant()));
                return "S-1-5-80-" + string.Join("-", Enumerable.Range(0, 5).Select(i => BitConverter.ToUInt32(hash, i * 4)));
            }
        }
    }
}
