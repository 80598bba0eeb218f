/*
 * Starts the client. It installs crash handlers, opens the log and parses the command line, then
 * either hands a link request to a running instance in the same session or builds the connect form
 * and runs the message loop on it. The steps run in a fixed order: the locale is set before the
 * form is created, and the form exists before the UI synchronization context is captured.
 * LoginProcess receives the form, the command line and the log file name, and reports thread ids
 * back through CreateThreadCallback.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using System.Windows.Forms;

using VirtualInfrastructure.Localization;
using VirtualInfrastructure.Server;
using VirtualInfrastructure.Utils;
using VpxClient.Utils;
using VpxClient.Login;
using VpxClientCommon;

using Microsoft.Win32;

namespace VpxClient
{
   public class Program
   {
      public delegate void OnUIThreadCreate(int threadID);
      public static event OnUIThreadCreate OnUICreate;

      /// <summary>
      /// Forwards a thread id from LoginProcess to OnUICreate subscribers, and does nothing when
      /// none are attached.
      /// </summary>
      private static void CreateThreadCallback(int id)
      {
         if (OnUICreate != null) {
            OnUICreate(id);
         }
      }

      [STAThread]
      public static void Main(string[] commandline)
      {
         Thread.CurrentThread.Name = "Launcher UI";

         // Attached before logging and form creation so that failures in those steps are still
         // reported; the domain handler only logs, while the thread handler covers exceptions
         // thrown on the message loop.
         AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
         System.Windows.Forms.Application.ThreadException += Application_ThreadException;

         string preCreatedLogFile = InitLogFile();

         CommandLine cmdLine = new CommandLine(commandline);

         ProcessDebugArgs(cmdLine);
         // True only when a running instance took the link, in which case this process ends
         // without showing a window.
         if (ProcessNavigationRequestCommandLine(cmdLine)) {
            return;
         }

         DeploymentScout.Init(DeploymentScout.InitMode.Normal);

         try {
            // This call throws if a window already exists on the thread, so a failure is ignored.
            Application.SetCompatibleTextRenderingDefault(false);
         } catch {}

         RegisterClientMimeExtension();
         
         string preferredLocale = GetPreferredLocale(cmdLine);

         // Set before the form is built so the form loads its strings in this locale.
         Localization.I18N.SetClientLocale(preferredLocale);
         FormVpxConnect formVpxConnect = new FormVpxConnect();
         formVpxConnect.InitializeDialogSettings(preferredLocale);
         // Follows form construction because creating the first control installs the Windows Forms
         // synchronization context on this thread.
         MainUiPostUtils.CaptureSyncContext();

         LoginProcess loginProcess = new LoginProcess(formVpxConnect, cmdLine, preCreatedLogFile);
         loginProcess.CreateThreadCallback = CreateThreadCallback;

         try {
            // Blocks until the connect form closes; an exception escaping the loop is shown and
            // the process exits with code 1.
            System.Windows.Forms.Application.Run(formVpxConnect);
         }
         catch (Exception e) {
            Log.Trace("Unhandled error caught by launcher in Main");
            Dialogs.ShowException(e);
            Environment.Exit(1);
         }

         Environment.Exit(0);
      }

      private static string GetPreferredLocale(CommandLine cmdLine)
      {
         // A non-empty locale option wins, else the value saved in the registry is used; the
         // result is null when neither is set.
         string locale = cmdLine.GetValue("locale");
         if (String.IsNullOrEmpty(locale)) {
            locale = Util.RegistrySettings.LastLocale;
         }
         return locale;
      }

      // This function initializes the log file, and preventing Exceptions 
      // If a normal log file cannot be pre-created, returns null
      private static string InitLogFile()
      {
         string logFile = null;

         try {
            LogFileSequence logger = new LogFileSequence();
            string currentLogFile = logger.GenerateNextLogFilename();
            Log.Init(currentLogFile, null, true, false);
            new LogHeader() { BuildNumber = "14472085",
                              CompilationOption = "release",
                              VersionNumber = "6.0.0",
                              ProductName = "vSphere Client Launcher" }.Trace();
            logFile = currentLogFile;
         }
         catch (System.UnauthorizedAccessException) { // no access to precreate, fac's may not be applied
         }
         catch (System.IO.IOException) { // sometimes IOExceptions e.g. Path name too long
         }

         // Logging still starts without a file so later Log calls work, and the user is told which
         // log directory was involved.
         if (logFile == null) {
            Log.Init(null, null, false, false);
            Dialogs.ShowError(string.Format(Resources.Program_LogInitFailed, Log.LOG_DIRECTORY), Resources.Program_LogInitFailed_Caption);
         }

         return logFile;
      }

      private static bool ProcessNavigationRequestCommandLine(CommandLine cmdLine)
      {
         if (cmdLine.IsSpecified("e")) {
            ClientHub hub = null;
            try {
               ClientHub navigateProxy = (ClientHub)Activator.GetObject(typeof(ClientHub), "ipc://VpxClientChannel" + Process.GetCurrentProcess().SessionId + "/ClientHub");
               if (navigateProxy != null) {
                  navigateProxy.Exists(); // Activate to ensure that actual connection exists
               }
               hub = navigateProxy;
            }
            catch (RemotingException) {
            }
            catch (Exception e) {
               Log.Trace("Client hub startup problem.", e);
            }

            if (hub != null) {
               try {
                  string vpxUrl = cmdLine.GetValue("e");

                  vpxUrl = vpxUrl.Substring("vpxclient://".Length);

                  hub.DoNavigation(vpxUrl);
               }
               catch (RemotingException ex) {
                  Log.Trace(ex);
                  // A remoting failure means the other instance could not take the request, so
                  // false lets this process start its own UI; other failures below are only logged
                  // and still return true.
                  return false;
               }
               catch (Exception e) {
                  Log.Trace("Client hub navigation problem.", e);
               }
               return true;
            }
         }

         return false;
      }

      private static void RegisterClientMimeExtension()
      {
         try {
            using (RegistryKey protocolKey = Registry.ClassesRoot.CreateSubKey("VpxClient"))
            {
               protocolKey.SetValue(null, "URL:VpxClient");
               // indicates to Win32 shell that the key protocol key is restricted to embedded browsers.
               // We need this to enable the new IE address box to support the protocol
               protocolKey.SetValue("URL Protocol", "");

               // set application icon value on the default key of DefaultIcon subkey
               string appPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
               using(RegistryKey defaultIconKey = protocolKey.CreateSubKey("DefaultIcon")) {
                  defaultIconKey.SetValue(null, appPath);
               }
               // set open command on the default key of shell\open\command subkey
               using (RegistryKey commandKey = protocolKey.CreateSubKey(@"shell\open\command")) {
                  commandKey.SetValue(null, "\"" + appPath + "\" -e \"%1\"");
               }
            }
         }
         catch (Exception e) {
            Log.Trace(e);
         }
      }

      private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
      {
         // ExceptionObject need not be an Exception, so other objects are logged by their ToString
         // text; this handler only logs.
         Exception ex = e.ExceptionObject as Exception;
         Log.Trace("A fatal unhandled error occurred in vi client", Log.TraceType.Error);
         if ( ex != null ) {
            Log.Trace(ex);
         } else {
            if ( e.ExceptionObject != null ) {
               Log.Trace(e.ExceptionObject.ToString(), Log.TraceType.Error);
            }
         }
      }

      private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
      {
         Dialogs.ShowException(e.Exception);
      }

      private static void ProcessDebugArgs(CommandLine commandLine)
      {
         if (commandLine.IsSpecified("a", "suppressassert")) {
            Diagnostics.SuppressAssert = true;
         }
         // The m option also suppresses asserts, so it implies the a option.
         if (commandLine.IsSpecified("m", "nomessages")) {
            Dialogs.PopupMessagesEnabled = false;
            Diagnostics.SuppressAssert = true;
         }
      }
   }
}
