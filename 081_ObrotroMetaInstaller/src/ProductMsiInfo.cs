using System;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    ///  Reference information about various MSI components:
    ///     . UpgradeCode used in queries to see whether product is already installed
    ///     . MinVersion and MaxVersion bounding the accepted versions
    /// </summary>
    public class ProductMsiInfo
    {

        #region Properties

        /// <summary>
        /// This identifier is used to check whether the product is already installed.
        /// </summary>
        public Guid UpgradeCode { get; set; }
        /// <summary>
        /// Together with MaxVersion, this bounds the versions that are accepted.
        /// </summary>
        public MsiVersion MinVersion { get; set; }
        public MsiVersion MaxVersion { get; set; }

        #endregion
    }

}
