/*
 * Drives the login window from the first connect through client launch and later relogin. The
 * constructor fills a ConnectionSpec from command-line arguments and wires the form's Connect and
 * Cancel buttons, plus an auto-login on Shown when the arguments suffice. OnConnect downloads
 * clients.xml asynchronously, and the completion handler checks for insecure http, legacy clients,
 * upgrades and a cached federation. StartUp then hands the spec to a Launcher, whose LoginEvent
 * and ClientExit events drive status, relogin and linked-server downloads. Cancelling, and most
 * launcher events, retire this instance: _cancelled mutes late callbacks, and a copy sharing the
 * same spec, validator and SSL handler takes over the buttons.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using VirtualInfrastructure.Utils;
using VirtualInfrastructure.Utils.ClientHub;
using VpxClient.Certificate;
using VpxClient.Common.Controls;
using VpxClient.Settings;
using VpxClient.Upgrade;
using VpxClient.Utils;
using System.Xml;

namespace VpxClient.Login
{
	/// <summary>
	/// Run login, validation, relogin, and upgrade sequence
	/// </summary>
	internal class LoginProcess
	{
		/// <summary>
		/// Passed on to every Launcher created in StartUp.
		/// </summary>
		public Program.OnUIThreadCreate CreateThreadCallback;

		private readonly CommandLine _commandLine;
		private readonly string _logFileName;
		private readonly FormVpxConnect _connectForm;
		private readonly Validator _validator;
		private readonly SslHandler _sslHandler;

		/// <summary>
		/// Connection settings which may be updated during the login process.
		/// </summary>
		private ConnectionSpec _connSpec;
		private Launcher _launcher;
		/// <summary>
		/// Holds the clients.xml documents gathered for the current attempt: the login host's, then
		/// linked servers' or a cached federation's. StartUp picks the newest client from this
		/// list.
		/// </summary>
		private List<ClientsXml> _listClientXml = new List<ClientsXml>();
		/// <summary>
		/// Set only by CancelAndRecreate and never cleared again. Async handlers check it so that
		/// results arriving after this instance was replaced are dropped.
		/// </summary>
		private bool _cancelled;

		public LoginProcess(FormVpxConnect connectForm, CommandLine commandLine, string logFileName)
		{
			_commandLine = commandLine;
			_logFileName = logFileName;
			_connectForm = connectForm;
			
			// Only an explicit true for "i"/"ignorecert" counts; an absent flag gives false.
			_sslHandler = new SslHandler(_commandLine.GetBool("i", "ignorecert") == true);
			_sslHandler.SslSucceeded = true;
			// The validator uses the handler's certificate problem callback, and thumbprints from
			// the "e" URL are added to it later.
			_validator = new Validator(_sslHandler.CertificateProblemHandler);

			InitConnSpecAndFormFromArgs();

			// Auto-login is wired only when the arguments alone already hold enough to log in.
			Attach(CanAutoLogin);
		}

		/// <summary>
		/// Replacement built by CancelAndRecreate. It shares the same form, spec, validator and SSL
		/// handler objects, but starts with an empty clients.xml list, no launcher and _cancelled
		/// false. It never wires auto-login.
		/// </summary>
		private LoginProcess(LoginProcess old)
        {
            _commandLine = old._commandLine;
            _logFileName = old._logFileName;
            _connectForm = old._connectForm;
            _connSpec = old._connSpec;
            _validator = old._validator;
			_sslHandler = old._sslHandler;

			Attach(false);
        }

		private void InitConnSpecAndFormFromArgs()
		{
			// Here is where we take the command-line parameters.

			ConnectionSpec connSpec = _connectForm.ConnectionSpec;
			// The URL argument is applied first, so an explicit "s"/"server" argument overrides
			// the server taken from the URL.
			ExtractLoginInfoFromUrlArg(_commandLine, connSpec, _validator);
			ExtractLoginInfoFromArgs(_commandLine, connSpec);
			_connSpec = connSpec;

			// Written back so the form shows the values taken from the arguments.
			_connectForm.ConnectionSpec = _connSpec;
		}

		private void Attach(bool wireAutologin)
		{
			// wire up connect and cancel buttons...
			_connectForm.ConnectClicked += OnConnect;
			_connectForm.CancelClicked += OnCancel;
            if (wireAutologin)
            {
                _connectForm.Shown += OnAutoLogin;
            }
        }

        private void CancelAndRecreate()
        {
            // The new instance is kept alive only by the form event subscriptions made in its
            // constructor. Unhooking this one makes later Connect and Cancel clicks reach only the
            // replacement.
            _cancelled = true;
			_sslHandler.SetExpectedHosts(null); // to avoid confirmation over and over again
            _connectForm.ConnectClicked -= OnConnect;
            _connectForm.CancelClicked -= OnCancel;
            new LoginProcess(this);
        }

		/// <summary>
		/// This gets called when the login window is shown.
		/// </summary>
		private void OnAutoLogin(object sender, EventArgs e)
		{
			// Unhooked first so that showing the form again later does not start another automatic
			// login.
			_connectForm.Shown -= OnAutoLogin;
			_connectForm.DisplayWaitStatus();
			_connectForm.StatusText = Resources.FormVpxConnect_Connecting;
			// Null sender and args are passed because OnConnect reads neither.
			OnConnect(null, null);
		}

		private void ShowConnectForm()
        {
            // The form's spec is refreshed only while the form is hidden, so values typed into a
            // visible form are not overwritten.
            if (!_connectForm.Visible)
            {
                _connectForm.ConnectionSpec = _connSpec;
                _connectForm.Show();
                _connectForm.Activate();
            }
        }
        
		/// <summary>
		/// Parses login info to populate the connSpec with command line arguments
		/// </summary>
		/// <param name="commandLine">state from the commandline</param>
		/// <param name="connSpec">the connection spec to fill in</param>
		private static void ExtractLoginInfoFromArgs(CommandLine commandLine, ConnectionSpec connSpec)
		{
			// With passthroughAuth specified, the user and password arguments are ignored, while
			// the server argument is read either way. An empty value leaves the existing field
			// unchanged.
			bool usePassthroughAuth = commandLine.IsSpecified("passthroughAuth");
			connSpec.UsePassthroughAuth = usePassthroughAuth;
			
			string userNameArg = null;
			string insecurePasswordArg = null;
			string serverArg = null;
			
			if (!usePassthroughAuth)
			{
				userNameArg = commandLine.GetFirstValue("u", "user");
				if (!string.IsNullOrEmpty(userNameArg))
				{
					connSpec.UserName = userNameArg;
				}

				insecurePasswordArg = commandLine.GetFirstValue("p", "password");
				if (!string.IsNullOrEmpty(insecurePasswordArg))
				{
					connSpec.SetPasswordInsecure(insecurePasswordArg);
				}
			}

			serverArg = commandLine.GetFirstValue("s", "server");
			if (!string.IsNullOrEmpty(serverArg))
            {
				ServerInfo si = new ServerInfo(serverArg);
                connSpec.ServerInfo = si;
			}
		}

		private static void ExtractLoginInfoFromUrlArg(CommandLine commandLine, ConnectionSpec connSpec, Validator validator)
        {
            // The "e" argument is a URL whose query supplies the server, session ticket, locale
            // and thumbprint; a missing or empty entry leaves the spec unchanged.
            string vpxClientUrlString = commandLine.GetFirstValue("e");
            if (!string.IsNullOrEmpty(vpxClientUrlString))
            {
                VpxClientUrl vpxClientUrl = new VpxClientUrl(vpxClientUrlString);

                string serverArg = vpxClientUrl.QueryString["server"];
                if (!string.IsNullOrEmpty(serverArg))
                {
					ServerInfo serverInfo = new ServerInfo(serverArg);
					connSpec.ServerInfo = serverInfo;
                }

                string sessionTicketArg = vpxClientUrl.QueryString["sessionTicket"];
                if (!string.IsNullOrEmpty(sessionTicketArg))
                {
                    connSpec.SessionTicket = sessionTicketArg;
                }

                string locale = vpxClientUrl.QueryString["locale"];
                if (!string.IsNullOrEmpty(locale))
                {
                    connSpec.Locale = locale;
                }

                string thumbprintArg = vpxClientUrl.QueryString["thumbprint"];
                if (!string.IsNullOrEmpty(thumbprintArg))
                {
                    // The thumbprint is converted with ToNETThumbprint and added to the
                    // validator's list, which StartUp passes to the launcher.
                    string thumbprint = SSLHelper.ToNETThumbprint(thumbprintArg);
                    validator.Thumbprints.Add(thumbprint);
                }
            }
        }
        
		private bool CanAutoLogin
		{
			get
			{
				// Because && binds tighter than ||, this needs a server name plus one of:
				// passthrough auth, a user name with a non-null password, or a session ticket. For
				// example, server "vc1" with only a ticket gives true, while "vc1" with a user
				// name and a null password gives false.
				return
					!string.IsNullOrEmpty(_connSpec.ServerName) && (
					  (_connSpec.UsePassthroughAuth || !string.IsNullOrEmpty(_connSpec.UserName) && _connSpec.Password != null)
					  || !string.IsNullOrEmpty(_connSpec.SessionTicket));
			}
		}

		/// <summary>
		/// This gets called when a user clicks the connect button
		/// </summary>
		private void OnConnect(object sender, EventArgs args)
		{
			// clear the collected clients.xml list, in case the last attempt was cancelled
			_listClientXml.Clear();

			// The form's current spec replaces the stored one, so edits made in the form take
			// effect for this attempt.
			_connSpec = _connectForm.ConnectionSpec;

			if (string.IsNullOrEmpty(_connSpec.ServerName))
            {
                _connectForm.DisplayErrorStatus();
				LoginDialogs.ShowErrorMessage(Resources.FormVpxConnect_ServerName_Required);
			}
            else
			{
				// Without complete auto-login data a user name is still required. A user name with
				// a null password passes this check.
				if (!CanAutoLogin)
				{
					if (string.IsNullOrEmpty(_connSpec.UserName))
					{
						_connectForm.DisplayErrorStatus();
						LoginDialogs.ShowErrorMessage(Resources.FormVpxConnect_UserName_Required);
						return;
					}
				}

				_sslHandler.SslSucceeded = true;

				ClientsXmlLoader loader = new ClientsXmlLoader(
					_connSpec.ServerName, _connSpec.Protocol, _connSpec.Port, _sslHandler);
				loader.DownloadAsyncCompleted +=
					new NotifyHandler<ClientsXmlLoader>(OnLoginHostClientXmlDownloaded);
				// Expected hosts are set to the login server's active URL before the download,
				// because the loader's SSL handling goes through this same handler.
				_sslHandler.SetExpectedHosts(new string[] { _connSpec.ActiveUrl.ToString() });
				loader.DownloadAsync();
			}
		}

		/// <summary>
		/// The ClientXml file has been loaded, every step below requires that this work was successful.
		/// </summary>
		private void OnLoginHostClientXmlDownloaded(ClientsXmlLoader loader)
		{
			// A download that finishes after this instance was cancelled or replaced is ignored.
			if (_cancelled)
			{
				return;
			}

			if (loader.Exception == null)
            {
				ClientsXml clientXml = loader.Result;
                
				try
				{
					// inform the user that we're going to be insecure and ask if they want to continue
					bool continueLogin = ConfirmInsecureConnection(clientXml.URL, _connSpec.ServerName);

					// abort the login if the user does not agree
					if (!continueLogin)
                    {
                        _connectForm.DisplayErrorStatus();
						return;                        
                    }

					// probably not been modified, but oh well...
					UpdateServerInfo(clientXml, _connSpec);

					// check if we're a legacy client (VIC 2.5 or 3.0 clients)
					bool isLegacyClient = IsLegacyClient(clientXml, _commandLine);
					// The legacy launcher takes over completely, and the document is neither added
					// to the list nor saved.
					if (isLegacyClient)
					{
						LegacyLauncher.StartClient(_connectForm, clientXml, _connSpec);
						return;
					}

					// OnConnect cleared the list, so the upgrade check below covers just this
					// document.
					_listClientXml.Add(clientXml);
					clientXml.Save();

					// do the upgrade check
					List<ClientsXml> upgradeableClientXmls = UpgradeManager.CheckForUpgrades(_listClientXml);

					// there are items to be upgraded
					if (upgradeableClientXmls.Count > 0)
					{
						// The upgrade takes over and no client is started.
						UpgradeManager.Upgrade(_connectForm, upgradeableClientXmls);
						return;
                    }

					// These clients start right away, without linked-server discovery or the
					// federation cache.
					if (clientXml.IsVI3Client)
                    {
                        StartUp(RunMode.RunNormally);
                        return;
                    }

					// do we have a federation saved?
					Federation federationFetched = Federation.FetchIfFederationExists(clientXml);
					RunMode runMode;
					// A cached federation is deleted whether or not it is used. If any cached
					// document needs an upgrade, the client runs in RunOrGetMultiVCInfo mode.
					// Otherwise the cached list replaces the collected one and the client runs
					// normally.
					if (federationFetched != null)
                    {
                    	// Delete existing cache so that we never use existing data
                        federationFetched.Delete();

						upgradeableClientXmls = UpgradeManager.CheckForUpgrades(federationFetched.ListClientXml);
						if (upgradeableClientXmls.Count > 0)
                        {
                            runMode = RunMode.RunOrGetMultiVCInfo;
                        }
                        else
						{
							_listClientXml = federationFetched.ListClientXml;
						    if (IsUnsupportedEnvironment(_listClientXml))
						    {
						        ShowUnsupportedEnvironmentWarning();
						    }
						    runMode = RunMode.RunNormally;
						}
					}
                    else
                    {
                        // With no cached federation the client is asked to run or gather
                        // multi-server information.
                        runMode = RunMode.RunOrGetMultiVCInfo;
                    }

					StartUp(runMode);
                }
                catch
                {
                    // The error status is shown before rethrowing so the form leaves the wait
                    // state.
                    _connectForm.DisplayErrorStatus();
                    throw;
                }
            }
            else
            {
                Exception exception = loader.Exception;

                Log.Trace("Error retrieving clients.xml", exception);
                _connectForm.DisplayErrorStatus(); // make sure we're not in the wait state

                // A web error is shown with a localized reason and the server name. An XML error
                // gets a parse error message built from the server name and two resource strings.
                // Anything else goes to the generic exception dialog.
                if (exception is WebException)
                {
                    WebException webException = (WebException)exception;
                    string message = webException.Message;

					// try to localize the message if we can
					message = VirtualInfrastructure.Localization.ExceptionLocalizer.ToLoginFailedString(webException);
					LoginDialogs.ShowErrorAbortMessage(
						string.Format(Resources.FormVpxConnect_ClientXml_NetError, _connSpec.ServerName, message));
                }
                else if (exception is XmlException)
                {
                    // invalid xml in response, probably not POST-able target or wrong port
					string error = VirtualInfrastructure.Localization.ExceptionLocalizer.InsertAnyHostNameIntoMessage(_connSpec.ServerName, Resources.FormVpxConnect_ClientXml_ParseError, Resources.FormVpxConnect_ClientXml_ParseError_Host);
                    LoginDialogs.ShowErrorMessage(error);
                }
                else
                {
                    Dialogs.ShowException(exception);
                }
            }
		}

		/// <param name="url">Service base url, decide if it's secure</param>
		/// <param name="serverName">Server name, may be an IP address</param>
		/// <returns>true if secure or the user has agreed</returns>
		private bool ConfirmInsecureConnection(string url, string serverName)
        {
			DialogResult result = DialogResult.Yes;

			if (url.StartsWith("http://"))
			{
				string titleKey = "FormVpxConnect.InsecureLogin";

				string messageKey = "FormVpxConnect.InsecureConnection";
				string[] messageArgs = null;
				// The host-specific message is used only when a server name is known.
				if (!string.IsNullOrEmpty(serverName))
				{
					messageKey = "FormVpxConnect.InsecureConnection_Host";
					messageArgs = new string[] { serverName };
				}

				string remember = "FormVpxConnect.RememberLoginPreference";
				result = DialogBox.ShowDialog(MessageBoxIcon.Asterisk, MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button2, titleKey, url, null, messageKey, messageArgs, true, remember, DialogResult.None);
			}

			// No, or any other non-Yes result, shows a login-aborted error and makes the caller
			// stop the login.
			if(result != DialogResult.Yes )
			{
				string title = "FormVpxConnect.LoginAbortedTitle";
				
				string message = "FormVpxConnect.LoginAborted";
				
				DialogBox.ShowError(message, null, title, null);
				
				_connectForm.DisplayErrorStatus();
				return false;
			}

			return true;
        }

		/// <summary>
		/// Try to determine the explicitly login URL if still not known
		/// </summary>
		/// <param name="clientXml">the cxml which we downloaded, from which we'll parse the url</param>
		/// <param name="connSpec"></param>
		private static void UpdateServerInfo(ClientsXml clientXml, ConnectionSpec connSpec)
		{
			// Any failure, such as an unparsable URL, is swallowed and ServerInfo stays as it was.
			try
			{
				// the clientXml is coming from this URL, at least as well as we can be sure.
				Uri uri = new Uri(clientXml.URL);
				ServerInfo serverInfo = connSpec.ServerInfo;
				serverInfo.Protocol = uri.Scheme;
				serverInfo.Port = uri.Port;
				connSpec.ServerInfo = serverInfo;
			}
			catch (Exception) // no update, because actual connect will probably fail too
			{
			}
		}

		private static bool IsLegacyClient(ClientsXml clientXml, CommandLine commandLine)
        {
            return clientXml.IsLegacyClient;
        }
        
        private void StartUp(RunMode runMode)
        {
            LaunchArgs launchArgs = new LaunchArgs();

            launchArgs.LogFileName = _logFileName;
            launchArgs.Thumbprints = _validator.Thumbprints;
            // The newest client is picked across every document collected for this attempt.
            launchArgs.ClientDescriptor = DeploymentScout.GetNewestClient(_listClientXml);
			launchArgs.ConnSpec = _connSpec;
            
			_launcher = new Launcher(launchArgs);
			_launcher.CreateThreadCallback = CreateThreadCallback;
			_launcher.ClientExit += OnClientExit;
			_launcher.LoginEvent += OnLoginEvent;
            
			// On failure the launcher reference is dropped so that OnCancel does not try to cancel
			// it.
			bool success = _launcher.StartClient(runMode);
			if (!success)
			{
				_launcher = null;
				_connectForm.DisplayErrorStatus();
			}
        }

		private void OnClientExit(object sender, ClientExitEventArgs args)
        {
			// Cleared first so that a later Cancel does not call Cancel on a launcher whose client
			// has already exited.
			_launcher = null;

            if (_cancelled)
            {
				return;
            }
            
            VICRunResult runResult = args.RunResult;

            try
            {
                // A positive exit code counts as an error, and zero or below as success. On
                // success, a non-null list of linked server URLs starts downloading their
                // clients.xml.
                if (runResult.ExitCode > 0)
                {
                    _connectForm.DisplayErrorStatus();
                }
                else
                {
                    if (runResult.LinkedVcUrlList != null)
                    {
                        BeginGetLinkedVCClientsXml(runResult.LinkedVcUrlList);
                    }
                    else
                    {
                        _connectForm.DisplayNormalStatus();
                    }
                }
			}
			catch (Exception e)
            {
                Log.Trace("Error occurred in OnClientExit", e);
            }
            finally
			{
				// This runs on every path. A hidden form, as after "Successful", is disposed once
				// the client exits.
				if (!(_connectForm.Visible))
				{
					Log.Trace("Launcher Exit...");
					_connectForm.Dispose();
				}
			}
        }

		private void BeginGetLinkedVCClientsXml(IList<string> linkedVc)
        {
			// A null or empty list does nothing, leaving the form's status as it is.
			if (linkedVc == null || linkedVc.Count == 0)
			{
				return;
			}

			MultiDownloader multiDownloader = new MultiDownloader(_sslHandler);
			multiDownloader.DownloadedAsyncCompleted += OnGotLinkedVCClientsXml;
			// Expected hosts are replaced by the linked URLs before downloading through the shared
			// handler.
			_sslHandler.SetExpectedHosts(linkedVc);
			multiDownloader.DownloadAsync(linkedVc);
        }

		private void OnGotLinkedVCClientsXml(List<ClientsXml> listClientXml)
        {
            if (_cancelled)
            {
				return;
            }

			// Linked documents are appended to the login host's. A set mixing versions starting
			// "4" and "5" triggers a warning but does not stop the login.
			_listClientXml.AddRange(listClientXml);
            if (IsUnsupportedEnvironment(_listClientXml))
            {
                ShowUnsupportedEnvironmentWarning();
            }
            // When Create returns null, nothing is cached and the client still starts normally.
            // With upgrades pending, the federation is saved and the upgrade runs instead of
            // StartUp.
            Federation federation = Federation.Create(_listClientXml);
            if (federation != null)
            {
                List<ClientsXml> upgradeableClientXmls = UpgradeManager.CheckForUpgrades(federation.ListClientXml);
                if (upgradeableClientXmls.Count > 0)
                {
                    // restart login sequence
                    UpgradeManager.Upgrade(_connectForm, upgradeableClientXmls);
                    federation.Save();
                    return;
                }

                // at this point, we know upgradeableClientXmls.Count == 0
                // so no upgrade check is needed:
                federation.Save();
            }
            StartUp(RunMode.RunNormally);
        }
        
        /// <summary>
        /// Returns true only when versions starting with "4" and with "5" both appear; other
        /// leading characters are ignored. For example, "4.1" and "5.0" give true, while "5.0" and
        /// "5.1" give false.
        /// </summary>
        private static bool IsUnsupportedEnvironment(List<ClientsXml> clientsXmls)
        {
            bool seenVersion5 = false;
            bool seenVersion4 = false;
            foreach (ClientsXml cxml in clientsXmls)
            {
                if (cxml.ExpectedClientVersion.StartsWith("4", StringComparison.Ordinal))
                {
                    seenVersion4 = true;
                }
                else if (cxml.ExpectedClientVersion.StartsWith("5", StringComparison.Ordinal))
                {
                    seenVersion5 = true;
                }
            }
            return seenVersion4 && seenVersion5;
        }
        
        private static void ShowUnsupportedEnvironmentWarning()
        {
            DialogBox.ShowWarning(MessageBoxButtons.OK, MessageBoxDefaultButton.Button1, "FormVpxConnect.UnsupportedEnvironment");
        }

		/// <summary>
		/// Starts a background thread to refresh the federation clientXml document.
		/// This will hopefully speed up the next login when using the same federation cache.
		/// </summary>
		private void RefreshFederationDataInBackground(string[] linkedVc)
        {
			if (linkedVc == null || linkedVc.Length == 0)
			{
				return;
			}

			// Expected hosts are set on the calling thread before queuing. The worker downloads
			// synchronously, saves the federation cache and logs any exception, without touching
			// _listClientXml or the form.
			_sslHandler.SetExpectedHosts(linkedVc);
			ThreadPool.QueueUserWorkItem(delegate(Object obj)
            {
				try
				{
					List<ClientsXml> listClientXml = new MultiDownloader(_sslHandler).Download(linkedVc);
					Federation federation = Federation.Create(listClientXml);
                    if (federation != null)
                    {
                        federation.Save();
                    }
                }
                catch (Exception e)
                {
                    Log.Trace(e);
                }
            } );

		}

        private void OnCancel(object sender, EventArgs args)
		{
            // The replacement is created first so that the form's buttons reach a fresh instance
            // while this one cancels its own launcher.
            CancelAndRecreate();
		    try
		    {
                // The ticket is cleared on both the form and the shared spec so that a cancelled
                // ticket is not reused on the next connect.
                _connectForm.SessionTicket = null;
			    _connSpec.SessionTicket = null;
                if (_launcher != null)
                {
                    // The form shows wait-no-cancel status while Cancel runs, then returns to
                    // normal status.
                    _connectForm.DisplayWaitNoCancelStatus();
                    _launcher.Cancel();
                }
                _connectForm.DisplayNormalStatus();
		    }
		    catch (Exception ex)
		    {
		        Dialogs.ShowException(ex);
		    }
		}

		private void OnLoginEvent(string message, object[] args)
		{
			if (_cancelled)
			{
				return;
			}
			
            FormVpxConnect launcherForm = _connectForm;

			if (args == null)
			{
				// Null args are replaced with an empty array so the Length checks below are safe.
				args = new object[0];
			}

			// Any message other than these three retires this instance before it is handled, so
			// the next Connect click starts from a fresh instance. The handling below still runs
			// here, and changes to _connSpec are seen by the replacement, which holds the same
			// object.
			if (message != "Status" && message != "DownloadLinkedVc" && message != "Successful")
			{
				CancelAndRecreate();
			}

			switch (message)
			{
				case "DownloadLinkedVc":
					// Only a string array starts the background refresh; any other argument is
					// ignored.
					string[] linkedVc = args as string[];
					if (linkedVc != null)
					{
						RefreshFederationDataInBackground(linkedVc);
					}
					break;
				case "Status":
					if (args.Length > 0)
					{
						string status = args[0] as string;
						if (!string.IsNullOrEmpty(status))
						{
							launcherForm.StatusText = status;
						}
					}
					break;
				case "Successful":
					// The form is hidden with DialogResult OK and the password is cleared from the
					// spec. This instance stays attached, so its ClientExit can still follow up on
					// linked servers.
					launcherForm.DisplayNormalStatus();
					launcherForm.DialogResult = DialogResult.OK;
					launcherForm.Hide();
                    _connSpec.ClearPassword();
					break;
				case "Cancelled":
					launcherForm.DisplayNormalStatus();
					break;
				case "InvalidLogin":
					{
						if (args.Length > 0)
						{
							Log.Trace(args[0] as Exception);
						}
						launcherForm.DisplayErrorStatus();
						break;
					}
				case "Failed":
					{
						if (args.Length > 0)
						{
							Log.Trace(args[0] as Exception);
						}
						launcherForm.DisplayErrorStatus();
					}
					break;
				case "Relogin":
                    launcherForm.DisplayNormalStatus();
                    ShowConnectForm();
					break;
				case "Newlogin":
                    {                        
						// No argument gives an empty string, and a non-string argument gives null,
						// which ?? turns into "". ShowConnectForm then copies the shared spec into
						// the form if it is hidden.
						string serverName = args.Length == 0 ? string.Empty : args[0] as string;
						_connSpec.ServerInfo = new ServerInfo(serverName ?? "");

                        launcherForm.DisplayNormalStatus();
                        ShowConnectForm();
					}
                    break;
			}

			// unconditionally clear out these variables in case they contain state
			// that is no longer valid (this could cause us to skip the need for 
			// a new login attempt if something changes)
			switch (message)
			{
				case "Successful":
				case "Cancelled":
				case "InvalidLogin":
				case "Failed":
					// Terminal outcomes clear the ticket in both places, while Status,
					// DownloadLinkedVc, Relogin and Newlogin keep it.
					_connSpec.SessionTicket = null;
					launcherForm.SessionTicket = null;
					break;
			}
		}
        
    }
}
