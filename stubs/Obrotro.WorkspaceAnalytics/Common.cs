// Stand-in for the common part of the cloud analytics client library (Obrotro.WorkspaceAnalytics.Common), whose
// cloud service these machines cannot reach: the HTTP request helper that the Monitor's data repository (082) uses
// towards the analytics service, the library's trace hook and dependency container, and the service key types that
// 082 implements or registers. Only the members that 082 calls or implements are here.
namespace Obrotro.WorkspaceAnalytics.Common
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading;

    using Unity;

    /// <summary>One HTTP request: created, given headers and a JSON body, then sent.</summary>
    public interface IWebRequestBase
    {
        void CreateRequest(HttpMethod method, string address);

        void AddHeader(string name, string value);

        void AddContent(string content);

        /// <summary>Sends the request and returns the status of the answer.</summary>
        HttpStatusCode GetResponseStatus();

        /// <summary>
        /// Sends the request, trying again up to retryCount times when it fails or is answered with an error status,
        /// each try given timeoutSeconds, and returns the answer's body read by readResponse.
        /// </summary>
        T GetResponse<T>(Func<string, T> readResponse, int retryCount, int timeoutSeconds);
    }

    public class WebRequestBase : IWebRequestBase
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        private HttpMethod method;
        private string address;
        private string content;

        public void CreateRequest(HttpMethod method, string address)
        {
            this.method = method;
            this.address = address;
            this.headers.Clear();
            this.content = null;
        }

        public void AddHeader(string name, string value)
        {
            this.headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public void AddContent(string content)
        {
            this.content = content;
        }

        public HttpStatusCode GetResponseStatus()
        {
            using (HttpResponseMessage response = this.Send(TimeSpan.FromSeconds(100)))
            {
                return response.StatusCode;
            }
        }

        public T GetResponse<T>(Func<string, T> readResponse, int retryCount, int timeoutSeconds)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (HttpResponseMessage response = this.Send(TimeSpan.FromSeconds(timeoutSeconds)))
                    {
                        response.EnsureSuccessStatusCode();
                        return readResponse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                    }
                }
                catch (Exception e) when (attempt < retryCount && (e is HttpRequestException || e is OperationCanceledException))
                {
                    WasLoggerHelper.TraceErr("Request to {0} failed, trying again: {1}", this.address, e.Message);
                }
            }
        }

        /// <summary>A request message is sent once only, so each try builds its own.</summary>
        private HttpResponseMessage Send(TimeSpan timeout)
        {
            var request = new HttpRequestMessage(this.method, this.address);
            foreach (KeyValuePair<string, string> header in this.headers)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            if (this.content != null)
            {
                request.Content = new StringContent(this.content, Encoding.UTF8, "application/json");
            }

            using (var cancel = new CancellationTokenSource(timeout))
            {
                return Client.SendAsync(request, cancel.Token).GetAwaiter().GetResult();
            }
        }
    }

    /// <summary>The library's tracing, handed to the host's trace sources.</summary>
    public interface IWasLogger
    {
        void TraceEntry(string traceMessage, params object[] args);

        void TraceErr(string traceMessage, params object[] args);

        void TraceExit(string traceMessage, params object[] args);

        void TraceMsg(string traceMessage, params object[] args);

        void TracePerformance(string traceMessage, params object[] args);
    }

    /// <summary>Holds the logger that the host gives the library; the library traces nothing before that.</summary>
    public static class WasLoggerHelper
    {
        private static IWasLogger logger;

        public static void Initialize(IWasLogger wasLogger)
        {
            logger = wasLogger;
        }

        internal static void TraceMsg(string traceMessage, params object[] args)
        {
            logger?.TraceMsg(traceMessage, args);
        }

        internal static void TraceErr(string traceMessage, params object[] args)
        {
            logger?.TraceErr(traceMessage, args);
        }
    }

    /// <summary>The library's dependency container, in which the host registers what the library is to use.</summary>
    public static class Dependencies
    {
        public static IUnityContainer Default { get; } = new UnityContainer();
    }

    /// <summary>Where the host keeps the key, name and instance of its service towards the analytics service.</summary>
    public interface IServiceKeyConfigHandler
    {
        string GetPrivateKey();

        string GetServiceName();

        string GetInstanceId();
    }

    /// <summary>
    /// The sign-in header of the analytics service. 082 registers CwcServiceKeyGenerator for it and asks it for
    /// nothing; this stand-in's clients reach their addresses without signing in.
    /// </summary>
    public interface ICwcAuthHeaderGenerator
    {
    }

    public class CwcServiceKeyGenerator : ICwcAuthHeaderGenerator
    {
    }
}

namespace Obrotro.WorkspaceAnalytics.Common.CustomExceptions
{
    using System;
    using System.Net;

    /// <summary>
    /// A send to the event hub that failed: the hub refused the connection or answered with an error status
    /// (StatusCode, 0 when there was no answer).
    /// </summary>
    public class EventSendException : Exception
    {
        /// <summary>The error code of a failed send to the event hub, the code that 082 checks.</summary>
        public const int SendFailed = 106;

        public EventSendException(string message, HttpStatusCode statusCode, Exception innerException)
            : base(message, innerException)
        {
            this.ErrorCode = SendFailed;
            this.StatusCode = statusCode;
        }

        public int ErrorCode { get; private set; }

        public HttpStatusCode StatusCode { get; private set; }
    }
}
