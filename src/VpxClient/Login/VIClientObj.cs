/*
 * Wraps the client's UI object, which is loaded by reflection, and calls its members by name, so
 * this code compiles without referencing the client assembly. Create loads the assembly and calls
 * the static CreateInstance on VpxClient.UI. The StartUp methods prefer a secure entry point that
 * takes a SecureString, and fall back to putting the plain-text password into specMap. Each
 * registers CancellationHandler just before calling in. Login events from the client come back
 * through a delegate of the client's own LoginEventHandler type and are re-raised as LoginStatus.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Security;

using VpxClient.Utils;
using System.Threading;
using VirtualInfrastructure.Utils;
using VpxClient.Startup;
using System.Windows.Forms;
using CancellationToken = VpxClient.Utils.CancellationToken;

namespace VpxClient.Login
{
    sealed class VIClientObj : MarshalByRefObject
    {
        private readonly object _viClient;
        private readonly CancellationToken _cancelToken;

        /// <summary>
        /// Taken from MainUiPostUtils.MainSyncContext at construction, so CancellationHandler can
        /// post work to the client's UI thread from whatever thread it runs on.
        /// </summary>
        private readonly SynchronizationContext _currentInClientAppDomain;
        /// <summary>
        /// Lets Dispose invoke the client's Dispose at most once. CancellationHandler also sets it
        /// before disposing on the thread pool, which makes later Dispose calls do nothing.
        /// </summary>
        private bool _disposeRun;

        private VIClientObj(object viClient, CancellationToken cancelToken)
        {
            _viClient = viClient;

            _cancelToken = cancelToken;
            _currentInClientAppDomain = MainUiPostUtils.MainSyncContext;
        }

        /// <summary>
        /// Looks up a public instance method by name on the client's runtime type. If none is found
        /// it logs and returns null, so a null result means either a missing method or a void one.
        /// </summary>
        private object LateCall(string methodName, params object[] args)
        {
            MethodInfo m = _viClient.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.IgnoreReturn);
            if (m == null)
            {
                Log.Trace("LateCall Method Not Found: Could not find method: " + methodName);
                return null;
            }
            else
            {
                return m.Invoke(_viClient, args);
            }
        }

        public static VIClientObj Create(string assemblyFile, CancellationToken cancelToken)
        {
            Assembly viClientAssembly = Assembly.LoadFrom(assemblyFile);

            Type uiType = viClientAssembly.GetType("VpxClient.UI");

            // The static public CreateInstance on VpxClient.UI is called with no target and no
            // arguments to build the client object.
            object uiObj = uiType.InvokeMember("CreateInstance", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, null);

            return new VIClientObj(uiObj, cancelToken);
        }

        public void SetValidator(object validator)
        {
            LateCall("SetValidator", validator);
        }

        public void Dispose()
        {
            if(!_disposeRun)
            {
                LateCall("Dispose");
                _disposeRun = true;
            }
        }

        private bool RequestCancel()
        {
            // MethodInfo.Invoke returns null for a void method, so this is true only when
            // RequestCancel exists and returns a non-null value.
            return LateCall("RequestCancel") != null;
        }

        public int StartUp(Dictionary<string, string> specMap, SecureString pass, string[] commandLine)
        {

            Type vicType = _viClient.GetType();
            string vicAssemblyPath = vicType.Assembly.Location;

            Delegate dg = GetDelegateToOnLoginEvent();

            // StartUpSecure is preferred. StartUp is used only when StartUpSecure is absent, and
            // if neither exists the method throws.
            MethodInfo mi = vicType.GetMethod("StartUpSecure");
            if (mi != null)
            {
                // Registered right before calling in, so a cancel during the run reaches
                // CancellationHandler. An already cancelled token throws before the client starts.
                RegisterForCancellationOrThrowIfCancelled();
                return (int)LateCall("StartUpSecure", specMap, pass, commandLine, dg, vicAssemblyPath);
            }

            mi = vicType.GetMethod("StartUp");
            if(mi != null)
            {
                //Fall back to insecure startup
                specMap["password"] = SecureStringHelper.ExtractStringInsecure(pass);
                pass.Dispose();

                RegisterForCancellationOrThrowIfCancelled();
                return (int)LateCall("StartUp", specMap, commandLine, dg, vicAssemblyPath);
            }

            throw new InvalidOperationException("Entry point Method Not Found: Could not find StartUp or StartUpSecure methods.");
        }

        public int StartUpOrGetMultiVcInfo(Dictionary<string, string> specMap, SecureString pass, string[] arguments, List<string> linkedVCUrls)
        {
            Type vicType = _viClient.GetType();
            string vicAssemblyPath = vicType.Assembly.Location;

            Delegate dg = GetDelegateToOnLoginEvent();

            // Same preference and fallback as StartUp, with linkedVCUrls passed for the client to
            // fill.
            MethodInfo mi = vicType.GetMethod("StartUpIfNotMultiVcSecure");
            if (mi != null)
            {
                RegisterForCancellationOrThrowIfCancelled();
                return (int)LateCall("StartUpIfNotMultiVcSecure", specMap, pass, arguments, dg, vicAssemblyPath, linkedVCUrls);
            }

            mi = vicType.GetMethod("StartUpIfNotMultiVc");
            if (mi != null)
            {
                //Fall back to insecure startup
                specMap["password"] = SecureStringHelper.ExtractStringInsecure(pass);
                pass.Dispose();

                RegisterForCancellationOrThrowIfCancelled();
                return (int)LateCall("StartUpIfNotMultiVc", specMap, arguments, dg, vicAssemblyPath, linkedVCUrls);
            }

            throw new InvalidOperationException("Entry point Method Not Found: Could not find StartUpIfNotMultiVc or StartUpIfNotMultiVcSecure methods.");

        }

        private void CancellationHandler(object o)
        {
            // If the client accepts the cancel request, its disposal is posted to the UI thread.
            // Otherwise Dispose runs on a thread-pool thread with errors swallowed, and the UI
            // thread's message loop is ended through Application.ExitThread.
            if (RequestCancel())
            {
                _currentInClientAppDomain.Post(delegate(object o1) { Dispose(); }, null); 
            }
            else
            { 
                _disposeRun = true;
                ThreadPool.QueueUserWorkItem(delegate(object o1) { try { LateCall("Dispose"); } catch { } });
                _currentInClientAppDomain.Post(delegate(object o1) { Application.ExitThread(); }, null); 
            }
        }

        private void RegisterForCancellationOrThrowIfCancelled()
        {
            bool registered = _cancelToken.RegisterCancellationCallback(CancellationHandler);

            if (!registered)
            {
                _cancelToken.ThrowIfCancelled();
            }
            else
            {//Wait for the asynch callback
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        private Delegate GetDelegateToOnLoginEvent()
        {
            // Built from the client assembly's own LoginEventHandler type so it matches the
            // parameter of the client's StartUp methods. It is bound to OnLoginEvent on this
            // instance.
            return Delegate.CreateDelegate(_viClient.GetType().Assembly.GetType("VpxClient.Startup.LoginEventHandler"), 
                this, "OnLoginEvent");
        }

        private void OnLoginEvent(string status, object[] args)
        {
            LoginStatus(status, args);
        }

        /// <summary>
        /// Starts with an empty delegate so raising it needs no null check.
        /// </summary>
        public event LoginEventHandler LoginStatus = delegate { };
    }
}
