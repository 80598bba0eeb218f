/*
 * Works out which client versions listed by a server still need installing, and starts the update
 * dialog for them. CheckForUpgrades drops entries for which a client assembly is already found and
 * removes duplicates by version. Upgrade then passes the remaining list to LoginDialogs.TryUpdate
 * together with the form.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using VpxClient.Login;
using VpxClient.Utils;
using VirtualInfrastructure.Utils;

namespace VpxClient.Upgrade
{
    class UpgradeManager
    {
        /// <summary>
        /// Performs upgrade operation for the client.
        /// 
        /// 1. List of upgradable client versions are ordered in ascending order and attempt to upgrade begins
        /// 2. If client exists in the list, it just returns notifying the caller.
        /// 3. If the client doesn't exist in the list, a download is attempted using the url obtained from ClientInfo.XML
        /// 4. If download fails, next version is attempted for download.
        /// </summary>
        /// <param name="upgradeList"></param>
        /// <returns></returns>
        public static bool Upgrade(FormVpxConnect form, List<ClientsXml> upgradeList)
        {
            if (upgradeList == null || upgradeList.Count == 0)
            {
                // A null or empty list means there is nothing to install, and the caller gets
                // false.
                return false;
            }

            LoginDialogs.TryUpdate(form, upgradeList, string.Empty, true);
            // Returns true after handing the list over, for any non-empty list.
            return true;
        }

        /// <summary>
        /// List<ClientXmlObjects>, <versionKey, patchversion, url list>.
        /// 
        /// This functions collects the list of client versions that are to be upgraded. 
        /// 
        /// 1. If there are no clients in the list, an empty list will be returned.
        /// 2. Clients that are already installed are skipped.
        /// 3. For the remaining clients, it will create a non-duplicate list keyed by version and patch version and returns to the caller.
        /// </summary>
        /// <param name="listClientXml"></param>
        /// <returns></returns>
        public static List<ClientsXml> CheckForUpgrades(IEnumerable<ClientsXml> listClientXml)
        {
            Dictionary<string, ClientsXml> clientsByVersion = new Dictionary<string, ClientsXml>();
            string versionKey;
            foreach (ClientsXml clientXml in listClientXml)
            {
                // A non-empty assembly path means a client for this version was found, so the
                // entry is skipped.
                if (!string.IsNullOrEmpty(DeploymentScout.GetClientAssemblyPath(clientXml)))
                {
                    continue;
                }
                // The key joins the two strings directly, so version 6.0 with patch 1 gives 6.01;
                // the first entry seen for a key is the one kept.
                versionKey = clientXml.ExpectedClientVersion + clientXml.ClientPatchVersion;
                if (!clientsByVersion.ContainsKey(versionKey))
                {
                    clientsByVersion.Add(versionKey, clientXml);
                }
            }

            return new List<ClientsXml>(clientsByVersion.Values);
        }
    }
}
