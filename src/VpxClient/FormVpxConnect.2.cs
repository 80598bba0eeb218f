using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using VpxClient.Common;
using VpxClient.Localization;
using VpxClient.Login;
using VpxClient.Util;
using VirtualInfrastructure.Utils;
using VpxClient.Win32;
using System.Security.Principal;
using VpxClientCommon.Util;

namespace VpxClient
{
   /// <summary>
   /// Sign-in dialog that collects server, user and password or the current Windows identity, plus
   /// a locale. Owners hook ConnectClicked, CancelClicked and HostNameChanged, then drive the
   /// status display through the Display*Status methods.
   /// </summary>
   public class FormVpxConnect : Form
   {
      // These are used to show HTML help
      private const string INTERNAL_HELP_FOLDER = "VIC51";
      private const string HELP_SUBDIR = "\\Help";
      /// <summary>
      /// Its presence under HKLM, with a non-empty InstalledVersion value, makes OnLoad prefill the
      /// local-host entry when no recent servers exist.
      /// </summary>
      private static string REGKEY_VC_SERVER = "SOFTWARE\\EvteTo, Inc.\\EvteTo VirtualCenter";

      private System.Windows.Forms.Button btnConnect;
      private System.ComponentModel.IContainer components;
      private System.Windows.Forms.Button m_cancel;
      private System.Windows.Forms.MainMenu debugMenu;
      private ServerCombo comboHost;
      private SecuredTextBox textPassword;
      private System.Windows.Forms.TextBox textUsername;
      private System.Windows.Forms.Label mStatus;
      private VpxClientCommon.ImageAnimator mWait;
      private System.Windows.Forms.PictureBox mError;
      private System.Windows.Forms.Label staticPassword;
      private System.Windows.Forms.Label staticUsername;
      private System.Windows.Forms.Label staticServer;
      private Panel mPanelBanner;
      private Button mHelpButton;
      private Label mLabelCapsLock;
      private StatusBar mStatusBar;
      private PictureBox pictureBox1;

      //to help with locale support
      private Label staticLocale;
      private ComboBox comboLocale;
      private bool mCapsKeyOn = false;
      private CancelOption _cancelMode = CancelOption.Close;
      private string _localeValue = null;

      #region check out button
      private CheckBox checkUsePassthrough;
      private Label staticPrompt;
      private EventHandler mHostNameChangedHandler;
      // For using program credentials
      private List<string> mPassthruConns = new List<string>();
      private bool mCommandLinePassthroughApplies = false;
      #endregion

      public EventHandler ConnectClicked;
      public EventHandler CancelClicked;

      public string SessionTicket
      {
         get { return mSessionTicket; }
         set { mSessionTicket = value; }
      }

      public FormVpxConnect()
      {
         //
         // Required for Windows Form Designer support
         //
         InitializeComponent();
      }

      public void InitializeDialogSettings(string locale)
      {
         _localeValue = locale;
         pictureBox1.BackgroundImage = (Bitmap)Images.Misc_LoginSplash;
         mWait.Image = Images.Misc_Spinner;
         this.Text = Resources.EvteTo_Version_ProductName;
         AcceptButton = btnConnect;
         CancelButton = m_cancel;

         // Hosts listed here get the pass-through box checked automatically whenever the server
         // text matches one of them exactly.
         mPassthruConns.AddRange(RegistrySettings.PassthroughServers);

         foreach (string sName in RegistrySettings.RecentConnections)
         {
            comboHost.Items.Add(sName);
         }

         // Subscribed after the recent list is filled, so the Items.Add calls above do not run the
         // pass-through sync.
         comboHost.TextChanged += new EventHandler(OnHostComboTextChanged);
         // Stays disabled until LocaleList supplies more than one choice.
         comboLocale.Enabled = false;
         if (!string.IsNullOrEmpty(_localeValue))
         {
            comboLocale.Text = _localeValue;
         }

         checkUsePassthrough.CheckedChanged += new EventHandler(OnUsePassthroughCheckedChanged);
      }

