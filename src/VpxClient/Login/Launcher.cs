/*
 * Starts an installed client on a new single-threaded-apartment thread and passes its login events
 * and final result back to the UI thread captured by MainUiPostUtils. StartClient checks the
 * descriptor, copies the connection settings into a string map on the caller's thread, and then
 * starts the thread. That thread drives a ClientAppDomain through app-domain creation, client
 * creation, startup and cleanup, in that order. Cancel sets the token shared with that
 * ClientAppDomain, and the OperationCanceledException that results counts as exit code 0. When the
 * thread finishes it posts the result to the UI thread, which shows a crash dialog for an error
 * and then raises ClientExit.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;
using VirtualInfrastructure.Utils;
using VpxClient.Utils;
using CancellationToken = VpxClient.Utils.CancellationToken;

namespace VpxClient.Login
{
    /// <summary>
    /// Runs the installed client for a descriptor on its own STA thread, in its own AppDomain, and
    /// reports its login events and its exit on the UI thread.
    /// </summary>
    internal class Launcher
    {
        private readonly LaunchArgs _args;
        /// <summary>
        /// The same token is handed to the ClientAppDomain of each run, so Cancel can be called
        /// from the UI thread while the client thread runs.
        /// </summary>
        private readonly CancellationToken _cancelToken = new CancellationToken();

        /// <summary>
        /// Receives the new thread's managed id on the caller's thread right after Start, by which
        /// time the client may already be running.
        /// </summary>
        public Program.OnUIThreadCreate CreateThreadCallback;

        public event EventHandler<ClientExitEventArgs> ClientExit;
        public event LoginEventHandler LoginEvent;

        public Launcher(LaunchArgs args)
        {
            _args = args;
        }

        /// <returns>false when no installed client fits the descriptor</returns>
        public bool StartClient(RunMode runMode)
        {
            // A missing descriptor and an empty assembly path show the same error and start
            // nothing.
            if (_args.ClientDescriptor == null || string.IsNullOrEmpty(DeploymentScout.GetClientAssemblyPath(_args.ClientDescriptor)))
            {
                Dialogs.ShowError(Resources.ClientAppDomain_ErrorLaunchingClient);
                return false;
            }

            // The map is built before the thread starts, so the connection settings are read on
            // the caller's thread and not on the client thread.
            Dictionary<string, string> specMap = CreateSpecMap();
            SecureString password = _args.ConnSpec.Password;

            Thread thread = new Thread(delegate() { Run(specMap, password, runMode); });
            thread.Name = "Client UI";
            // SetApartmentState must come before Start; calling it on a started thread throws.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            if (CreateThreadCallback != null)
            {
                CreateThreadCallback(thread.ManagedThreadId);
            }
            return true;
        }

        public void Cancel()
        {
            _cancelToken.Cancel();
        }

        private Dictionary<string, string> CreateSpecMap()
        {
            ConnectionSpec connSpec = _args.ConnSpec;
            Dictionary<string, string> specMap = new Dictionary<string, string>();
            specMap["url"] = connSpec.ActiveUrl.ToString();
            specMap["serverName"] = connSpec.ServerName;
            specMap["userName"] = connSpec.UserName;
            specMap["locale"] = connSpec.Locale;
            specMap["sessionTicket"] = connSpec.SessionTicket;
            // Stored as lower-case "true" or "false" rather than the "True" or "False" that
            // bool.ToString gives.
            specMap["passthroughAuth"] = connSpec.UsePassthroughAuth.ToString().ToLowerInvariant();
            specMap["logFile"] = _args.LogFileName;
            return specMap;
        }

        private void Run(Dictionary<string, string> specMap, SecureString password, RunMode runMode)
        {
            VICRunResult result;
            ClientAppDomain clientAppDomain = new ClientAppDomain(_args, _cancelToken);
            clientAppDomain.LoginEvent += OnLoginEvent;
            try
            {
                // The three calls keep this order. A failure in any of them skips the rest but
                // still reaches Cleanup.
                clientAppDomain.CreateAppDomain();
                clientAppDomain.CreateClient();
                result = clientAppDomain.Startup(specMap, password, runMode);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as exit code 0, the same code as a normal exit.
                result = VICRunResult.FromExitCode(0);
            }
            catch (Exception e)
            {
                Log.Trace("Error running the client", e);
                // Any other failure is logged and wrapped into the result, whose Error the
                // UI-thread callback checks.
                result = VICRunResult.FromException(e);
            }
            finally
            {
                clientAppDomain.Cleanup();
            }

            // If SafePost drops the callback, neither the crash dialog nor ClientExit happens for
            // this run.
            MainUiPostUtils.SafePost(delegate(object state)
            {
                if (result.Error != null)
                {
                    Dialogs.ShowError(Resources.ClientAppDomain_CrashDescription + Environment.NewLine + result.Error.Message,
                                      Resources.ClientAppDomain_CrashTitle);
                }
                // The handler is read on the UI thread when the callback runs, so handlers added
                // after StartClient still receive the exit.
                if (ClientExit != null)
                {
                    ClientExit(this, new ClientExitEventArgs(result));
                }
            }, null);
        }

        private void OnLoginEvent(string message, object[] args)
        {
            // Login events arrive on the client thread. Each is posted rather than run here, so
            // the client thread does not wait for the UI handlers.
            MainUiPostUtils.SafePost(delegate(object state)
            {
                if (LoginEvent != null)
                {
                    LoginEvent(message, args);
                }
            }, null);
        }
    }
}
