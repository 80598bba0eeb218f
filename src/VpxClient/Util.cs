/*
 * Reads and writes per-user client preferences as registry string values under a Preferences key
 * in the current user hive, with UI settings in its UI subkey. Every call opens the key, creating
 * it if missing, and disposes it at once, so no handle is held between calls. Empty stored strings
 * read back as null, and lists are saved as one comma-joined string. RegistrySettings maps named
 * preferences, such as the last locale and the connection lists, onto these helpers.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using VpxClient.Login;
using VpxClient.Properties;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Localization;
using VirtualInfrastructure.Server;
using VirtualInfrastructure.Utils;

namespace VpxClient
{
   class Util
   {
      public class VpxClientKey
      {
         public static string Preferences = @"Software\EvteTo\EvteTo Infrastructure Client\Preferences";
      }

      public class RegKey
      {
         private static RegistryKey GetPrefKey()
         {
            // CreateSubKey opens the key or creates it, so even a read leaves the key in place.
            return Registry.CurrentUser.CreateSubKey(VpxClientKey.Preferences);
         }

         private static RegistryKey GetUIKey()
         {
            using ( RegistryKey preferencesKey = GetPrefKey() ) {
               // The Preferences key is disposed on return, while the UI subkey handle stays open
               // until the caller disposes it.
               return preferencesKey == null ? null : preferencesKey.CreateSubKey("UI");
            }
         }

         private static String GetStringVal(RegistryKey key, String valName)
         {
            string valueAsString = null;
            if ( key != null ) {
               valueAsString = key.GetValue(valName) as string;
            }

            // An empty string and a missing value both come back as null.
            return String.IsNullOrEmpty(valueAsString) ? null : valueAsString;
         }

         private static void SetStringVal(RegistryKey key, String valName, String val)
         {
            if ( key != null ) {
               // A missing key makes the write a no-op.
               key.SetValue(valName, val);
            }
         }

         public static void SaveUIProp(String name, String val)
         {
            using ( RegistryKey uiKey = GetUIKey() ) {
               SetStringVal(uiKey, name, val);
            }
         }

         public static String GetUIProp(String name)
         {
            using ( RegistryKey uiKey = GetUIKey() ) {
               return GetStringVal(uiKey, name);
            }
         }

         public static void SavePreferencesProp(String name, String val)
         {
            using ( RegistryKey prefKey = GetPrefKey() ) {
               SetStringVal(prefKey, name, val);
            }
         }

         public static void SavePreferencesPropList(String name, IEnumerable<string> vals)
         {
            StringBuilder sb = new StringBuilder();

            using ( IEnumerator<string> e = vals.GetEnumerator() ) {
               // Commas go only between items, so items a, b and c are saved as a,b,c and an empty
               // sequence as an empty string.
               if ( e.MoveNext() ) {
                  sb.Append(e.Current);
                  while ( e.MoveNext() ) {
                     sb.Append(',');
                     sb.Append(e.Current);
                  }
               }
            }

            SavePreferencesProp(name, sb.ToString());
         }

         public static String GetPreferencesProp(String name)
         {
            using ( RegistryKey prefKey = GetPrefKey() ) {
               return GetStringVal(prefKey, name);
            }
         }

         public static IEnumerable<string> GetPreferencesPropList(String name)
         {
            string s = GetPreferencesProp(name);
            // The empty string saved for an empty list reads back as null and so becomes an empty
            // array; items that contain commas come back split.
            return s == null ? new string[0] : s.Split(',');
         }

         public static void RemoveUIProp(String name)
         {
            using ( RegistryKey uiKey = GetUIKey() ) {
               if ( uiKey != null ) {
                  uiKey.DeleteValue(name, false);
               }
            }
         }
      }

      public static class RegistrySettings
      {
         public static string LastLocale
         {
            // Program uses this value as the fallback when no locale option is given.
            get { return RegKey.GetPreferencesProp("LastLocale"); }
            set { RegKey.SavePreferencesProp("LastLocale", value); }
         }

         /// <summary>
         /// Persisted passthrough connections.
         /// </summary>
         public static IEnumerable<string> PassthroughServers
         {
            get { return RegKey.GetPreferencesPropList("PassthroughConnections"); }
            set { RegKey.SavePreferencesPropList("PassthroughConnections", value); }
         }

         /// <summary>
         /// Persisted recent connections.
         /// </summary>
         public static IEnumerable<string> RecentConnections
         {
            get { return RegKey.GetPreferencesPropList("RecentConnections"); }
            set { RegKey.SavePreferencesPropList("RecentConnections", value); }
         }
      }

   }
}
