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
      /// <summary>
      /// All texts are resolved first. The method then returns early with a remembered answer or,
      /// when popups are off, with defaultResult. Only otherwise is a form built, shown modally and
      /// disposed by the using block.
      /// </summary>
      public static DialogResult ShowDialog(MessageBoxIcon icon, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton,
                                            string titleKey, string detail, string[] titleArgs, string messageKey, string[] messageArgs,
                                            bool showRemember, string rememberKey, DialogResult defaultResult)
      {
         string title = Format(titleKey, titleArgs);
         string message = Format(messageKey, messageArgs);
         Log.Trace(title + ":" + message);

         // A remembered answer is checked before PopupMessagesEnabled, so it is returned even
         // while popups are disabled.
         if (showRemember) {
            string remembered = Util.RegKey.GetUIProp(messageKey);
            if (remembered != null) {
               // The stored text is the enum name written when the box was closed with the check
               // box ticked, for example "Yes". Enum.Parse throws on text that names no
               // DialogResult member.
               return (DialogResult)Enum.Parse(typeof(DialogResult), remembered);
            }
         }

         // With popups off, the caller gets defaultResult without any UI. ShowWarning passes
         // DialogResult.None here and ShowError passes OK.
         if (!Dialogs.PopupMessagesEnabled) {
            return defaultResult;
         }

         using (Form form = new Form()) {
            form.Text = title;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = form.MaximizeBox = form.ShowInTaskbar = false;
            PictureBox picture = new PictureBox();
            picture.Image = IconOf(icon);
            picture.Bounds = new Rectangle(12, 12, 32, 32);
            form.Controls.Add(picture);

            Label text = new Label();
            // The detail, when given, follows the formatted message after one blank line and is
            // not looked up as a resource.
            text.Text = detail == null ? message : message + Environment.NewLine + Environment.NewLine + detail;
            text.Location = new Point(56, 12);
            // The text wraps within 400 pixels of width. A zero height in the constraint leaves
            // the height free, so it grows to fit the wrapped lines.
            text.Size = text.GetPreferredSize(new Size(400, 0));
            form.Controls.Add(text);
            // The next row starts 12 pixels below whichever of the text and the 32-pixel icon box
            // ends lower.
            int y = Math.Max(text.Bottom, picture.Bottom) + 12;

            // The check box is created even when unused, so the width and Checked reads below need
            // no null checks. A box that is never shown stays unchecked, so nothing is saved.
            CheckBox remember = new CheckBox();
            if (showRemember) {
               remember.Text = Resource.GetString(rememberKey);
               remember.Location = new Point(56, y);
               remember.AutoSize = true;
               form.Controls.Add(remember);
               y = remember.Bottom + 8;
            }

            DialogResult[] results = ResultsOf(buttons);
            int width = Math.Max(text.Right, remember.Right) + 12;
            // Each button takes an 88-pixel slot counted from the right edge, so three buttons
            // need at least 56 + 3 × 88 = 320 pixels.
            width = Math.Max(width, 56 + results.Length * 88);
            for (int i = 0; i < results.Length; i++) {
               Button button = new Button();
               // Captions come from keys such as Common.Controls.DialogBox.Cancel. Only OK is
               // mapped to a different spelling, the key ending in Ok rather than its enum name.
               button.Text = Resource.GetString("Common.Controls.DialogBox." + (results[i] == DialogResult.OK ? "Ok" : results[i].ToString()));
               button.DialogResult = results[i];
               // Buttons are right-aligned. With width 320 and three buttons they start at 56, 144
               // and 232, each 80 wide, which leaves 8-pixel gaps and an 8-pixel right margin.
               button.Bounds = new Rectangle(width - (results.Length - i) * 88, y, 80, 25);
               form.Controls.Add(button);
               // A default index past the last button, such as Button3 with YesNo, sets no accept
               // button.
               if (i == DefaultIndex(defaultButton)) {
                  form.AcceptButton = button;
                  form.ActiveControl = button;
               }
            }
            // The height adds the 25-pixel button row and a 12-pixel bottom margin to the current
            // row position.
            form.ClientSize = new Size(width, y + 25 + 12);

            DialogResult result = form.ShowDialog(Form.ActiveForm);
            if (showRemember && remember.Checked) {
               // The answer is saved only when the box is ticked, under the message key. Every
               // later call that shares that key then returns it without showing the box.
               Util.RegKey.SaveUIProp(messageKey, result.ToString());
            }
            return result;
         }
      }

      /// <summary>
      /// The error box never offers the remember check box, so it appears every time while popups
      /// are enabled.
      /// </summary>
      public static DialogResult ShowError(string messageKey, string[] messageArgs, string titleKey, string[] titleArgs)
      {
         return ShowDialog(MessageBoxIcon.Error, MessageBoxButtons.OK, MessageBoxDefaultButton.Button1,
                           titleKey, null, titleArgs, messageKey, messageArgs, false, null, DialogResult.OK);
      }

      /// <summary>
      /// The title key is the message key with .Caption appended, for example Foo gives
      /// Foo.Caption; neither text is formatted.
      /// </summary>
      public static DialogResult ShowWarning(MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton, string key)
      {
         return ShowDialog(MessageBoxIcon.Warning, buttons, defaultButton,
                           key + ".Caption", null, null, key, null, false, null, DialogResult.None);
      }

      private static string Format(string key, string[] args)
      {
         string text = Resource.GetString(key);
         // Without arguments the text is used as is, so braces in it are not treated as
         // placeholders. With arguments, a placeholder index past the last argument makes
         // string.Format throw FormatException.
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
            // OK and any value not listed above fall back to a single OK button.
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
            // Only MessageBoxIcon.None reaches here, because Hand and Stop equal Error,
            // Exclamation equals Warning and Information equals Asterisk. The picture box then
            // stays empty but still takes its space.
            default: return null;
         }
      }
   }
}
