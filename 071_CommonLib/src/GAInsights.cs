using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace CommonLib
{
    // reference  https://developers.google.com/analytics/devguides/collection/protocol/v1/devguide
    public class GAInsights
    {
        public enum HitType
        {
            PageView,
            ScreenView,
            Event,
            Transaction,
            Item,
            Social,
            Exception,
            Timing
        }

        // appSettings "GAServer" points the hits at another collector; the public one is the default.
        private static readonly string gaServer = ConfigurationManager.AppSettings["GAServer"] ?? @"https://www.google-analytics.com";
        private static readonly string gaAddress = gaServer + "/collect";
        private static readonly string gaBatchAddress = gaServer + "/batch";

        private static readonly int MAX_SIZE_OF_SINGLE_PAYLOAD = 8192;
        private static readonly int MAX_SIZE_OF_ALL_PAYLOAD = 16384;
        private static readonly int MAX_BATCH_COUNT = 20;

        private string v;
        private string tid;
        private string cid;
        private string appName;
        private string appVersion;

        private static GAInsights mGA = null;

        public static GAInsights GetGAInsights(string trackId, string appName, string appVersion, int version = 1)
        {
            // Only the first call creates the instance; later arguments are ignored, and without a
            // lock two threads calling at once can each create one.
            if (mGA == null)
            {
                mGA = new GAInsights(trackId, appName, appVersion, version);
            }

            return mGA;
        }

        private List<string> batchBody = new List<string>();

        internal GAInsights(string trackId, string appName, string appVersion, int version)
        {
            this.tid = trackId.Trim();
            this.cid = GetClientId();
            this.appName = appName;
            this.appVersion = appVersion;
            this.v = version.ToString();
        }

        /// <summary>
        /// Get dictionary of datapoints for event, only contains data that is essential to an event
        /// </summary>
        public IDictionary<string, string> GetEventDictionary(string eventCategory, string eventAction, string eventLabel = null, string eventValue = null)
        {
            // A null result here means category or action was missing or blank; passing it on
            // makes GetRawBodyData throw.
            if (eventCategory == null || eventCategory.Trim().Length <= 0 || eventAction == null || eventAction.Trim().Length <= 0)
            {
                return null;
            }

            IDictionary<string, string> kv = new Dictionary<string, string>();
            // "t" must be present along with "ec" and "ea", or GetRawBodyData rejects the
            // dictionary.
            kv["t"] = HitType.Event.ToString().ToLower();
            kv["ec"] = eventCategory.Trim(); // "Category";
            kv["ea"] = eventAction.Trim(); //"Action";
            if (eventLabel != null && eventLabel.Trim().Length > 0)
            {
                kv["el"] = eventLabel.Trim(); //"Label";
            }
            if (eventValue != null && eventValue.Trim().Length > 0)
            {
                kv["ev"] = eventValue.Trim(); // "123";
            }
            string lang = CultureInfo.CurrentUICulture.Name; // "en-us";
            string geoid = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            kv["ul"] = lang;
            kv["geoid"] = geoid;
            return kv;
        }

        /// <summary>
        /// Push a event to collect in batch, which will call google analytics batch api when collecting reach certain level
        /// </summary>
        public void PushEvent(IDictionary<string, string> datapoints)
        {
            string eventStr = GetRawBodyData(datapoints);
            string eventsStr = "";
            // Counts characters, not UTF-8 bytes, so a payload with non-ASCII text can pass this
            // check and still be longer than 8192 bytes once encoded.
            if (eventStr.Count() > MAX_SIZE_OF_SINGLE_PAYLOAD)
            {
                throw new ArgumentException("No single hit payload can be greater than 8K bytes.");
            }

            lock (this)
            {
                this.batchBody.Add(eventStr);
                // Flushes once 20 or more events are queued, so a failed post leaves the list
                // growing and each later push retries from the oldest event.
                if (this.batchBody.Count() >= MAX_BATCH_COUNT)
                {
                    int count = 0;
                    foreach (var evt in this.batchBody)
                    {
                        // Builds the candidate string first and commits it to eventsStr only if it
                        // fits, so the sent payload never exceeds MAX_SIZE_OF_ALL_PAYLOAD; a
                        // single event already near the limit stops the batch early and waits for
                        // the next one.
                        eventStr = eventsStr + evt + "\n";

                        if (eventStr.Count() > MAX_SIZE_OF_ALL_PAYLOAD)
                        {
                            break;
                        }

                        count++;
                        eventsStr = eventStr;
                        if (count >= MAX_BATCH_COUNT)
                        {
                            break;
                        }
                    }

                    try
                    {
                        HttpStatusCode code = HttpPost(gaBatchAddress, eventsStr);
                        if (code == HttpStatusCode.OK)
                        {
                            // Removes only the events that were packed into this post; anything
                            // left over because of the size or count limit stays at the head of
                            // the list for the next batch.
                            this.batchBody.RemoveRange(0, count);
                        }
                    }
                    catch (Exception)
                    {
                        // silently catch exception, cuz Analytics is not that important to crash the program yet
                        //don't wait and try again this time, if worry about failure to report for batch event use SendPushedEvent function check the return string
                        return;
                    }
                }
            }
        }

        /// <summary>
        ///  Send all pushed event in the GA batch
        /// </summary>
        public string SendPushedEvent(int retry = 3)
        {
            string error = string.Empty;

            //retry for {retry} times
            for (int i = 0; i < retry; i++)
            {
                try
                {
                    if (SendBatchBody() == HttpStatusCode.OK)
                    {
                        return string.Empty;
                    }
                }
                catch (WebException e)
                {
                    error = e.Message;
                    // A protocol error means the server answered with an error status, so the same
                    // body would fail again; other web failures, such as timeouts, are retried.
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    // NOTE: not sure what kind of exception will be thrown
                    // For now, don't retry for unknown exception
                    error = e.Message;
                    break;
                }
            }

            //at last just clear the batch to avoid repeat collecting
            lock (this)
            {
                // Clears the list on both success and failure, so events still unsent after the
                // last retry are lost rather than counted twice later.
                this.batchBody.Clear();
            }

            return error;
        }

        private HttpStatusCode SendBatchBody()
        {
            HttpStatusCode code = HttpStatusCode.OK;
            lock (this)
            {
                // Keeps posting batches of at most 20 events and 16384 characters until the list
                // is empty, stopping at the first response that is not OK so that unsent events
                // stay queued.
                while (this.batchBody.Count() > 0)
                {
                    int count = 0;
                    string eventStr = "";
                    string eventsStr = "";

                    foreach (var evt in this.batchBody)
                    {
                        eventStr = eventsStr + evt + "\n";

                        if (eventStr.Count() > MAX_SIZE_OF_ALL_PAYLOAD)
                        {
                            break;
                        }

                        count++;
                        eventsStr = eventStr;
                        if (count >= MAX_BATCH_COUNT)
                        {
                            break;
                        }
                    }
                    code = HttpPost(gaBatchAddress, eventsStr);
                    if (code == HttpStatusCode.OK)
                    {
                        // Events are dropped only after an OK response, so a thrown exception
                        // leaves every unsent event queued for the next attempt.
                        this.batchBody.RemoveRange(0, count);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            return code;
        }

        //**Send a Single Dimension/Metric Name-Value Pair as Query Params**//
        /// <summary>
        /// Send the event to GA immediately, and return the response code
        /// </summary>
        /// <param name="datapoints">Google Analytics Dimension name and data point value</param>
        /// <param name="timeout">timout in milliseconds</param>
        public HttpStatusCode TrackEvent(IDictionary<string, string> datapoints, int timeout = 10000)
        {
            return HttpPost(gaAddress, GetRawBodyData(datapoints), timeout);
        }

        private string GetRawBodyData(IDictionary<string, string> datapoints)
        {
            if (datapoints == null || !datapoints.ContainsKey("t") || !datapoints.ContainsKey("ec") || !datapoints.ContainsKey("ea"))
            {
                throw new ArgumentException("Doesn't contains all of the required parameters");
            }

            // Every hit carries the same version, tracking id, hashed client id, app name and app
            // version ahead of the caller's datapoints.
            string data = "v=" + v + "&tid=" + tid + "&cid=" + cid + "&an=" + appName + "&av=" + appVersion;

            foreach (KeyValuePair<string, string> each in datapoints)
            {
                // Values are joined as raw query text, so '&' or '=' would split or merge
                // parameters; other characters are sent unescaped.
                if ((each.Key + each.Value).Contains("&") || (each.Key + each.Value).Contains("="))
                {
                    throw new ArgumentException("Datapoint name and datapoint value can't contain & and =");
                }
                data += "&" + each.Key + "=" + each.Value;
            }

            return data;
        }

        internal virtual HttpStatusCode HttpPost(string address, string data, int timeout = 10000)
        {
            var request = WebRequest.Create(new Uri(address)) as HttpWebRequest;
            request.Method = "POST";
            // Zero or a negative value keeps the request's default timeout.
            if (timeout > 0)
            {
                request.Timeout = timeout;
            }

            HttpStatusCode code;

            using (var dataStream = request.GetRequestStream())
            {
                var bytes = Encoding.UTF8.GetBytes(data);
                dataStream.Write(bytes, 0, bytes.Length);
            }

            // A non-success status makes GetResponse throw a WebException with ProtocolError
            // status, so callers usually see only OK returned here.
            var response = request.GetResponse() as HttpWebResponse;
            code = response.StatusCode;
            response.Close();

            return code;
        }


        /// <summary>
        ///  This does not reflect the actual google client id, but is used to make sure the client is consistent, client id will be recorded
        /// </summary>
        public virtual string GetClientId()
        {
            string cid = string.Empty;

            // Hashing the Windows account name gives the same id on every run for that account
            // without sending the name itself.
            cid = WindowsIdentity.GetCurrent().Name;
            cid = sha256_hash(cid);

            return cid;
        }

        private string sha256_hash(string value)
        {
            using (SHA256 hash = SHA256Managed.Create())
            {
                // Gives 64 lowercase hex characters, two for each of the 32 hash bytes.
                return String.Concat(hash.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(item => item.ToString("x2")));
            }
        }

        public string SendDataPoint(IDictionary<string, string> kv, int retry = 3)
        {
            string error = string.Empty;
            //retry for {retry} times
            for (int i = 0; i < retry; i++)
            {
                try
                {
                    // Each attempt posts straight away to the single-hit address; nothing is
                    // queued if every attempt fails.
                    if (TrackEvent(kv) == HttpStatusCode.OK)
                    {
                        return string.Empty;
                    }
                }
                catch (WebException e)
                {
                    error = e.Message;
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    // NOTE: not sure what kind of exception will be thrown
                    // For now, don't retry for unknown exception
                    error = e.Message;
                    break;
                }
            }
            return error;
        }
    }
}
