/*
 * Client settings kept in the current user's registry. The values live beside the other client
 * preferences and are read and written through VpxClient.Util.RegKey, so the key path and the
 * string format (a missing or empty value reads as null) are the same as for those.
 */
using System.Globalization;

namespace VpxClientCommon.Util
{
   public class RegKey
   {
      public class ClientKeys
      {
         private const string CMD_TIMEOUT = "CmdTimeout";

         /// <summary>
         /// Timeout for server commands, in seconds; null when none is stored or the stored text
         /// is not a number. Setting null clears the value.
         /// </summary>
         public static int? CmdTimeout
         {
            get
            {
               string stored = VpxClient.Util.RegKey.GetPreferencesProp(CMD_TIMEOUT);
               int seconds;
               if (stored != null &&
                   int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
               {
                  return seconds;
               }

               return null;
            }
            set
            {
               // An empty string reads back as null, so it stands for "no value".
               string stored = value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
               VpxClient.Util.RegKey.SavePreferencesProp(CMD_TIMEOUT, stored);
            }
         }
      }
   }
}
