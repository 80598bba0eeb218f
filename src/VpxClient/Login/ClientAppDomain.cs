/*
 * Hosts the client assembly in a separate AppDomain and drives it through a remoted
 * ClientAppObject that is created inside that domain. Callers run CreateAppDomain, then
 * CreateClient, then Startup, and each step relies on the domain or proxy set by the step before.
 * Login events raised in the client domain are re-raised here through LoginEvent. Teardown goes
 * through Cleanup or a cancellation callback. Both schedule a one-shot unload 60 seconds later,
 * and a lock-guarded swap of _clientAppDomain lets only one of them unload the domain.
 */
using System;
using System.Security;
using System.Text;
using System.Threading;
using System.Collections.Generic;

using VirtualInfrastructure.Utils;
using VpxClient.Utils;
using VpxClient.Certificate;
using VpxClient.Win32;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using VpxClient.Startup;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using VpxClient.Login;
using CancellationToken = VpxClient.Utils.CancellationToken;
namespace VpxClient.Login
{
    class ClientAppDomain : MarshalByRefObject
    {
        /// <summary>
        /// Time between scheduling the unload and unloading the client domain. It is used as the
        /// timer's due time, with no repeat.
        /// </summary>
        private const int CLIENT_CLEANUP_TIME = 60000; // milliseconds

        private const string VERSION_25 = "2.5";

        /// <summary>
        /// Shared by all instances so each new domain gets its own friendly name: the first is "VIC
        /// #0", the next "VIC #1".
        /// </summary>
        private static int _cnt;
        /// <summary>
        /// Set by CreateAppDomain. It is cleared under _adUnloadLock by whichever of Cleanup or the
        /// delayed unload takes it first.
        /// </summary>
        private AppDomain _clientAppDomain;
        private ClientAppObject _clientObj;

        private readonly LaunchArgs _args;
        private readonly CancellationToken _cancelToken;
        private readonly string _clientAssembly;

        private readonly object _adUnloadLock = new object();

        public ClientAppDomain(LaunchArgs args, CancellationToken cancelToken)
        { 
            _args = args;
            _cancelToken = cancelToken; 

            // Resolved once here. Is25Client and both setup methods derive their directories from
            // this path.
            _clientAssembly = DeploymentScout.GetClientAssemblyPath(_args.ClientDescriptor);
        }

        public event LoginEventHandler LoginEvent = delegate { };

        /// <summary>
        /// True when the client assembly path contains "2.5" anywhere, so a folder named 2.5 in the
        /// path is enough. This decides both the private bin path and whether shared DLLs are
        /// loaded.
        /// </summary>
        private bool Is25Client
        {
            get { return _clientAssembly.Contains(VERSION_25); }
        }

        public void CreateAppDomain()
        {
            //Find the assembly directory
            string binDir = Path.GetDirectoryName(_clientAssembly);

            //The ApplicationBase is the parent of the bin directory
            string appBase = Path.GetDirectoryName(binDir);
            string thisAssemblyPath = Assembly.GetEntryAssembly().Location;

            AppDomainSetup info = new AppDomainSetup();
            // Example: for an assembly at C:\Apps\2.5\bin\vic.exe, binDir is C:\Apps\2.5\bin and
            // ApplicationBase is C:\Apps\2.5. A 2.5 client then gets a private bin path of that
            // bin folder, a semicolon, then the launcher's folder; other clients get only the
            // launcher's folder.
            info.ApplicationBase = appBase;
            info.DisallowCodeDownload = true;
            info.LoaderOptimization = LoaderOptimization.SingleDomain;

            StringBuilder privateBinPath = new StringBuilder();
            if (Is25Client)
            {
                //Assemblies for 2.5 are in the bin folder, the Vic is fully self-contained
                privateBinPath.Append(binDir);
                privateBinPath.Append(";");
            }

            //Add the client assembly path to the private bin path.
            //We need this so that the ClientAppObject can be found.
            privateBinPath.Append(Path.GetDirectoryName(thisAssemblyPath));
            info.PrivateBinPath = privateBinPath.ToString();
            // The new domain reuses the launcher's configuration file.
            info.ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

            _clientAppDomain = AppDomain.CreateDomain("VIC #" + _cnt++, null, info);
		}

