using System;
using System.Windows.Forms;

namespace VpxClient.Utils
{
   public static class Dialogs
   {
      public static bool PopupMessagesEnabled = true;

      public static void ShowError(string text)
      {
         VirtualInfrastructure.Utils.Log.Trace(text, VirtualInfrastructure.Utils.Log.TraceType.ERROR);

         if (!PopupMessagesEnabled)
         {
            return;
         }

         ShowErrorImpl(text, Resources.Error_Caption);
      }

      public static void ShowError(string text, string caption)
      {
         VirtualInfrastructure.Utils.Log.Trace(caption + ":" + text, VirtualInfrastructure.Utils.Log.TraceType.ERROR);

         if (!PopupMessagesEnabled)
         {
            return;
         }

         ShowErrorImpl(text, caption);
      }

      public static void ShowException(Exception e)
      {
         if (e == null)
         {
            return;
         }

         VirtualInfrastructure.Utils.Log.Trace("Unhandled exception", e);

         if(!PopupMessagesEnabled)
         {
            return;
         }

         if (e.GetType().FullName == "VirtualInfrastructure.Exceptions.SilentException")
         {
            // This exception does not require a message.
            return;
         }

         ShowError(e.Message);
      }

      private static void ShowErrorImpl(string text, string caption)
      {
         MessageBox.Show(
         text,
         caption,
         MessageBoxButtons.OK,
         MessageBoxIcon.Error,
         MessageBoxDefaultButton.Button1);
      }
   }
}