      #region Generic WCM Passthrough-Related Methods
      // Sequence of events:
      // A check occurs that sets the below checkbox to checked.
      // This checkbox is passed UsePassthroughAuth to all subfunctions called in the login process, which actually DOES
      // the attempt at passthrough.
      private void OnUsePassthroughCheckedChanged(object sender, EventArgs e)
      {
         // A manual toggle cancels any pass-through request that came from a supplied
         // ConnectionSpec.
         mCommandLinePassthroughApplies = false;
         // This code is always executed as a result of someone clicking the "try to connect using WCM" checkbox, which
         // means that by checking it, we request we use WCM (which hopefully in the new model means that if it fails, we
         // fall back to asking for credentials in a popup) or by unchecking it, make it known that we want to be prompted for
         // credentials every time.
         // Given this, enter the following sequence of events:
         // Set the fields to not have input
         // Clear the contents
         InitPassthroughControlStates(true, !checkUsePassthrough.Checked);
      }

      private void InitPassthroughControlStates(bool clearFields, bool enableFields)
      {
         bool usePassthrough = checkUsePassthrough.Checked;

         string vcHostName = comboHost.Text;

         textPassword.Enabled = enableFields;
         textUsername.Enabled = enableFields;

         if (clearFields)
         {
            // Clearing runs before the identity is filled in below, so a checked box always ends
            // with the Windows name, never with typed text.
            textPassword.SecureText = null;
            textUsername.Text = null;
         }

         // If checkbox selected, put in the current user's username & add the host as usable with WCM
         if (usePassthrough)
         {
            if (!mPassthruConns.Contains(vcHostName))
            {
               mPassthruConns.Add(vcHostName);
            }

            // Once checked, the username/password fields are uneditable, therefore we fill the text area
            // with the current Windows user.
            textUsername.Text = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
         }
         // Else make sure it is NOT in the passthrough list
         else
         {
            if (mPassthruConns.Contains(vcHostName))
            {
               mPassthruConns.Remove(vcHostName);
            }
         }
      }

      private void OnHostComboTextChanged(object sender, EventArgs e)
      {
         if (mHostNameChangedHandler != null)
         {
            mHostNameChangedHandler(this, null);
         }

         // Short circuit to apply the command line passthrough for the default server debug has entered.
         if (mCommandLinePassthroughApplies)
         {
            // Briefly checking the box fires OnUsePassthroughCheckedChanged, which clears the flag
            // and adds the host to mPassthruConns. The line after that then keeps it checked for
            // this host.
            checkUsePassthrough.Checked = true;
            mCommandLinePassthroughApplies = false;
         }

         // Exact string match: "esx01" and "esx01:8443" are separate entries.
         checkUsePassthrough.Checked = mPassthruConns.Contains(comboHost.Text);
      }
      #endregion

      public string[] LocaleList
      {
         get
         {
            object src = comboLocale.DataSource;
            if (src is string[])
               return (string[])src;
            return new string[0];
         }
         set
         {
            // Detached first so that rebinding DataSource and setting Text below do not write
            // LastLocale back to the registry.
            comboLocale.SelectedIndexChanged -= ComboLocale_SelectedIndexChanged;
            string[] _locales = value;
            comboLocale.DataSource = _locales;

            // A null value throws here; an empty array only disables the combo.
            comboLocale.Enabled = (_locales.Length > 1);

            if (value.Length > 0)
            {
               if (string.IsNullOrEmpty(_localeValue))
               {
                  // With no explicit locale, the last locale saved in the registry is preselected.
                  _localeValue = RegistrySettings.LastLocale;
               }
               if (!string.IsNullOrEmpty(_localeValue))
               {
                  comboLocale.Text = _localeValue;
               }
            }
            // Pumps pending messages so selection events raised by the rebinding are handled while
            // the handler is still detached.
            Application.DoEvents();
            // The handler is reattached only when the user can actually pick, which means more
            // than one locale.
            if (comboLocale.Enabled)
               comboLocale.SelectedIndexChanged += ComboLocale_SelectedIndexChanged;
         }
      }

