using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;


namespace VirtualInfrastructure.Utils
{
	public class Federation
	{
		public const string REGISTRY_KEY = @"Software\EvteTo\Virtual Infrastructure Client\Preferences\UI\LinkedVC";
		/* LinkedVC globals */
		private List<ClientsXml> _listClientXml;
		public List<ClientsXml> ListClientXml
		{
			get
			{
				return _listClientXml;
			}
			set
			{
				_listClientXml = value;
			}
		}

		public Federation()
		{}

		private Federation (List<ClientsXml> listClientXml)
		{
			_listClientXml = listClientXml;
		}

		public void Save()
		{
			string xml = _serializer.Serialize(this);
			if (!string.IsNullOrEmpty(xml))
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
				{
					foreach (ClientsXml clientXml in _listClientXml)
					{
						key.SetValue(clientXml.URL, xml);
						clientXml.Save();
					}
				}
			}
		}

		public void Delete()
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
			{
				foreach (ClientsXml clientXml in _listClientXml)
				{
					key.DeleteValue(clientXml.URL, false);
				}
			}
		}

		private static TypedXmlSerializer<Federation> _serializer =
			new TypedXmlSerializer<Federation>();

		public static Federation Create(List<ClientsXml> listClientXml)
		{
			if (listClientXml.Count < 2)
				return null;

			return new Federation(listClientXml);
		}

		public static Federation FetchIfFederationExists(ClientsXml clientXml)
		{
			return FetchIfFederationExists(clientXml.URL);
		}

		public static Federation FetchIfFederationExists(string serviceUrl)
		{
			if (string.IsNullOrEmpty(serviceUrl))
			{
				return null;
			}
			serviceUrl = ClientsXml.TrimServiceUrl(serviceUrl);

			string xml = null;
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
			{
				if (key != null)
				{
					xml = key.GetValue(serviceUrl) as string;
				}
			}

			return string.IsNullOrEmpty(xml) ? null : _serializer.Deserialize(xml);
		}

	}
}
