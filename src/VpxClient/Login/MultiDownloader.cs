/*
 * Downloads clients.xml from each URL in turn and keeps only the ones that load, so the list may
 * be shorter than the input or empty. DownloadAsync runs the same loop on a thread-pool thread. It
 * posts the list back through an AsyncOperation to the caller's context, where
 * DownloadedAsyncCompleted is raised. Every loader shares the one SslHandler given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using VirtualInfrastructure.Utils;

namespace VpxClient.Login
{
    /// <summary>
    /// Fetches the clients.xml of several servers (linked servers); those that fail are left out.
    /// </summary>
    class MultiDownloader
    {
        private readonly SslHandler _sslHandler;

        public MultiDownloader(SslHandler sslHandler)
        {
            _sslHandler = sslHandler;
        }

        /// <summary>
        /// Raised on the thread that called DownloadAsync.
        /// </summary>
        public event NotifyHandler<List<ClientsXml>> DownloadedAsyncCompleted;

        public List<ClientsXml> Download(IEnumerable<string> urls)
        {
            List<ClientsXml> result = new List<ClientsXml>();
            foreach (string url in urls)
            {
                try
                {
                    ClientsXmlLoader loader = new ClientsXmlLoader(url, _sslHandler);
                    ClientsXml clientXml = loader.Download();
                    // A null result means the loader failed; its Exception is logged rather than
                    // thrown.
                    if (clientXml != null)
                    {
                        result.Add(clientXml);
                    }
                    else
                    {
                        Log.Trace("Could not load clients.xml of " + url, loader.Exception);
                    }
                }
                catch (UriFormatException e)
                {
                    // Only malformed URLs are caught here; any other exception leaves the method.
                    Log.Trace("Not a server URL: " + url, e);
                }
            }
            return result;
        }

        public void DownloadAsync(IEnumerable<string> urls)
        {
            // Created on the calling thread so the completion is posted back to it, as
            // ClientsXmlLoader does.
            AsyncOperation op = AsyncOperationManager.CreateOperation(null);
            ThreadPool.QueueUserWorkItem(delegate(Object obj)
            {
                // Reuses the synchronous loop, so results keep the order of the URLs.
                List<ClientsXml> result = Download(urls);
                op.PostOperationCompleted(delegate(object param)
                {
                    // With no subscriber the result is dropped.
                    if (DownloadedAsyncCompleted != null)
                    {
                        DownloadedAsyncCompleted(result);
                    }
                }, null);
            });
        }
    }
}