      /// <summary>
      /// Also true for a pass-through request from a supplied spec that the host-change sync has
      /// not yet applied.
      /// </summary>
      public bool UserRequestedPassthrough
      {
         get { return checkUsePassthrough.Checked || mCommandLinePassthroughApplies; }
      }

      void ComboLocale_SelectedIndexChanged(object sender, EventArgs e)
      {
         if (comboLocale.Text.Length > 0)
         {
            _localeValue = comboLocale.Text;
            RegistrySettings.LastLocale = _localeValue;
         }
      }

      /// <summary>
      /// Synchronized accessors lock the instance while the delegate is combined.
      /// </summary>
      public event EventHandler HostNameChanged
      {
         [MethodImpl(MethodImplOptions.Synchronized)]
         add
         {
            mHostNameChangedHandler += value;
         }

         [MethodImpl(MethodImplOptions.Synchronized)]
         remove
         {
            mHostNameChangedHandler -= value;
         }
      }

      /// <summary>
      /// Built fresh on each read. Password is the live SecureString from the text box, not a copy
      /// made here.
      /// </summary>
      public ConnectionSpec ConnectionSpec
      {
         get
         {
            ServerInfo serverInfo = new ServerInfo(ServerName);
            ConnectionSpec c = new ConnectionSpec();
            c.Password = Password;
            c.UserName = UserName;
            c.ServerInfo = serverInfo;
            if (!string.IsNullOrEmpty(_localeValue))
            {
               c.Locale = _localeValue;
            }
            c.UsePassthroughAuth = UserRequestedPassthrough;
            c.SessionTicket = mSessionTicket;
            return c;
         }
         set
         {
            // Stored before ServerName is assigned at the end, so the host-change event it raises
            // can apply pass-through.
            mCommandLinePassthroughApplies = value.UsePassthroughAuth;
            Password = value.Password;
            UserName = value.UserName;
            mSessionTicket = value.SessionTicket;
            if (value.ActiveUrl != null)
            {
               // if we got here via the command line it translates an input of "server.example"
               // to the url "https://server.example/sdk" which screws up comparing with the original input.
               // So take the values from the url and reconstruct the name as the user had input it.
               Uri url = value.ActiveUrl;
               string name = url.Host;
               if (url.Scheme != Uri.UriSchemeHttps)
               {
                  // add the protocol
                  name = url.Scheme + "://" + name;
               }
               if (!url.IsDefaultPort)
               {
                  // add the port
                  name += ":" + url.Port;
               }
               // The pass-through choice moves to the rebuilt name: it is added if the current
               // name had it, otherwise the rebuilt name is removed from the list. Both lists are
               // then saved.
               if (name != ServerName)
               {
                  bool nameContains = mPassthruConns.Contains(name);
                  if (mPassthruConns.Contains(ServerName) && !nameContains)
                  {
                     mPassthruConns.Add(name);
                  }
                  else
                  {
                     if (nameContains)
                        mPassthruConns.Remove(name);
                  }
                  SaveHostname();
               }

               // ServerName setter adds the name to the recent list if it is missing and selects
               // it.
               ServerName = name;
            }
         }
      }

      public string StatusText
      {
         get { return mStatus.Text; }
         set { mStatus.Text = value; }
      }

      private string ServerName
      {
         get { return comboHost.Text; }
         set
         {
            comboHost.Text = value;

            if (!string.IsNullOrEmpty(value))
            {
               int index = comboHost.Items.IndexOf(value);
               if (index == -1)
               {
                  index = comboHost.Items.Add(value);
               }

               comboHost.SelectedIndex = index;
            }
         }
      }

      private string UserName
      {
         // Trimmed on read only; the text box keeps any surrounding spaces.
         get { return textUsername.Text.Trim(); }
         set
         {
            textUsername.Text = value;
            textUsername.Refresh();
         }
      }

