using System.Collections.Generic;
using System.Windows.Forms;
using VirtualInfrastructure.Utils;
using VpxClient.Utils;

namespace VpxClient.Login
{
    /// <summary>
    /// The message boxes and the upgrade dialog of the login sequence.
    /// </summary>
    static class LoginDialogs
    {
        public static void ShowErrorMessage(string message)
        {
            Dialogs.ShowError(message, Resources.FormVpxConnect_Error_Caption);
        }

        public static void ShowErrorAbortMessage(string message)
        {
            Dialogs.ShowError(message, Resources.FormVpxConnect_LoginAbortedTitle);
        }

        /// <summary>
        /// Offers the client installers; the launcher closes when an installer was started, else
        /// the form returns to its normal state.
        /// </summary>
        public static void TryUpdate(FormVpxConnect owner, List<ClientsXml> listClientXml, string installerArguments, bool autoRestart)
        {
            if (FormUpgradingNotification.ShowDialog(owner, listClientXml, installerArguments, autoRestart) == DialogResult.OK)
            {
                owner.Close();
            }
            else
            {
                owner.DisplayNormalStatus();
            }
        }
    }
}
