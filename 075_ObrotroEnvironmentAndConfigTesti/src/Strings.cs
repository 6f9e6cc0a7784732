/*
 * Looks up the tool's text by resource key, taking each key from its property name through nameof
 * so the two cannot drift apart. Every access reads the resource again in the current UI culture,
 * so changing CurrentUICulture changes the next result.
 */
namespace Obrotro.EnvironmentAndConfigTesting.VdaMsiInstallationStatus
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The tool's text (Strings.resx).
    /// </summary>
    internal static class Strings
    {
        private static readonly ResourceManager ResourceManager =
            new ResourceManager("Obrotro.EnvironmentAndConfigTesting.VdaMsiInstallationStatus.Strings", typeof(Strings).Assembly);

        internal static string HelpTextLine1 => Get(nameof(HelpTextLine1));

        internal static string HelpTextLine2 => Get(nameof(HelpTextLine2));

        internal static string HelpTextLine3 => Get(nameof(HelpTextLine3));

        internal static string HelpTextLine4 => Get(nameof(HelpTextLine4));

        internal static string NotInstalled => Get(nameof(NotInstalled));

        /// <summary>
        /// GetString falls back through the culture's parents to the neutral resources, and a name
        /// with no entry anywhere returns null.
        /// </summary>
        private static string Get(string name) => ResourceManager.GetString(name, CultureInfo.CurrentUICulture);
    }
}
