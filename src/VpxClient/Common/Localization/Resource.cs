/*
 * Serves localized strings by name from one static repository shared by all callers.
 */
using System.Reflection;
using System.Windows.Forms;

using VirtualInfrastructure.Utils;

namespace VpxClient.Common.Localization
{
   internal class Resource
   {
      public static string GetString(string name)
      {
         return sStringResources.GetString(name);
      }

      #region private
      /// <summary>
      /// Built once, on type initialization, from resources in the assembly that contains this
      /// class.
      /// </summary>
      private static StringResourceRepository sStringResources =
         new StringResourceRepository("VpxClient.Resources", System.Reflection.Assembly.GetExecutingAssembly());
      #endregion private
   }
}
