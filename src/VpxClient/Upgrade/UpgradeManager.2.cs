using System.Collections.Generic;
using System.Windows.Forms;

using VpxClient.Utils;
using VirtualInfrastructure.Utils;
using VpxClient.Login;

namespace VpxClient.Upgrade
{
   class UpgradeManager
   {
      public static bool Upgrade(FormVpxConnect form, List<ClientsXml> upgradeList)
      {
         if (upgradeList == null || upgradeList.Count == 0)
         {
            return false;
         }

         LoginDialogs.TryUpdate(form, upgradeList, string.Empty, true);
         return true;
      }

      public static List<ClientsXml> CheckForUpgrades(IEnumerable<ClientsXml> listClientXml)
      {
         Dictionary<string, ClientsXml> upgradeList = new Dictionary<string, ClientsXml>();
         foreach (ClientsXml xmlItem in listClientXml)
         {
            string dupKey;
            ///
            ///  Launched client is on client installer list.  Skip.
            /// 
            if (!string.IsNullOrEmpty(DeploymentScout.GetClientAssemblyPath(xmlItem)))
            {
               continue;
            }

            dupKey = xmlItem.ExpectedClientVersion + xmlItem.ClientPatchVersion;
            if (!upgradeList.ContainsKey(dupKey))
            {
               upgradeList.Add(dupKey, xmlItem);
            }
         }

         return new List<ClientsXml>(upgradeList.Values);
      }
   }
}
