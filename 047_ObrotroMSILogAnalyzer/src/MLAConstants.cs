/*
 * Central constants for KB article references, service endpoints and the manifest and schema names
 * used by the tool.
 */
using System;

namespace Obrotro.MSILogAnalyzer
{
    public static class MLAConstants
    {
        // Constants for various resource strings
        public const string MLAGalretiaKBArticleID = "CTXTBD";
        public const string MLAPK = "<MLA_PK_PLACEHOLDER>";
        public const string MLAGalretiaKBArticleUrl = "https://support.vendor.example/article/GALRETIA209577";
        public const string ObrotroCopyrightUrl = "https://www.vendor.example/buy/licensing/open-source.html";

        //MLA Cloud Urls
        public const string UploadServiceAddress = "https://cis-staging.vendor.example/";
        /// <summary>
        /// Evaluated once when the class is first used; the MLASecureUpdateUrl app setting
        /// overrides the built-in default, and a malformed value makes that first access throw
        /// TypeInitializationException.
        /// </summary>
        public static Uri MLASecureUpdateUrl = new Uri(System.Configuration.ConfigurationManager.AppSettings["MLASecureUpdateUrl"] ?? "https://updates.vendor.example/supportabilitytools/msiloganalyzer/msiloganalyzerversion.xml");
        public static Uri UploadServiceBTSUrl = new Uri("https://cis-daily.vendor-internal.example");
        public static Uri UploadServiceRttfUrl = new Uri("https://rttf-daily.vendor-internal.example");

        // Manifest file location
        public const string ManifestXmlFile= "Manifest.xml";
        public const string XmlSchema = "";
    }
}
