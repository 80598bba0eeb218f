using System;
using System.IO;
using System.Net;
using System.Drawing;
using VirtualInfrastructure.Localization;

namespace VirtualInfrastructure.Utils
{
	public static class WebQuery
	{
		private const int DOWNLOAD_FUFFER_SIZE = 4096;

		/// <summary>
		/// Apply timeouts if the returned value is not null
		/// </summary>
		private static void ApplyTimeouts(WebDownload dl, int? connectTimeoutSecs, int? readTimeoutSecs)
		{
			if (connectTimeoutSecs.HasValue)
				dl.ConnetionTimeoutSecs = connectTimeoutSecs.Value;

			if (readTimeoutSecs.HasValue)
				dl.ReadWriteTimeoutSecs = readTimeoutSecs.Value;
		}

		public static void DownloadFile(string url, string targetPath, int? connectTimeoutSecs, int? readTimeoutSecs)
		{
			if (string.IsNullOrEmpty(url))
			{
				return;
			}

			byte[] buffer = new byte[DOWNLOAD_FUFFER_SIZE];

			using (FileStream targetfs = new FileStream(targetPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
			{
				using (WebDownload dl = new WebDownload(url))
				{
					try
					{
						ApplyTimeouts(dl, connectTimeoutSecs, readTimeoutSecs);

						dl.Request.UserAgent = "EvteTo VI Client/4.0.0";
						WebResponse response = dl.Response;
						Stream stream = dl.ResponseStream;
						if (response == null || stream == null)
						{
							return;
						}

						int bytesRead = 0;
						while ((bytesRead = stream.Read(buffer, 0, DOWNLOAD_FUFFER_SIZE)) > 0)
						{
							targetfs.Write(buffer, 0, bytesRead);
						}
					}
					catch (WebException we)
					{
						LocalizeWebException(we);
					}
				}
			}
		}


		public static Image GetHttpImage(string url)
		{
			if (string.IsNullOrEmpty(url))
			{
				return null;
			}

			Image img = null;
			using (WebDownload dl = new WebDownload(url))
			{
				dl.Request.UserAgent = "EvteTo VI Client/4.0.0";
				try
				{
					Stream stream = dl.ResponseStream;
					if (stream == null)
					{
						return null;
					}

					img = Image.FromStream(stream);
				}
				catch (Exception ex)
				{
					Log.Trace("Exception while downloading image from : " + url, ex);
					
				}

			}
			return img;

		}

		public static byte[] RequestBytes(string url, int? timeoutSecs)
		{
			if (string.IsNullOrEmpty(url))
			{
				return null;
			}
			using (WebDownload dl = new WebDownload(url))
			{
				dl.Request.UserAgent = "EvteTo VI Client/4.0.0";

				if (timeoutSecs != null)
					dl.ConnetionTimeoutSecs = timeoutSecs.Value;

				WebResponse response = dl.Response;
				Stream stream = dl.ResponseStream;
				if (response == null || stream == null)
				{
					return null;
				}


				long contentLength = WebAnswer.GetContentLenght(response);
				byte[] buffer = new byte[DOWNLOAD_FUFFER_SIZE];
				int bytesRead = 0;
				using (MemoryStream content = new MemoryStream())
				{
					while (contentLength != 0)
					{
						int toRead = (contentLength > 0 && contentLength < buffer.Length) ? (int)contentLength : buffer.Length;
						bytesRead = stream.Read(buffer, 0, toRead);
						if (bytesRead <= 0)
						{
							break;
						}
						content.Write(buffer, 0, bytesRead);
						if (contentLength > 0)
						{
							contentLength -= bytesRead;
						}
					}


					return content.ToArray();
				}
			}
		}

		/// <summary>
		/// Synchronous HTTP request
		/// </summary>
		/// <param name="timeoutSecs">null to not set the timeout value</param>
		public static string Request(string url, int? timeoutSecs)
		{
			if (string.IsNullOrEmpty(url))
			{
				return null;
			}

			string web = null;
			using (WebDownload dl = new WebDownload(url))
			{
				try
				{
					dl.Request.UserAgent = "EvteTo VI Client/4.0.0";
					if (timeoutSecs.HasValue)
						dl.ConnetionTimeoutSecs = timeoutSecs.Value;

					Stream stream = dl.ResponseStream;
					if (stream != null)
					{
						using (StreamReader rstream = new StreamReader(stream))
						{
							web = rstream.ReadToEnd();
						}
					}
				}
				catch (WebException we)
				{
					LocalizeWebException(we);
				}
				LogHttpResponse(url, web);
				return web;
			}
		}

		public static bool AreSameHosts(string hostId1, string hostId2)
		{
			// Hostname may be FQDN or IP-address, and may be mixed case
			if (hostId1 == hostId2)
				return true;

			// Resolve the hostnames
			System.Net.IPAddress[] ipList1 = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostEntry(hostId1).HostName);
			System.Net.IPAddress[] ipList2 = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostEntry(hostId2).HostName);

			// check if the resolved list contains a IP thats also in list1
			foreach (System.Net.IPAddress ip1 in ipList1)
			{
				foreach (System.Net.IPAddress ip2 in ipList2)
				{
					if (ip1.Equals(ip2))
						return true;
				}
			}
			return false;
		}

		#region Private methods

		private static void LogHttpResponse(string url, string response)
		{
			string message = string.Format("Fetched {0}:\n{1}\n", url, response ?? @"(null)");
			Log.Trace(message, Log.TraceType.Http);
		}

		private static void LocalizeWebException(WebException exception)
		{
			string fixedMessage = ExceptionLocalizer.ToRequestFailedString(exception);
			throw new WebException(fixedMessage, exception);
		}
		#endregion
	}
}
