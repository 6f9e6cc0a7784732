namespace Obrotro.Cam.ImageAnalysis.Internal
{
    using System;
    using System.Linq;
    using System.Text;
    using Microsoft.Win32;
    using Obrotro.Cam.ImageAnalysis.Data;
    using Obrotro.Cam.ImageAnalysis.DataLoaders;

    /// <summary>
    /// Finds installed products in the registry that Windows Installer keeps.
    /// </summary>
    internal static class InstalledProducts
    {
        /// <summary>
        /// Each upgrade code's key (its packed GUID) holds the packed product codes of its installed products as value names.
        /// </summary>
        private const string UpgradeCodesKey = @"SOFTWARE\Classes\Installer\UpgradeCodes\";

        /// <summary>
        /// Each installed product's key (its product code or name) holds its DisplayVersion.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// Finds the installed product of a well-known product's upgrade code.
        /// </summary>
        /// <param name="product">The well-known product.</param>
        /// <returns>The installed product with its version, or <c>null</c> when none is installed.</returns>
        public static Product Find(WellKnownProduct product)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(UpgradeCodesKey + Swap(new Guid(product.UpgradeCode).ToString("N"))))
            {
                var packedProductCode = key == null ? null : key.GetValueNames().FirstOrDefault(x => x.Length == 32);
                if (packedProductCode == null)
                {
                    return null;
                }

                return new Product { Name = product.Name, Version = GetDisplayVersion(new Guid(Swap(packedProductCode)).ToString("B").ToUpperInvariant()) };
            }
        }

        /// <summary>
        /// Gets the version of an installed product.
        /// </summary>
        /// <param name="uninstallKeyName">The product's key under the Uninstall key.</param>
        /// <returns>The DisplayVersion, or <c>null</c> when the product is not there.</returns>
        public static string GetDisplayVersion(string uninstallKeyName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey + uninstallKeyName))
            {
                return key == null ? null : key.GetValue("DisplayVersion") as string;
            }
        }

        /// <summary>
        /// Converts a GUID's 32 hex digits to Windows Installer's packed form and back: the first three groups
        /// reversed, and the two digits of each of the last eight bytes swapped.
        /// </summary>
        /// <param name="hex">The 32 hex digits.</param>
        /// <returns>The converted 32 hex digits, upper case.</returns>
        private static string Swap(string hex)
        {
            hex = hex.ToUpperInvariant();
            var result = new StringBuilder(new string(hex.Substring(0, 8).Reverse().ToArray()));
            result.Append(hex.Substring(8, 4).Reverse().ToArray()).Append(hex.Substring(12, 4).Reverse().ToArray());
            for (var i = 16; i < 32; i += 2)
            {
                result.Append(hex[i + 1]).Append(hex[i]);
            }

            return result.ToString();
        }
    }
}
