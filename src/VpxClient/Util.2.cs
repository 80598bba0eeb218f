using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;

using VirtualInfrastructure.Utils;

namespace VpxClient
{
   class Util
   {
      public class VpxClientKey
      {
         public static String Preferences = @"Software\EvteTo\EvteTo Infrastructure Client\Preferences";
      }

      public class RegKey
      {
         private static RegistryKey GetPrefKey()
         {
            return Registry.CurrentUser.CreateSubKey(VpxClientKey.Preferences);
         }

         private static RegistryKey GetUIKey()
         {
            using (RegistryKey prefKey = GetPrefKey())
            {
               return prefKey != null ? prefKey.CreateSubKey("UI") : null;
            }
         }

         private static string GetStringVal(RegistryKey key, string valName)
         {
            string val = null;
            if (key != null)
            {
               val = key.GetValue(valName) as string;
            }

            return string.IsNullOrEmpty(val) ? null : val;
         }

         private static void SetStringVal(RegistryKey key, string valName, string val)
         {
            if (key != null)
            {
               key.SetValue(valName, val);
            }
         }

         public static void SaveUIProp(string name, string val)
         {
            using (RegistryKey uiKey = GetUIKey())
            {
               SetStringVal(uiKey, name, val);
            }
         }

         public static string GetUIProp(string name)
         {
            using (RegistryKey uiKey = GetUIKey())
            {
               return GetStringVal(uiKey, name);
            }
         }

         public static void SavePreferencesProp(string name, string val)
         {
            using (RegistryKey prefKey = GetPrefKey())
            {
               SetStringVal(prefKey, name, val);
            }
         }

         public static void SavePreferencesPropList(string name, IEnumerable<string> vals)
         {
            StringBuilder valList = new StringBuilder();
            using (IEnumerator<string> e = vals.GetEnumerator())
            {
               if (e.MoveNext())
               {
                  valList.Append(e.Current);
                  while (e.MoveNext())
                  {
                     valList.Append(',');
                     valList.Append(e.Current);
                  }
               }
            }

            SavePreferencesProp(name, valList.ToString());
         }

         public static string GetPreferencesProp(string name)
         {
            using (RegistryKey prefKey = GetPrefKey())
            {
               return GetStringVal(prefKey, name);
            }
         }

         public static IEnumerable<string> GetPreferencesPropList(string name)
         {
            string val = GetPreferencesProp(name);
            return val == null ? new string[0] : val.Split(',');
         }

         public static void RemoveUIProp(string name)
         {
            using (RegistryKey uiKey = GetUIKey())
            {
               if (uiKey != null)
               {
                  uiKey.DeleteSubKey(name, false);
               }
            }
         }
      }

      public static class RegistrySettings
      {
         public static string LastLocale
         {
            get
            {
               return RegKey.GetPreferencesProp("LastLocale");
            }
            set
            {
               RegKey.SavePreferencesProp("LastLocale", value);
            }
         }

         public static IEnumerable<string> PassthroughServers
         {
            get
            {
               return RegKey.GetPreferencesPropList("PassthroughConnections");
            }
            set
            {
               RegKey.SavePreferencesPropList("PassthroughConnections", value);
            }
         }

         public static IEnumerable<string> RecentConnections
         {
            get
            {
               return RegKey.GetPreferencesPropList("RecentConnections");
            }
            set
            {
               RegKey.SavePreferencesPropList("RecentConnections", value);
            }
         }
      }
   }
}
