/*
 * Parses and checks server addresses and keeps one as a UriBuilder pointed at the sdk path. The
 * static ToUri normalizes a name: it brackets a bare IPv6 address and adds https when the text has
 * no scheme separator. ValidateUri then accepts only http or https URIs that have a host and no
 * user info, query or fragment; Validate, ExtractHost and the constructor all go through this
 * path. An instance keeps Protocol and Port only when they were written out explicitly, and the
 * instance ToUri applies them to the stored builder before validating again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using VirtualInfrastructure.Localization;
using VirtualInfrastructure.Utils;
using VpxClientCommon;

namespace VpxClient
{
   /// <summary>
   /// Encapsulates the information required to connect to a VI server. A given protocol
   /// and port may be specified to override the defaults.
   /// </summary>
   public struct ServerInfo
   {
      /// <summary>
      /// Validates that a string represents a host that can be contacted.
      /// </summary>
      /// <param name="serverName">Any address that can arrive at a host.</param>
      /// <returns>True if the host is valid.</returns>
      public static bool Validate( string serverName )
      {
         try {
            // Exceptions from URI parsing, such as a malformed name, also yield false.
            Uri serverUri = ToUri( serverName );

            if ( null == serverUri ) {
               return false;
            }

            return true;
         }
         catch ( Exception ) {
            return false;
         }
      }

      public static string ExtractHost( string url )
      {
         string host = string.Empty;
         // Unlike Validate, a parse exception from ToUri reaches the caller here.
         Uri uri = ToUri( url );
         if ( null != uri ) {
            host = uri.Host;
            // check for an explicit port
            if ( false == uri.IsDefaultPort ) {
               host += ":" + uri.Port;
            }
         }

         return host;
      }

      private static Uri ToUri( string serverName )
      {
         // no value
         if ( String.IsNullOrEmpty( serverName ) ) {
            return null;
         }

         string localServer = serverName;

         IPAddress.TryParse( localServer, out IPAddress address );
         if (address != null && address.AddressFamily == AddressFamily.InterNetworkV6) {
            if (!localServer.StartsWith("[")) {
               // enclose IPv6 address
               localServer = "[" + localServer + "]";
            }
         }
         if (!localServer.Contains("://")) {
            localServer = Uri.UriSchemeHttps + "://" + localServer;
         }

         // The Uri constructor throws on text it cannot parse; callers either catch that or pass
         // it on.
         var uri = new Uri( localServer );
         if ( false == ValidateUri( uri ) ) {
            return null;
         }

         return uri;
      }

      private static bool ValidateUri( Uri uri )
      {
         // make sure we've got a valid uri - should be a hostname without query, anchor or username.
         bool uriNotValid = uri.Host.Length == 0 ||
                            uri.UserInfo.Length != 0 ||
                            uri.Query.Length != 0 ||
                            uri.Fragment.Length != 0;

         bool schemeNotValid = !VALID_SCHEMES.Contains( uri.Scheme );

         return ( uriNotValid || schemeNotValid ) == false;
      }

      private static readonly IList<string> VALID_SCHEMES = new[] { Uri.UriSchemeHttp, Uri.UriSchemeHttps };

      /// <summary>
      /// The host of the server.
      /// </summary>
      public string Host
      {
         get
         {
            return _serverUri?.Host ?? String.Empty;
         }
      }

      /// <summary>
      /// The protocol to use when connecting to the server. May be
      /// <code>null</code> to indicate the default (<code>https</code>).
      /// </summary>
      public string Protocol;

      /// <summary>
      /// The port to connect to the server on. May be
      /// <code>null</code> to indicate the default.
      /// </summary>
      public int? Port;

      /// <summary>
      /// UriBuilder is a class, so copies of this struct share one builder, and ToUri writes
      /// Protocol and Port into it.
      /// </summary>
      private UriBuilder _serverUri;

      /// <summary>
      /// Initializes a new instance of the <see cref="ServerInfo"/> class.
      /// </summary>
      /// <param name="serverName">The name of the server.</param>
      public ServerInfo( string serverName )
      {
         Protocol = null;
         Port = null;
         _serverUri = null;

         if (String.IsNullOrEmpty(serverName))
         {
            return;
         }

         try {
            Uri uri = ToUri(serverName);

            if ( null == uri ) {
               return;
            }

            // Protocol is recorded only when the caller typed a scheme, so a bare name leaves it
            // null and the https default applies.
            if ( serverName.Contains( "://" ) ) {
               Protocol = uri.Scheme;
            }
            _serverUri = new UriBuilder( uri );
            // Requests go to the sdk path regardless of any path in the input.
            _serverUri.Path = "sdk";

            //Bug 171239-
            //use the server FQDN for loopback address or localhost, to cooperate with Tunnel connection
            if (string.Compare(uri.Host, "localhost", true) == 0 || String.Compare(uri.Host, "127.0.0.1", true) == 0)
            {
               // If the DNS lookup throws, the catch below leaves the builder set with the
               // original host and leaves Port unset.
               _serverUri.Host = Dns.GetHostEntry(Dns.GetHostName()).HostName;
            }

            if ( false == uri.IsDefaultPort ) {
               Port = uri.Port;
            } else {
               // check raw string as UriBuilder will expand it.
               if ( serverName.Contains( ":" + uri.Port ) ) {
                  // An explicitly typed default port is kept: server1:443 parses as the default
                  // port, but the raw text contains :443, so Port becomes 443.
                  Port = uri.Port;
               }
            }
         }
         catch {
            // ignore
         }
      }

      /// <summary>
      /// Converts the ServerInfo instance to a <code>Uri</code>.
      /// </summary>
      /// <returns><code>Uri</code> for this host.</returns>
      public Uri ToUri()
      {
         try {
            if ( null == _serverUri ) {
               return null;
            }

            if ( null != Protocol ) {
               _serverUri.Scheme = Protocol;
            }
            if ( null != Port ) {
               _serverUri.Port = Port.Value;
            }

            Uri uri = _serverUri.Uri;
            if ( false == ValidateUri( uri ) ) {
               return null;
            }
            return uri;
         } catch {
            // invalid uri exception gets thrown from uriBuilder in some cases when the hostname isn't
            // sane.
            return null;
         }
      }
   }
}