        public void CreateClient()
        {
            // Registered before anything is created, so a cancel that arrives during setup
            // schedules the delayed unload. If registration is refused, an already cancelled token
            // throws here.
            RegisterForCancellationOrThrowIfCancelled();

            // The process-wide DLL search directory is pointed at the client's bin folder before
            // the proxy is created. A failed call only skips the trace.
            string binDir = Path.GetDirectoryName(_clientAssembly);

            //Make sure the native DLLs used during marshalling
            //can be found by the windows DLL loader.
            if(WinUserCall.SetDllDirectory(binDir))
            {
                Log.Trace("Set the dll search path to " + binDir);
            }

            string assemblyFullName = Assembly.GetEntryAssembly().FullName;
            // Loads the launcher's entry assembly into the client domain, creates ClientAppObject
            // there and returns a proxy. Every later _clientObj call crosses the domain boundary.
            _clientObj = (ClientAppObject)_clientAppDomain.CreateInstanceAndUnwrap(assemblyFullName, typeof(ClientAppObject).FullName);

            // Must come before CreateClient on the proxy, because that step hands the client
            // object the validator built here.
            _clientObj.SetupAppDomain(_args.Thumbprints, _cancelToken);

            _cancelToken.ThrowIfCancelled();

            //Load required shared DLLs if this is not 2.5
            if (!Is25Client)
            {
                // Shared DLLs are loaded before the client assembly. A null or empty directory
                // skips this step.
                string sharedDllDir = DeploymentScout.GetSharedAssemblyPath(_args.ClientDescriptor);
                if (!string.IsNullOrEmpty(sharedDllDir))
                {
                    Log.Trace("Load Shared DLLs: " + sharedDllDir);
                    _clientObj.LoadSharedDlls(sharedDllDir);
                }
            }
            _cancelToken.ThrowIfCancelled();

            _clientObj.CreateClient(_clientAssembly);

            // Subscribed through a local delegate, so events from the remote object surface on
            // this instance's LoginEvent.
            _clientObj.LoginEvent += delegate(string message, object[] args)
            {
                LoginEvent(message, args);
            };
        }

        public VICRunResult Startup(Dictionary<string, string> specMap, SecureString ps, RunMode runMode)
        {
            _cancelToken.ThrowIfCancelled();

            // The SecureString is wrapped in a PasswordString to pass into the client domain,
            // where ClientAppObject.Startup unwraps it.
            PasswordString passString = new PasswordString(ps);
            return _clientObj.Startup(specMap, passString, runMode);
        }

        private void RegisterForCancellationOrThrowIfCancelled()
        {
            // Once the callback is accepted, a later cancel schedules the delayed unload with no
            // domain given. The timer then takes whatever _clientAppDomain holds when it fires.
            if (_cancelToken.RegisterCancellationCallback(
                delegate(object state) 
                {
                    Log.Trace("Cancel requested Scheduling delayed unload for client AppDomain!");
                    DelayUnloadAppDomain(null);
                }))
            {
                //Wait for callback
            }
            else
            {
                _cancelToken.ThrowIfCancelled(); 
            }
        }

        public void Cleanup()
        {
            AppDomain adToUnload;
            // Taking and nulling the field under the lock means a second Cleanup, or a timer that
            // fires later, finds null and does nothing.
            lock (_adUnloadLock)
            {
                adToUnload = _clientAppDomain;
                _clientAppDomain = null;
            }

            if (adToUnload == null)
            {
                return;
            }
            
            if (_clientObj != null)
            {
                try
                {
                    // Disposes the client and validator inside the client domain. Failures are
                    // only logged, so the unload is still scheduled.
                    _clientObj.CleanUp();
                }
                catch (Exception e) //When the ClientAppObj or AppDomain dies we just pass
                {
                    Log.Trace(e);
                }
            }

            Log.Trace("Scheduling delayed unload for AppDomain " + adToUnload.FriendlyName);
            DelayUnloadAppDomain(adToUnload);
        }

        private void DelayUnloadAppDomain(AppDomain adToUnload)
        {
            Timer unloadTimer = null;
            // One-shot timer, due after CLIENT_CLEANUP_TIME with period Infinite. Its state is the
            // domain to unload, or null to take the current field when the timer fires.
            unloadTimer = new Timer(delegate(object obj)
            {
                AppDomain ad = (AppDomain)obj;

                // The callback disposes its own timer through the captured variable, so it runs
                // once.
                unloadTimer.Dispose(); //Suicide

                Log.Trace("Unload Client AppDomain Timer due!");

                if (ad == null)
                {
                    lock (_adUnloadLock)
                    {
                        ad = _clientAppDomain;
                        _clientAppDomain = null;
                    }
                }

                if (ad == null)
                {
                    Log.Trace("Nothing to unload!");
                    return;
                }

                UnloadAppDomainSafe(ad);
            }
            , adToUnload, CLIENT_CLEANUP_TIME, Timeout.Infinite);
        }

        private static void UnloadAppDomainSafe(AppDomain ad)
        {
            string adName = null;
            try
            {
                adName = ad.FriendlyName;
                Log.Trace("Unload Client AppDomain " + adName + "...");
                // Exceptions from unloading are logged and swallowed, so they do not escape the
                // timer callback.
                AppDomain.Unload(ad);
                Log.Trace("Unload Client AppDomain " + adName + " Done.");
            }
            catch (Exception e)
            {
                // Note: If we try to unload the AppDomain before .Net is done with it.
                // We will receive a CannotUnloadAppDomainException.
                // Just swallow the exception after logging some info
                Log.Trace("Could not unload client app domain " + adName, e);
            }
        }

        /// <summary>
        /// Returning null gives the remoted object an infinite lease, so a proxy held in another
        /// domain does not expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
