/*
 * Runs inside the client AppDomain as the object the launcher reaches through a proxy.
 * SetupAppDomain prepares Windows Forms settings, the certificate validator, the UI sync context
 * and the thread-pool limiter. CreateClient then loads the client through VIClientObj and hands it
 * that validator, so the two must run in that order. Startup picks an entry point by run mode and
 * turns results, cancellation and errors into a VICRunResult. Login events from the client pass
 * through OnLoginEvent, which handles some itself and forwards the rest to the launcher with
 * non-serializable arguments cleared.
 */
using System;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;

using VpxClient.Utils;
using VpxClient.Certificate;
using System.IO;
using System.Reflection;
using VirtualInfrastructure.Utils;
using VpxClient.Startup;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;
using CancellationToken = VpxClient.Utils.CancellationToken;

namespace VpxClient.Login
{
    /// <summary>
    /// Hosts the client inside its own AppDomain and relays login events back to the launcher.
    /// </summary>
    class ClientAppObject : MarshalByRefObject
    {
        VIClientObj _vic;
        Certificate.Validator _validator;

        CancellationToken _cancelToken;
        /// <summary>
        /// Null until IgnoreCert first reads the command line, then cached.
        /// </summary>
        bool? _ignoreCert;
        ThreadPoolLimitEnforcer _threadPoolLimits;
        
        public event LoginEventHandler LoginEvent = delegate { };

        public void SetupAppDomain(ThumbprintCollectionMBR thumbPrints, CancellationToken cancelToken)
        {
            _cancelToken = cancelToken;

            try
            {
                Application.SetCompatibleTextRenderingDefault(false);
            }
            catch (Exception e) //We've started to see System.Windows.Forms.InvalidDialogBoxException (few times)
            {
                Log.Trace(e);
            }
            // Unhandled exceptions on Windows Forms threads are shown through
            // Dialogs.ShowException.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);

            // The validator is built and the UI sync context captured while this Control exists.
            // VIClientObj later posts Dispose and ExitThread through
            // MainUiPostUtils.MainSyncContext.
            using (new System.Windows.Forms.Control()) //Ensure antimated cursor is created on the launcher's ST-GUI thread, otherwise we lock up
            {
                _validator = new Certificate.Validator(
                    new Certificate.Validator.CertificateProblemCallback(CertificateProblemHandler),
                    thumbPrints);

                MainUiPostUtils.CaptureSyncContext(); 
            }

            // Polling starts only when the client reports a successful login.
            _threadPoolLimits = new ThreadPoolLimitEnforcer();

            //Log any unhandled exceptions in this AppDomain
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Dialogs.ShowException(e.Exception);
        }

        public void CreateClient(string assemblyFile)
        {
            _vic = VIClientObj.Create(assemblyFile, _cancelToken);

            _vic.SetValidator(_validator);

            _vic.LoginStatus += new LoginEventHandler(OnLoginEvent);
         }

        /// <summary>
        /// Each DLL is loaded on its own, so a missing file is logged and the rest still load.
        /// </summary>
        public void LoadSharedDlls(string sharedDllDir)
        {
            //Careful with the order
            LoadDll(sharedDllDir, "VI.Utils.dll");
            LoadDll(sharedDllDir, "VimVmomi.dll");

            LoadDll(sharedDllDir, "VimUiFramework.dll");
            LoadDll(sharedDllDir, "VIPlugins2.dll");
        }

        private void LoadDll(string dllDir, string dllName)
        {
            try
            {
                string dllPath = Path.Combine(dllDir, dllName);
                Assembly.LoadFrom(dllPath);
            }
            catch (Exception e)
            {//If VimUiFramework.dll and VIPlugins2.dll are not there thats okay, it probably means that this is a public vic install
                Log.Trace(e);
            }
        }

        public VICRunResult Startup(Dictionary<string, string> specMap, PasswordString passString, RunMode runMode)
        {
            // Arguments are read from this domain's process environment and are not passed in over
            // remoting.
            string[] arguments = GetCommandLineArgs();

            // Extracted before the try, so a failure here goes to the caller rather than becoming
            // a VICRunResult.
            SecureString ps = passString.GetAndReleaseSecureString();

            // A cancellation that surfaces as OperationCanceledException returns exit code 0, the
            // same as a clean run.
            try
            {
                Log.Trace(string.Format("{0} Start...", AppDomain.CurrentDomain.FriendlyName));
                VICRunResult result;
                switch (runMode)
                {
                case RunMode.RunNormally:
                    int retVal = _vic.StartUp(specMap, ps, arguments);
                    result = VICRunResult.FromExitCode(retVal);
                    break;

                case RunMode.RunOrGetMultiVCInfo:
                    List<string> linkedVCUrls = new List<string>();
                    retVal = _vic.StartUpOrGetMultiVcInfo(specMap, ps, arguments, linkedVCUrls);

                    // A zero return gives exit code 0 plus the collected linked VC URLs, which may
                    // be an empty list. Any other value gives only that exit code.
                    result = (retVal == 0) ? VICRunResult.FromLinkedVCList(linkedVCUrls) : VICRunResult.FromExitCode(retVal);
                    break;

                // An unknown run mode reports exit code 1 without calling the client.
                default:
                    result = VICRunResult.FromExitCode(1);
                    break;
                }
                Log.Trace(string.Format("{0} End.", AppDomain.CurrentDomain.FriendlyName));
                return result;
            }
            catch (OperationCanceledException)
            {
                //The client was cancelled. Just return
                return VICRunResult.FromExitCode(0);
            }
            catch (Exception e)
            {
                // Any other exception becomes exit code 1 carrying that exception.
                return VICRunResult.FromException(e);
            }
        }

