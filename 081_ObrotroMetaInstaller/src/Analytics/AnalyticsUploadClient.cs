/*
 * Sends analytics JSON to a feeds endpoint and returns the id the server assigns; a helper also
 * writes the same JSON to disk. UploadUri builds the endpoint from a host read once from the
 * DefaultRttfHost application setting, falling back to the built-in host. UploadAnonymously posts
 * to that endpoint with WebClient. The chosen host is cached in a static field shared by every
 * call.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Obrotro.MetaInstaller.Analytics
{
    /// <summary>
    /// Upload RTTF data to Feeds Api
    /// </summary>
    public static class AnalyticsUploadClient
    {
        /// <summary>
        /// Uri scheme of the destination RTTF server
        /// </summary>
        private const string DafaultUriPrefix = "https://";

        /// <summary>
        /// Web API Host name
        /// </summary>
        private const string DefaultUriHost = "rttf.example";

        /// <summary>
        /// File path for Rttf Web API
        /// </summary>
        private const string DafaultUriPath = "/feeds/api/tuple/";

        /// <summary>
        /// Stays empty until UploadUri is first read, then keeps its value for the life of the
        /// process, so later configuration changes are not picked up.
        /// </summary>
        private static string _hostname;

        /// <summary>
        /// Installation Metrics UploadUri  
        /// </summary>
        public static Uri UploadUri
        {
            get
            {
                // A missing or empty setting, or any exception while reading the configuration,
                // yields the default host.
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

                // Runs on every read, so even a cached value that is not a valid DNS name or IP
                // address is replaced by the default host. The Uri is then built as prefix + host
                // + path.
                if (Uri.CheckHostName(_hostname) == UriHostNameType.Unknown)
                {
                    _hostname = DefaultUriHost;
                }

                return new Uri(DafaultUriPrefix + _hostname + DafaultUriPath);
            }
        }

        /// <summary>
        /// Upload Anonymously to Feeds Api
        /// </summary>
        /// <param name="jsonData"></param>
        /// <param name="uploadAuthPK"></param>
        /// <returns></returns>
        public static string UploadAnonymously(string jsonData, string uploadAuthPK)
        {
            Log.TraceMsg("->AnalyticsUploadClient.UploadAnonymously()");

            using (var upclient = new WebClient())
            {
                upclient.Encoding = Encoding.UTF8;
                upclient.Headers[HttpRequestHeader.ContentType] = "application/json";
                // The key is sent as the raw Authorization header value, with no scheme added in
                // front of it.
                upclient.Headers[HttpRequestHeader.Authorization] = uploadAuthPK;
                string id;
                try
                {
                    // UploadString sends a POST with the JSON body. The response body is
                    // deserialized and only its Id is returned.
                    id = upclient.UploadString(UploadUri, jsonData);
                    id = JsonSerialiser.ToObject<AnalyticsCisResponse>(id).Id;
                }
                catch (Exception exc)
                {
                    Log.TraceErr("Exception uploading to: " + UploadUri
                        + "\r\n exc= " + exc.Message);
                    id = exc.ToString();
                    // The exception is logged together with the target Uri and then rethrown, so
                    // callers such as the background worker still see the failure.
                    throw;
                }
                return id;
            }
        }

        /// <summary>
        /// Upload Analytics to the upload uri anonymously
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public static string UploadAnonymously(string jsonData)
        {
            return UploadAnonymously(jsonData, null);
        }

        /// <summary>
        /// Saves Json object to file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="jsonData"> </param>
        /// <returns></returns>
        public static void Save(string fileName, string jsonData)
        {
            Log.TraceMsg("Save(" + fileName + ")...");

            // A null or empty path is ignored. Any I/O failure after this point is logged, not
            // thrown.
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            try
            {
                Log.TraceMsg("Saving: FilePath=" + fileName);
                if (!Directory.Exists(Path.GetDirectoryName(fileName)))
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                File.WriteAllText(fileName, jsonData);
            }
            catch (Exception e)
            {
                Log.TraceErr("Json Serialization failed: " + e);
            }
        }
    }
}
