/*
 * Fetches a URL with a GET request through WebRequestHelper. Passing null data and length 0 makes
 * the helper choose GET. The stream and file overloads copy the body into the target and report
 * failures only through errorMsg, dropping the status code. The string overloads return the body
 * and the HTTP status, or -1 when no response came back.
 */
using System;
using System.IO;
using System.Net;

namespace Obrotro.MSILogAnalyzer
{
    public class XmlFileDownloader
    {
        public static void DownloadFile(Uri uri, Stream stream, out string errorMsg)
        {
            var httpRequest = (HttpWebRequest)WebRequest.Create(uri);
            httpRequest.ContentType = "text/xml";
            WebRequestHelper.SendWebRequest(httpRequest, null, 0, stream, out errorMsg);
        }

        public static void DownloadFile(String urlString, Stream stream, out string errorMsg)
        {
            DownloadFile(new Uri(urlString), stream, out errorMsg);
        }

        public static void DownloadFile(string urlString, String downloadFileName, out string errorMsg)
        {
            // FileMode.Create truncates an existing file. The file is created even if the request
            // then fails.
            using (var fileStream = new FileStream(downloadFileName, FileMode.Create))
            {
                DownloadFile(urlString, fileStream, out errorMsg);
            }
        }

        public static int DownloadFile(String urlString, out string contents)
        {
            return DownloadFile(new Uri(urlString), out contents);
        }

        public static int DownloadFile(Uri url, out string contents)
        {
            var httpRequest = (HttpWebRequest)WebRequest.Create(url);
            httpRequest.ContentType = "text/xml";
            // On an HTTP error, contents holds the error text that WebRequestHelper pulled from
            // the reply, rather than the body.
            return WebRequestHelper.SendWebRequest(httpRequest, null, 0, out contents);
        }
    }
}
