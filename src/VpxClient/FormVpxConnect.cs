using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

using Microsoft.Win32;

using VirtualInfrastructure.Utils;
using VpxClientCommon;
using VpxClientCommon.Util;
using VpxClient.Common;
using static VpxClient.Util;
using VpxClient.Localization;
using VpxClient.Login;
using VpxClient;
using VpxClient.Win32;

namespace VpxClient {

   /// <summary>
   /// Defines the login (connect) dialog users use to enter credentials
   /// to connect to servers.
   /// </summary>
   public class FormVpxConnect : System.Windows.Forms.Form {

      /// <summary>
      /// Deletgate used to make it easier to perform certain
      /// initialization tasks in the background (probably should
      /// be moved to a 'FormVpxConnect.Util.cs' file).
      /// </summary>
      private delegate object ObjectRetDel();

      #region Auto-generated code      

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
      private System.Windows.Forms.Panel mPanelBanner;
      private System.Windows.Forms.Button mHelpButton;
      private System.Windows.Forms.Label mLabelCapsLock;
      private System.Windows.Forms.StatusBar mStatusBar;
      private System.Windows.Forms.PictureBox pictureBox1;
      private System.Windows.Forms.Label staticLocale;
      private System.Windows.Forms.ComboBox comboLocale;
      private System.Windows.Forms.CheckBox checkUsePassthrough;
      private System.Windows.Forms.Label staticPrompt;
      private System.Windows.Forms.Label staticSeparator;
      private Label staticLegacyClientWarning;
      private PictureBox pictureInfo;
      #endregion

      /// <summary>
      /// Toggles the caps lock status of the application.
      /// </summary>
      private bool mCapsKeyOn = false;

      /// <summary>
      /// Tracks the state of login dialog's close/cancel button.
      /// </summary>
      private CancelOption _cancelMode = CancelOption.Close;

      /// <summary>
      /// Tracks the state of the localization of the dialog.
      /// </summary>
      private string _localeValue = null;

      /// <summary>
      /// The list of connections for which we need to use Windows pass-through
      /// authentication.  This list is built using the registry at activation
      /// and the user choices as login proceeds. Will then be given to the
      /// <c>ConnectionControl</c> for persistence.
      /// </summary>
      private List<string> mPassthruConns = new List<string>();

      /// <summary>
      /// Indicates whether or not data entered for the connection
      /// dialog implies the user wants to use pass-through authentication.
      /// </summary>
      private bool mCommandLinePassthroughApplies = false;

      #region Miscellaneous Dialog initialization

      /// <summary>
      /// Registry key for VC server current version
      /// </summary>
      static private string REGKEY_VC_SERVER =
                "SOFTWARE\\EvteTo, Inc.\\EvteTo VirtualCenter";

      /// <summary>
      /// Default help file shown by the help button.
      /// </summary>
      private static readonly string mHelpFileName = "index.html";

      /// <summary>
      /// The backing store for the <c>SessionTicket</c> property.
      /// </summary>
      private string mSessionTicket = null;

      /// <summary>
      /// Retrieves/sets the session ticket for the connection.
      /// </summary>
      public string SessionTicket { get { return mSessionTicket; } set { mSessionTicket = value; } }

      /// <summary>
      /// Constructs a new instance of the connection dialog.
      /// </summary>
      public FormVpxConnect() {
         InitializeComponent();
      }

