using System.Globalization;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>Texts of the trace messages that several services write.</summary>
    public static class TraceMessageCatalog
    {
        public static string FailedToParseCCCredentialsFromRegKey(object a, object b, object c, object d, object e, object f, object g)
        {
            return Format("FailedToParseCCCredentialsFromRegKey", a, b, c, d, e, f, g);
        }

        public static string FailedToParseAndUpdatedDataStoreSettingsCredentialsFromRegKey(object a, object b, object c, object d, object e)
        {
            return Format("FailedToParseAndUpdatedDataStoreSettingsCredentialsFromRegKey", a, b, c, d, e);
        }

        public static string ErrorInReadingValueFromRegistryKey(object a, object b, object c, object d, object e)
        {
            return Format("ErrorInReadingValueFromRegistryKey", a, b, c, d, e);
        }

        /// <summary>The message's name followed by its values (the catalog's wording is not in the tree).</summary>
        private static string Format(string name, params object[] values)
        {
            return name + ": " + string.Join(", ", values);
        }
    }
}
