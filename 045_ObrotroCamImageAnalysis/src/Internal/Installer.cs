namespace Obrotro.Cam.ImageAnalysis.Internal
{
    using System;
    using System.ComponentModel;
    using System.Text;
    using Obrotro.Cam.ImageAnalysis.Interop;

    /// <summary>
    /// Reads what Windows Installer knows of advertised shortcuts and installed products.
    /// </summary>
    internal static class Installer
    {
        /// <summary>
        /// A GUID in braces and its terminator.
        /// </summary>
        private const int GuidLength = 39;

        /// <summary>
        /// The result of a property that the product does not have.
        /// </summary>
        private const uint ErrorUnknownProperty = 1608;

        /// <summary>
        /// Gets the product and component of an advertised shortcut.
        /// </summary>
        /// <param name="shortcutPath">The shortcut path.</param>
        /// <returns>The product and component codes.</returns>
        public static InstallerShortcutTargetResult GetShortcutTarget(string shortcutPath)
        {
            var productCode = new StringBuilder(GuidLength);
            var featureId = new StringBuilder(GuidLength);
            var componentCode = new StringBuilder(GuidLength);
            var result = NativeMethods.MsiGetShortcutTarget(shortcutPath, productCode, featureId, componentCode);
            if (result != 0)
            {
                throw new Win32Exception((int)result);
            }

            return new InstallerShortcutTargetResult { ProductCode = productCode.ToString(), ComponentCode = componentCode.ToString() };
        }

        /// <summary>
        /// Gets the installed path of a product's component.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <param name="componentCode">The component code.</param>
        /// <returns>The path and installation state.</returns>
        public static InstallerComponentPathResult GetComponentPath(string productCode, string componentCode)
        {
            var length = 1024u;
            var path = new StringBuilder((int)length);
            var state = NativeMethods.MsiGetComponentPath(productCode, componentCode, path, ref length);
            return new InstallerComponentPathResult { Path = path.ToString(), State = state };
        }

        /// <summary>
        /// Gets a property of an installed product.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <param name="propertyName">The property name, such as Publisher.</param>
        /// <param name="allowMissing">Whether a property that the product does not have gives <c>null</c> rather than an exception.</param>
        /// <returns>The property value.</returns>
        public static string GetProductInformation(string productCode, string propertyName, bool allowMissing)
        {
            var length = 1024u;
            var value = new StringBuilder((int)length);
            var result = NativeMethods.MsiGetProductInfo(productCode, propertyName, value, ref length);
            if (result == 0)
            {
                return value.ToString();
            }

            if (allowMissing && result == ErrorUnknownProperty)
            {
                return null;
            }

            throw new Win32Exception((int)result);
        }
    }
}
