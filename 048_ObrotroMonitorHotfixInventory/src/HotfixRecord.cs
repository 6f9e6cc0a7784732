using System;
using System.Globalization;

namespace Obrotro.Monitor.HotfixInventory
{
    /// <summary>
    /// Contains information about an installed hotfix report.  This is the metadata available in the registry.
    /// </summary>
    public class HotfixRecord : IHotfixRecord
    {
        /// <summary>
        /// Package guid of the MSP hotfix which is installed (or not installed)
        /// </summary>
        public Guid HotfixPackageGuid
        {
            get;
            set;
        }

        /// <summary>
        /// File which the hotfix targets
        /// </summary>
        public string HotfixTargetComponent
        {
            get;
            set;
        }

        /// <summary>
        /// Component version of the file which the hotfix targets, in x.y.z.a form.
        /// </summary>
        public string HotfixTargetComponentVersion
        {
            get;
            set;
        }

        /// <summary>
        /// The unique name of the hotfix as it appears in ARP
        /// </summary>
        public string HotfixName
        {
            get;
            set;
        }

        /// <summary>
        /// A related URL to the hotfix, or null
        /// </summary>
        public string HotfixArticle
        {
            get;
            set;
        }

        /// <summary>
        /// The name of the hotfix file, or null
        /// </summary>
        public string HotfixFileName
        {
            get;
            set;
        }

        /// <summary>
        /// The format of the hotfixes, or null
        /// </summary>
        public string HotfixFileFormat
        {
            get;
            set;
        }

        /// <summary>
        /// The version of the hotfix, or null.
        /// </summary>
        public string HotfixVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Null fields print as "(null)" and invariant culture keeps the output the same across
        /// locales. Target version is not included.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, @"Hotfix Name: '{0}', Guid: '{1}', Target: '{2}', Article: '{3}', FileName: '{4}', FileFormat: '{5}', Version: '{6}'", this.HotfixName ?? "(null)",
                                                       this.HotfixPackageGuid, this.HotfixTargetComponent ?? "(null)", this.HotfixArticle ?? "(null)", this.HotfixFileName ?? "(null)", this.HotfixFileFormat ?? "(null)", this.HotfixVersion ?? "(null)");

        }
    }
}
