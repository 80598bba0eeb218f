using System.Net;

namespace VirtualInfrastructure.Utils
{
	public static class WebAnswer
	{
		/// <summary>
		/// Get Content Lenght, will first try the ContentLength property of the WebResponse and if this value is -1
		/// Will then fetch the content length from the Content-Length Header 
		/// </summary>
		public static long GetContentLenght(WebResponse response)
		{
			long contentLength = response.ContentLength;
			if (contentLength == -1)
			{
				string contenLengthHeader = response.Headers["Content-Length"];
				if (!string.IsNullOrEmpty(contenLengthHeader))
				{
					contentLength = long.Parse(contenLengthHeader);
				}
			}
			return contentLength;
		}
	}
}
