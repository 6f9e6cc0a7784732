/*
 * Sends JSON to an HTTPS upload service and saves JSON to disk. UploadUri builds the endpoint from
 * app settings or built-in defaults. UploadAnonymously posts the text with fixed headers, reads
 * the reply's Id through JsonSerialiser, and logs and rethrows any failure. BackgroundUploader
 * sees such a failure as a worker error. Save writes the text to a file and only logs failures.
 */
using System;
using System.Net;
using System.Text;
using System.IO;

namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// Client upload logic 
    /// - including upload to the cloud for RalveVan 
    /// </summary>
    public static class UploadClient
    {
        /// <summary>
        /// Sent unchanged as the Authorization header of every upload.
        /// </summary>
        private const string AuthPK = "PK <YOUR_API_KEY>";

        private const string DafaultUriPrefix = "https://";
        private const string DefaultUriHost = "upload.example";
        private const string DafaultUriPath = "/feeds/api/tuple/";

        private static string _hostname;
        public static Uri UploadUri
        {
            get
            {
                // The host is resolved once and cached in _hostname. The order is the
                // DefaultRttfHost app setting, then DefaultUriHost if that setting is empty or
                // cannot be read.
                // An UploadUri app setting names the whole address instead.
                string configuredUri = System.Configuration.ConfigurationManager.AppSettings["UploadUri"];
                // This setting is read again on every access and is never cached. A malformed
                // value throws UriFormatException.
                if (!string.IsNullOrEmpty(configuredUri))
                {
                    return new Uri(configuredUri);
                }
                if (string.IsNullOrEmpty(_hostname))
                {
                    try
                    {
                        _hostname = System.Configuration.ConfigurationManager.AppSettings["DefaultRttfHost"];
                        if (string.IsNullOrEmpty(_hostname))
                        {
                            _hostname = DefaultUriHost;
                        }
                    }
                    catch (Exception)
                    {
                        _hostname = DefaultUriHost;
                    }
                }
                // This check runs on every access, including for the cached host. A name such as
                // one containing a space is replaced by the default.
                if (Uri.CheckHostName(_hostname) == UriHostNameType.Unknown)
                {
                    _hostname = DefaultUriHost;
                }

                return new Uri(DafaultUriPrefix + _hostname + DafaultUriPath);
            }
        }

        /// <summary>
        /// Posts jsonData as the request body and returns the service's payload id.
        /// </summary>
        public static string UploadAnonymously(string jsonData)
        {
            Log.TraceMsg("->UploadClient.UploadAnonymously()");
            var wc = new WebClient();
            wc.Encoding = Encoding.UTF8;
            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
            wc.Headers[HttpRequestHeader.Authorization] = AuthPK;
            // This changes the protocol setting for the whole process, not just this client. It
            // must be set before the request below is sent.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            string respPayloadId;
            try
            {
                string httpResponse = wc.UploadString(UploadUri, jsonData);

                // The reply must deserialize as CisResponse. A reply that does not fit throws and
                // is handled as an upload failure.
                respPayloadId = JsonSerialiser.ToObject<CisResponse>(httpResponse).Id;

            }
            catch (Exception ex)
            {
                Log.TraceErr("Exception uploading to: " + UploadUri + "\n exc= " + ex);
                respPayloadId = ex.ToString();
                // The rethrow keeps the original stack trace and passes the exception on to the
                // caller.
                throw;
            }

            return respPayloadId;
        }

        /// <summary>
        /// A null or empty name returns without writing anything. Every other failure is logged,
        /// not thrown.
        /// </summary>
        public static void Save(string fileName, string jsonData)
        {
            Log.TraceMsg("Save(" + fileName + ")...");
            if (String.IsNullOrEmpty(fileName))
            {
                return;
            }

            try
            {
                Log.TraceMsg("Saving: FilePath=" + fileName);

                // create dir if doesn't exist
                if (!String.IsNullOrEmpty(Path.GetDirectoryName(fileName)) && !Directory.Exists(Path.GetDirectoryName(fileName)))
                {
                    // A bare file name has no directory part, so nothing is created and the file
                    // lands in the current directory.
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                }

                // Replaces any existing file with the text, written as UTF-8.
                File.WriteAllText(fileName, jsonData);
            }
            catch (Exception e)
            {
                Log.TraceErr("Json Serialization failed: " + e);
            }
        }
    }
}
