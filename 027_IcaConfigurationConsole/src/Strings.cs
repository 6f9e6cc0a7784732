/*
 * Reads the console's texts from an embedded resource table by key. The parameterised ones are
 * composite formats whose placeholders Get fills with the arguments in order.
 */
using System.Globalization;
using System.Resources;

namespace Obrotro.Ica.Tools.IcaConfiguration
{
    /// <summary>The console's texts, from Strings.resx; the messages are formats filled with switch names.</summary>
    public static class Strings
    {
        /// <summary>
        /// The base name must match the embedded resource's full name, or lookups throw
        /// MissingManifestResourceException.
        /// </summary>
        private static readonly ResourceManager Resources =
            new ResourceManager("Obrotro.Ica.Tools.IcaConfiguration.Strings", typeof(Strings).Assembly);

        public static string Override => Get("Override");

        public static string InvalidCommandLineOptions_Header => Get("InvalidCommandLineOptions_Header");

        public static string UnknownCommandLineOptions_Header => Get("UnknownCommandLineOptions_Header");

        public static string ShouldNotBeDefined(string paramName) => Get("ShouldNotBeDefined", paramName);

        public static string CanNotUseWith(string useParam, string withParam, string overrideFlag) => Get("CanNotUseWith", useParam, withParam, overrideFlag);

        public static string MustUsedWith(string parentParam, string childParam, string overrideFlag) => Get("MustUsedWith", parentParam, childParam, overrideFlag);

        public static string CanOnlyUseWhen(string parentParam, string parentValue, string childParam, string overrideFlag) => Get("CanOnlyUseWhen", parentParam, parentValue, childParam, overrideFlag);

        private static string Get(string name, params object[] args)
        {
            // The text is looked up in the UI culture but formatted in the current culture. A key
            // missing from the table gives a null format, which string.Format rejects with an
            // exception.
            return string.Format(CultureInfo.CurrentCulture, Resources.GetString(name, CultureInfo.CurrentUICulture), args);
        }
    }
}
