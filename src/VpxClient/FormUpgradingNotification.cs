/*
 * Shows a modal dialog that says the client is out of date for one or more servers, then downloads
 * the newer installers, either to run them or to save them to a folder the user picks. ShowDialog
 * builds the form from a list of ClientsXml entries and stores the installer arguments and the
 * auto-restart flag. The Download and Save buttons each start one DownloadWorker per entry and
 * track it in _downloadWorkers with its last reported percentage; progress events move one shared
 * bar. The completion handlers remove each finished or failed worker. When none remain, they
 * either write a temporary batch script that runs every downloaded installer or just report the
 * saved files. Failures are counted in _errorCount, and the download error dialog appears only
 * once every entry has failed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;

using VirtualInfrastructure.Localization;
using VirtualInfrastructure.Utils;
using VpxClient.Utils;

namespace VpxClient
{
	/// <summary>
	/// Summary description for FormUpgradingNotification.
	/// </summary>
	internal class FormUpgradingNotification : Form
	{
        private Button mBtnDownload;
        private Label mLabelInfo;
        private ProgressBar mProgress;
        private Button mCancel;
        private Button mSave;
        /// <summary>
        /// One entry per server to upgrade; its count sets the number of workers and the progress
        /// maximum.
        /// </summary>
        private List<ClientsXml> _listClientXml;
        /// <summary>
        /// Maps each running worker to the last percentage it reported, so the bar moves by
        /// differences. Finished and failed workers are removed, so an empty map after starting
        /// means every download has ended.
        /// </summary>
        private Dictionary<DownloadWorker, int> _downloadWorkers;
        /// <summary>
        /// Written after each installer path on its line of the batch script; when null the line
        /// holds the quoted path alone.
        /// </summary>
        private string _installerArguments;
        private bool _autoRestart;
        /// <summary>
        /// Paths of successfully downloaded installers, in the order their downloads completed.
        /// </summary>
        private List<string> _installerPaths;
        /// <summary>
        /// Failed downloads so far; reaching the entry count means every download failed.
        /// </summary>
        private int _errorCount;

        #region Init & Dispose
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private Container components = null;
        
        /// <summary>
        /// Leaves the list and map fields null, so SetInfoLabel and the button handlers can only
        /// work on forms built by the other constructor.
        /// </summary>
        private FormUpgradingNotification()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        private FormUpgradingNotification(List<ClientsXml> listClientXml)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            _listClientXml = listClientXml;
            _downloadWorkers = new Dictionary<DownloadWorker, int>();
            _installerPaths = new List<string>();

            // Must run after _listClientXml is assigned; the single-entry branch reads element 0,
            // so an empty list fails here.
            SetInfoLabel();
        }

        private void SetInfoLabel()
        {
            string info = String.Empty;
            // With several servers the label lists their hosts and count, and both buttons get
            // plural captions; with one server only the label changes.
            if (_listClientXml.Count > 1)
            {
                info = string.Format(Resources.FormUpgradingNotification_MultiClientDownload,
                    ConstructHostString(_listClientXml), _listClientXml.Count.ToString());
                
                mBtnDownload.Text = Resources.FormUpgradingNotification_RunInstaller;
                mSave.Text = Resources.FormUpgradingNotification_SaveInstaller;
            }
            else
            {
                // Unlike ConstructHostString, this host extraction has no try/catch around it.
                info = ExceptionLocalizer.InsertAnyHostNameIntoMessage(
                    ServerInfo.ExtractHost(_listClientXml[0].UpgradeUrl),
                    Resources.FormUpgradingNotification_ClientOutOfDate, Resources.FormUpgradingNotification_ClientOutOfDate_Host);
            }

            mLabelInfo.Text = info;
        }

        /// <summary>
        /// Builds a quoted, comma-separated host list; entries for hosts a and b give "a", "b". If
        /// extracting a host throws, the error is logged and the raw URL is quoted instead.
        /// </summary>
        public static string ConstructHostString(List<ClientsXml> listClientXml)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < listClientXml.Count; i++)
            {
                string updateUrl = listClientXml[i].UpgradeUrl;

                builder.Append("\"");
                try
                {
                    builder.Append(ServerInfo.ExtractHost(updateUrl));
                }
                catch (Exception exp)
                {
                    Log.Trace(exp);
                    builder.Append(updateUrl);
                }
                builder.Append("\"");

                if (i < listClientXml.Count - 1) { builder.Append(", "); }
            }

            return builder.ToString();
        }

        /// <summary>
        /// The arguments and restart flag are set after construction but before the modal loop,
        /// since only BuildBatchScript reads them. The using block disposes the form when the
        /// dialog closes.
        /// </summary>
        public static DialogResult ShowDialog(Form owner, List<ClientsXml> listClientXml,
            string installerArguments, bool autoRestart)
        {
            using (FormUpgradingNotification dialog = new FormUpgradingNotification(listClientXml))
            {
                dialog._installerArguments = installerArguments;
                dialog._autoRestart = autoRestart;
                
                return dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion

        #region Event Handling

        private void mBtnDownload_Click(object sender, EventArgs e)
        {
            // Initialize UI
            mProgress.Enabled = true;
            // Each worker can add up to 100 units, so three entries give a maximum of 300.
            mProgress.Maximum = 100 * _listClientXml.Count;

            // Disabling both buttons keeps a second batch of workers from being started.
            mBtnDownload.Enabled = false;
            mSave.Enabled = false;

            DownloadWorker worker;
            foreach (ClientsXml clientXml in _listClientXml)
            {
                // Setup worker
                worker = new DownloadWorker(clientXml.UpgradeUrl);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DownloadWorker_RunWorkerCompleted);
                worker.ProgressChanged += new ProgressChangedEventHandler(DownloadWorker_ProgressChanged);

                // Start worker downloading the client
                worker.RunWorkerAsync();

                _downloadWorkers.Add(worker, 0);
            }
        }

        void DownloadWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UpdateProgressBar(sender as DownloadWorker, e.ProgressPercentage);
        }

        /// <summary>
        /// Moves the bar by the change since this worker's last report: a worker that reported 30
        /// and now reports 45 adds 15, and 45 is stored. A worker not in the map has its value
        /// recorded without moving the bar.
        /// </summary>
        private void UpdateProgressBar(DownloadWorker dw, int progressPercentage)
        {
            if (dw == null) { return; }

            if (_downloadWorkers.ContainsKey(dw))
            {
                // Need to bump the ProgressBar just by the amount that was added since the last
                // update for this download worker.
                mProgress.Value += (progressPercentage - _downloadWorkers[dw]);
            }

            _downloadWorkers[dw] = progressPercentage;
        }

        private void CleanUpDownloadWorker(DownloadWorker dw)
        {
            if (dw != null)
            {
                // The completion handlers rely on this removal to tell when the last download has
                // ended.
                _downloadWorkers.Remove(dw);
                dw = null;
            }
        }

        private void DownloadWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Events can arrive after the dialog has closed and been disposed; touching the form
            // then is skipped.
            if (this.IsDisposed || this.Disposing) { return; }
            
            DownloadWorker worker = sender as DownloadWorker;

            // The first cancelled worker closes the dialog with Cancel.
            if (e.Cancelled)
            {
                // The user cancelled the download.
                DialogResult = DialogResult.Cancel;
                return;
            }
            else if (e.Error != null)
            {
                // If every download failed, HandleDownloadErrors has already aborted the dialog.
                // Otherwise the failed worker was removed; if others still run this returns, and
                // if it was the last, the installers that did download still run.
                HandleDownloadErrors(worker, e.Error);
                // The last worker to end may be a failed one: the others' installers still run.
                if (_errorCount == _listClientXml.Count || _downloadWorkers.Count != 0) { return; }
            }
            else
            {
                // Clean up the worker
                CleanUpDownloadWorker(worker);
                
                // Add the installer to installPaths
                string installPath = e.Result as string;
                // The worker's result is taken to be the local path of the downloaded installer.
                _installerPaths.Add(installPath);

                if (_downloadWorkers.Count != 0) { return; }
            }

            // Notify the upgrade is complete
            string msg = Resources.FormUpgradingNotification_Complete;
            string caption = Resources.FormUpgradingNotification_Complete_Caption;
            // The message is shown before the script starts, so the user confirms before
            // installers run.
            MessageBox.Show(this, msg, caption);
            
            // A failure to start the script shows an error and closes the dialog with Abort
            // instead of OK.
            try
            {
                // Use batch script to run the install file
                // Batch script to run the install file silently
                // We use a batch script since the client is not allowed to upgrade viclient.exe
                Process.Start(new ProcessStartInfo() { WindowStyle = ProcessWindowStyle.Hidden, FileName = BuildBatchScript(_installerPaths) });
            }
            catch (Exception exp)
            {
                Log.Trace("Error starting the installer", exp);

                Dialogs.ShowError(Resources.FormUpgradingNotification_InstallerFailed, Resources.FormUpgradingNotification_InstallerFailed_Caption);

                DialogResult = DialogResult.Abort;
                return;
            }

            DialogResult = DialogResult.OK;
            return;
        }

        // We use a batch script to install MSIs from all the Virtual Centers
        // since we cannot run more than one MSI at a time.
        private string BuildBatchScript(List<string> installPaths)
        {
            // Writes a fixed-name script in the temp folder, removing any earlier copy first. Each
            // installer is written on its own line, so they run one after another. If auto-restart
            // is set, a check follows. The :END section deletes the installers and then the script
            // itself.
            string path = System.IO.Path.GetTempPath();
            string batchFile = Path.Combine(path, "viInstall.bat");

            // Create the install batch file
            if (File.Exists(batchFile))
            {
                File.Delete(batchFile);
            }

            StreamWriter sw = new StreamWriter(batchFile);

            foreach (string installPath in installPaths)
            {
                // Do the actual install
                sw.Write("\"{0}\"", installPath);

                // Write installer-specific arguments (silent, and restart if needed)
                if (_installerArguments != null)
                {
                    sw.Write(" ");
                    sw.WriteLine(_installerArguments);
                }
                else
                {
                    sw.WriteLine();
                }
            }

            // IF ERRORLEVEL 1 is true when the preceding command exited with 1 or higher. Because
            // it follows every install line, it tests the last installer and skips the relaunch of
            // this executable.
            if (_autoRestart)
            {
                // Check if the install succeeded before restarting
                sw.WriteLine("IF ERRORLEVEL 1 GOTO END");
                sw.WriteLine("START \"VI Client\" \"{0}\"", Application.ExecutablePath);
            }

            // Delete the installer if install succeeds or fails
            sw.WriteLine(":END");
            foreach (string installPath in installPaths)
            {
                sw.WriteLine("DEL \"{0}\"", installPath);
            }

            // Delete batch file
            sw.WriteLine("DEL \"{0}\"", batchFile);

            // Close batch file
            sw.Close();

            // The caller passes this path to Process.Start with a hidden window.
            return batchFile;
        }

        /// <summary>
        /// Requests cancellation of every running worker and empties the map; the Cancel button's
        /// designer DialogResult also closes the form.
        /// </summary>
        private void mBtnCancel_Click(object sender, EventArgs e)
        {
            if (_downloadWorkers != null)
            {
                foreach (DownloadWorker dw in _downloadWorkers.Keys)
                {
                    dw.CancelAsync();
                }
            }
            _downloadWorkers.Clear();
            
            DialogResult = DialogResult.Cancel;
        }

        private void mBtnSave_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog browser = new FolderBrowserDialog())
            {
                browser.Description = Resources.FormUpgradingNotification_Save_FolderDescription;
                browser.ShowNewFolderButton = true;

                // Declining the folder choice closes the whole dialog with Cancel, not just this
                // action.
                if (browser.ShowDialog() != DialogResult.OK) { DialogResult = DialogResult.Cancel; return; }
                // Initialize UI and let the user know we're starting
                mProgress.Enabled = true;
                
                mBtnDownload.Enabled = false;
                mSave.Enabled = false;

                // Initialize progress properties
                mProgress.Maximum = 100 * _listClientXml.Count;

                // For each Virtual Center the user is connected to, download the latest
                // client from the update URL
                string downloadFilename, downloadExtension, downloadPath;
                DownloadWorker worker;
                foreach (ClientsXml clientXml in _listClientXml)
                {
                    // Add a dash and version before the extension
                    downloadFilename = Path.GetFileNameWithoutExtension(clientXml.UpgradeUrl);
                    downloadExtension = Path.GetExtension(clientXml.UpgradeUrl);

                    // Inserts a dash and the API version before the extension: a URL ending in
                    // client.exe with version 4.0 gives client-4.0.exe in the chosen folder.
                    downloadFilename = downloadFilename + "-" + clientXml.ApiVersion + downloadExtension;
                    downloadPath = Path.Combine(browser.SelectedPath, downloadFilename);

                    // Setup worker
                    worker = new DownloadWorker(clientXml.UpgradeUrl, downloadPath);
                    worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SaveWorker_RunWorkerCompleted);
                    worker.ProgressChanged += new ProgressChangedEventHandler(DownloadWorker_ProgressChanged);

                    // Start worker downloading the client
                    worker.RunWorkerAsync();

                    _downloadWorkers.Add(worker, 0);
                }
            }
        }

        /// <summary>
        /// Mirrors DownloadWorker_RunWorkerCompleted but collects no paths and runs nothing; the
        /// saved files stay in the chosen folder.
        /// </summary>
        private void SaveWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (this.IsDisposed || this.Disposing) { return; }
            
            DownloadWorker worker = sender as DownloadWorker;

            if (e.Cancelled)
            {
                // The user cancelled the download.
                DialogResult = DialogResult.Cancel;
                return;
            }
            else if (e.Error != null)
            {
                HandleDownloadErrors(worker, e.Error);
                // The last worker to end may be a failed one: the others' files are saved.
                if (_errorCount == _listClientXml.Count || _downloadWorkers.Count != 0) { return; }
            }
            else
            {
                // Clean up the worker
                CleanUpDownloadWorker(worker);
                
                // Only the last worker to finish shows the completion message and closes with OK.
                if (_downloadWorkers.Count != 0) { return; }
            }

            // Notify the upgrade is complete
            string msg = Resources.FormUpgradingNotification_Save_Complete;
            string caption = Resources.FormUpgradingNotification_Save_Complete_Caption;
            MessageBox.Show(this, msg, caption);

            DialogResult = DialogResult.OK;
            return;
        }

        /// <summary>
        /// With three entries where two fail, each of the first two failures fills that worker's
        /// 100 units and removes it. A third failure reaches the count and shows the error. That
        /// error uses a generic message for several entries. For a single entry it carries the
        /// exception and its URL.
        /// </summary>
        private void HandleDownloadErrors(DownloadWorker dw, Exception exp)
        {
            Log.Trace("Error downloading installer.", exp);
            _errorCount++;

            // Report the failure once every download has failed; otherwise move up
            // the progress bar for this downloader, since it has finished.
            if (_errorCount == _listClientXml.Count)
            {
                // The URL is read only for the single-entry message; the multi-entry path passes
                // null instead.
                string url = dw != null ? dw.Url.AbsoluteUri : string.Empty;
                string msg = (_listClientXml.Count > 1) ?
                    DownloadFailedErrorMessage(null, null) : DownloadFailedErrorMessage(exp, url);
                
                Dialogs.ShowError(msg, Resources.FormUpgradingNotification_Save_ErrorPrompt_Caption);
                DialogResult = DialogResult.Abort;
                return;
            }
            else
            {
                UpdateProgressBar(dw, 100);
                CleanUpDownloadWorker(dw);
            }
        }

        /// <summary>
        /// A WebException gets a localized request-failed text; any other error, including null,
        /// gets the generic unknown text. The host from the URL is then placed into the prompt.
        /// </summary>
        private string DownloadFailedErrorMessage(Exception exp, string updateUrl)
        {
            string errorMessageString = Resources.FormUpgradingNotification_Error_Unknown;
            if (exp as System.Net.WebException != null)
            {
                errorMessageString = ExceptionLocalizer.ToRequestFailedString(exp as System.Net.WebException);
            }

            return ExceptionLocalizer.InsertAnyHostNameIntoMessage(
            ServerInfo.ExtractHost(updateUrl), Resources.FormUpgradingNotification_ErrorPrompt,
            Resources.FormUpgradingNotification_ErrorPrompt_Host, errorMessageString);
        }
        #endregion        

        #region Designer Code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormUpgradingNotification));
            this.mBtnDownload = new System.Windows.Forms.Button();
            this.mLabelInfo = new System.Windows.Forms.Label();
            this.mProgress = new System.Windows.Forms.ProgressBar();
            this.mCancel = new System.Windows.Forms.Button();
            this.mSave = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // mBtnDownload
            // 
            resources.ApplyResources(this.mBtnDownload, "mBtnDownload");
            this.mBtnDownload.Name = "mBtnDownload";
            this.mBtnDownload.Click += new System.EventHandler(this.mBtnDownload_Click);
            // 
            // mLabelInfo
            // 
            resources.ApplyResources(this.mLabelInfo, "mLabelInfo");
            this.mLabelInfo.Name = "mLabelInfo";
            // 
            // mProgress
            // 
            resources.ApplyResources(this.mProgress, "mProgress");
            this.mProgress.Name = "mProgress";
            // 
            // mCancel
            // 
            resources.ApplyResources(this.mCancel, "mCancel");
            this.mCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.mCancel.Name = "mCancel";
            this.mCancel.Click += new System.EventHandler(this.mBtnCancel_Click);
            // 
            // mSave
            // 
            resources.ApplyResources(this.mSave, "mSave");
            this.mSave.Name = "mSave";
            this.mSave.Click += new System.EventHandler(this.mBtnSave_Click);
            // 
            // FormUpgradingNotification
            // 
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.mCancel;
            this.Controls.Add(this.mSave);
            this.Controls.Add(this.mCancel);
            this.Controls.Add(this.mBtnDownload);
            this.Controls.Add(this.mLabelInfo);
            this.Controls.Add(this.mProgress);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FormUpgradingNotification";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
