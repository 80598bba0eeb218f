/*
 * Holds the command timeout from the client registry keys in one shared instance; the setter
 * writes through to the registry, Refresh reloads the value, and SyncTimeoutWithDefault gives 30
 * when no value is stored.
 */
using System.Collections.Generic;

namespace VpxClient.Settings
{
	public class ClientSettings
	{
		private const int DEFAULT_TIMEOUT = 30;

		public void Refresh()
		{
			_syncTimeout = VpxClientCommon.Util.RegKey.ClientKeys.CmdTimeout;
		}

		#region Public properties

		public int SyncTimeoutWithDefault
		{
			get { return _syncTimeout ?? DEFAULT_TIMEOUT; }
		}

		public int? SyncTimeout
		{
			get { return _syncTimeout; }
			set
			{
				_syncTimeout = value;
				VpxClientCommon.Util.RegKey.ClientKeys.CmdTimeout = _syncTimeout;
			}
		}

		#endregion

		#region Private members

		private ClientSettings()
		{
			Refresh();
		}

		#endregion

		public static readonly ClientSettings Instance = new ClientSettings();

		private int? _syncTimeout = null;
	}
}
