/*
 * One HTTP GET. The HttpWebRequest is created on first use, so a caller can set timeouts and
 * request properties (such as the user agent) before anything is sent; the request goes out on the
 * first read of Response or ResponseStream. Failures are not hidden: GetResponse throws a
 * WebException for a network failure and for an HTTP error status (ProtocolError), and that
 * exception reaches the caller, which localizes it. Dispose closes the response and its stream.
 */
using System;
using System.IO;
using System.Net;

namespace VirtualInfrastructure.Utils
{
   public class WebDownload : IDisposable
   {
      private readonly Uri _url;
      private HttpWebRequest _request;
      private WebResponse _response;
      private Stream _responseStream;
      private bool _disposed;

      public WebDownload(string url)
         : this(new Uri(url))
      {
      }

      public WebDownload(Uri url)
      {
         if (url == null)
         {
            throw new ArgumentNullException("url");
         }

         _url = url;
      }

      /// <summary>
      /// The request, created on first use. Change it only before Response or ResponseStream is read.
      /// </summary>
      public HttpWebRequest Request
      {
         get
         {
            CheckDisposed();

            if (_request == null)
            {
               // An http or https URL gives an HttpWebRequest; any other scheme makes the cast
               // throw InvalidCastException.
               _request = (HttpWebRequest)WebRequest.Create(_url);
            }

            return _request;
         }
      }

      /// <summary>
      /// Time allowed to connect and get the response headers (HttpWebRequest.Timeout).
      /// </summary>
      public int ConnectionTimeoutSecs
      {
         set { Request.Timeout = SecondsToMilliseconds(value); }
      }

      /// <summary>
      /// Time allowed for each read of the response body (HttpWebRequest.ReadWriteTimeout).
      /// </summary>
      public int ReadWriteTimeoutSecs
      {
         set { Request.ReadWriteTimeout = SecondsToMilliseconds(value); }
      }

      /// <summary>
      /// Sends the request on first read and returns the response; throws WebException on failure.
      /// </summary>
      public WebResponse Response
      {
         get
         {
            CheckDisposed();

            if (_response == null)
            {
               _response = Request.GetResponse();
            }

            return _response;
         }
      }

      /// <summary>
      /// The response body; sends the request first if Response has not been read yet.
      /// </summary>
      public Stream ResponseStream
      {
         get
         {
            if (_responseStream == null)
            {
               _responseStream = Response.GetResponseStream();
            }

            return _responseStream;
         }
      }

      public void Dispose()
      {
         if (_disposed)
         {
            return;
         }

         _disposed = true;

         if (_responseStream != null)
         {
            _responseStream.Close();
            _responseStream = null;
         }

         if (_response != null)
         {
            _response.Close();
            _response = null;
         }

         _request = null;
      }

      private void CheckDisposed()
      {
         if (_disposed)
         {
            throw new ObjectDisposedException(GetType().Name);
         }
      }

      private static int SecondsToMilliseconds(int seconds)
      {
         // Large values are capped instead of overflowing; a negative value is left for
         // HttpWebRequest to reject.
         return seconds >= int.MaxValue / 1000 ? int.MaxValue : seconds * 1000;
      }
   }
}