      /// <summary>
      /// Initializes the main state and images for the dialog.
      /// </summary>
      /// <param name="locale">Locale value to set dialog to.</param>
      public void InitializeDialogSettings(string locale) {
         _localeValue = locale;

         pictureBox1.BackgroundImage = Images.Misc_LoginSplash;
         pictureInfo.BackgroundImage = Images.dialogBulletInfo;
         // loading image into animator
         mWait.Image = Images.Misc_Spinner;

         // set class level items.
         Text = Resources.EvteTo_Version_ProductName;
         AcceptButton = btnConnect;
         CancelButton = m_cancel;

         // turn off help for show, we will turn it on once content has been written.
         mHelpButton.Visible = false;
         btnConnect.Left = btnConnect.Left + mHelpButton.Width + 5;
         m_cancel.Left = m_cancel.Left + mHelpButton.Width + 5;

         mPassthruConns.AddRange(RegistrySettings.PassthroughServers);
         foreach (string s in RegistrySettings.RecentConnections) {
            comboHost.Items.Add(s);
         }
         comboHost.TextChanged += new EventHandler(OnHostComboTextChanged);

         comboLocale.Enabled = false;

         if (!string.IsNullOrEmpty(_localeValue)) {
            comboLocale.Text = _localeValue;
         }

         checkUsePassthrough.CheckedChanged += new EventHandler(OnUsePassthroughCheckedChanged);
      }

      private void OnUsePassthroughCheckedChanged(object sender, EventArgs e) {
         // control fully handled now, whether user or not did it, doesn't
         // demand automatic login.
         mCommandLinePassthroughApplies = false;

         InitPassthroughControlStates(true, !checkUsePassthrough.Checked);
      }

      /// <summary>
      /// Initialized pass-through controls' enable/disable states, optionally clears fields
      /// </summary>
      /// <param name="clearFields"><c>True</c> if fields should be blanked out, <c>False</c> if unchanged.</param>
      /// <param name="enableFields"><c>True</c> if fields should be enabled, <c>False</c> if disabled.</param>
      private void InitPassthroughControlStates(bool clearFields, bool enableFields) {
         bool isPassthrough = checkUsePassthrough.Checked;
         string key = comboHost.Text;

         // enable/disable appropriate controls
         textPassword.Enabled = enableFields;
         textUsername.Enabled = enableFields;

         // as appropriate, clear text
         if (clearFields) {
            textPassword.SecureText = null;
            textUsername.Text = null;
         }

         if (isPassthrough) {
            if (!mPassthruConns.Contains(key)) {
               mPassthruConns.Add(key);
            }
            textUsername.Text = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
         }
         else {
            if (mPassthruConns.Contains(key)) {
               mPassthruConns.Remove(key);
            }
         }
      }

      /// <summary>
      /// Triggered by text change in host name combo, updates checkbox as appropriate.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void OnHostComboTextChanged(object sender, EventArgs e) {
         if (HostNameChanged != null) {
            HostNameChanged(this, null);
         }

         // this only applies once, we set once on login and don't want to repeat it.
         if (mCommandLinePassthroughApplies) {
            checkUsePassthrough.Checked = true;
            mCommandLinePassthroughApplies = false;
         }

         checkUsePassthrough.Checked = mPassthruConns.Contains(comboHost.Text);
      }

      /// <summary>
      /// Gets/sets the list of localizations that should appear in the combo
      /// of values. String names are the same as what the current locale data
      /// contains.
      /// </summary>
      public string[] LocaleList {
         get {
            object source = comboLocale.DataSource;
            return source is String[] ? (String[])source : new string[] { };
         }
         set {
            // prevent for user setting to something other than selected entry.
            comboLocale.SelectedIndexChanged -= new EventHandler(ComboLocale_SelectedIndexChanged);

            // remind if we set datasource to null, combobox doesn't clear to avoid
            // getting notified of any availability/selection changes.
            comboLocale.DataSource = value;
            comboLocale.Enabled = value.Length > 1;

            // if we were given locales to set to, try to restore last one used.
            if (value.Length > 0) {
               // if we didn't get locale by command line, try to use last one used.
               if (string.IsNullOrEmpty(_localeValue)) {
                  _localeValue = RegistrySettings.LastLocale;
               }

               if (!string.IsNullOrEmpty(_localeValue)) {
                  comboLocale.Text = _localeValue;
               }
            }

            // make sure everything is up-to-date without returning to cycle.
            Application.DoEvents();

            // restore after all changes completed.
            if (comboLocale.Enabled) {
               comboLocale.SelectedIndexChanged += new EventHandler(ComboLocale_SelectedIndexChanged);
            }

         }
      }

