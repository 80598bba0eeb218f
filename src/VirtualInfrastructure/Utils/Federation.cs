/*
 * Keeps groups of two or more linked ClientsXml entries in the current user's registry. The whole
 * federation is serialized into one XML string, and that string is stored once per member under a
 * value named by the member's URL. A lookup from any member therefore returns the full group.
 * Create enforces the two-member minimum and is the only caller of the private constructor.
 * FetchIfFederationExists trims the URL before reading and deserializes what it finds, Save also
 * saves each client, and Delete removes each member's value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Xml.Serialization;

namespace VirtualInfrastructure.Utils
{
    /// <summary>
    /// This class represents a Federation of products.
    /// At the moment it is not designed be a generic Federation solution. Right now 
    /// we are only interested by the list of vSphere products being federated together
    /// List of supported vc products: vSphere, vCloud Datacenter, vShield, Multi vendor. 
    /// 
    /// </summary>
    public class Federation
    {
        /// <summary>
        /// use this key to remember the federation configuration
        /// </summary>
        public const string REGISTRY_KEY = @"Software\EvteTo\Virtual Infrastructure Client\Preferences\UI\LinkedVC";
        /// <summary>
        /// The XML serialized list of client products for this federation
        /// </summary>
        private List<ClientsXml> _listClientXml;

        /// <summary>
        /// the list of known product/version available for this resource vc server
        /// </summary>
        public List<ClientsXml> ListClientXml
        {
            get { return _listClientXml; }
            set { _listClientXml = value; }
        }

        /// <summary>
        /// default c'tor is provided only for serialization
        /// </summary>
        public Federation()
        {
            //do no use
        }

        /// <summary>
        /// creates a new Federation object with a list of clients
        /// </summary>
        /// <param name="listClientXml">The list of clients</param>
        private Federation(List<ClientsXml> listClientXml)
        {
            // The caller's list is kept by reference, so later changes to it show up in Save and
            // Delete.
            _listClientXml = listClientXml;
        }

        /// <summary>
        /// Save this Federation to the CU registry.
        /// Since Federation info might have been added to all clientsXml during products discoverly 
        /// steps, we save the clientXml in the setting as well to keep them synched
        /// </summary>
        public void Save()
        {
                // Serialized once, then the same string is written for every member.
                string federation_to_save = _serializer.Serialize(this);

                // An empty serialization writes nothing, and the clients are not saved either.
                if (!string.IsNullOrEmpty(federation_to_save))
                {
                    // CreateSubKey opens the key or creates it, so the first save works on a clean
                    // profile.
                    using (RegistryKey FederationKey = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
                    {
                        foreach (ClientsXml clientXml in _listClientXml)
                        {
                            // With members A, B and C, three values A, B and C are written, each
                            // holding XML that lists all three, so a lookup by any one URL finds
                            // the group.
                            FederationKey.SetValue(clientXml.URL, federation_to_save);
                            // Each client is saved as well, so its own settings stay in step with
                            // the registry copy.
                            clientXml.Save();
                        }
                    }
                }
        }

        /// <summary>
        /// delete thus Federation from the current user registry
        /// </summary>
        public void Delete()
        {
            // CreateSubKey rather than OpenSubKey, so the key is never null even if nothing was
            // saved yet.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
            {
                foreach (ClientsXml clientXml in _listClientXml)
                {
                    // Passing false means a missing value raises no exception, so deleting twice
                    // or deleting a group that was never saved does nothing.
                    key.DeleteValue(clientXml.URL, false);
                }
            }
        }

        /// <summary>
        /// creates a new Federation
        /// </summary>
        /// <param name="listClientXml"></param>
        public static Federation Create(List<ClientsXml> listClientXml)
        {
            // Callers must handle the null result: a one-item list gives null and a two-item list
            // gives a federation. A null list throws on Count.
            if (listClientXml.Count < 2)
            {
                //a federation must have at least 2 products
                return null;
            }

            return new Federation(listClientXml);
        }

        public static Federation FetchIfFederationExists(ClientsXml clientXml)
        {
            // Looks up by URL only; a null clientXml throws here.
            return FetchIfFederationExists(clientXml.URL);
        }

        public static Federation FetchIfFederationExists(string serviceUrl)
        {
            // A null or empty URL returns null without touching the registry.
            if (string.IsNullOrEmpty(serviceUrl)) {
                //we do not have any particular info
                return null;
            }

            //A Client host url sent from the login dialog might have, for some reason, extra '/' or '/sdk'.
            //we have to trim those extra chracters before we do a lookup in the registry
            serviceUrl = ClientsXml.TrimServiceUrl(serviceUrl);

            string clientsXmlListToLoad = null;
            // OpenSubKey returns null when the key is absent, so a read never creates the key.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
            {
                if (key != null)
                { 
                    // The "as string" cast yields null for a missing value or a non-string value
                    // kind.
                    clientsXmlListToLoad = key.GetValue(serviceUrl) as string;
                }
            }

            // A missing or empty value gives null; otherwise a federation is rebuilt from the
            // stored XML.
            return (string.IsNullOrEmpty(clientsXmlListToLoad)) ? null : _serializer.Deserialize(clientsXmlListToLoad);
        }

        /// <summary>
        /// use to (de)serialize a list of ClientsXml to an XML string.
        /// </summary>
        private static TypedXmlSerializer<Federation> _serializer = new TypedXmlSerializer<Federation>();
    }
}
