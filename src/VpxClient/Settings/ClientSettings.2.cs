using System.Collections.Generic;

namespace VpxClient.Settings
{
   public class ClientSettings
   {
      private const int DEFAULT_TIMEOUT = 30;

      public readonly static ClientSettings Instance = new ClientSettings();

      private
      ClientSettings()
      {
         Refresh();
      }

      public void
      Refresh()
      {
         _syncTimeout = VpxClientCommon.Util.RegKey.ClientKeys.CmdTimeout;
      }

      public int
      SyncTimeoutWithDefault
      {
         get
         {
            return _syncTimeout.HasValue ? _syncTimeout.GetValueOrDefault() : DEFAULT_TIMEOUT;
         }
      }

      public int?
      SyncTimeout
      {
         get
         {
            return _syncTimeout;
         }
         set
         {
            _syncTimeout = value;
            VpxClientCommon.Util.RegKey.ClientKeys.CmdTimeout = _syncTimeout;
         }
      }

      private int? _syncTimeout = null;
   }
}