        /// <summary>
        /// Example: a command line of app.exe -s host yields {"-s", "host"}. With only the
        /// executable path, the result is empty.
        /// </summary>
        internal static string[] GetCommandLineArgs()
        {
            string[] allArgs = Environment.GetCommandLineArgs(); //Dont use Environment.GetCommandLineArgs via .Net Remoting! 
            //Since passwords in the command line will be there and risk ending up in the .Net Remoting Channel log 
            if (allArgs.Length == 1) //The first arg is always the path to assembly being executed
            {
                return new string[] { };
            }

            string[] result = new string[allArgs.Length - 1];
            Array.Copy(allArgs, 1, result, 0, result.Length);

            return result;
        }

        public void CleanUp()
        {
            if (_vic != null)
            {
                Log.Trace("CientAppObject.CleanUp...");
                _vic.Dispose();
                Log.Trace("CientAppObject.CleanUpDone...");
            }

            if (_validator != null)
            {
                _validator.Dispose();
            }
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Log.ShutDown runs first, then the crash marker is logged. After that comes the
            // exception or, if the thrown object is not an Exception, its ToString.
            Log.ShutDown();

            Exception exc = e.ExceptionObject as Exception;

            Log.Trace("A fatal unhandled error occurred in vSphere Client", Log.TraceType.Crash);
            if (exc != null)
            {
                Log.Trace(exc);
            }
            else if (e.ExceptionObject != null) //We've seen that this is not an exception sometimes
            {
                Log.Trace(e.ExceptionObject.ToString(), Log.TraceType.Crash);
            }
        }

        /// <summary>
        /// Nulls, strings and objects of serializable types are kept. Any other argument is
        /// replaced by null in place so the call can be marshalled across domains: {"msg",
        /// someNonSerializable} becomes {"msg", null}. Failures while raising the event are logged,
        /// not rethrown.
        /// </summary>
        private void OnLoginEventToLauncher(string message, object[] args)
        {
            if (LoginEvent == null)
            {
                return;
            }

            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    object arg = args[i];
                    if (arg == null || arg is string || arg.GetType().IsSerializable)
                    {
                        continue;
                    }

                    args[i] = null;
                }
            }

            try
            {
                LoginEvent(message, args);
            }
            catch (Exception e) //Let .Net Remoting deal with broken channel for now
            {
                Log.Trace(e);
            }
        }

        private void OnLoginEvent(string message, object[] args)
        {
            bool toLauncher = true;
            // A null args is replaced by an empty array so the Length checks below hold.
            if (args == null)
            {
                args = new object[0];
            }

            switch (message)
            {
                case "Status":
                case "Cancelled":
                case "Relogin":
                case "Newlogin":
                case "DownloadLinkedVc":
                    break;

                // Successful starts thread-pool polling and is still forwarded.
                case "Successful":
                    _threadPoolLimits.StartPolling();
                    break;

                // The first argument is logged through an as-Exception cast and then cleared
                // before forwarding, so it never reaches the launcher.
                case "InvalidLogin":
                case "Failed":
                    if(args.Length > 0)
                    {
                        Log.Trace(args[0] as Exception);
                        args[0] = null;
                    }

                    break;

                // Handled here and not forwarded. Empty args or a non-null first argument enables
                // validation; a null first argument disables it.
                case "HandleSSLValidation":
                    bool enabled = true;
                    if (args.Length > 0)
                        enabled = (args[0] != null);
                    _validator.Enabled = enabled;
                    toLauncher = false;
                    break;

                // An unknown message trips a debug assertion and is not forwarded.
                default:
                    toLauncher = false;
                    Diagnostics.Unknown.Assert(false, "Unknown case: " + message);
                    break;
                
            }

            if(toLauncher)
            {
                OnLoginEventToLauncher(message, args);
            }
        }

        /// <summary>
        /// Returns true without asking when the ignore-certificate switch is set; otherwise the
        /// dialog's answer decides.
        /// </summary>
        private bool CertificateProblemHandler(HttpWebRequest sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return IgnoreCert ? true : VpxClient.Certificate.FormLoginCertificateProblem.ShowDialog(sender, certificate, chain, sslPolicyErrors);
        }

        /// <summary>
        /// Reads switch "i" or "ignorecert" once; if neither is present the value is false.
        /// </summary>
        private bool IgnoreCert
        {
            get
            {
                if (!_ignoreCert.HasValue)
                {
                    _ignoreCert = new CommandLine().GetBool("i", "ignorecert") ?? false;
                }

                return _ignoreCert.Value;
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// Carries a VICRunResult, exposed read-only through RunResult.
    /// </summary>
    class ClientExitEventArgs : EventArgs
    {
        private readonly VICRunResult _result;
        public ClientExitEventArgs(VICRunResult result)
        {
            _result = result;
        }

        public VICRunResult RunResult { get { return _result; } }
    }
}
