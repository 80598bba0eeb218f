/*
 * Holds what a server's clients.xml says about the client it expects: client version, exact and
 * patch version, API version, auth port and download URL. Each instance is keyed by a service URL
 * reduced to scheme, host and port. ParseXml fetches and reads the document over the web and marks
 * the instance loaded. Save writes the instance serialized into a per-user registry value named by
 * that URL, and FetchIfClientsXmlExists reads it back through a static cache. CompareServices
 * orders two services by their stored versions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VirtualInfrastructure.Utils;
using System.Xml;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace VirtualInfrastructure.Utils
{
   #region ClientsXml class

   /// <summary>
   /// This class represents a support for reading the patch version from clients.xml
   /// </summary>
   public class ClientsXml
  {
      /// <summary>
      /// IsVI3Client tests this as a prefix of ExpectedClientVersion, so any client version string
      /// starting with 3 matches.
      /// </summary>
      public const string CLIENT_VERSION_25 = "3";
      public const string API_VERSION_25 = "2.5";

      /// <summary>
      /// Lives under HKEY_CURRENT_USER; each value name is a trimmed service URL and its data is
      /// one serialized instance.
      /// </summary>
      public const string REGISTRY_KEY = @"Software\EvteTo\Virtual Infrastructure Client\Preferences\UI\ClientsXml";

      private static TypedXmlSerializer<ClientsXml> _serializer = new TypedXmlSerializer<ClientsXml>();
      /// <summary>
      /// Keyed by trimmed service URL and shared by all threads, hence the lock around each access.
      /// Only instances found in the registry are cached; a miss is not, so a later lookup reads
      /// the registry again.
      /// </summary>
      private static readonly Dictionary<string, ClientsXml> _cache = new Dictionary<string, ClientsXml>();

      private string mHostName;
      private string mProtocol;
      private int? mXmlPort;

      private string mUpgradeUrl = null;
      private string mVersion = null;
      private Version mPatchVersion = null;
      private string mApiVersion = null;
      private int? mVmdbServerPort = null;
      private string _url = null;

      private bool _loaded = false;

      public ClientsXml(string hostName, string protocol, int? xmlPort)
      {
         mProtocol = protocol == null ? "https" : protocol;
         mHostName = hostName;
         mXmlPort = xmlPort;

         UriBuilder builder = new UriBuilder(mProtocol, mHostName);
         if (mXmlPort.HasValue)
         {
            builder.Port = mXmlPort.Value;
         }
         _url = TrimServiceUri(builder.Uri);
      }

      public ClientsXml(Uri uri)
      {
         // Only scheme, host and port are kept; the path and query of the given Uri are dropped.
         _url = TrimServiceUri(uri);
         mProtocol = uri.Scheme;
         mHostName = uri.Host;
         mXmlPort = uri.Port;
      }

      public ClientsXml()
      {
      }

      public string UpgradeUrl
      {
         get
         {
            // Throws InvalidOperationException until ParseXml has run or Loaded has been set,
            // unlike the other getters.
            Validate();
            return mUpgradeUrl;
         }
         set
         {
            mUpgradeUrl = value;
         }
      }

      public int? VmdbServerPort
      {
         get { return mVmdbServerPort; }
         set { mVmdbServerPort = value; }
      }

      public string ExpectedClientVersion
      {
         get { return mVersion; }
         set { mVersion = value; }
      }

      /// <summary>
      /// Not serialized; ClientPatchVersion carries the same value as a string so it survives Save
      /// and FetchIfClientsXmlExists.
      /// </summary>
      [System.Xml.Serialization.XmlIgnore]
      public Version ExpectedClientPatchVersion
      {
         get { return mPatchVersion; }
         set { mPatchVersion = value; }
      }

      public string ClientPatchVersion
      {
         // An unset value reads back as an empty string; setting an empty or malformed string
         // leaves the previous value in place.
         get { return mPatchVersion != null ? mPatchVersion.ToString() : string.Empty; }
         set
         {
            try
            {
               if (!string.IsNullOrEmpty(value))
               {
                  mPatchVersion = new Version(value);
               }
            }
            catch
            {
            }
         }
      }

      public string ApiVersion
      {
         get { return mApiVersion; }
         set { mApiVersion = value; }
      }

      public string URL
      {
         get { return _url; }
         // The value is normalized on set; a string that is not an absolute URI makes the Uri
         // constructor throw.
         set { _url = TrimServiceUrl(value); }
      }
      
      public bool Loaded
      {
         get { return _loaded; }
         set { _loaded = value; }
      }
      
      /// <summary>
      /// Matches only the exact strings "1" and "2"; a null version is not legacy.
      /// </summary>
      public bool IsLegacyClient { get { return ExpectedClientVersion == "1" || ExpectedClientVersion == "2"; } }
      /// <summary>
      /// Null values count as empty and match neither test; an API version beginning with 2.5 or a
      /// client version beginning with 3 is enough on its own.
      /// </summary>
      public bool IsVI3Client { get { return (ApiVersion ?? "").StartsWith(API_VERSION_25, StringComparison.OrdinalIgnoreCase) || (ExpectedClientVersion ?? "").StartsWith(CLIENT_VERSION_25, StringComparison.OrdinalIgnoreCase); } }

      /// <summary>
      /// Pads the string to at least three components before parsing: "5" has no dots and becomes
      /// "5.0.0", "3.5" becomes "3.5.0", and "1.2.3" is left as is.
      /// </summary>
      public static Version ToVersion(string str)
      {
         int dots = 0;

         for (int i = 0; i < str.Length; i++)
            if (str[i] == '.')
               dots++;

         StringBuilder sb = new StringBuilder(str);
         for (; dots < 2; dots++)
         {
            sb.Append(".0");
         }

         return new Version(sb.ToString());
      }

      /// <summary>
      /// Reads clients.xml
      /// </summary>
      /// <param name="timeoutSecs">Timeout in seconds</param>
      public void ParseXml(int timeoutSecs)
      {
         // Only the scheme, host and port of _url survive and the path is replaced, so the request
         // always goes to /client/clients.xml on that server. _url must have been set by a
         // constructor or the URL property.
         UriBuilder builder = new UriBuilder(_url);
         builder.Path = "/client/clients.xml";
         string clientsXmlUri = builder.Uri.ToString();


         string responseXml = WebQuery.Request(clientsXmlUri, timeoutSecs);

         XmlDocument doc = new XmlDocument();
         // With no resolver, DTDs or external entities referenced by the response are not fetched.
         doc.XmlResolver = null;
         doc.InnerXml = responseXml;
         XmlElement root = doc.DocumentElement;
         string exactVersion = null;
         // Only the first clientConnection element is read; the break at the end of the loop body
         // stops after it, while elements with other names before it are skipped.
         foreach (XmlNode node in root.ChildNodes)
         {
            // skip things other than <clientConnection>
            if (node.Name != "clientConnection")
               continue;

            foreach (XmlNode child in node.ChildNodes)
            {
               // skip empty nodes
               if (child.InnerText == null)
                  continue;

               try
               {
                  if (child.Name == "authdPort")
                  {
                     int port;
                     // A non-numeric port leaves port at 0, and that 0 is stored instead of
                     // leaving the field null.
                     int.TryParse(child.InnerText, out port);
                     mVmdbServerPort = port;
                  }
                  else if (child.Name == "version")
                  {
                     mVersion = child.InnerText.Trim();
                     if (mVersion.Contains("."))
                     {
                        // Only a diagnostic; the dotted value is still kept.
                        Diagnostics.Unknown.Assert(false, "Version tag should be an int to be compatible with VIC 2.0.0");
                     }
                  }
                  else if (child.Name == "exactVersion")
                  {
                     exactVersion = child.InnerText.Trim();
                  }
                  else if (child.Name == "patchVersion")
                  {
                     // Padded by ToVersion, so a patch tag of "2" is stored as 2.0.0.
                     mPatchVersion = ToVersion(child.InnerText);
                  }
                  else if (child.Name == "apiVersion")
                  {
                     mApiVersion = child.InnerText;
                  }
                  else if (child.Name == "downloadUrl")
                  {
                     // Each asterisk in the URL is replaced with the host name this instance was
                     // built with.
                     mUpgradeUrl = child.InnerText.Replace("*", mHostName);
                  }
               }
               catch (Exception ex)
               {
                  // A bad child is logged and skipped; fields read before it keep their values and
                  // parsing goes on with the next child.
                  string error = string.Format("Error parsing clients.XML argument '{0}' with value '{1}', ignoring.", child.Name, child.InnerText);
                  Log.Trace(error, ex);
               }
            }

            // don't check anymore after we found the relevant section
            break;
         }

         // An exactVersion, when present, wins over version regardless of their order in the
         // document.
         if (exactVersion != null)
         {
            mVersion = exactVersion;
         }

         // Reached only after a complete parse; a failed request or malformed XML throws earlier
         // and leaves the instance unloaded.
         _loaded = true;
      }

      private void Validate()
      {
         if (!_loaded)
            throw new InvalidOperationException("ParseXml must be called first.");
      }

      public void Save()
      {
         // Nothing is written if serialization yields no text. The value name is normalized again
         // so it matches the name FetchIfClientsXmlExists builds from any URL with the same
         // scheme, host and port. Saving does not update the static cache.
         string data = _serializer.Serialize(this);
         if (!string.IsNullOrEmpty(data))
         {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
            {
               key.SetValue(TrimServiceUrl(_url), data);
            }
         }
      }

      public static ClientsXml FetchIfClientsXmlExists(string serviceUrl)
      {
         if (string.IsNullOrEmpty(serviceUrl))
         {
            return null;
         }

         serviceUrl = TrimServiceUrl(serviceUrl);
         ClientsXml cvi = null;
         lock (_cache)
         {
            // Once cached, an instance is returned without rereading the registry.
            if (_cache.TryGetValue(serviceUrl, out cvi))
            {
               return cvi;
            }
         }

         string data = null;
         using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
         {
            if (key != null)
            {
               data = key.GetValue(serviceUrl) as string;
            }
         }


         if (!string.IsNullOrEmpty(data))
         {
            // No registry value or a null deserialization result returns null and caches nothing.
            cvi = _serializer.Deserialize(data);
         }

         if (cvi != null)
         {
            lock (_cache)
            {
                // The lock is not held during the registry read, so whichever thread stores last
                // decides the cached instance.
                _cache[serviceUrl] = cvi;
            }
         }

         return cvi;
      }

      /// <summary>
      /// There are legit cases where the URL can have extra pieces I.e. trailing slash, something appended
      /// make sure we ignore those.
      /// </summary>
      public static string TrimServiceUrl(string serviceUrl)
      {
         return TrimServiceUri(new Uri(serviceUrl));
      }

      public static string TrimServiceUri(Uri uri)
      {
         return string.Format("{0}://{1}:{2}", uri.Scheme, uri.Host, uri.Port);
      }

      /// <summary>
      /// Returns 0 when both client version strings and both patch versions are equal, and 1 when
      /// the first has a greater client version string or an equal one with a greater patch.
      /// Otherwise it returns -1, including when either service has no stored entry. Client
      /// versions compare as strings, so "10" sorts before "9".
      /// </summary>
      public static int CompareServices(string service1, string service2)
      {
         ClientsXml c1 = ClientsXml.FetchIfClientsXmlExists(service1);
         ClientsXml c2 = ClientsXml.FetchIfClientsXmlExists(service2);

         if (c1 != null && c2 != null)
         {
            if (c1.ExpectedClientVersion.CompareTo(c2.ExpectedClientVersion) == 0 &&
               (c1.ExpectedClientVersion.Equals(c2.ExpectedClientVersion) && (c1.ExpectedClientPatchVersion.CompareTo(c2.ExpectedClientPatchVersion) == 0)))
            {
               return 0;
            }

            if (c1.ExpectedClientVersion.CompareTo(c2.ExpectedClientVersion) > 0 ||
               (c1.ExpectedClientVersion.Equals(c2.ExpectedClientVersion) && (c1.ExpectedClientPatchVersion.CompareTo(c2.ExpectedClientPatchVersion) > 0)))
            {
               return 1;
            }
         }

         return -1;

      }
   }
   #endregion ClientsXml class
}
