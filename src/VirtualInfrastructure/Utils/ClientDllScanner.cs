/*
 * Finds a VIClient.dll in a folder beside the application's startup folder whose version
 * attributes meet a ClientsXml's expected client version and minimum patch, and caches each path
 * found per version and patch. The list overloads pick the newest ClientsXml with
 * CompareClientXml. If no DLL matches it, they retry with only the entries that have a DLL. The
 * service-URL overloads first fetch a ClientsXml through ClientsXml.FetchIfClientsXmlExists.
 * Candidate DLLs are loaded reflection-only and read through CustomAttributeData, so their
 * attribute types are matched by name and never instantiated.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.Windows.Forms;
using System.Collections;
using System.Reflection;

using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Utils {
   public class ClientDllScanner {
      public const string CLIENT_VERSION_25 = "3";
      public const string API_VERSION_25 = "2.5";

      private const string CLIENT_VERSION_ATTRIBUTE = "ServerSpecificClientVersion";
      private const string PATCH_VERSION_ATTRIBUTE = "ServerSpecificPatchVersion";
      private const string CLIENT_NAME = "VIClient.dll";

      /// <summary>
      /// Shared by every call and filled only by successful lookups, so a version with no matching
      /// DLL is rescanned on each call.
      /// </summary>
      static Dictionary<string, string> _clientDllPathMap;

      static ClientDllScanner() {
         _clientDllPathMap = new Dictionary<string, string>();
      }
      
      public static string FindStartUpDll(ClientsXml clientXml) {
         if (clientXml == null)
            return string.Empty;

         // The key concatenates version and patch text, so each version and patch pair resolves to
         // its own cached path.
         string cacheKey = clientXml.ExpectedClientVersion + clientXml.ExpectedClientPatchVersion;
         if (_clientDllPathMap.ContainsKey(cacheKey))
            return _clientDllPathMap[cacheKey];

         string clientToLookFor = CLIENT_NAME;
         string current = Application.StartupPath;
         // The parent folder is the startup path cut at its last separator, so the scan covers the
         // application folder's siblings.
         string parentFolder = current.Substring(0, current.LastIndexOf(Path.DirectorySeparatorChar));

         string dllPath = string.Empty;

         string[] folders = Directory.GetDirectories(parentFolder);
         foreach (string folder in folders) {
            
            // The application's own folder is never a candidate.
            if (folder == current) {
               continue;
            }
            DirectoryInfo dirInfo = new DirectoryInfo(folder);
            FileInfo[] filesInFolder = dirInfo.GetFiles();
            string clientPath = string.Empty;
            foreach (FileInfo fileInfo in filesInFolder) {
               // The file name match ignores case, and only the first match in a folder is
               // checked.
               if (fileInfo.Name.Equals(clientToLookFor, StringComparison.OrdinalIgnoreCase)) {
                  clientPath = fileInfo.FullName;
                  break;
               }
            }
            // The first folder, in the order GetDirectories returns, that holds a DLL passing
            // CheckVersion wins, and later folders are not examined.
            if (!string.IsNullOrEmpty(clientPath) && CheckVersion(clientPath, clientXml)) {
               dllPath = clientPath;
               break;
            }
         }

         if (!string.IsNullOrEmpty(dllPath))
            _clientDllPathMap[cacheKey] = dllPath;
         
         return dllPath;
      }

      public static string FindStartUpDll(string serviceUrl) {
         ClientsXml clientXml = ClientsXml.FetchIfClientsXmlExists(serviceUrl);
         return FindStartUpDll(clientXml);
      }

      public static string FindStartUpDll(List<ClientsXml> listClientXml) {
         ClientsXml finalClientXml;
         return FindStartUpDll(listClientXml, out finalClientXml);
      }

      public static string FindStartUpDll(List<ClientsXml> listClientXml, out ClientsXml finalClientXml) {
         if (listClientXml == null || listClientXml.Count == 0) {
            finalClientXml = null;
            return string.Empty;
         }

         ClientsXml bestClientXml = listClientXml[0];
         foreach (ClientsXml clientXml in listClientXml) {
            // This skips by reference, so the first entry is not compared with itself.
            if (clientXml == bestClientXml)
               continue;

            // A tie does not replace the current best, so among equal versions the earliest entry
            // wins; a null entry is never chosen, since CompareClientXml returns -1 for it.
            if (CompareClientXml(clientXml, bestClientXml) > 0)
               bestClientXml = clientXml;
         }
         finalClientXml = bestClientXml;
         string startupDll = FindStartUpDll(bestClientXml);
         // The fallback does not change finalClientXml, which stays the newest entry even when the
         // path comes from another one.
         if (string.IsNullOrEmpty(startupDll))
            return FindBestAvailableStartUpDll(listClientXml);
         return startupDll;
      }

      private static string FindBestAvailableStartUpDll(List<ClientsXml> listClientXml) {
         List<ClientsXml> listClientXmlToUse = new List<ClientsXml>();
         foreach (ClientsXml clientXml in listClientXml) {
            if (!string.IsNullOrEmpty(FindStartUpDll(clientXml)))
               listClientXmlToUse.Add(clientXml);
         }
         // Every entry kept here already found a DLL, and that path is now cached, so this nested
         // call returns it and does not fall back again.
         return FindStartUpDll(listClientXmlToUse);
      }

      /// <summary>
      /// Returns 0 for an equal version and patch, 1 when the first is newer (an equal version with
      /// a higher patch included), and -1 otherwise, including when either side is null.
      /// </summary>
      public static int CompareClientXml(ClientsXml clientXml1, ClientsXml clientXml2) {
         if (clientXml1 != null && clientXml2 != null) {
            // For example, equal versions with patches 1.2 and 1.1 return 1 at the next check,
            // while a lower version returns -1.
            if (clientXml1.ExpectedClientVersion.CompareTo(clientXml2.ExpectedClientVersion) == 0 && (clientXml1.ExpectedClientVersion.Equals(clientXml2.ExpectedClientVersion) && clientXml1.ExpectedClientPatchVersion.CompareTo(clientXml2.ExpectedClientPatchVersion) == 0))
               return 0;

            if (clientXml1.ExpectedClientVersion.CompareTo(clientXml2.ExpectedClientVersion) > 0 || (clientXml1.ExpectedClientVersion.Equals(clientXml2.ExpectedClientVersion) && clientXml1.ExpectedClientPatchVersion.CompareTo(clientXml2.ExpectedClientPatchVersion) > 0))
               return 1;
         }

         return -1;
      }

      public static int CompareService(string service1, string service2) {
         ClientsXml clientXml1 = ClientsXml.FetchIfClientsXmlExists(service1);
         ClientsXml clientXml2 = ClientsXml.FetchIfClientsXmlExists(service2);
         return CompareClientXml(clientXml1, clientXml2);
      }

      #region Helpers

      /// <summary>
      /// Any failure, such as a load error or a missing or unparsable patch attribute, which leaves
      /// an empty string that Version rejects, is logged and counts as no match.
      /// </summary>
      static bool CheckVersion(string filePath, ClientsXml clientXml) {
         string clientVersion = null;
         Version assemblyVersion = null;

         try {
            Assembly asm = Assembly.ReflectionOnlyLoadFrom(filePath);
            clientVersion = GetAssemblyAttributeValue(asm, CLIENT_VERSION_ATTRIBUTE);
            assemblyVersion = new Version(GetAssemblyAttributeValue(asm, PATCH_VERSION_ATTRIBUTE));
         }
         catch (Exception exc) {
            Log.Trace(exc);
         }

         if (string.IsNullOrEmpty(clientVersion) || assemblyVersion == null)
            return false;

         // A null expected patch accepts any patch, and otherwise the DLL's patch is a minimum, so
         // an expected 2.5 accepts a DLL patch of 2.6.
         return clientVersion.Equals(clientXml.ExpectedClientVersion) && (clientXml.ExpectedClientPatchVersion == null || assemblyVersion >= clientXml.ExpectedClientPatchVersion);
      }

      static string GetAssemblyAttributeValue(Assembly asm, string attributeName) {
         IList<CustomAttributeData> cadList = CustomAttributeData.GetCustomAttributes(asm);
         string attrValue = string.Empty;
         foreach (CustomAttributeData cad in cadList) {
            // Only the simple type name is compared, so an attribute of that name from any
            // namespace matches, and the first one found is used.
            if (cad.Constructor.DeclaringType.Name == attributeName) {
               // The first constructor argument is returned, or null when it isn't a string; an
               // absent attribute leaves the empty string.
               attrValue = (cad.ConstructorArguments[0].Value as string);
               break;
            }
         }
         return attrValue;
      }
      #endregion Helpers
   }
}
