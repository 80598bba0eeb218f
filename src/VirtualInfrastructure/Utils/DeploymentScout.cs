/*
 * Finds installed client builds and shared libraries under the parent of the application's startup
 * folder and picks the build matching a server's ClientsXml. A background scan lists candidate
 * files, and DiscoveryCache checks them against metadata cached per file in the user's registry.
 * Only new or changed assemblies are opened, in a throwaway AppDomain, to read their version
 * attributes. The resulting list is published in _units. _initDone is reset while a scan runs and
 * set when it ends, and every lookup waits on it through EnsureInited. Init forces a rescan whose
 * mode decides whether the registry cache is trusted, synced or cleared first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace VirtualInfrastructure.Utils
{
   public static class DeploymentScout
   {
      /// <summary>
      /// Normal syncs the registry cache with the disk, NoRecheck uses the registry cache without
      /// touching the disk, and Recreate clears the cache and then syncs as Normal does.
      /// </summary>
      public enum InitMode
      {
         Normal,
         NoRecheck,
         Recreate
      }

      #region Core

      /// <summary>
      /// Each scanned file gets a subkey here, named by its relative path with '|' in place of '\'.
      /// </summary>
      private const string VicDeploymentKey = @"Software\EvteTo\Virtual Infrastructure Client\Deployment";

      private const string CLIENT_VERSION_ATTRIBUTE = "ServerSpecificClientVersion";
      private const string PATCH_VERSION_ATTRIBUTE = "ServerSpecificPatchVersion";
      private const string VIM_VERSION_ATTRIBUTE = "VimAssemblyVersionAttribute";

      private const string PLUGINS_DIR = "Plugins";

      private const string CLIENT_NAME = "VIClient.dll";
      private const string VI_NAME = "VI.dll";
      private const string SHARED_NAME = "VI.Utils.dll";

      /// <summary>
      /// Sync looks only for the first name of each array; the full SHARED_UNITS list decides which
      /// folders qualify.
      /// </summary>
      private static readonly string[] VERSIONED_UNITS = new string[] { "VIClient.DLL", "VI.DLL" };
      private static readonly string[] SHARED_UNITS = new string[] { SHARED_NAME, "VimVmomi.dll", "VimUiFramework.dll", "VIPlugins2.dll" };

      /// <summary>
      /// Starts signalled so the first Init or EnsureInited does not block; it is unsignalled only
      /// while a scan is queued or running.
      /// </summary>
      private static ManualResetEvent _initDone = new ManualResetEvent(true);
      /// <summary>
      /// Null until a scan finishes and set back to null by Init; volatile so readers on other
      /// threads see the list stored by the pool thread.
      /// </summary>
      private static volatile List<UnitMetadata> _units;

      public static string BaseDeploymentDir
      {
         // The parent of the startup folder, so the running client's sibling install folders are
         // scanned too.
         get { return Path.GetDirectoryName(System.Windows.Forms.Application.StartupPath); }
      }

      public static void Init(InitMode mode)
      {
         // Waits out any running scan first so two scans never overlap. Returns before the new
         // scan ends; lookups then block on the reset event until it does.
         _initDone.WaitOne();
         _initDone.Reset();
         _units = null;
         InitInternal(mode);
      }

      public static string GetClientAssemblyPath(ClientsXml clientInfo)
      {
         if (clientInfo == null) return string.Empty;

         EnsureInited();
         Version expectedVersion = ToVersionSafe(clientInfo.ExpectedClientVersion);
         Version expectedPatch = ToVersionSafe(clientInfo.ClientPatchVersion);
         foreach (UnitMetadata unit in _units)
         {
            if (unit.ClientVersion != null && unit.PatchVersion != null &&
                string.Equals(Path.GetFileName(unit.RelativePath), CLIENT_NAME, StringComparison.OrdinalIgnoreCase) &&
                unit.ClientVersion == expectedVersion && (expectedPatch == null || unit.PatchVersion >= expectedPatch))
            {
               return Path.Combine(BaseDeploymentDir, unit.RelativePath);
            }
         }

         return string.Empty;
      }

      public static ClientsXml GetNewestClient(IEnumerable<ClientsXml> clientInfos)
      {
         ClientsXml result = null;
         Version bestVersion = null;
         Version bestPatchVersion = null;

         foreach (ClientsXml ci in clientInfos)
         {
            Version version = ToVersionSafe(ci.ExpectedClientVersion) ?? new Version(0, 0, 0, 0);
            Version patchVersion = ToVersionSafe(ci.ClientPatchVersion) ?? new Version(0, 0, 0, 0);

            if (result == null || version > bestVersion || (version == bestVersion && patchVersion > bestPatchVersion))
            {
               result = ci;
               bestVersion = version;
               bestPatchVersion = patchVersion;
            }
         }

         return result;
      }

      public static string GetVIAssemblyPath(ClientsXml clientInfo)
      {
         var clientDllPath = GetClientAssemblyPath(clientInfo);
         if (clientDllPath.Length == 0) return null;
         // VI.dll must sit in the same folder as the chosen VIClient.dll; an empty client path or
         // an absent VI.dll gives null.
         var viDllPath = Path.Combine(Path.GetDirectoryName(clientDllPath), VI_NAME);
         return File.Exists(viDllPath) ? viDllPath : null;
      }

      /// <summary>
      /// Returns the folder of the VI.Utils.dll with the highest VIM version whose major number
      /// equals the expected client version's major, and null when ExpectedClientVersion is
      /// missing or unparsable.
      /// </summary>
      public static string GetSharedAssemblyPath(ClientsXml clientInfo)
      {
         if (clientInfo == null) return null;
         EnsureInited();

         Version expectedVersion = ToVersionSafe(clientInfo.ExpectedClientVersion);
         List<UnitMetadata> candidates = new List<UnitMetadata>();
         foreach (UnitMetadata unit in _units)
         {
            // get only shared units
            if (unit.VimVersion != null && expectedVersion != null && unit.VimVersion.Major == expectedVersion.Major && 
               string.Equals(Path.GetFileName(unit.RelativePath), SHARED_NAME, StringComparison.OrdinalIgnoreCase))
            {
               candidates.Add(unit);
            }
         }

         if (candidates.Count > 0)
         {
            // Highest VimVersion comes first. On equal versions false sorts before true, so a copy
            // whose relative path does not start with Plugins wins: two 4.0 copies in "Plugins\A"
            // and "B" put "B" first.
            candidates.Sort(delegate(UnitMetadata x, UnitMetadata y)
            {
               if (x.VimVersion == y.VimVersion)
               {
                  bool xInPlugins = x.RelativePath.StartsWith(PLUGINS_DIR, StringComparison.OrdinalIgnoreCase);
                  bool yInPlugins = y.RelativePath.StartsWith(PLUGINS_DIR, StringComparison.OrdinalIgnoreCase);

                  return xInPlugins.CompareTo(yInPlugins);
               }

               return -x.VimVersion.CompareTo(y.VimVersion);
            });

            // Returns the folder, not the file path.
            return Path.GetDirectoryName(Path.Combine(BaseDeploymentDir, candidates[0].RelativePath));
         }

         return null;
      }

      private static Version ToVersionSafe(string verString)
      {
         if (string.IsNullOrEmpty(verString)) return null;
         if (verString.IndexOf('.') < 0) verString += ".0"; // old version numbers are plain ints: 1 or 2

         Version v = null;
         try
         {
            v = new Version(verString);
            // Major, Minor are always set
            int build = v.Build != -1 ? v.Build : 0;
            int revision = v.Revision != -1 ? v.Revision : 0;
            v = new Version(v.Major, v.Minor, build, revision);
         }
         catch
         {
         }
         // Null for null, empty or unparsable input; parse failures are swallowed.
         return v;
      }

      /// <summary>
      /// Blocks until any running scan ends. If no list exists yet, it starts a Normal scan and
      /// waits for it too; the lock lets only the first of several callers start it.
      /// </summary>
      private static void EnsureInited()
      {
         _initDone.WaitOne();
         // The first wait is outside the lock; checking _units again under it keeps a later caller
         // from starting a second scan once the list exists.
         lock (_initDone)
         {
            if (_units == null)
            {
               _initDone.Reset();
               InitInternal(InitMode.Normal);
               // The lock is held while waiting, so other callers reaching it block until the scan
               // has published _units.
               _initDone.WaitOne();
            }
         }
      }

      /// <summary>
      /// Runs on a pool thread and always ends by signalling _initDone. If the scan throws, it is
      /// logged and the list is left empty, so lookups find no install.
      /// </summary>
      private static void InitInternal(InitMode mode)
      {
         ThreadPool.QueueUserWorkItem(delegate(Object threadContext)
         {
            try
            {
               if (mode == InitMode.Recreate)
               {
                  // Clearing the cache first makes the sync below treat every file as new, so all
                  // of them are reinspected.
                  UnitMetadata.Repository.DeleteAll();
               }

               if (mode == InitMode.NoRecheck)
               {
                  // read the metadata from registry and that's it
                  _units = UnitMetadata.Repository.ReadFromRegistry();
               }
               else
               {
                  // synchronize the metadata from registry with the file system
                  DiscoveryCache cache = new DiscoveryCache();
                  // Both syncs share one DiscoveryCache, so any cached entry matched by neither is
                  // treated as stale in EndSync.
                  cache.Sync(GetVICAssembliesFolders(), VERSIONED_UNITS[0]); // sync with client binaries
                  cache.Sync(GetSharedAssembliesFolders(), SHARED_UNITS[0]); // sync with shared binaries
                  _units = cache.EndSync();
               }
            }
            catch (Exception e)
            {
               Log.Trace(e);
               _units = new List<UnitMetadata>();
            }
            finally
            {
               _initDone.Set();
            }
         });
      }

      private static List<string> GetSharedAssembliesFolders()
      {
         // it's legit to have a folder that contains some of our shared units but not all. We need to skip those directories.
         List<string> allFolders = new List<string>();
         // Searches the whole tree, not only the top level, so copies inside nested folders such
         // as Plugins are found too.
         string[] sharedModules = Directory.GetFiles(BaseDeploymentDir, SHARED_UNITS[0], SearchOption.AllDirectories);
         foreach (string sharedAssembly in sharedModules)
         {
            string folder = Path.GetDirectoryName(sharedAssembly);
            bool unitMissing = false;
            // A folder qualifies only if all four shared files sit side by side in it.
            foreach (string unit in SHARED_UNITS)
            {
               if (!File.Exists(Path.Combine(folder, unit)))
               {
                  unitMissing = true;
                  break;
               }
            }

            if (!unitMissing)
            {
               allFolders.Add(folder);
            }
         }

         return allFolders;
      }

      private static List<string> GetVICAssembliesFolders()
      {
         List<string> allFolders = new List<string>();

         // Only direct children of the base folder are listed; none is checked for VIClient.DLL
         // here, since Sync ignores folders without it.
         string[] folders = Directory.GetDirectories(BaseDeploymentDir);
         foreach (string folder in folders)
         {
            // exclude the Plugins folder inside a client tree.
            if (folder.EndsWith(PLUGINS_DIR, StringComparison.OrdinalIgnoreCase))
            {
               // The test is on the end of the full path, so any folder whose name ends with
               // Plugins is skipped, not only one named exactly that.
               continue;
            }

            allFolders.Add(folder);
         }

         return allFolders;
      }

      /// <summary>
      /// Serializable so instances built in the child AppDomain come back to the caller by value.
      /// </summary>
      [Serializable]
      private class UnitMetadata
      {
         /// <summary>
         /// Relative to BaseDeploymentDir with no leading separator; it is the DiscoveryCache
         /// lookup key and, with '|' for '\', the registry subkey name.
         /// </summary>
         public readonly string RelativePath;
         public readonly long Size;
         public readonly DateTime WriteTimeUTC;

         public readonly Version ClientVersion;
         public readonly Version PatchVersion;
         public readonly Version VimVersion;

         /// <summary>
         /// Only size and UTC last write time are compared; file content is not.
         /// </summary>
         public bool FileInfoMatches(FileInfo fi)
         {
            return fi.Length == Size && fi.LastWriteTimeUtc == WriteTimeUTC;
         }

         public static UnitMetadata Create(string baseDir, FileInfo fi, Version clientVer, Version patchVer, Version vimVersion)
         {
            // Strips baseDir and the separator after it, so fi is expected to lie under baseDir:
            // base "C:\a" and file "C:\a\b\VI.dll" give "b\VI.dll".
            return new UnitMetadata(fi.FullName.Substring(baseDir.Length + 1),
                           fi.Length, fi.LastWriteTimeUtc, clientVer, patchVer, vimVersion);
         }

         /// <summary>
         /// A unit with none of the three version attributes is invalid, and Sync reinspects it on
         /// every scan instead of trusting it.
         /// </summary>
         public bool IsValid { get { return ClientVersion != null || PatchVersion != null || VimVersion != null; } }

         #region Registry Methods

         public static class Repository
         {
            /// <summary>
            /// A missing base key yields an empty list; subkeys that cannot be opened are skipped.
            /// </summary>
            public static List<UnitMetadata> ReadFromRegistry()
            {
               List<UnitMetadata> result;
               using (RegistryKey baseKey = Registry.CurrentUser.OpenSubKey(VicDeploymentKey))
               {
                  if (baseKey == null)
                  {
                     return new List<UnitMetadata>();
                  }

                  string[] subKeys = baseKey.GetSubKeyNames();
                  result = new List<UnitMetadata>(subKeys.Length);
                  foreach (string subKeyName in subKeys)
                  {
                     UnitMetadata unit = FromRegistryKey(baseKey, subKeyName);
                     if (unit != null)
                     {
                        result.Add(unit);
                     }
                  }
               }
               return result;
            }

            public static void DeleteFromRegistry(IEnumerable<UnitMetadata> units)
            {
               using (RegistryKey baseKey = Registry.CurrentUser.OpenSubKey(VicDeploymentKey, true))
               {
                  if (baseKey == null)
                  {
                     return;
                  }

                  foreach (UnitMetadata unit in units)
                  {
                     unit.Delete(baseKey);
                  }
               }
            }

            public static void SaveToRegistry(IEnumerable<UnitMetadata> units)
            {
               using (RegistryKey baseKey = Registry.CurrentUser.CreateSubKey(VicDeploymentKey))
               {
                  foreach (UnitMetadata unit in units)
                  {
                     unit.SaveToRegistry(baseKey);
                  }
               }
            }

            public static void DeleteAll()
            {
               using (RegistryKey baseKey = Registry.CurrentUser.OpenSubKey(VicDeploymentKey, true))
               {
                  if (baseKey == null)
                  {
                     return;
                  }

                  string[] subKeys = baseKey.GetSubKeyNames();
                  foreach (string subKeyName in subKeys)
                  {
                     // Removes every cached unit but keeps the base key itself.
                     baseKey.DeleteSubKeyTree(subKeyName);
                  }
               }
            }
         }

         private UnitMetadata(string relativePath, long size, DateTime writeUTC,
                                 Version clientVer, Version patchVer, Version vimVersion)
         {
            RelativePath = relativePath;
            Size = size;
            WriteTimeUTC = writeUTC;
            ClientVersion = clientVer;
            PatchVersion = patchVer;
            VimVersion = vimVersion;
         }

         private string RegKeyName
         {
            // Backslash separates key levels in the registry, so it is swapped for '|' to keep one
            // subkey per file; FromRegistryKey swaps it back.
            get { return RelativePath.Replace('\\', '|'); }
         }

         private static UnitMetadata FromRegistryKey(RegistryKey baseKey, string subKeyName)
         {
            using (RegistryKey key = baseKey.OpenSubKey(subKeyName))
            {
               if (key == null)
               {
                  return null;
               }

               // Missing or unparsable values come back as 0 for size and time and as null for
               // versions.
               return new UnitMetadata(subKeyName.Replace('|', '\\'),
                  ReadRegLongSafe(key, "Size"), DateTime.FromBinary(ReadRegLongSafe(key, "WriteTimeUTC")),
                  ReadRegVersionSafe(key, CLIENT_VERSION_ATTRIBUTE),
                  ReadRegVersionSafe(key, PATCH_VERSION_ATTRIBUTE),
                  ReadRegVersionSafe(key, VIM_VERSION_ATTRIBUTE));
            }
         }

         private void SaveToRegistry(RegistryKey baseKey)
         {
            using (RegistryKey key = baseKey.CreateSubKey(RegKeyName))
            {
               // Written as unsigned decimal strings because ReadRegLongSafe parses with
               // NumberStyles.None, which rejects a minus sign. The casts round-trip any long, and
               // ToBinary with FromBinary keeps the DateTime kind.
               key.SetValue("Size", ((ulong)Size).ToString(CultureInfo.InvariantCulture));
               key.SetValue("WriteTimeUTC", ((ulong)WriteTimeUTC.ToBinary()).ToString(CultureInfo.InvariantCulture));
               SaveVersionToReg(key, CLIENT_VERSION_ATTRIBUTE, ClientVersion);
               SaveVersionToReg(key, PATCH_VERSION_ATTRIBUTE, PatchVersion);
               SaveVersionToReg(key, VIM_VERSION_ATTRIBUTE, VimVersion);
            }
         }

         private void Delete(RegistryKey baseKey)
         {
            baseKey.DeleteSubKeyTree(RegKeyName);
         }

         private static Version ReadRegVersionSafe(RegistryKey key, string valueName)
         {
            try
            {
               // Any failure, including a value of another type or a malformed string, gives null.
               string verString = key.GetValue(valueName, null) as string;
               if (!string.IsNullOrEmpty(verString))
               {
                  return new Version(verString);
               }
            }
            catch (Exception)
            {
            }

            return null;
         }

         private static long ReadRegLongSafe(RegistryKey key, string valueName)
         {
            try
            {
               string sval = key.GetValue(valueName, null) as string;
               if (!string.IsNullOrEmpty(sval))
               {
                  ulong lval;
                  if (ulong.TryParse(sval, NumberStyles.None, CultureInfo.InvariantCulture, out lval))
                  {
                     return (long)lval;
                  }
               }
            }
            catch (Exception)
            {
            }

            return 0;
         }

         private static void SaveVersionToReg(RegistryKey key, string valueName, Version value)
         {
            if (value != null)
            {
               key.SetValue(valueName, value.ToString());
            }
            else
            {
               // A null version removes any earlier value so a stale one is not read back; false
               // means no error when the value is absent.
               key.DeleteValue(valueName, false);
            }
         }

         #endregion Registry Methods
      }

      /// <summary>
      /// Checks the files found on disk against the registry cache. Sync sorts each candidate into
      /// up to date, to inspect or to delete, and EndSync inspects, writes back and returns the
      /// final list. After EndSync, Sync does nothing, and a repeated EndSync only returns the same
      /// list.
      /// </summary>
      private class DiscoveryCache
      {
         private Dictionary<string, UnitMetadata> _lookUp;
         private readonly List<UnitMetadata> _upToDate;

         private readonly List<UnitMetadata> _toDelete = new List<UnitMetadata>();
         private readonly List<FileInfo> _toAdd = new List<FileInfo>();

         public DiscoveryCache()
         {
            List<UnitMetadata> cachedUnits = UnitMetadata.Repository.ReadFromRegistry();
            // Case-insensitive to match Windows file paths and registry subkey names.
            _lookUp = new Dictionary<string, UnitMetadata>(cachedUnits.Count, StringComparer.OrdinalIgnoreCase);
            foreach (UnitMetadata unit in cachedUnits)
            {
               _lookUp.Add(unit.RelativePath, unit);
            }
            _upToDate = new List<UnitMetadata>(_lookUp.Count);
         }

         public void Sync(IEnumerable<string> dirsToLookIn, params string [] filesToLookFor)
         {
            if (_lookUp == null) return;
            string baseDir = BaseDeploymentDir;

            foreach (string resDir in dirsToLookIn)
            {
               bool foundAllFiles = false;
               foreach (string fileNeeded in filesToLookFor)
               {
                  string filePath = Path.Combine(resDir, fileNeeded);
                  FileInfo fi = new FileInfo(filePath);
                  // Assumes resDir lies under the base folder, as both folder lists guarantee.
                  string relativePath = filePath.Substring(baseDir.Length + 1);

                  UnitMetadata unit;
                  if (_lookUp.TryGetValue(relativePath, out unit))
                  {
                     // found entry in DB. Remove if from the lookup and empty the remained (stale entries) as last step
                     _lookUp.Remove(relativePath);
                  }

                  // A cached file that no longer exists is queued for deletion; a missing file
                  // that was never cached is ignored.
                  if (foundAllFiles || !fi.Exists)
                  {
                     if (unit != null)
                     {
                        _toDelete.Add(unit);
                     }
                  }
                  else if (unit == null)
                  {
                     // Not cached yet, so its attributes are read in EndSync.
                     _toAdd.Add(fi);
                  }
              	  else if (!unit.FileInfoMatches(fi))
               	  {
                  	// Size or write time changed, so the file is read again and its new metadata
                  	// overwrites the existing subkey.
                  	_toAdd.Add(new FileInfo(Path.Combine(baseDir, unit.RelativePath)));
                  }
                  else if (!unit.IsValid)
                  {
               	     // there is cached unit found in registry, but it is for some reason not valid anymore
                     _toAdd.Add(new FileInfo(Path.Combine(baseDir, unit.RelativePath)));
               	  }
               	  else
                  {
               	     // all good, file for file up to date, nothing to do.
               	     _upToDate.Add(unit);
           	      }
               }
            }           
         }

        public List<UnitMetadata> EndSync()
         {
            if (_lookUp != null)
            {
               List<UnitMetadata> newEntries = InspectNewAndModifiedEntries();

               // New and changed units are written back so the next scan can skip them.
               UnitMetadata.Repository.SaveToRegistry(newEntries);

               // Whatever is still in the lookup was not seen by any Sync call, so its file is not
               // among the scanned candidates and its entry is removed.
               _toDelete.AddRange(_lookUp.Values);
               UnitMetadata.Repository.DeleteFromRegistry(_toDelete);

               // not needed anymore. Allow the GC to do its work
               _lookUp = null;
            }

            // Holds the up-to-date cached units plus the newly inspected ones; units queued for
            // deletion are not in it.
            return _upToDate;
         }

         private List<UnitMetadata> InspectNewAndModifiedEntries()
         {
            List<UnitMetadata> result = new List<UnitMetadata>();

            if (_toAdd.Count != 0)
            {
               // query the assembly metadata using a separate AppDomain that doesn't load the file.
               AppDomain childDomain = AppDomain.CreateDomain("DeploymentScout");
               try
               {
                  // The agent is created in the child domain; as a MarshalByRefObject each call
                  // crosses over, and the Serializable result is copied back. BaseDeploymentDir is
                  // passed so relative paths are computed the same way there.
                  DiscoveryAgent agent = (DiscoveryAgent)childDomain.CreateInstanceAndUnwrap(
                          Assembly.GetExecutingAssembly().FullName,
                          typeof(DiscoveryAgent).FullName, false,
                          BindingFlags.Default, null,
                          new object[] { BaseDeploymentDir }, null, null, null);

                  foreach (FileInfo fi in _toAdd)
                  {
                     result.Add(agent.GetUnitMetadata(fi));
                  }
               }
               finally
               {
                  // Unloaded even when inspection throws; the exception then reaches InitInternal,
                  // which logs it and leaves the list empty. Unloading also drops every assembly
                  // the agent loaded.
                  AppDomain.Unload(childDomain);
               }

               _toAdd.Clear();
               // Freshly inspected units join the returned list.
               _upToDate.AddRange(result);
            }

            return result;
         }

         /// <summary>
         /// Runs inside the child AppDomain and turns one assembly file into a UnitMetadata from
         /// its version attributes.
         /// </summary>
         private class DiscoveryAgent : MarshalByRefObject
         {
            private readonly string _baseDir;
            public DiscoveryAgent(string baseDir)
            {
               _baseDir = baseDir;
            }

            public UnitMetadata GetUnitMetadata(FileInfo fi)
            {
               // LoadFile loads by exact path, so same-named assemblies in different install
               // folders are each read from their own file.
               Assembly assembly = Assembly.LoadFile(fi.FullName);
               Version ver = null, patchVer = null, vimVer = null;
               IList<CustomAttributeData> attrs = CustomAttributeData.GetCustomAttributes(assembly);
               foreach (CustomAttributeData attr in attrs)
               {
                  // Attributes are matched by short type name only; any other attribute is
                  // ignored, and a missing one leaves that version null.
                  switch (attr.Constructor.DeclaringType.Name)
                  {
                     case CLIENT_VERSION_ATTRIBUTE:
                        ver = ReadVersionSafe(attr);
                        break;
                     case PATCH_VERSION_ATTRIBUTE:
                        patchVer = ReadVersionSafe(attr);
                        break;
                     case VIM_VERSION_ATTRIBUTE:
                        vimVer = ReadVersionSafe(attr);
                        break;
                  }
               }
 
 			   return UnitMetadata.Create(_baseDir, fi, ver, patchVer, vimVer);
            }

            private static Version ReadVersionSafe(CustomAttributeData attr)
            {
               // Only an attribute with a single string constructor argument is read; anything
               // else gives null, and the string is normalized like every other version.
               if (attr.ConstructorArguments.Count != 1 || attr.ConstructorArguments[0].ArgumentType != typeof(string))
               {
                  return null;
               }

               return ToVersionSafe((string)attr.ConstructorArguments[0].Value);
            }

            public override object InitializeLifetimeService()
            {
               // A null lease means the remoting proxy never expires, however long the scan takes.
               return null;
            }
         }
      }
      #endregion Core
   }
}
