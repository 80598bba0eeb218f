/*
 * Wraps HTTP GETs made through WebDownload and returns four kinds of result: a file on disk, an
 * Image, a byte array or a string. It can also compare two hosts by their resolved addresses. Each
 * fetch returns early on an empty URL and sets a fixed user agent on dl.Request before dl.Response
 * or dl.ResponseStream is read. A null response or stream is treated as "no data". Failures are
 * handled differently: DownloadFile and Request rethrow a WebException with a localized message,
 * GetHttpImage logs any exception and returns null, and RequestBytes lets exceptions pass
 * unchanged. WebAnswer reads the content length and falls back to the raw header.
 */
using System;
using System.IO;
using System.Net;
using VirtualInfrastructure.Localization;
using System.Drawing;

namespace VirtualInfrastructure.Utils
{
    /// <summary>
    /// This class represents the http answer we are interested by
    /// </summary>
    public static class WebAnswer
    {
        /// <summary>
        /// Compute the answer 
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static long GetContentLength(WebResponse response)
        {
            //Mono Workaround:
            //
            //Mono has a bug in WebResponse.ContentLength that always return -1
            //even if Content-Length is set in the headers
            //
            //Assume that the correct value is set in the headers if using Mono

            long contentLength = response.ContentLength;
            // Minus one means the length is unknown, and only then is the header read. With no
            // header the result stays at minus one. A header of "1024" gives 1024.
            if (contentLength == -1)
            {
                string contentLengthHeader = response.Headers["Content-Length"];
                if (!string.IsNullOrEmpty(contentLengthHeader))
                {
                    // long.Parse throws FormatException if the header is not numeric.
                    contentLength = long.Parse(contentLengthHeader);
                }
            }
            return contentLength;
        }
    }

    /// <summary>
    /// helper class to query web content as a string or strem
    /// </summary>
    public static class WebQuery
    {
        /// <summary>
        /// set timeouts in the current WebRequest if parameters are not null
        /// </summary>
        /// <param name="dl"></param>
        /// <param name="connectTimeoutSecs"></param>
        /// <param name="readTimeoutSecs"></param>
        private static void ApplyTimeouts(WebDownload dl, int? connectTimeoutSecs, int? readTimeoutSecs)
        {
            // A null value leaves WebDownload's own default in place.
            if (connectTimeoutSecs != null)
            {
                dl.ConnectionTimeoutSecs = connectTimeoutSecs.Value;
            }

            if (readTimeoutSecs != null)
            {
                dl.ReadWriteTimeoutSecs = readTimeoutSecs.Value;
            }
        }

        /// <summary>
        /// size of the buffer used to download a file piece by piece
        /// </summary>
        const int DOWNLOAD_BUFFER_SIZE = 4096;

