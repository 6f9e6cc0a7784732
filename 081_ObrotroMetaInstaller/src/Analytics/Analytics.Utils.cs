/*
 * Derives identifiers and compact codes for analytics: repeatable GUIDs made by hashing a seed
 * with a namespace, machine identifiers read from WMI and the registry, and bit masks for the
 * product and component groups being installed. EnvironmentTools.GetMacMachineId joins these
 * pieces by using the machine's WMI UUID as the namespace for Utils.StringToGuid, and it falls
 * back to Guid.Empty whenever a lookup or parse fails. ComponentGroupsMap turns the current
 * product and selected groups into numbers by exact comparison. No member keeps state between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Management;
using System.Globalization;
using Obrotro.MetaInstaller.Vda.ComponentGroups;
using Obrotro.MetaInstaller.Server.ComponentGroups;
using Obrotro.MetaInstaller.RemotePC.ComponentGroups;
using Obrotro.MetaInstaller.PrintServer.ComponentGroups;
using Obrotro.MetaInstaller.SSPRComponents.ComponentGroups;
using Obrotro.MetaInstaller.UserCredentialComponents.ComponentGroups;
using Obrotro.MetaInstaller.SRComponents.ComponentGroups;

namespace Obrotro.MetaInstaller.Analytics
{
    public abstract class Utils
    { 
        /// <summary>
        /// Gives the same GUID for the same seed and namespace. The namespace GUID's 16 bytes, in
        /// Guid.ToByteArray order, go in front of the seed's UTF-8 bytes. The result is hashed with
        /// SHA-256, and the first 16 of the 32 hash bytes become the GUID once the version and
        /// variant bits are overwritten. A null or empty seed returns Guid.Empty before the
        /// namespace is parsed. A namespace that is not a GUID makes the Guid constructor throw,
        /// and GetMacMachineId catches that.
        /// </summary>
        public static Guid StringToGuid(string seed, string namespaceId = MetaInstallerNamespaceId)
        {
            if (string.IsNullOrEmpty(seed))
                return Guid.Empty;

            var encoding = Encoding.UTF8;

            var ns = new Guid(namespaceId).ToByteArray();

            var seedUtf8Bytes = encoding.GetBytes(seed);

            var combined = ns.Concat(seedUtf8Bytes).ToArray();

            byte[] bytes;
            using (var hash = new SHA256CryptoServiceProvider())
            {
                bytes = hash.ComputeHash(combined);
            }

            var guid = new byte[16];

            Array.Copy(bytes, 0, guid, 0, 16);

            // Version 5 = 0101 = 0x50
            guid[6] = (byte)((guid[6] & 0x0F) | 0x50);

            // Variant bits 10xx
            guid[8] = (byte)((guid[8] & 0x3F) | 0x80);

            return new Guid(guid);
        }

        /// <summary>
        /// Builds a string of length characters, each drawn from the 36 uppercase letters and
        /// digits; a length of 0 gives an empty string.
        /// </summary>
        public static string RandomString(int length = 2)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var stringChars = new char[length];
            var random = new Random();

            for (int i = 0; i < stringChars.Length; i++)
            {
                stringChars[i] = chars[random.Next(chars.Length)];
            }

            return new String(stringChars);
        }

        /// <summary>
        /// Returns flag when value is true and the type's default (0 for int) otherwise, so OR-ing
        /// several calls builds a bit field.
        /// </summary>
        static T GetFlag<T>(bool value, T flag)
        {
            return value ? flag : default(T);
        }

        /// <summary>
        /// Numbers 0–15 come from HexChar ('0'–'F'). Numbers 16–71 are shifted by 55, so 16 gives
        /// 'G' (71) and 71 gives '~' (126). Anything outside 0–71 becomes '-' or '+'.
        /// </summary>
        public static char AsciiChar(int num)
        {
            if (num < 0) return '-';
            if (num > 71) return '+';
            if (num < 16) return HexChar[num];

            return (char)(num + 55);
        }

        /// <summary>
        /// Packs the first four flags into a nibble, with bflags[0] as bit 0 and bflags[3] as bit
        /// 3. For example, (true, false, true, false) gives 1|4 = 5 and so '5'. Flags after the
        /// fourth are ignored.
        /// </summary>
        public static char GetHexChar(params bool[] bflags)
        {
            if (bflags == null || bflags.Length < 4)
            {
                throw new ArgumentException("Analytics.Utils.GetHexChar requires 4 params!");
            }
            return HexChar[GetFlag(bflags[0], 1) | GetFlag(bflags[1], 2) | GetFlag(bflags[2], 4) | GetFlag(bflags[3], 8)];
        }

        public const string MetaInstallerNamespaceId = "B612EB9E-088D-4FBB-9AF5-8BB47137621C";
        public const string HexChar = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ[";
    }

    public abstract class EnvironmentTools
    {
        /// <summary>
        /// With no MAC, the WMI UUID itself becomes the id. With a MAC, the MAC is hashed under
        /// that UUID, so the same MAC on another machine gives a different id. If the UUID lookup
        /// returns null or an unparsable string, the Guid constructor throws and the method returns
        /// Guid.Empty.
        /// </summary>
        public static Guid GetMacMachineId(string mac)
        {
            if (String.IsNullOrEmpty(mac))
            {
                try
                {
                    return new Guid(GetComputerSystemUid());
                }
                catch (Exception)
                {
                    return Guid.Empty;
                }
            }

            try
            {
                return Utils.StringToGuid(mac, GetComputerSystemUid());
            }
            catch (Exception)
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Returns the first UUID row from Win32_ComputerSystemProduct on the local machine. It
        /// returns null when there are no rows, when the UUID matches a placeholder in
        /// InvalidGuids, or when the WMI call throws.
        /// </summary>
        public static string GetComputerSystemUid()
        {
            try
            {
                string[] props = GetWmiObjectProperties<string>("localhost", "uuid", "SELECT UUID FROM Win32_ComputerSystemProduct");
                if (props != null && InvalidGuids.All(s => s != props[0]))
                {
                    return props[0];
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Returns null when the Cryptography key is absent, when MachineGuid is not a string, when
        /// it matches a placeholder, or when the read throws.
        /// </summary>
        public static string GetCryptoMachineUid()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"software\microsoft\Cryptography"))
                {
                    string machineGuid = key?.GetValue("MachineGuid") as string;
                    if (machineGuid != null && InvalidGuids.All(s => s != machineGuid))
                    {
                        return machineGuid;
                    }
                    return null;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Registry.GetValue returns defaultValue when the value name is absent. A direct cast is
        /// tried first; if the stored type differs, Convert.ChangeType converts it with the
        /// invariant culture. For example, a DWORD 1 read as bool fails the cast and converts to
        /// true. Other exceptions from the first read leave result at defaultValue, including
        /// unboxing the null returned for an absent key when T is a value type.
        /// </summary>
        public static T GetRegistryValue<T>(string keyName, string valueName, T defaultValue = default)
        {
            T result = defaultValue;

            try
            {
                result = (T)Registry.GetValue(keyName, valueName, defaultValue);
            }
            catch (InvalidCastException)
            {
                try
                {
                    result = (T)Convert.ChangeType(Registry.GetValue(keyName, valueName, defaultValue), typeof(T), CultureInfo.InvariantCulture);
                }
                catch (InvalidCastException)
                {
                    return defaultValue;
                }
            }
            catch (Exception) { }

            return result;
        }

        /// <summary>
        /// Connects to root\CIMV2 on host, runs the query, and casts the named property of each
        /// result to T. It returns null rather than an empty array when nothing matches, so callers
        /// must null-check before indexing.
        /// </summary>
        static T[] GetWmiObjectProperties<T>(string host, string name, string query)
        {
            var scope = new ManagementScope(String.Format(CultureInfo.InvariantCulture, "\\\\{0}\\root\\CIMV2", host), null);
            scope.Connect();

            var objectQuery = new ObjectQuery(query);

            var searcher = new ManagementObjectSearcher(scope, objectQuery);

            var result = new List<T>();

            foreach (var item in searcher.Get())
            {
                result.Add((T)item[name]);
            }

            if (!result.Any())
            {
                return null;
            }

            return result.ToArray();
        }

        public static string InstallationType()
        {
            if (InstallationEnvironment.Upgrading)
                return "Upgrade";
            else
                return InstallationEnvironment.InstallationMode.ToString("G");
        }

        /// <summary>
        /// Any application type not listed here maps to null.
        /// </summary>
        internal static string AppTypeCode()
        {
            switch (MetaInstallerApplication.ApplicationType)
            {
                case MetaInstallerApplication.MetainstallerApplicationType.RalveVan:
                    return "XD";
                case MetaInstallerApplication.MetainstallerApplicationType.XenApp:
                    return "XA";
                case MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud:
                    return "XDC";
                case MetaInstallerApplication.MetainstallerApplicationType.Unknown:
                    return "un";
                default:
                    return null;
            }
        }

        /// <summary>
        /// These strings are matched exactly, so a lowercase form of either placeholder is not
        /// rejected.
        /// </summary>
        static readonly string[] InvalidGuids = new string[] { "00000000-0000-0000-0000-000000000000", "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF" };
    }

    public static class ComponentGroupsMap
    {
        /// <summary>
        /// Returns a fixed code from 1 to 8 for each recognised product. It returns 0 when the
        /// current product matches none of them.
        /// </summary>
        public static short GetProductNameCode()
        {
            short prodNameAsNumber = 0;
            if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.Server))
            {
                prodNameAsNumber = 1;
            }
            else if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.Vda))
            {
                prodNameAsNumber = 2;
            }
            else if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.PrintServer))
            {
                prodNameAsNumber = 3;
            }
            else if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.UserCredential))
            {
                prodNameAsNumber = 4;
            }
            else if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.RemotePC))
            {
                prodNameAsNumber = 5;
            }
            else if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.SSPR))
            {
                prodNameAsNumber = 6;
            }
            else if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.Connector))
            {
                prodNameAsNumber = 7;
            }
            else if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.SR))
            {
                prodNameAsNumber = 8;
            }

            return prodNameAsNumber;
        }

        /// <summary>
        /// Matches the exact runtime type, so a subclass of a listed group gets 0 rather than its
        /// parent's bit. Masks from SSPR onward are 2^32 (0x100000000) or higher, which is why the
        /// result is a long.
        /// </summary>
        public static long Mask(IInstallableComponentGroup group)
        {
            if (group.GetType() == typeof(RdsComponentGroup)) return 0x1;
            if (group.GetType() == typeof(XdsComponentGroup)) return 0x2;
            if (group.GetType() == typeof(PluginComponentGroup)) return 0x80;
            if (group.GetType() == typeof(BrokerServicesComponentGroup)) return 0x400;
            if (group.GetType() == typeof(DmcComponentGroup)) return 0x800;
            if (group.GetType() == typeof(LicenseServerComponentGroup)) return 0x1000;
            if (group.GetType() == typeof(ManagementConsoleComponentGroup)) return 0x2000;
            if (group.GetType() == typeof(StoreFrontComponentGroup)) return 0x4000;
            if (group.GetType() == typeof(RemotePCComponentGroup)) return 0x100000;
            if (group.GetType() == typeof(PrintServerComponentGroup)) return 0x10000000;
            if (group.GetType() == typeof(SSPRComponentGroup)) return 0x100000000;
            if (group.GetType() == typeof(UserCredentialComponentGroup)) return 0x1000000000;
            if (group.GetType() == typeof(SRAgentComponentGroup)) return 0x10000000000;
            if (group.GetType() == typeof(SRPlayerComponentGroup)) return 0x20000000000;
            if (group.GetType() == typeof(SRServerComponentGroup)) return 0x40000000000;
            return 0;
        }

        /// <summary>
        /// ORs the masks of all non-null groups. A null or empty collection gives 0, and duplicates
        /// leave the result unchanged. For example, Rds (0x1) plus StoreFront (0x4000) gives
        /// 0x4001.
        /// </summary>
        public static long GetGroupsMap(ICollection<IInstallableComponentGroup> componentGroups)
        {
            if (componentGroups == null)
                return 0;

            long groupsMap = 0;

            foreach (var componentGroup in componentGroups)
            {
                if (componentGroup != null)
                {
                    groupsMap |= Mask(componentGroup);
                }
            }

            return groupsMap;
        }
    }
}
