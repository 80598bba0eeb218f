/*
 * Looks up localized strings through a ResourceManager and returns a visible marker for missing
 * names instead of null.
 */
using System;
using System.Text;
using System.Resources;
using System.Reflection;

namespace VpxClient.Common.Localization
{
   /// <summary>
   /// String resource repository to support property localization
   /// </summary>
   internal class StringResourceRepository
   {
      private ResourceManager  mResources;

      public StringResourceRepository(string baseName, Assembly assembly)
      {
         mResources = new ResourceManager(baseName, assembly);
      }

      public string GetString(string name)
      {
         string result = mResources.GetString(name);

         if (result == null)
         {
            //English only message
            result = "XXX " + name + " not found XXX";
         }
         else
         {
            // Stored text holds line breaks as literal backslash escapes. "\\r\\n" is replaced
            // first, because otherwise its "\\n" half would become a break on its own and leave a
            // stray "\\r".
            result = result.Replace("\\r\\n", Environment.NewLine);
            result = result.Replace("\\n", Environment.NewLine);
         }

         return result;
      }
   }
}