      /// <summary>
      /// Gets whether user explicitly requested pass-through authentication or if
      /// it was specified via the command-line. Allows users to log-in automatically
      /// without specifying a username and password.
      /// </summary>
      public bool UserRequestedPassthrough {
         get {
            return (checkUsePassthrough.Checked || mCommandLinePassthroughApplies);
         }
      }

      /// <summary>
      /// Triggered when a new locale is selected, remind us which one we last had.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void ComboLocale_SelectedIndexChanged(object sender, EventArgs e) {
         if (comboLocale.Text.Length > 0) {
            _localeValue = comboLocale.Text;
            RegistrySettings.LastLocale = _localeValue;
         }
      }

      /// <summary>
      /// Event to tell anyone who cares that the host name has changed in the
      /// dialog.
      /// </summary>
      public event EventHandler HostNameChanged;

      #endregion

      #region Connection Spec Properties

      /// <summary>
      /// Creates a ConnectionSpec for the current data input by the user.
      /// </summary>
      public ConnectionSpec ConnectionSpec {
         get {
            ServerInfo servInfo = new ServerInfo(ServerName);
            // will throw if ServerName, no reason to use Params.

            ConnectionSpec spec = new ConnectionSpec();
            spec.Password = Password;
            spec.UserName = UserName;
            spec.ServerInfo = servInfo;

            // this is null if user never requests present
            if (!string.IsNullOrEmpty(_localeValue)) {
               spec.Locale = _localeValue;
            }
            spec.UsePassthroughAuth = UserRequestedPassthrough;
            spec.SessionTicket = mSessionTicket;
            
            return spec;
         }
         set {
            // give first priority to command-line value
            mCommandLinePassthroughApplies = value.UsePassthroughAuth;
            Password = value.Password;
            UserName = value.UserName;
            mSessionTicket = value.SessionTicket;
            if (!string.IsNullOrEmpty(value.Locale)) {
               _localeValue = value.Locale;
            }

            if (value.ActiveUrl != null) {
               Uri activeUrl = value.ActiveUrl;
               // should we just reconstruct it from the original passed values?
               string server = activeUrl.Host;
               if (activeUrl.Scheme != Uri.UriSchemeHttps) {
                  server = String.Format("{0}://{1}", activeUrl.Scheme, server);
               }
               if (!activeUrl.IsDefaultPort) {
                  server = String.Format("{0}:{1}", server, activeUrl.Port);
               }

               if (server != ServerName) {
                  //
                  // if either the new IP, or the old one was marked for 
                  // PassThrough, we must perform an update.

                  bool newMark = mPassthruConns.Contains(server);
                  if (mPassthruConns.Contains(ServerName) && !newMark) {
                     mPassthruConns.Add(server);
                  }
                  else if (newMark && !mPassthruConns.Contains(ServerName)) {
                     mPassthruConns.Remove(server);
                  }

                  SaveHostname();
               }

               ServerName = server;
            }
         }
      }

      /// <summary>
      /// Gets/sets the current status text to the user.
      /// </summary>
      public string StatusText {
         get {
            return mStatus.Text;
         }
         set {
            mStatus.Text = value;
         }
      }

      /// <summary>
      /// Accessor for Parent control, to retrieve the server name from.
      /// </summary>
      private string ServerName {
         get { return comboHost.Text; }
         set {
            comboHost.Text = value;
            if (!String.IsNullOrEmpty(value)) {
               int idx = comboHost.Items.IndexOf(value);
               if (idx == -1) {
                  idx = comboHost.Items.Add(value);
               }
               comboHost.SelectedIndex = idx;
            }
         }
      }

      /// <summary>
      /// Accessor for user name from the combo-combo box, allows seting of the user name.
      /// </summary>
      private string UserName {
         // Do not lower
         get { return textUsername.Text.Trim(); }
         set {
            textUsername.Text = value;
            textUsername.Refresh();
         }
      }

      /// <summary>
      /// Accessor for password from the combo-combo box.
      /// </summary>
      private System.Security.SecureString Password {
         get { return textPassword.SecureText; }
         set { textPassword.SecureText = value; }
      }

      #endregion

      #region Host/User Name Handling

      /// <summary>
      /// Saves the host name in the list of previously connected hosts
      /// and updates the global list of passthrough connections.
      /// </summary>
      public void SaveHostname() {
         List<string> conns = new List<string>(comboHost.Items.Count);
         string currentValue = comboHost.Text;
         conns.Add(currentValue);
         foreach (string s in comboHost.Items) {
            if (s != currentValue) {
               conns.Add(s);
            }
         }

         RegistrySettings.RecentConnections = conns;
         RegistrySettings.PassthroughServers = mPassthruConns;
      }

      #endregion

      #region Dispose Members

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose( bool disposing ) {
         if( disposing ) {
            if (components != null) {
               components.Dispose();
            }
         }
         base.Dispose( disposing );
      }

      #endregion

      #region Windows Form Designer generated code
      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent() {
         this.components = new System.ComponentModel.Container();
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormVpxConnect));
         System.Security.SecureString secureString1 = new System.Security.SecureString();
         this.btnConnect = new System.Windows.Forms.Button();
         this.m_cancel = new System.Windows.Forms.Button();
         this.debugMenu = new System.Windows.Forms.MainMenu(this.components);
         this.mStatus = new System.Windows.Forms.Label();
         this.staticPassword = new System.Windows.Forms.Label();
         this.staticUsername = new System.Windows.Forms.Label();
         this.staticServer = new System.Windows.Forms.Label();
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
         this.staticSeparator = new System.Windows.Forms.Label();
         this.staticLegacyClientWarning = new System.Windows.Forms.Label();
         this.pictureInfo = new System.Windows.Forms.PictureBox();
         this.checkUsePassthrough = new System.Windows.Forms.CheckBox();
         this.mWait = new VpxClientCommon.ImageAnimator();
         this.comboHost = new VpxClientCommon.ServerCombo(this.components);
         this.textPassword = new VpxClientCommon.SecuredTextBox();
         ((System.ComponentModel.ISupportInitialize)(this.mError)).BeginInit();
         this.mPanelBanner.SuspendLayout();
         ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
         ((System.ComponentModel.ISupportInitialize)(this.pictureInfo)).BeginInit();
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
         // staticSeparator
         // 
         this.staticSeparator.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
         resources.ApplyResources(this.staticSeparator, "staticSeparator");
         this.staticSeparator.Name = "staticSeparator";
         // 
         // staticLegacyClientWarning
         // 
         resources.ApplyResources(this.staticLegacyClientWarning, "staticLegacyClientWarning");
         this.staticLegacyClientWarning.Name = "staticLegacyClientWarning";
         // 
         // pictureInfo
         // 
         resources.ApplyResources(this.pictureInfo, "pictureInfo");
         this.pictureInfo.Name = "pictureInfo";
         this.pictureInfo.TabStop = false;
         // 
         // checkUsePassthrough
         // 
         resources.ApplyResources(this.checkUsePassthrough, "checkUsePassthrough");
         this.checkUsePassthrough.Name = "checkUsePassthrough";
         this.checkUsePassthrough.UseVisualStyleBackColor = true;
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
         // textPassword
         // 
         resources.ApplyResources(this.textPassword, "textPassword");
         this.textPassword.Name = "textPassword";
         this.textPassword.SecureText = secureString1;
         this.textPassword.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textPassword_KeyDown);
         this.textPassword.Leave += new System.EventHandler(this.textPassword_Leave);
         this.textPassword.Enter += new System.EventHandler(this.textPassword_Enter);
         // 
         // $this
         // 
         resources.ApplyResources(this, "$this");
         this.Controls.Add(this.pictureInfo);
         this.Controls.Add(this.staticLegacyClientWarning);
         this.Controls.Add(this.staticSeparator);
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
         ((System.ComponentModel.ISupportInitialize)(this.pictureInfo)).EndInit();
         this.ResumeLayout(false);
         this.PerformLayout();

      }
      #endregion

        private void FormVpxConnect_Shown(object sender, EventArgs e) {
            Control focusTarget;
            if (comboHost.Items.Count == 0)
                focusTarget = comboHost;
            else
                focusTarget = textUsername;
            ActiveControl = focusTarget;
        }

      /// <summary>
      /// Tells the parent dialog to go ahead and connect for the user
      /// with the login spec provided. If successful the form's 
      /// session ticket will be saved for active session retrieval functions.
      /// </summary>
      private void btnConnect_Click(object sender, EventArgs e) {
         if (!ValidateUserInput()) {
            return;
         }

         DisplayWaitStatus();
         StatusText = Resources.FormVpxConnect_Connecting;

         if (!String.IsNullOrEmpty(ServerName)) {
            SaveHostname();
         }

         // do what the user said...
         if (ConnectClicked != null) {
            ConnectClicked(this, e);
         }
      }

      /// <summary>
      /// Validate user enters Password, User name, Server name
      /// </summary>
      /// <returns>boolean</returns>
      private bool ValidateUserInput() {
         if (!ServerInfo.Validate(comboHost.Text)) {
            LoginDialogs.ShowErrorMessage(Resources.FormVpxConnect_InvalidServer);
            ActiveControl = comboHost;
            return false;
         }

         return true;
      }

      /// <summary>
      /// If cancel mode, simply closes the dialog. If close mode,
      /// tells parent dialog to cancel the current activity.
      /// </summary>
      private void m_cancel_Click(object sender, EventArgs e) {
         if (CancelMode == CancelOption.Close) {
            Dispose();
         }
         else {
            if (CancelClicked != null) {
               CancelClicked(this, e);
            }
         }
      }

      /// <summary>
      /// Handles user clicking the help button, which brings up the HTML
      /// help with the current help link.
      /// </summary>
      private void mHelpButton_Click(object sender, EventArgs e) {
         ShowHTMLHelp(mHelpFileName, "IDH_LOGIN_INFO");
      }

      /// <summary>
      /// Shows html help file to user for specified topic.
      /// </summary>
      /// <param name="helpFileName">relative HTML help file path.</param>
      /// <param name="topicID">help topic to open.</param>
      public void ShowHTMLHelp(string helpFileName, string topicID) {
         string helpFile = string.Empty;
         const string INTERNAL_HELP_FOLDER = "VIC55";
         const string HELP_SUBDIR = "\\Help";

         // look for help folder relative to the app's deployment
         string localClientDir = Application.ExecutablePath.Substring(0, Application.ExecutablePath.LastIndexOf("\\"));
         localClientDir = localClientDir.Substring(0, localClientDir.LastIndexOf('\\')) + HELP_SUBDIR;

         if (!helpFileName.StartsWith("\\")) {
            helpFileName = "\\" + helpFileName;
         }

         // if the user picked a different help file (maybe we can load documentation from the server?),
         // just load directly from where they told us to, if not we look in our documentation directory
         // for compatibility with VIC 2.x
         string internalPath;
         if (helpFileName.LastIndexOf('\\') > 0) {
            internalPath = helpFileName;
         }
         else {
            internalPath = INTERNAL_HELP_FOLDER + helpFileName;
         }

         // returns the piece as is if it is a full path and exists
         helpFile = VpxClient.Localization.I18N.FindLocalizedFilePath(internalPath, localClientDir);
         StringBuilder sb = new StringBuilder("file:///"); // url needs '/' on IIS servers

         sb.Append(helpFile);
         if (File.Exists(helpFile)) {
            if (!string.IsNullOrEmpty(topicID)) {
               // get context based help
               const string HELP_CTX = "?context=vc&topic={0}&single=true";
               sb.Append(string.Format(HELP_CTX, topicID));
            }
         }
         else {
            string message = string.Format(Resources.Common_Util_GenericHelpMissing, helpFile);
            MessageBox.Show(
               message,
               Resources.Common_Util_HelpFileMissingCaption,
               MessageBoxButtons.OK,
               MessageBoxIcon.Warning);
            return;
         }

         //
         // launch with the system's default application
         InternalShowURL(
            sb.ToString().Replace('\\', '/'),
            helpFileName.Substring(helpFileName.LastIndexOf('.')));
      }

      /// <summary>
      /// Launches the passed url with the user's default or current program, depending
      /// on the file extension passed.
      /// </summary>
      /// <param name="url"></param>
      /// <param name="fileExtension"></param>
      private void InternalShowURL(string url, string fileExtension) {
         DefaultApplication.ApplicationCommandTupule tup =
            DefaultApplication.DefaultApplicationCommand(fileExtension);

         System.Diagnostics.Process pro = new System.Diagnostics.Process();
         pro.StartInfo.FileName = tup.ExecutablePath;

         if (tup.Arguments.Contains("%1")) {
            pro.StartInfo.Arguments = tup.Arguments.Replace("%1", url);
         }
         else {
            pro.StartInfo.Arguments = tup.Arguments + " " + url;
         }

         pro.StartInfo.UseShellExecute = false;
         try {
            pro.Start();
         }
         catch (Exception ex) {
            Log.Trace(ex);
         }
      }

      #region Caps Lock Detection due to Long Password Policy for VC

      private void textPassword_Enter(object sender, System.EventArgs e) {
         // Detects the capital key toggle button and returns the state
         // Implementation detail - Out-Parameter passed inplicitly type is short.
         short stateOfCapKey = WinUserCall.GetKeyState(WinUserCall.VK_CAPITAL);

         // Verify the returned state of the capital key is low order bit 1
         mCapsKeyOn = Convert.ToBoolean(WinUserCall.LOWORDER(stateOfCapKey));

         if (mCapsKeyOn) {
            mLabelCapsLock.Visible = true;
         }
      }

      private void textPassword_Leave(object sender, System.EventArgs e) {
         mLabelCapsLock.Visible = false;
      }

      private void textPassword_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
         // Toggle the flag when capital key is pressed
         if (e.KeyCode == Keys.Capital) {
            mCapsKeyOn = !mCapsKeyOn;

            if (mCapsKeyOn) {
               // Capital key is specified to be On and it set the label visible
               mLabelCapsLock.Visible = true;
            }
            else {
               mLabelCapsLock.Visible = false;
            }
         }
      }
      #endregion

      protected override void OnLoad(EventArgs e) {
         base.OnLoad(e);
         if (comboHost.Text == String.Empty) {
            if (comboHost.Items.Count == 0) {
               // Check if local server exist.
               // Fail silently if registry is not available
               using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(REGKEY_VC_SERVER)) {
                  if (regKey != null) {
                     string value = regKey.GetValue("InstalledVersion") as string;
                     if (!string.IsNullOrEmpty(value)) {
                        comboHost.Text = Resources.FormVpxConnect_comboHost_LocalHost;

                     }
                  }
               }
            }
            else {
               comboHost.SelectedIndex = 0;
            }
         }
      }

      /// <summary>
      /// Displays the wait status with a animated icon and a message,
      /// sets window to wait state.
      /// </summary>
      public void DisplayWaitStatus() {
         mWait.Start();
         mWait.Visible = true;
         mStatus.Visible = true;
         mError.Visible = false;
         EnableControls(false, true, true);
      }

      /// <summary>
      /// Displays the wait status with a animated icon and a message,
      /// sets window to wait state.
      /// Also disables the cancel button.
      /// </summary>
      public void DisplayWaitNoCancelStatus() {
         mWait.Start();
         mWait.Visible = true;
         mStatus.Visible = true;
         mError.Visible = false;
         EnableControls(false, false, true);
      }

      public void LoginFailed() {
         checkUsePassthrough.Enabled = true;
         // If we failed to log in, and preview checkbox had auto filled the dialog
         // uncheck it so that the user can try again succssfully
         if (checkUsePassthrough.Checked) {
            checkUsePassthrough.Checked = false;
         }
      }

      /// <summary>
      /// Displays the error status with a red cross image and a message,
      /// sets window to wait state.
      /// </summary>
      public void DisplayErrorStatus() {
         mWait.Stop();
         mWait.Visible = false;
         mError.Visible = true;
         mStatus.Visible = true;
         mStatus.Text = Resources.FormVpxConnect_Error_ConnFailed;
         EnableControls(true, true, false);
         LoginFailed();
      }

      /// <summary>
      /// Displays the normal status with just the blank status info,
      /// sets window to normal state;
      /// </summary>
      public void DisplayNormalStatus() {
         mWait.Stop();
         mWait.Visible = false;
         mError.Visible = false;
         mStatus.Visible = false;
         checkUsePassthrough.Enabled = true;
         EnableControls(true, true, false);
      }

      public CancelOption CancelMode {
         get {
            return _cancelMode;
         }
      }

      /// <summary>
      /// Allows widgets to be enabled/disabled as groups.
      /// </summary>
      /// <param name="loginButton">True=Connect button clickable, etc. False=all widgets disabled.</param>
      /// <param name="cancelButton">True=Cancel button clickable</param>
      /// <param name="waitCursor">True=wait/flash, False=ready</param>
      private void EnableControls(bool loginButton, bool cancelButton, bool waitCursor) {
         //
         // Restore controls to old settings...
         btnConnect.Enabled = loginButton;
         textPassword.Enabled = loginButton;
         textUsername.Enabled = loginButton;
         comboHost.Enabled = loginButton;
         if (!loginButton) {
            checkUsePassthrough.Enabled = false;
         }
         else {
            InitPassthroughControlStates(false, !checkUsePassthrough.Checked);
         }

         m_cancel.Enabled = cancelButton;
         if (cancelButton) {
            if (loginButton) {
               // ready state, close dialog
               m_cancel.Text = Resources.FormVpxConnect_EnableControls_Close;
               _cancelMode = CancelOption.Close;
            }
            else {
               // busy state, cancel operation in progress
               m_cancel.Text = Resources.FormVpxConnect_EnableControls_Cancel;
               _cancelMode = CancelOption.Cancel;
            }
         }

         // toggle busy cursor ...
         if (waitCursor) {
            base.Cursor = Cursors.WaitCursor;
         }
         else {
            base.Cursor = Cursors.Default;
         }
      }

      /// <summary>
      /// Restricts user changing "username" on text component.
      /// Auto-fill username text component by default value "windows/os username" on some cases too.
      /// </summary>
      private void textUsername_TextChanged(object sender, System.EventArgs e) {
         string trimmedText = "";
         if (textUsername.SelectionStart == 1 &&
            textUsername.Text != (trimmedText = textUsername.Text.TrimStart())) {
            // Playing a sound for restricting user input for username.
            WinUserCall.MessageBeep(BeepType.IconExclamation);
            textUsername.Text = trimmedText;
         }
      }

      public enum CancelOption { Close, Cancel }

      public EventHandler ConnectClicked;
      public EventHandler CancelClicked;
   }

   /// <summary>
   /// Defines the specification of how to connect for a user. All the information for a connection
   /// prompt.
   /// </summary>
   public class ConnectionSpec {

      [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "DebugBreak", ExactSpelling = true)]
      private static extern void DebugBreak();

      public ConnectionSpec() {
         // Empty constructor to allow user defined ConnectionSpecs
      }

      /// <summary>
      /// Tracks the server in the spec, internally defined type that validates format.
      /// </summary>
      private ServerInfo _serverInfo = new ServerInfo();

      public int? Port {
         get {
            return _serverInfo.Port;
         }
      }

      public string Protocol {
         get {
            return _serverInfo.Protocol;
         }
      }

      public string ServerName {
         get {
            return _serverInfo.Host;
         }
      }

      public ServerInfo ServerInfo {
         get {
            return _serverInfo;
         }
         set {
            _serverInfo = value;
         }
      }

      /// <summary>
      /// Backing storage for the user name.
      /// </summary>
      private string _userName;
      public string UserName {
         get {
            return _userName;
         }
         set {
            _userName = value;
         }
      }

      /// <summary>
      /// Backing storage for the user secured password.
      /// </summary>
      private System.Security.SecureString _password;
      public System.Security.SecureString Password {
         get {
            return _password;
         }
         set {
            _password = value;
         }
      }

      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass", Justification = "Special code hook to call DebugBreak")]
      public unsafe void SetPasswordInsecure(string password) {
         fixed (char * pwd = password) {
            this._password = new System.Security.SecureString(pwd, password.Length);
         }
      }

      public void ClearPassword() {
         _password.Dispose();
         _password = null;
      }

      private string _path = "sdk";
      public string Path {
         get {
            return _path;
         }
         set {
            _path = value;
         }
      }

      private string _locale;
      public string Locale {
         get {
            return _locale;
         }
         set {
            _locale = value;
         }
      }

      private bool _usePassthroughAuth;
      public bool UsePassthroughAuth {
         get {
            return _usePassthroughAuth;
         }
         set {
            _usePassthroughAuth = value;
         }
      }

      /// <summary>
      /// Accessor to computed TargetUrl.
      /// </summary>
      /// <returns>TargetUrl Uri</returns>
      public Uri ActiveUrl {
         get {
            return _serverInfo.ToUri();
         }
      }

      #region Session Ticket

      private string _sessionTicket;
      public string SessionTicket { get { return _sessionTicket; } set { _sessionTicket = value; } }
      #endregion
   }

   /// <summary>
   /// Provides easy access to dynamic images and moves our icons out to a separate file ... opposed
   /// to the older method of hard-coding images into the main DLL.
   /// </summary>
   [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1001:TypeOwnsDisposableFields", Justification = "Images are owned by the Singleton class")]
   [System.Diagnostics.DebuggerNonUserCode()]
   [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
   internal class Images {

      private static global::System.Resources.ResourceManager resourceMan;

      private static global::System.Globalization.CultureInfo resourceCulture;

      [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      internal Images() {
      }

      [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
      internal static global::System.Resources.ResourceManager ResourceManager {
         get {
            if (object.ReferenceEquals(resourceMan, null)) {
               global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("VpxClient.Images", typeof(Images).Assembly);
               resourceMan = temp;
            }
            return resourceMan;
         }
      }

      [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
      [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "Auto-generated code from Resource Editor ... leave as is")]
      internal static global::System.Globalization.CultureInfo Culture {
         get {
            return resourceCulture;
         }
         set {
            resourceCulture = value;
         }
      }

      /// <summary>
      /// Looks up a localized resource of type System.Drawing.Bitmap.
      /// </summary>
      internal static System.Drawing.Bitmap dialogBulletInfo {
         get {
            object obj = ResourceManager.GetObject("dialogBulletInfo", resourceCulture);
            return ((System.Drawing.Bitmap)(obj));
         }
      }

      /// <summary>
      /// Looks up a localized resource of type System.Drawing.Bitmap.
      /// </summary>
      internal static System.Drawing.Bitmap Misc_LoginSplash {
         get {
            object obj = ResourceManager.GetObject("Misc_LoginSplash", resourceCulture);
            return ((System.Drawing.Bitmap)(obj));
         }
      }

      /// <summary>
      /// Looks up a localized resource of type System.Drawing.Bitmap.
      /// </summary>
      internal static System.Drawing.Bitmap Misc_Spinner {
         get {
            object obj = ResourceManager.GetObject("Misc_Spinner", resourceCulture);
            return ((System.Drawing.Bitmap)(obj));
         }
      }
   }
}
