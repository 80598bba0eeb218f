/*
 * Tests DialogBox.ShowDialog's remembered answers and the format strings of the Resources and
 * Strings classes. The first test opens real dialogs through Ui.Run: its callback records each
 * form's labels, sets the form's single checkbox and clicks Yes or No, and Util.RegKey then reads
 * back what was kept. The remembered value is cleared before and after through DeleteRemembered,
 * and the static popup switch is restored in finally. The second test uses reflection to read
 * every static string property and compares the placeholders in each text with the number of
 * arguments its callers pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using VirtualInfrastructure.Localization;
using VpxClient.Common.Controls;
using VpxClient.Utils;
using Xunit;

namespace VpxClient.Tests.Parts
{
   /// <summary>Message boxes by resource key, and the texts they and the error paths use.</summary>
   [Collection("Parts")]
   public class DialogTests
   {
      /// <summary>
      /// DeleteRemembered clears this current-user key before and after the dialog test, so a value
      /// left by an earlier run cannot answer the dialog.
      /// </summary>
      private const string UiKey = @"Software\EvteTo\EvteTo Infrastructure Client\Preferences\UI";

      [Fact]
      public void DialogBoxRemembersATickedAnswerUnderItsMessageKey()
      {
         // A key with a host argument that no DialogBox call of the launcher remembers, so a
         // launcher running beside the tests is not affected.
         const string messageKey = "FormUpgradingNotification.ClientOutOfDate_Host";
         Func<DialogResult> ask = () => DialogBox.ShowDialog(MessageBoxIcon.Asterisk, MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button2,
            "FormVpxConnect.InsecureLogin", "http://viserver:1", null, messageKey, new[] { "viserver" },
            true, "FormVpxConnect.RememberLoginPreference", DialogResult.None);
         DeleteRemembered(messageKey);
         try
         {
            // Popups off and nothing remembered: the default result.
            Dialogs.PopupMessagesEnabled = false;
            // With popups off and nothing remembered, the call returns the default None without
            // opening a window.
            Assert.Equal(DialogResult.None, ask());
            Dialogs.PopupMessagesEnabled = true;

            // Shown with the host in the text; an unticked answer is not kept, a ticked one is.
            List<string> texts = new List<string>();
            // tick controls both the checkbox and the button clicked: unticked clicks No, ticked
            // clicks Yes.
            bool tick = false;
            Action<Form> answer = form =>
            {
               // Each window adds one entry, so the count checked at 542 equals the number of
               // windows shown.
               texts.Add(string.Join("|", Ui.All<Label>(form).Select(l => l.Text)));
               Ui.All<CheckBox>(form).Single().Checked = tick;
               Ui.All<Button>(form).First(b => b.DialogResult == (tick ? DialogResult.Yes : DialogResult.No)).PerformClick();
            };
            DialogResult result = DialogResult.None;
            Ui.Run(() => result = ask(), answer);
            Assert.Equal(DialogResult.No, result);
            Assert.Contains(string.Format(Resources.FormUpgradingNotification_ClientOutOfDate_Host, "viserver"), texts.Single());
            // An unticked answer must leave no value behind.
            Assert.Null(Util.RegKey.GetUIProp(messageKey));

            tick = true;
            Ui.Run(() => result = ask(), answer);
            Assert.Equal(DialogResult.Yes, result);
            // The ticked answer is kept as the text "Yes" under the message key.
            Assert.Equal("Yes", Util.RegKey.GetUIProp(messageKey));

            // Next time the remembered answer comes back without a window.
            Ui.Run(() => result = ask(), answer);
            Assert.Equal(DialogResult.Yes, result);
            // texts still has two entries, which proves the third call answered from the registry
            // without opening a window.
            Assert.Equal(2, texts.Count);

            // RemoveUIProp must delete the value so that GetUIProp reads null again.
            Util.RegKey.RemoveUIProp(messageKey);
            Assert.Null(Util.RegKey.GetUIProp(messageKey));
         }
         finally
         {
            // PopupMessagesEnabled is static, so it is switched back on here even when an
            // assertion fails partway through.
            Dialogs.PopupMessagesEnabled = true;
            DeleteRemembered(messageKey);
         }
      }

      [Fact]
      public void EveryTextLoadsAndTakesTheArgumentsItsCallersPass()
      {
         // Arguments each caller passes (property name); unlisted texts are shown verbatim, except
         // the host variants of the network errors (one argument, the host).
         Dictionary<string, int> args = new Dictionary<string, int>
         {
            { "FormLoginCertificateProblem_WarningText", 1 },
            { "FormCertificateProblem_SelfSignedCertificate", 1 },
            { "FormCertificateProblem_Certificatenamemismatch", 2 },
            { "FormCertificateProblem_RevokedCertificate", 1 },
            { "FormCertificateProblem_CheckBoxCaption", 1 },
            { "FormCertificateProblem_ChangedCertificate_Warning", 1 },
            { "FormUpgradingNotification_MultiClientDownload", 2 },
            { "FormUpgradingNotification_ClientOutOfDate_Host", 1 },
            { "FormUpgradingNotification_ErrorPrompt", 1 },
            { "FormUpgradingNotification_ErrorPrompt_Host", 2 },
            { "Common_Util_GenericHelpMissing", 1 },
            { "FormVpxConnect_ClientXml_NetError", 2 },
            { "FormVpxConnect_ClientXml_ParseError_Host", 1 },
            { "FormVpxConnect_InsecureConnection_Host", 1 },
            { "Program_LogInitFailed", 1 },
            { "ClientsXmlLoader_InvalidUrl", 1 },            // the download URL (no caller yet)
            { "Common_Controls_DialogBox_Timeout", 1 },      // seconds (no caller yet)
            { "Error_Message_Format", 2 },
         };
         // All faults are collected before asserting, so a single failure lists every bad text at
         // once.
         List<string> faults = new List<string>();
         foreach (Type type in new[] { typeof(Resources), typeof(Strings) })
         {
            // Both public and non-public static properties are read, and only those of type string
            // are kept.
            foreach (PropertyInfo p in type.GetProperties(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                                           .Where(p => p.PropertyType == typeof(string)))
            {
               string text = (string)p.GetValue(null);
               int n;
               if (!args.TryGetValue(p.Name, out n))
               {
                  // An unlisted text takes no arguments. The exception is a NetError_ name ending
                  // in _Host, which takes one: for example, NetError_ConnectionError_Timeout_Host
                  // gives 1.
                  n = p.Name.StartsWith("NetError_") && p.Name.EndsWith("_Host") ? 1 : 0;
               }
               if (string.IsNullOrEmpty(text))
               {
                  faults.Add(p.Name + ": missing");
                  continue;
               }
               // This collects the distinct placeholder indices in ascending order. For example,
               // "{1} at {0} ({0})" gives [0, 1].
               IEnumerable<int> used = Regex.Matches(text, @"\{(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).Distinct().OrderBy(i => i);
               // The indices must be exactly 0 to n−1. A gap, an extra index, or any placeholder
               // when n is 0 is reported.
               if (!used.SequenceEqual(Enumerable.Range(0, n)))
               {
                  faults.Add(p.Name + ": expects " + n + " arguments: " + text);
               }
               else if (n > 0)
               {
                  // Formatting with n "x" arguments catches texts that match the regex but are
                  // still malformed, such as "{0" without its closing brace.
                  try { string.Format(text, Enumerable.Range(0, n).Select(i => (object)"x").ToArray()); }
                  catch (FormatException) { faults.Add(p.Name + ": not a valid format: " + text); }
               }
            }
         }
         Assert.Empty(faults);
      }

      /// <summary>
      /// The key is opened writable. When it is missing, nothing is done, and passing false to
      /// DeleteValue means an absent value does not throw.
      /// </summary>
      private static void DeleteRemembered(string name)
      {
         using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UiKey, true))
         {
            if (key != null)
            {
               key.DeleteValue(name, false);
            }
         }
      }
   }
}
