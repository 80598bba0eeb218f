/*
 * Wires a Launcher to the login form for a legacy client. A successful login hides the form. When
 * the client exits, the form closes if it is hidden or shows an error if it is still visible. A
 * failed start shows an error status and returns false.
 */
using VirtualInfrastructure.Utils;
using VpxClient.Certificate;

namespace VpxClient.Login
{
    /// <summary>
    /// Starts a legacy (version 1 or 2) client directly, without the upgrade or linked-server
    /// steps.
    /// </summary>
    static class LegacyLauncher
    {
        public static bool StartClient(FormVpxConnect form, ClientsXml clientXml, ConnectionSpec connSpec)
        {
            LaunchArgs launchArgs = new LaunchArgs();
            launchArgs.ClientDescriptor = clientXml;
            launchArgs.ConnSpec = connSpec;
            launchArgs.Thumbprints = new ThumbprintCollectionMBR();

            Launcher launcher = new Launcher(launchArgs);
            launcher.LoginEvent += delegate(string message, object[] args)
            {
                if (message == "Successful")
                {
                    form.DisplayNormalStatus();
                    form.Hide();
                }
            };
            // A hidden form means the login already succeeded, so the client's exit closes the
            // form. A visible form means the client quit before logging in.
            launcher.ClientExit += delegate(object sender, ClientExitEventArgs args)
            {
                if (!form.Visible)
                {
                    form.Close();
                }
                else
                {
                    form.DisplayErrorStatus();
                }
            };

            if (!launcher.StartClient(RunMode.RunNormally))
            {
                form.DisplayErrorStatus();
                return false;
            }
            return true;
        }
    }
}
