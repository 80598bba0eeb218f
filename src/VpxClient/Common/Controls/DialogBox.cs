/*
 * Message box whose texts are given as resource keys: the title, the message (formatted with its
 * arguments) and the button captions are looked up in the client's resources. With the remember
 * flag it shows a check box; a ticked answer is kept in the UI preferences under the message key
 * and returned from then on without showing the box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VirtualInfrastructure.Utils;
using VpxClient.Common.Localization;
using VpxClient.Utils;

namespace VpxClient.Common.Controls
{
   internal static class DialogBox
   {
      public static DialogResult ShowDialog(MessageBoxIcon icon, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton,
                                            string titleKey, string detail, string[] titleArgs, string messageKey, string[] messageArgs,
                                            bool showRemember, string rememberKey, DialogResult defaultResult)
      {
         string title = Format(titleKey, titleArgs);
         string message = Format(messageKey, messageArgs);
         Log.Trace(title + ":" + message);

         if (showRemember) {
            string remembered = Util.RegKey.GetUIProp(messageKey);
            if (remembered != null) {
               return (DialogResult)Enum.Parse(typeof(DialogResult), remembered);
            }
         }

         if (!Dialogs.PopupMessagesEnabled) {
            return defaultResult;
         }

         using (Form form = new Form()) {
            form.Text = title;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = form.MaximizeBox = form.ShowInTaskbar = false;
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.FlowDirection = FlowDirection.TopDown;
            panel.AutoSize = true;
            panel.Padding = new Padding(10);
            form.Controls.Add(panel);

            Label text = new Label();
            text.AutoSize = true;
            text.MaximumSize = new Size(400, 0);
            text.Text = detail == null ? message : message + Environment.NewLine + Environment.NewLine + detail;
            text.Image = IconOf(icon);
            text.ImageAlign = ContentAlignment.TopLeft;
            text.Padding = new Padding(40, 0, 0, 10);
            text.MinimumSize = new Size(0, 42);
            panel.Controls.Add(text);

            CheckBox remember = new CheckBox();
            if (showRemember) {
               remember.AutoSize = true;
               remember.Text = Resource.GetString(rememberKey);
               panel.Controls.Add(remember);
            }

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
            buttonPanel.AutoSize = true;
            panel.Controls.Add(buttonPanel);
            DialogResult[] results = ResultsOf(buttons);
            for (int i = 0; i < results.Length; i++) {
               Button button = new Button();
               button.Text = Resource.GetString("Common.Controls.DialogBox." + (results[i] == DialogResult.OK ? "Ok" : results[i].ToString()));
               button.DialogResult = results[i];
               buttonPanel.Controls.Add(button);
               if (i == DefaultIndex(defaultButton)) {
                  form.AcceptButton = button;
                  form.ActiveControl = button;
               }
            }

            DialogResult result = form.ShowDialog(Form.ActiveForm);
            if (showRemember && remember.Checked) {
               Util.RegKey.SaveUIProp(messageKey, result.ToString());
            }
            return result;
         }
      }

      public static DialogResult ShowError(string messageKey, string[] messageArgs, string titleKey, string[] titleArgs)
      {
         return ShowDialog(MessageBoxIcon.Error, MessageBoxButtons.OK, MessageBoxDefaultButton.Button1,
                           titleKey, null, titleArgs, messageKey, messageArgs, false, null, DialogResult.OK);
      }

      public static DialogResult ShowWarning(MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton, string key)
      {
         return ShowDialog(MessageBoxIcon.Warning, buttons, defaultButton,
                           key + ".Caption", null, null, key, null, false, null, DialogResult.None);
      }

      private static string Format(string key, string[] args)
      {
         string text = Resource.GetString(key);
         return args == null ? text : string.Format(text, args);
      }

      private static int DefaultIndex(MessageBoxDefaultButton defaultButton)
      {
         switch (defaultButton) {
            case MessageBoxDefaultButton.Button2: return 1;
            case MessageBoxDefaultButton.Button3: return 2;
            default: return 0;
         }
      }

      private static DialogResult[] ResultsOf(MessageBoxButtons buttons)
      {
         switch (buttons) {
            case MessageBoxButtons.OKCancel: return new DialogResult[] { DialogResult.OK, DialogResult.Cancel };
            case MessageBoxButtons.AbortRetryIgnore: return new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
            case MessageBoxButtons.YesNoCancel: return new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
            case MessageBoxButtons.YesNo: return new DialogResult[] { DialogResult.Yes, DialogResult.No };
            case MessageBoxButtons.RetryCancel: return new DialogResult[] { DialogResult.Retry, DialogResult.Cancel };
            default: return new DialogResult[] { DialogResult.OK };
         }
      }

      private static Image IconOf(MessageBoxIcon icon)
      {
         switch (icon) {
            case MessageBoxIcon.Error: return SystemIcons.Error.ToBitmap();
            case MessageBoxIcon.Warning: return SystemIcons.Warning.ToBitmap();
            case MessageBoxIcon.Question: return SystemIcons.Question.ToBitmap();
            case MessageBoxIcon.Asterisk: return SystemIcons.Information.ToBitmap();
            default: return null;
         }
      }
   }
}
