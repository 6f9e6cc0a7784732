/*
 * Decides whether a newer release exists by downloading a version XML document into memory,
 * validating it against a schema string and comparing its version element with the current version
 * string. The results are exposed through LatestVersion, IsUpdateAvailable and UpdateUrl, which
 * mean something only after CheckForUpdate returns. Download errors are turned into
 * GenericException, while schema, format and URL problems surface as exceptions from the XML,
 * Version and CommonUtils calls.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Obrotro.MSILogAnalyzer
{
    public class SelfUpdateChecker
    {
        private Uri mUpdateCheckUrl;
        private string mVersionSchema;
        private string mCurrentVersion;
        public Version LatestVersion { get; private set; }
        public string UpdateUrl { get; private set; }
        public bool IsUpdateAvailable { get; private set; }

        public SelfUpdateChecker(string updateCheckUrl, string versionSchema, string curVersion)
        {
            // A malformed address throws UriFormatException here, at construction, rather than
            // during the check.
            mUpdateCheckUrl = new Uri(updateCheckUrl);
            mVersionSchema = versionSchema;
            mCurrentVersion = curVersion;
            IsUpdateAvailable = false;
        }

        public SelfUpdateChecker(Uri updateCheckUrl, string versionSchema, string curVersion)
        {
            mUpdateCheckUrl = updateCheckUrl;
            mVersionSchema = versionSchema;
            mCurrentVersion = curVersion;
            IsUpdateAvailable = false;
        }

        public bool CheckForUpdate()
        {
            using (var stream = new MemoryStream())
            {
                string exc;

                XmlFileDownloader.DownloadFile(mUpdateCheckUrl, stream, out exc);

                if (!string.IsNullOrEmpty(exc))
                {
                    throw new GenericException(exc);
                }

                // reset position after downloading the xml
                stream.Seek(0, SeekOrigin.Begin);

                XmlStringReaderFactory factory = new XmlStringReaderFactory(mVersionSchema);
                using (XmlReader schemaReader = factory.Create())
                {
                    // add validation
                    var settings = new XmlReaderSettings();

                    settings.Schemas.Add(null, schemaReader);
                    // With schema validation and no event handler attached, an invalid document
                    // throws XmlSchemaValidationException while XElement.Load reads it.
                    settings.ValidationType = ValidationType.Schema;

                    using (var rdr = XmlReader.Create(stream, settings))
                    {
                        var xml = XElement.Load(rdr);

                        // verify version is valid / not null
                        string versionVal = GalretiaVersion.ParseVersionString(xml.Element(LibConstants.VersionCheckXml.VersionElement).Value);
                        // ParseVersionString has already trimmed surrounding whitespace and
                        // required two to four numeric parts, so this constructor gets a
                        // well-formed string.
                        LatestVersion = new Version(versionVal);
                        var curVersion = new Version(mCurrentVersion);
                        // Version ranks undefined parts below zero, so a current "1.2" counts as
                        // older than a latest "1.2.0" and reports an update.
                        if (curVersion < LatestVersion)
                        {
                            Console.WriteLine("Update found. Current Version: {0}, Latest Version: {1}", curVersion, versionVal);
                            // there is an update available
                            IsUpdateAvailable = true;
                            // UpdateUrl is assigned only when an update is found, and the value
                            // must pass the HTTPS format check or ArgumentException escapes
                            // CheckForUpdate.
                            UpdateUrl = CommonUtils.ParseUrlString(xml.Element(LibConstants.VersionCheckXml.UpdateUrlElement).Value);
                        }

                        return IsUpdateAvailable;
                    }
                }
            }
        }
    }
}
