using System;
using System.Net;
using System.IO;
using System.Security;

/// <summary>
/// Helpers class to handle exceptions correctly and get the response from the WebRequest class.
/// </summary>
namespace Obrotro.MSILogAnalyzer
{
    public class WebRequestHelper
    {
        public const int SUCCESS = 200;

        /// <summary>
        /// Send the web request synchronously.
        /// </summary>
        /// <param name="request">The <c cref="HttpWebRequest">HttpWebRequest</c> instance.</param>
        /// <param name="data">The data passed to the web service.</param>
        /// <param name="dataLength">The length of the data passed to the web service.</param>
        /// <param name="responseStream">The stream returns from the web service.</param>
        /// <returns>The HTTP status code returned from the web service.</returns>
        public static int SendWebRequest(HttpWebRequest request, byte[] data, int dataLength, Stream responseStream, out string errorMsg)
        {
            errorMsg = string.Empty;

            try
            {
                if (dataLength <= 0)
                {
                    request.Method = "GET";
                }
                else
                {
                    request.Method = "POST";
                    request.ContentLength = dataLength;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(data, 0, dataLength);
                    }
                }
                // Get the response
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    // The response body is copied into the caller's stream in 4096-byte chunks.
                    // The stream is not rewound or closed here.
                    CommonUtils.CopyStream(response.GetResponseStream(),
                        responseStream, 4096L);
                    return (int)response.StatusCode;
                }
            } 
            catch (WebException exception)
            {
                // HTTP error responses come back as a status code, with the error text in
                // errorMsg. A failure with no response returns -1, and a TLS trust failure is
                // rethrown.
                return HandleWebException(exception, request, out errorMsg);
            }
        }

        /// <summary>
        /// Sends a request to the Web Service.
        /// </summary>
        /// <param name="request">HTTP Web Request object associated with this web service call.</param>
        /// <param name="data">Data passed in the request.</param>
        /// <param name="dataLength">The length of the data passed to the web service.</param>
        /// <param name="responseMsg">Out parameter to hold the response of the web service.</param>
        /// <param name="errorMsg">Out parameter to hold the error returned from the web service.</param>
        /// <returns>The HTTP status code returned from the web service.</returns>
        public static int SendWebRequest(HttpWebRequest request, byte[] data, int dataLength, out SecureString responseMsg, out string errorMsg)
        {
            errorMsg = null;
            responseMsg = null;
            try
            {
                // Here the request body is written inside the try, so WebExceptions from
                // GetRequestStream are turned into a status code as well.
                if (dataLength <= 0)
                {
                    request.Method = "GET";
                }
                else
                {
                    request.Method = "POST";
                    request.ContentLength = dataLength;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(data, 0, dataLength);
                    }
                }
                // Get the response
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        responseMsg = new SecureString();
                        string stringmsg = reader.ReadToEnd();

                        for (int Count = 0; Count < stringmsg.Length; Count++)
                        {
                            char c = stringmsg[Count];
                            responseMsg.AppendChar(c);
                        }

                        return (int)response.StatusCode;
                    }
                }
            }
            catch (WebException exception)
            {
                return HandleWebException(exception, request, out errorMsg);
            }
        }


        /// <summary>
        /// Sends a request to the Web Server.
        /// </summary>
        /// <param name="request">HTTP Web Request object associated with this web service call.</param>
        /// <param name="data">Data passed in the request.</param>
        /// <param name="dataLength">The length of the data passed to the web service.</param>
        /// <param name="responseMsg">Out parameter to hold the response of the web service.</param>
        /// <returns>The HTTP status code returned from the web service.</returns>
        public static int SendWebRequest(HttpWebRequest request, byte[] data, int dataLength, out string responseMsg)
        {
            IAsyncResult result = null;

            try
            {
                result = BeginSendWebRequest(request, data, dataLength, null, null);
            }
            catch (WebException exception)
            {
                return HandleWebException(exception, request, out responseMsg);
            }

            return EndSendWebRequest(request, result, out responseMsg);
        }

        /// <summary>
        /// Sends a request to the Web Server.
        /// </summary>
        /// <param name="request">HTTP Web Request object associated with this web service call.</param>
        /// <param name="data">Data passed in the request.</param>
        /// <param name="dataLength">The length of the data passed to the web service.</param>
        /// <returns>The HTTP status code returned from the web service.</returns>
        public static IAsyncResult BeginSendWebRequest(HttpWebRequest request, byte[] data, int dataLength, AsyncCallback asyncCallback, object userState)
        {
            if (dataLength <= 0)
            {
                request.Method = "GET";
            }
            else
            {
                request.Method = "POST";
                request.ContentLength = dataLength;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(data, 0, dataLength);
                }
            }

            return request.BeginGetResponse(asyncCallback, userState);
        }

        /// <summary>
        /// Wait for request to the Web Server.
        /// </summary>
        /// <param name="request">HTTP Web Request object associated with this web service call.</param>
        /// <param name="result">The result return from the <c cref="HttpWebRequest">HttpWebRequest</c> object.</param>
        /// <param name="responseMsg">Out parameter to hold the response of the web service.</param>
        /// <returns>The HTTP status code returned from the web service.</returns>
        public static int EndSendWebRequest(HttpWebRequest request, IAsyncResult asyncResult, out string responseMsg)
        {
            responseMsg = string.Empty;
            try
            {
                // Get the response
                using (var response = request.EndGetResponse(asyncResult) as HttpWebResponse)
                {
                    using(StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        responseMsg = reader.ReadToEnd();
                        return (int)response.StatusCode;
                    }
                }
            }
            catch (WebException exception)
            {
                return HandleWebException(exception, request, out responseMsg);
            }
        }

        /// <summary>
        /// Handle web exception by returning the HTTP status code as well as message.
        /// </summary>
        /// <param name="exception">The web exception to be handled</param>
        /// <param name="request">The web request used to send request to web service provider</param>
        /// <param name="responseMsg">The error message returned from web service</param>
        /// <returns>The HTTP status code returned from the web service.</returns>
        private static int HandleWebException(
            WebException exception,
            HttpWebRequest request,
            out string responseMsg)
        {
            responseMsg = string.Empty;

            //
            // For trust failure, it doesn't have special status defined.
            //
            if (exception.Status == WebExceptionStatus.TrustFailure)
            {
                    throw new WebException(
                        string.Format("WebRequestFailedDueToTrustFailure",
                            request.RequestUri.Scheme.ToUpperInvariant(),
                            request.RequestUri.Host,
                            request.RequestUri.Port),
                        exception);
            }
            
            // Disposing the response here closes it, so callers cannot read exception.Response
            // afterwards.
            using (var response = exception.Response as HttpWebResponse)
            {
                if (response != null)
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        //
                        // Redirect the Web Exception thrown to get the error message.
                        //
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            string httpMetaData = string.Empty;

                            //
                            // In order to get the correct error message, need to check whether response has error page included.
                            // If both hit inetpub page and source server rejected the recaptcha code, it returns HTTP 400 Bad Response.
                            // Also, check the status of 400 Bad Response as invalid recaptcah code explicitly.
                            //
                            bool hasErrorPage = CheckErrorPageInWebResponse(reader, 80, out httpMetaData);
                            // A short, non-HTML 400 body is passed on as the message. An HTML
                            // error page is replaced by the exception's own message.
                            if (!hasErrorPage && response.StatusCode == HttpStatusCode.BadRequest)
                            {
                                responseMsg = httpMetaData;
                            }
                            else if (hasErrorPage)
                            {
                                responseMsg = exception.Message;
                            }
                            else
                            {
                                responseMsg = httpMetaData;
                            }
                        }
                        else
                        {
                            //
                            // Suppose it is a false alarm raised in IIS - e.g. http 400  due to header issues, 
                            // a transient code and the webservice has succeeded, return 200 OK and body of of the responce,
                            // Actual external message
                            responseMsg = reader.ReadToEnd();
                        }

                        //
                        // For Bad Request that has no exception message details, let it print out the detailed information.
                        // Otherwise, it doesn't have anything in it.
                        //
                        if (response.StatusCode != HttpStatusCode.OK && responseMsg.Length == 0)
                        {
                            responseMsg = string.Format(
                                "HttpWebRequestFailedWithStatusCode ",
                                request.RequestUri,
                                (int)response.StatusCode);
                        }

                        return (int)response.StatusCode;
                    }
                }
                else
                {
                    responseMsg = exception.Message;
                    return (-1);
                }
            }
        }

        /// <summary>
        /// Check whether web response contains error page.
        /// </summary>
        /// <param name="reader">The stream reader to read web response contents</param>
        /// <param name="count">The count to read text to check the error page</param>
        /// <param name="response">The contents read from web response</param>
        /// <returns>True if it has error page, false otherwise</returns>
        private static bool CheckErrorPageInWebResponse(StreamReader reader, int count, out string response)
        {
            var arrayChars = new char[count];
            var result = reader.Read(arrayChars, 0, arrayChars.Length);

            var hasErrorPage = false;
            // A full buffer plus a non-negative Peek means more data follows. Only short bodies
            // are lowercased and searched for the HTML tag.
            if (result == arrayChars.Length &&
                reader.Peek() != -1)
            {
                hasErrorPage = true;
                response = new string(arrayChars, 0, result);
            }
            else
            {
                var responseBuilder = new System.Text.StringBuilder(result);
                for (var index = 0; index < result; index++)
                {
                    responseBuilder.Append((char.ToLowerInvariant(arrayChars[index])));
                }
                response = responseBuilder.ToString();
                if (response.Contains("<html"))
                {
                    hasErrorPage = true;
                }
            }

            return hasErrorPage;
        }
    }
}