      private SecureString Password
      {
         get { return textPassword.SecureText; }
         set { textPassword.SecureText = value; }
      }

      /// <summary>
      /// The current host goes first, followed by the other items in combo order without duplicates
      /// of it. For example, typing "b" with items [a,b] saves [b,a].
      /// </summary>
      public void SaveHostname()
      {
         List<string> recents = new List<string>(comboHost.Items.Count);
         string host = comboHost.Text;
         recents.Add(host);
         // Note that we don't clear the registry, we just re-insert the hostnames.
         // Fortunately this data is never removed, unless someone purges the value.
         foreach (string s in comboHost.Items)
         {
            if (s != host)
               recents.Add(s);
         }
         RegistrySettings.RecentConnections = recents;
         RegistrySettings.PassthroughServers = mPassthruConns;
      }

      protected override void Dispose(bool disposing)
      {
         if (disposing)
         {
            if (components != null)
            {
               components.Dispose();
            }
         }

         base.Dispose(disposing);
      }

      #region Windows Form Designer generated code

      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
         this.components = new System.ComponentModel.Container();
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormVpxConnect));
         this.btnConnect = new System.Windows.Forms.Button();
         this.m_cancel = new System.Windows.Forms.Button();
         this.debugMenu = new System.Windows.Forms.MainMenu(this.components);
         this.mStatus = new System.Windows.Forms.Label();
         this.staticPassword = new System.Windows.Forms.Label();
         this.staticUsername = new System.Windows.Forms.Label();
         this.staticServer = new System.Windows.Forms.Label();
         this.textPassword = new VpxClient.SecuredTextBox();
         this.textUsername = new System.Windows.Forms.TextBox();
         this.mError = new System.Windows.Forms.PictureBox();
         this.mStatusBar = new System.Windows.Forms.StatusBar();
         this.mPanelBanner = new System.Windows.Forms.Panel();
         this.pictureBox1 = new System.Windows.Forms.PictureBox();
         this.mHelpButton = new System.Windows.Forms.Button();
         this.mLabelCapsLock = new System.Windows.Forms.Label();
         this.staticLocale = new System.Windows.Forms.Label();
         this.comboLocale = new System.Windows.Forms.ComboBox();
         this.staticPrompt = new System.Windows.Forms.Label();
         this.mWait = new VpxClientCommon.ImageAnimator();
         this.comboHost = new VpxClient.ServerCombo(this.components);
         this.checkUsePassthrough = new System.Windows.Forms.CheckBox();
         ((System.ComponentModel.ISupportInitialize)(this.mError)).BeginInit();
         this.mPanelBanner.SuspendLayout();
         ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
         this.SuspendLayout();
         // 
         // btnConnect
         // 
         resources.ApplyResources(this.btnConnect, "btnConnect");
         this.btnConnect.Name = "btnConnect";
         this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
         // 
         // m_cancel
         // 
         resources.ApplyResources(this.m_cancel, "m_cancel");
         this.m_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
         this.m_cancel.Name = "m_cancel";
         this.m_cancel.Click += new System.EventHandler(this.m_cancel_Click);
         // 
         // mStatus
         // 
         resources.ApplyResources(this.mStatus, "mStatus");
         this.mStatus.Name = "mStatus";
         // 
         // staticPassword
         // 
         resources.ApplyResources(this.staticPassword, "staticPassword");
         this.staticPassword.Name = "staticPassword";
         // 
         // staticUsername
         // 
         resources.ApplyResources(this.staticUsername, "staticUsername");
         this.staticUsername.Name = "staticUsername";
         // 
         // staticServer
         // 
         resources.ApplyResources(this.staticServer, "staticServer");
         this.staticServer.Name = "staticServer";
         // 
         // textPassword
         // 
         resources.ApplyResources(this.textPassword, "textPassword");
         this.textPassword.Name = "textPassword";
         this.textPassword.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textPassword_KeyDown);
         this.textPassword.Leave += new System.EventHandler(this.textPassword_Leave);
         this.textPassword.Enter += new System.EventHandler(this.textPassword_Enter);
         // 
         // textUsername
         // 
         resources.ApplyResources(this.textUsername, "textUsername");
         this.textUsername.Name = "textUsername";
         this.textUsername.TextChanged += new System.EventHandler(this.textUsername_TextChanged);
         // 
         // mError
         // 
         resources.ApplyResources(this.mError, "mError");
         this.mError.Name = "mError";
         this.mError.TabStop = false;
         // 
         // mStatusBar
         // 
         resources.ApplyResources(this.mStatusBar, "mStatusBar");
         this.mStatusBar.Name = "mStatusBar";
         // 
         // mPanelBanner
         // 
         this.mPanelBanner.Controls.Add(this.pictureBox1);
         resources.ApplyResources(this.mPanelBanner, "mPanelBanner");
         this.mPanelBanner.Name = "mPanelBanner";
         // 
         // pictureBox1
         // 
         resources.ApplyResources(this.pictureBox1, "pictureBox1");
         this.pictureBox1.InitialImage = null;
         this.pictureBox1.Name = "pictureBox1";
         this.pictureBox1.TabStop = false;
         // 
         // mHelpButton
         // 
         resources.ApplyResources(this.mHelpButton, "mHelpButton");
         this.mHelpButton.Name = "mHelpButton";
         this.mHelpButton.Click += new System.EventHandler(this.mHelpButton_Click);
         // 
         // mLabelCapsLock
         // 
         resources.ApplyResources(this.mLabelCapsLock, "mLabelCapsLock");
         this.mLabelCapsLock.Name = "mLabelCapsLock";
         // 
         // staticLocale
         // 
         resources.ApplyResources(this.staticLocale, "staticLocale");
         this.staticLocale.Name = "staticLocale";
         // 
         // comboLocale
         // 
         this.comboLocale.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
         resources.ApplyResources(this.comboLocale, "comboLocale");
         this.comboLocale.Name = "comboLocale";
         // 
         // staticPrompt
         // 
         resources.ApplyResources(this.staticPrompt, "staticPrompt");
         this.staticPrompt.MaximumSize = new System.Drawing.Size(385, 0);
         this.staticPrompt.Name = "staticPrompt";
         // 
         // mWait
         // 
         resources.ApplyResources(this.mWait, "mWait");
         this.mWait.DitherOffset = 1;
         this.mWait.FrameWidth = 16;
         this.mWait.Image = null;
         this.mWait.Name = "mWait";
         this.mWait.NumFrames = 7;
         this.mWait.TimerInterval = 100;
         // 
         // comboHost
         // 
         this.comboHost.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
         this.comboHost.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
         resources.ApplyResources(this.comboHost, "comboHost");
         this.comboHost.Name = "comboHost";
         // 
         // checkUsePassthrough
         // 
         resources.ApplyResources(this.checkUsePassthrough, "checkUsePassthrough");
         this.checkUsePassthrough.Name = "checkUsePassthrough";
         this.checkUsePassthrough.UseVisualStyleBackColor = true;
         // 
         // FormVpxConnect
         // 
         resources.ApplyResources(this, "$this");
         this.Controls.Add(this.checkUsePassthrough);
         this.Controls.Add(this.staticPrompt);
         this.Controls.Add(this.comboLocale);
         this.Controls.Add(this.staticLocale);
         this.Controls.Add(this.mHelpButton);
         this.Controls.Add(this.mPanelBanner);
         this.Controls.Add(this.mWait);
         this.Controls.Add(this.mStatusBar);
         this.Controls.Add(this.m_cancel);
         this.Controls.Add(this.btnConnect);
         this.Controls.Add(this.mStatus);
         this.Controls.Add(this.staticPassword);
         this.Controls.Add(this.staticUsername);
         this.Controls.Add(this.comboHost);
         this.Controls.Add(this.textPassword);
         this.Controls.Add(this.textUsername);
         this.Controls.Add(this.mError);
         this.Controls.Add(this.mLabelCapsLock);
         this.Controls.Add(this.staticServer);
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
         this.MaximizeBox = false;
         this.Menu = this.debugMenu;
         this.MinimizeBox = false;
         this.Name = "FormVpxConnect";
         this.Shown += new System.EventHandler(this.FormVpxConnect_Shown);
         ((System.ComponentModel.ISupportInitialize)(this.mError)).EndInit();
         this.mPanelBanner.ResumeLayout(false);
         ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
         this.ResumeLayout(false);
         this.PerformLayout();

      }

      private void FormVpxConnect_Shown(object sender, EventArgs e)
      {
         // Returning users with saved hosts start in the user name field; first-time users start
         // in the server field.
         ActiveControl = comboHost.Items.Count > 0 ? textUsername : (Control)comboHost;
      }
      #endregion

      private void btnConnect_Click(object sender, System.EventArgs e)
      {
         // Invalid server text stops the connect before anything is saved or raised.
         if (!ValidateUserInput()) { return; }

         // Display waiting message animation on screen.
         DisplayWaitStatus();
         StatusText = Resources.FormVpxConnect_Connecting;
                  
         if (! String.IsNullOrEmpty(ServerName))
         {
            // Saved before ConnectClicked, so the host is remembered even if the connection fails.
            SaveHostname();
         }


         if (ConnectClicked != null)
         {
            ConnectClicked(this, e);
         }
      }

      private bool ValidateUserInput()
      {
         if (!ServerInfo.Validate(comboHost.Text))
         {
            LoginDialogs.ShowErrorMessage(Resources.FormVpxConnect_InvalidServer);
            ActiveControl = comboHost;
            return false;
         }

         return true;
      }

      private void m_cancel_Click(object sender, EventArgs e)
      {
         // In Close mode the form disposes itself. In Cancel mode, set while a connect is running,
         // the owner is told to abort through the event.
         if (CancelMode == CancelOption.Close)
         {
            Dispose();
         }
         else
         {
            // We use this to disconnect. simpler to do so than through the object, because of
            // thread confusion.
            if (CancelClicked != null)
            {
               CancelClicked(this, e);
            }
         }
      }

      /// <summary>
      /// Shows the HTML help file, localized where possible, with the
      /// application registered for its file extension.
      /// </summary>
      /// <param name="helpFileName"></param>
      /// <param name="topicID"></param>
      public void ShowHTMLHelp(string helpFileName, string topicID)
      {
         string HelpFile = string.Empty;
         string fileName = string.Empty;

         // get the dir for help from the client path (which puts us in restserver)
         // Then move it back a dir and append the help dir
         string executablePath = Application.ExecutablePath.Substring(0, Application.ExecutablePath.LastIndexOf(@"\"));
         // Get rid of restserver
         executablePath = executablePath.Substring(0, executablePath.LastIndexOf('\\'));

         // Form full path to help files
         executablePath = executablePath + HELP_SUBDIR;

         // Add a \ if needed between the HELP_SUBDIR & help file name
         if (!helpFileName.StartsWith(@"\"))
         {
            helpFileName = @"\" + helpFileName;
         }

         // If the help file name holds a folder of its own, that means we are using an external application,
         // therfore no localized folder.  Otherwise, we have to make sure we are in our resources folder
         if (helpFileName.LastIndexOf('\\') > 0)
         {
            fileName = helpFileName;
         }
         else
         {
            fileName = INTERNAL_HELP_FOLDER + helpFileName;
         }

         // Find the correct help options according to the culture settings, and uses that directory
         HelpFile = I18N.FindLocalizedFilePath(fileName, executablePath);

         // now get the path and file extension of the help file to be displayed.
         StringBuilder helpPathAndFile = new StringBuilder("file:///");
         helpPathAndFile.Append(HelpFile);

         if (File.Exists(HelpFile))
         {
            // Handle the topic
            if (!string.IsNullOrEmpty(topicID))
            {
               string queryTopic = "?context=vc&topic={0}&single=true";
               helpPathAndFile.Append(string.Format(queryTopic, topicID));
            }
         }
         else
         {
            // the help file is missing, so tell the user
            string missingGenericHelp = String.Format(Resources.Common_Util_GenericHelpMissing, HelpFile);
            MessageBox.Show(missingGenericHelp, Resources.Common_Util_HelpFileMissingCaption, MessageBoxButtons.OK,
                                   MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            return;
         }
         // Open with the default application for the file extension.
         InternalShowURL(helpPathAndFile.ToString().Replace('\\', '/'), helpFileName.Substring(helpFileName.LastIndexOf('.')));
      }

      private void InternalShowURL(string url, string fileExtension)
      {
         DefaultApplication.ApplicationCommandTupule helpApp = DefaultApplication.DefaultApplicationCommand(fileExtension);
         Process p = new Process();
         p.StartInfo.FileName = helpApp.ExecutablePath;
         // A registered command containing "%1" gets the URL substituted there; otherwise the URL
         // is appended.
         if (helpApp.Arguments.Contains("%1"))
         {
            p.StartInfo.Arguments = helpApp.Arguments.Replace("%1", url);
         }
         else
         {
            p.StartInfo.Arguments = helpApp.Arguments + " " + url;
         }
         p.StartInfo.UseShellExecute = false;
         // The user might not have the HTML Help application installed on his or her machine,
         // so a failure to start it is only traced.

         try
         {
            p.Start();
         }
         catch (Exception ex)
         {
            Log.Trace(ex);
         }
      }

      private static readonly string mHelpFileName = "index.html";

      private void mHelpButton_Click(object sender, EventArgs e)
      {
         ShowHTMLHelp(mHelpFileName, "IDH_LOGIN_INFO");
      }

      private void textPassword_Enter(object sender, EventArgs e)
      {
         // Check to see if caps is already on when field receives focus
         short KeyState = WinUserCall.GetKeyState((int)Keys.Capital);

         // The low-order bit of GetKeyState is the toggle state, so this detects Caps Lock left on
         // before the field took focus.
         mCapsKeyOn = Convert.ToBoolean(WinUserCall.LOWORDER(KeyState));
         if (mCapsKeyOn)
         {
            mLabelCapsLock.Visible = true;
         }
      }

      private void textPassword_Leave(object sender, EventArgs e)
      {
         mLabelCapsLock.Visible = false;
      }

      private void textPassword_KeyDown(object sender, KeyEventArgs e)
      {
         // Turn on label if Caps Lock has been pressed
         if (e.KeyCode == Keys.Capital)
         {
            // Tracked by toggling instead of re-reading the key state, so it relies on seeing
            // every Caps Lock press while focused.
            mCapsKeyOn = !mCapsKeyOn;  // Toggle contents of variable
            if (mCapsKeyOn)
            {
               mLabelCapsLock.Visible = true;
            }
            else
            {
               mLabelCapsLock.Visible = false;
            }
         }
      }

      /// <summary>
      /// If the loaded Host to connect to is empty (first time ever loaded)
      /// AND the registry editor has the VC installation key, then fill in local.
      /// Otherwise, fill in the first element of the list of hosts.
      /// </summary>
      protected override void OnLoad(EventArgs e)
      {
         base.OnLoad(e);
         // An empty host with saved entries selects the first, which is the most recent since
         // SaveHostname puts the current host first.
         if (comboHost.Text == String.Empty)
         {
            if (comboHost.Items.Count == 0)
            {
               // Check to see if a local vc instance exists
               using (RegistryKey vpxKey = Registry.LocalMachine.OpenSubKey(REGKEY_VC_SERVER))
               {
                  if (vpxKey != null)
                  {
                     string installedVersion = vpxKey.GetValue("InstalledVersion") as string;
                     // If the key exists and the non-null, enter in "localhost"
                     if (!string.IsNullOrEmpty(installedVersion))
                     {
                        comboHost.Text = Resources.FormVpxConnect_comboHost_LocalHost;
                     }
                  }
               }
            }
            else
            {
               comboHost.SelectedIndex = 0;
            }
         }
      }

      public void DisplayWaitStatus()
      {
         mWait.Start();
         mWait.Visible = true;
         mStatus.Visible = true;
         mError.Visible = false;
         EnableControls(false, true, true);
      }

      /// <summary>
      /// Shows the wait status without allowing the user to cancel
      /// </summary>
      public void DisplayWaitNoCancelStatus()
      {
         mWait.Start();
         mWait.Visible = true;
         mStatus.Visible = true;
         mError.Visible = false;
         EnableControls(false, false, true);
      }

      public void LoginFailed()
      {
         // A failed login unchecks pass-through; through the change handler that clears both
         // fields and drops this host from the saved pass-through list.
         checkUsePassthrough.Enabled = true;
         if (checkUsePassthrough.Checked)
         {
            checkUsePassthrough.Checked = false;
         }
      }

      public void DisplayErrorStatus()
      {
         mWait.Stop();
         mWait.Visible = false;
         mError.Visible = true;
         mStatus.Visible = true;
         mStatus.Text = Resources.FormVpxConnect_Error_ConnFailed;
         EnableControls(true, true, false);
         LoginFailed();
      }

      public void DisplayNormalStatus()
      {
         mWait.Stop();
         mWait.Visible = false;
         mError.Visible = false;
         mStatus.Visible = false;
         checkUsePassthrough.Enabled = true;
         EnableControls(true, true, false);
      }

      public enum CancelOption { Close, Cancel };

      public CancelOption CancelMode
      {
         get { return _cancelMode; }
      }

      /// <summary>
      /// Enables or disables the input controls together. The Cancel caption and CancelMode follow
      /// from these flags: with login enabled it reads Close, while waiting it reads Cancel. When
      /// cancelButton is false, the mode keeps its previous value.
      /// </summary>
      private void EnableControls(bool loginButton, bool cancelButton, bool waitCursor)
      {
         btnConnect.Enabled = loginButton;
         textPassword.Enabled = loginButton;
         textUsername.Enabled = loginButton;
         comboHost.Enabled = loginButton;
         if (!loginButton)
         {
            checkUsePassthrough.Enabled = false;
         }
         else
         {
            // Re-applies the pass-through rule, so the user and password fields stay disabled
            // while the box is checked.
            InitPassthroughControlStates(false, !checkUsePassthrough.Checked);
         }
         m_cancel.Enabled = cancelButton;
         if (cancelButton)
         {
            if (loginButton)
            {
               m_cancel.Text = Resources.FormVpxConnect_EnableControls_Close;
               _cancelMode = CancelOption.Close;
            }
            else
            {
               m_cancel.Text = Resources.FormVpxConnect_EnableControls_Cancel;
               _cancelMode = CancelOption.Cancel;
            }
         }
         if (waitCursor)
         {
            Cursor = Cursors.WaitCursor;
         }
         else
         {
            Cursor = Cursors.Default;
         }
      }

      #region Local Type Definitions
      private delegate object ObjectRetDel();
      #endregion

      private void textUsername_TextChanged(Object sender, EventArgs e)
      {
         string tmp = "";
         // SelectionStart of 1 means the first character was just typed; if it was whitespace, it
         // is stripped with a beep.
         if ((textUsername.SelectionStart == 1) && ((tmp = textUsername.Text.TrimStart()) != textUsername.Text))
         {
            WinUserCall.MessageBeep(BeepType.IconExclamation);
            textUsername.Text = tmp;
         }
      }

      #region Passthrough defined vars
      private string mSessionTicket = null;
      #endregion
   }
}
