/*
 * Element names that SelfUpdateChecker looks up in the downloaded version-check XML.
 */
namespace Obrotro.MSILogAnalyzer
{
    public class LibConstants
    {
        public class VersionCheckXml
        {
            public const string VersionElement = "version";
            public const string UpdateUrlElement = "updateUrl";
        }
    }
}
