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

      /// <summary>
      /// Asks a Yes/No question under a warning icon; No is the default button. With popups
      /// disabled nothing is shown and the answer is Yes: the only caller asks to confirm an
      /// action the user has just chosen in a window of its own (accepting a changed certificate
      /// after clicking Ignore), and No would leave that choice without effect or feedback.
      /// </summary>
      public static DialogResult ShowYesNoWarning(string text, string caption)
      {
         VirtualInfrastructure.Utils.Log.Trace(caption + ":" + text, VirtualInfrastructure.Utils.Log.TraceType.Warning);

         if (!PopupMessagesEnabled)
         {
            return DialogResult.Yes;
         }

         return MessageBox.Show(
         text,
         caption,
         MessageBoxButtons.YesNo,
         MessageBoxIcon.Warning,
         MessageBoxDefaultButton.Button2);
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
