/*
 * Fetches and parses a clients.xml document, either from one explicit service URL or by trying
 * each protocol/port pair for a host in turn and keeping the first that parses. Download runs the
 * attempts on the calling thread and records the outcome in Result and Exception. DownloadAsync
 * runs the same Download on a thread-pool thread, then raises DownloadAsyncCompleted through an
 * AsyncOperation. After a timeout, an address gets one extra attempt when the shared SslHandler's
 * Retry returns true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Threading;
using VirtualInfrastructure.Utils;
using VpxClient.Settings;

namespace VpxClient.Login
{
	/// <summary>
	/// downloads the ClientsXml in the current thread
	/// or asynchronously through DownloadAsync in a background thread
	/// </summary>
	class ClientsXmlLoader
	{
		private ClientsXml _clientXml;
		private Exception _exception;

		private readonly string _host;
		private readonly string _protocol;
		private readonly int? _port;
		private readonly string _url;
		/// <summary>
		/// Only the host constructor fills this. The URL constructor leaves it null and sets _url
		/// instead, and TryDownloadAllPorts returns before reaching the loop whenever _url is set.
		/// </summary>
		private readonly KeyValuePair<string, int?>[] _protocolPortMaps;
		private readonly SslHandler _sslHandler;

		public ClientsXmlLoader(string host, string protocol, int? port, SslHandler sslHandler)
		{
			_host = host;
			_protocol = protocol;
			_port = port;
			_sslHandler = sslHandler;

			_protocolPortMaps = PortLookup.GetProtocolPort(_protocol, _port);
		}

        public ClientsXmlLoader(string url, SslHandler sslHandler)
        {
            _url = ClientsXml.TrimServiceUrl(url);
					_sslHandler = sslHandler;
				}

		public ClientsXml Result
		{
			get { return _clientXml; }
		}

		public Exception Exception
		{
			get { return _exception; }
		}

        public event NotifyHandler<ClientsXmlLoader> DownloadAsyncCompleted;

        public void DownloadAsync()
        {
            // CreateOperation captures the caller's synchronization context, so the completion
            // callback posted below runs on the calling thread, such as the WinForms UI thread,
            // rather than on the pool thread.
            AsyncOperation op = AsyncOperationManager.CreateOperation(null);
            ThreadPool.QueueUserWorkItem
                (
                    delegate(Object obj)
                        {
                            AsyncOperation ops = (AsyncOperation)obj;
                            // Download catches exceptions itself, so completion is still posted
                            // after a failure; handlers read Result and Exception.
                            Download();
                            ops.PostOperationCompleted(delegate(object param)
                        {
                            if (DownloadAsyncCompleted != null)
                            {
                                DownloadAsyncCompleted(this);
                            }
                        }, null);
                        }, op
                );
        }

        public ClientsXml Download()
        {
            _clientXml = null;
            _exception = null;
            try
            {
				// TryDownloadAllPorts sets _exception through the out parameter. The catch sees
				// only exceptions that escape it, such as a non-WebException thrown on the retry
				// in TrySinglePort.
				_clientXml = TryDownloadAllPorts(out _exception);
            }
            catch (Exception e)
            {
                _exception = e;
            }

            return _clientXml;
        }

		/// <summary>
		/// try to download a clients.xml by trying with all available combinations of protocol and port
		/// </summary>
		/// <param name="activeError">an exception, set to null if no error</param>
		/// <returns>the loaded clients.xml from the hub, null if unable to load</returns>
        private ClientsXml TryDownloadAllPorts(out Exception activeError)
        {
			_sslHandler.SslFormShown = false;
        	ClientsXml clientXml = null;
			activeError = null;

			if (_url != null)
			{
				clientXml = new ClientsXml(new Uri(_url));
				TrySinglePort(clientXml, out activeError);
				if (activeError == null)
				{
					return clientXml;
				}
				else
				{
					Log.Trace("Error processing clients.xml", activeError);
					return null;
				}
			}

			// Pairs are tried in the order returned, and each failure is logged before the next
			// pair is tried. If every pair fails, activeError holds only the last pair's error.
			// With an empty array the method returns null and activeError stays null.
			foreach (KeyValuePair<string, int?> pair in _protocolPortMaps)
			{
				clientXml = new ClientsXml(_host, pair.Key, pair.Value);
				TrySinglePort(clientXml, out activeError);
				if (activeError == null)
				{
					return clientXml;
				}
				Log.Trace("possible failure processing clients.xml", activeError);
			}
			return null;
        }
        
		/// <summary>
		/// load the clients.xml
		/// </summary>
		/// <param name="clientXml"></param>
		/// <param name="activeError">an exception, set to null if no error</param>
        private void TrySinglePort(ClientsXml clientXml, out Exception activeError)
        {
			int syncTimeout = ClientSettings.Instance.SyncTimeoutWithDefault;

	        activeError = null;
            try
            {
				clientXml.ParseXml(syncTimeout);
			}
			catch (WebException exception)
			{
				// timeout, try again
				activeError = exception;
				// Only a timeout earns a second parse, and only when Retry returns true. Any other
				// WebException stays recorded from the first try.
				if (exception.Status == WebExceptionStatus.Timeout)
				{
					// try again:
					bool newSslDecisionMade = _sslHandler.Retry();
					if (newSslDecisionMade)
					{
						try
						{
							clientXml.ParseXml(syncTimeout);
							activeError = null; // success on second try.
						}
						catch (WebException newError)
						{
							activeError = newError;
						}
					}
				}
			}
			catch (Exception exception)
			{
				activeError = exception;
            }
        }
    }
}
