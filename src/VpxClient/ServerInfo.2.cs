using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace VpxClient
{
   public struct ServerInfo
   {
      private static readonly IList<string> VALID_SCHEMES = new string[] {Uri.UriSchemeHttp, Uri.UriSchemeHttps};

      public string Protocol;
      public int? Port;

      UriBuilder _serverUri;
      public string Host
      {
         get { return _serverUri != null ? _serverUri.Host ?? string.Empty : string.Empty; }
      }

      public static bool Validate(string serverName)
      {
          try
          {
              Uri svrUri = ToUri(serverName);
              if (svrUri == null)
              {
                  return false;
              }
              return true;
          }
          catch
          {
              return false;
          }
      }

      public static string ExtractHost(string url)
      {
         string result = string.Empty;

         Uri svrUri = ToUri(url);
         if (null != svrUri)
         {
            result = svrUri.Host;
            if (!svrUri.IsDefaultPort)
            {
               result += ":" + svrUri.Port;
            }
         }

         return result;
      }

      private static Uri ToUri(string serverName)
      {
         if (string.IsNullOrEmpty(serverName))
         {
            return null;
         }

         ///
         ///  It is possible we have gotten IPv6-only environment description in string format.
         /// 
        string serverNameUri = serverName;
        IPAddress ipAddress;
        if (IPAddress.TryParse(serverName, out ipAddress))
        {
            if ((ipAddress.AddressFamily == AddressFamily.InterNetworkV6) && (!serverName.StartsWith("[")))
            {
                /// 
                ///  URI syntax rules mandate that IPv6 URI is enclosed in []
                ///  e.g. "http://[fe80::1]:80"
                /// 
                serverNameUri = "[" + serverName + "]";
            }
        }

        if (!serverNameUri.Contains("://"))
        {
            serverNameUri = Uri.UriSchemeHttps + "://" + serverNameUri;
        }

         Uri result = new Uri(serverNameUri);

         // Validate the requested scheme is https or http
         if (!ValidateUri(result))
         {
            return null;
         }

         return result;
      }

      ///
      ///  Validate URI is supported for VpxClient connection.
      /// 
      private static bool ValidateUri(Uri uri)
      {
         bool isLocalSystem = (uri.Host.Length > 0) && (uri.UserInfo.Length == 0) && (uri.Query.Length == 0) && (uri.Fragment.Length == 0);
         bool isSupportedScheme = VALID_SCHEMES.Contains(uri.Scheme);

         return !isLocalSystem ? false : isSupportedScheme;
      }


      /// <summary>
      ///  Covert server name to vCenter URI of current vCenter protocol, host and port.
      ///  It uses current vCenter protocol (or default 'https').
      /// </summary>
      /// <param name="serverName">vCenter protocol, host and network port in string format.</param>
      public ServerInfo(string serverName)
      {
         Protocol = null;
         Port = null;
         _serverUri = null;

         if (string.IsNullOrEmpty(serverName))
         {
            return;
         }

         try
         {
            Uri svrUri = ToUri(serverName);
            if (svrUri == null)
            {
               return;
            }

            if (serverName.Contains("://"))
            {
               Protocol = svrUri.Scheme;
            }

            _serverUri = new UriBuilder(svrUri);
            _serverUri.Path = "sdk";

            // resolve "localhost" or "127.0.0.1" to fully qualified host name
            if (string.Compare(svrUri.Host, "localhost", /*ignoreCase*/ true) == 0 || string.Compare(svrUri.Host, "127.0.0.1", /*ignoreCase*/ true) == 0)
            {
               _serverUri.Host = Dns.GetHostEntry(Dns.GetHostName()).HostName;
            }

            if (!svrUri.IsDefaultPort)
            {
               Port = svrUri.Port;
            }
            else
            {
               if (serverName.Contains(":" + svrUri.Port))
               {
                  Port = svrUri.Port;
               }
            }
         }
         catch { }
      }


      /// <summary>
      ///  Returns Uri builder of vCenter interface.
      /// </summary>
      /// <returns>vCenter interface specification</returns>
      public Uri ToUri()
      {
         try
         {
            if (_serverUri == null)
            {
               return null;
            }

            if (Protocol != null)
            {
               _serverUri.Scheme = Protocol;
            }

            if (Port != null)
            {
               _serverUri.Port = Port.Value;
            }

            Uri result = _serverUri.Uri;
            if (!ValidateUri(result))
            {
               return null;
            }

            return result;
         }
         catch
         {
            return null;
         }
      }
   }
}
