/*
 * Wraps an embedded resource table in typed string properties. Each property looks up its key on
 * every read, using the Culture set here.
 */
using System.Globalization;
using System.Resources;

namespace Obrotro.MSILogAnalyzer.Resources
{
    /// <summary>
    /// The strings of Resources.resx: the console captions and the MSI log tokens.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                // Created on first use, then reused for every lookup.
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Obrotro.MSILogAnalyzer.Resources.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Null by default, in which case ResourceManager uses the thread's current UI culture.
        /// Setting it changes every later lookup.
        /// </summary>
        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// Returns null when the key is missing from the table in every culture that is tried.
        /// </summary>
        internal static string Data_text { get { return ResourceManager.GetString("Data_text", Culture); } }
        internal static string FailingAction_text { get { return ResourceManager.GetString("FailingAction_text", Culture); } }
        internal static string FailureErrorCode_text { get { return ResourceManager.GetString("FailureErrorCode_text", Culture); } }
        internal static string IssueDetails_text { get { return ResourceManager.GetString("IssueDetails_text", Culture); } }
        internal static string MSIReturnCode_text { get { return ResourceManager.GetString("MSIReturnCode_text", Culture); } }
        internal static string NoErrors_text { get { return ResourceManager.GetString("NoErrors_text", Culture); } }
        internal static string Operation_text { get { return ResourceManager.GetString("Operation_text", Culture); } }
        internal static string ProductMsi_text { get { return ResourceManager.GetString("ProductMsi_text", Culture); } }
        internal static string ProductName_text { get { return ResourceManager.GetString("ProductName_text", Culture); } }
        internal static string ProductVersion_text { get { return ResourceManager.GetString("ProductVersion_text", Culture); } }
    }
}