        /// <summary>
        /// Downloads a file from the specified url and saves it to the specified path
        /// </summary>
        public static void DownloadFile(String url, String targetPath, int? connectTimeoutSecs, int? readTimeoutSecs)
        {
            // Returns before the FileStream is opened, so an empty URL leaves any existing target
            // file untouched.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // Allocated once and reused for every chunk.
            byte[] buffer = new byte[DOWNLOAD_BUFFER_SIZE];

            // FileMode.Create truncates an existing file, and FileShare.None blocks other opens
            // while writing. The file exists before the request is made, so a failed or empty
            // response leaves an empty or partial file behind.
            using (FileStream targetfile = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (WebDownload dl = new WebDownload(url))
            {
                try
                {
                    // Timeouts are applied before dl.Response is read below.
                    ApplyTimeouts(dl, connectTimeoutSecs, readTimeoutSecs);

                    //Otherwise we cannot have access to remember the windows
                    //credentials
                    dl.Request.UserAgent = "EvteTo vSphere Client/6.0.0";

                    WebResponse response = dl.Response;
                    Stream responseStream = dl.ResponseStream;
                    if (response == null || responseStream == null)
                    {
                        // Leaves the just-created target file empty.
                        return;
                    }

                    int count = 0;
                    // Only count bytes are written, because the last chunk is usually short. For
                    // example, 10000 bytes arrive as 4096, 4096 and then 1808.
                    while ((count = responseStream.Read(buffer, 0, DOWNLOAD_BUFFER_SIZE)) > 0)
                    {
                        targetfile.Write(buffer, 0, count);
                    }
                }
                catch (WebException exc)
                {
                    // Always throws. Both usings still dispose the file and the download as the
                    // exception leaves.
                    LocalizeWebException(exc);
                }
            }
        }

        /// <summary>
        /// http Get query which returns a picture as a .Net Image object
        /// </summary>
        public static Image GetHttpImage(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            Image img = null;

            using (WebDownload dl = new WebDownload(url))
            {
                //Otherwise we cannot have access to remember the windows
                //credentials
                dl.Request.UserAgent = "EvteTo vSphere Client/6.0.0";

                // On any failure img stays null, so callers cannot tell a failed download from an
                // empty URL.
                try
                {
                    Stream responseStream = dl.ResponseStream;
                    if (responseStream == null)
                    {
                        return null;
                    }
                    img = System.Drawing.Image.FromStream(responseStream);
                }
                catch (Exception e)
                {
                    //Log
                    Log.Trace("Exception while downloading image from : " + url, e);
                }
            }

            return img;
        }

        /// <summary>
        /// http Get query which returns a byte array
        /// </summary>
        public static byte[] RequestBytes(string url, int? timeoutSecs)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            using (WebDownload dl = new WebDownload(url))
            {
                //Otherwise we cannot have access to remember the windows
                //credentials
                dl.Request.UserAgent = "EvteTo vSphere Client/6.0.0";

                // Only the connect timeout is set here; the read timeout keeps its default, unlike
                // in DownloadFile.
                if (timeoutSecs != null)
                {
                    dl.ConnectionTimeoutSecs = timeoutSecs.Value;
                }

                // There is no try block, so a WebException reaches the caller without
                // localization.
                WebResponse response = dl.Response;
                Stream responseStream = dl.ResponseStream;
                if (response == null || responseStream == null)
                {
                    return null;
                }
                using (MemoryStream bytes = new MemoryStream())
                {
                    // Copies in 4096-byte chunks, and ToArray returns an array of exactly the
                    // bytes read.
                    responseStream.CopyTo(bytes, DOWNLOAD_BUFFER_SIZE);
                    return bytes.ToArray();
                }
            }
        }

        /// <summary>
        /// http Get query which returns a String
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string Request(string url, int? timeoutSecs)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            // Stays null when the stream is null.
            string result = null;

            using (WebDownload dl = new WebDownload(url))
            {
                try
                {
                    //Otherwise we cannot have access to remember the windows
                    //credentials
                    dl.Request.UserAgent = "EvteTo vSphere Client/6.0.0";

                    if (timeoutSecs != null)
                    {
                        dl.ConnectionTimeoutSecs = timeoutSecs.Value;
                    }

                    Stream responseStream = dl.ResponseStream;
                    if (responseStream != null)
                    {
                        // Disposing the reader also closes responseStream.
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            result = reader.ReadToEnd();
                        }
                    }
                }
                catch (WebException exc)
                {
                    // Throws, so the logging and return below run only on success or a null
                    // stream.
                    LocalizeWebException(exc);
                }

                // Logs the whole body at full trace level, or "(null)" when nothing was read.
                LogHttpResponse(url, result);

                return result;
            }
        }

        /// <summary>
        /// Compare given machine names.
        /// </summary>
        public static bool AreSameHosts(string hostId1, string hostId2)
        {
            // Identical strings, including two nulls, match without any DNS lookup.
            if (hostId1 == hostId2)
            {
                return true;
            }

            // Each name is resolved to its canonical host name and then to all its addresses. A
            // DNS failure throws, and a single null argument throws here.
            IPAddress[] ips1 = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostEntry(hostId1).HostName);
            IPAddress[] ips2 = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostEntry(hostId2).HostName);

            // Any shared address is a match. For example, a short name and its fully qualified
            // form that resolve to the same address return true.
            foreach (IPAddress ip1 in ips1)
            {
                foreach (IPAddress ip2 in ips2)
                {
                    if (ip1.Equals(ip2))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static void LogHttpResponse(string url, string response)
        {
            string text = string.Format("Fetched {0}:\n{1}\n", url, response ?? "(null)");
            Log.Trace(text, Log.TraceType.Full);
        }

        private static void LocalizeWebException(WebException exception)
        {
            // The localized text replaces the message, and the original exception is kept as
            // InnerException; this method never returns normally.
            string localizedMessage = ExceptionLocalizer.ToRequestFailedString(exception);
            throw new WebException(localizedMessage, exception, exception.Status, exception.Response);
        }
    }
}
