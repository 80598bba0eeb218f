/*
 * Shows a modal warning when a server's TLS certificate fails validation, and reports whether the
 * user chose to ignore the problem. The static ShowDialog builds the form, whose private
 * constructor turns the SslPolicyErrors flags, an issuer/subject comparison and a revocation check
 * on the chain into one multi-issue message. Pressing Ignore may first ask the user to confirm,
 * then optionally stores the certificate thumbprint in the current user's registry under the
 * server's host:port. A revoked certificate disables the Ignore path entirely, so only Cancel can
 * close the dialog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;
using VpxClient.Properties;
namespace VpxClient.Certificate
{
    public class FormLoginCertificateProblem : System.Windows.Forms.Form
    {
        /// <summary>
        /// Kept for the View Certificate button and for its thumbprint when persistent trust is
        /// stored.
        /// </summary>
        System.Security.Cryptography.X509Certificates.X509Certificate2 _certificate;

        /// <summary>
        /// The request address; its host names the server in every message and its host:port is the
        /// registry value name.
        /// </summary>
        System.Uri _host;

        private System.Windows.Forms.Button mBtnIgnore;

        private System.Windows.Forms.Button mBtnCancel;

        private System.Windows.Forms.CheckBox mChkIgnoreCert;

        private System.Windows.Forms.Label lblDetails;
        private System.Windows.Forms.Button btnViewCert;
        private System.Windows.Forms.TableLayoutPanel tblMain;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox grpCertWarnings;
        private System.Windows.Forms.Panel panel1;


        /// <summary>
        ///  Provides Address:Port version of host
        ///  example: host:8989
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        private static string ToAddressPort(Uri uri)
        {
            // For a URI with host server01 and port 8443, this gives "server01:8443"; a URI with
            // no explicit port yields the scheme default, such as 443 for https.
            return uri.Host + ":" + uri.Port;
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public FormLoginCertificateProblem()
        {
            //Do not use
        }


        private FormLoginCertificateProblem(
            System.Net.HttpWebRequest sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Controls must exist before the labels, checkbox and focus below are set.
            InitializeComponent();

            _certificate = certificate as System.Security.Cryptography.X509Certificates.X509Certificate2;
            _host = sender.Address;
            lblDetails.Text = String.Format(Resources.FormLoginCertificateProblem_WarningText, _host.Host);
            // Initial focus goes to Cancel rather than Ignore.
            mBtnCancel.Select();

            //Composite a conditional alert string.
            string alert = string.Empty;

            // Equal issuer and subject are treated as self-signed, and any chain error produces
            // the same self-signed message.
            if (certificate.Issuer.Equals(certificate.Subject)
                || (sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) ==
                System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
            {
                AppendIssue(ref alert, string.Format(Resources.FormCertificateProblem_SelfSignedCertificate, sender.Address.Host));
            }

            if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable) ==
                System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable)
            {
                AppendIssue(ref alert, Resources.FormCertificateProblem_RemoteCertificateNotAvailable);
            }

            if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) ==
                System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                AppendIssue(ref alert, String.Format(Resources.FormCertificateProblem_Certificatenamemismatch, GetServerName(certificate.Subject), sender.Address.Host));
            }

            // Revocation overrides the accept options: it changes the window title and blocks
            // Ignore, regardless of the other flags.
            if (VpxClient.Utils.Authenticode.SslUtil.IsCertificateRevoked(chain))
            {
                Text = Resources.FormCertificateProblem_RevokedCertificateTtile;
                AppendIssue(ref alert, String.Format(Resources.FormCertificateProblem_RevokedCertificate, sender.Address.Host));
                DisableIgnoreOptions();
            }

            // The issue list replaces the text set from the warning resource above.
            lblDetails.Text = alert;

            mChkIgnoreCert.Text = String.Format(Resources.FormCertificateProblem_CheckBoxCaption, sender.Address.Host);
            TopMost = true;
        }

        /// <summary>
        /// Show the form that warns about bad certificate.
        /// This function will check Certificate Revocation before showing the dialog.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns>True if IgnoreButton was pressed.</returns>
        public static bool ShowDialog(
            System.Net.HttpWebRequest sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            bool value;
            using (FormLoginCertificateProblem problem = new FormLoginCertificateProblem(sender, certificate, chain,
                                                                                         sslPolicyErrors))
            {
                problem.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                System.Windows.Forms.Form aForm = System.Windows.Forms.Form.ActiveForm;
                // An active form owned by another thread cannot serve as owner here, so the dialog
                // is shown without one.
                if ((aForm != null) && (aForm.InvokeRequired))
                {
                    aForm = null;
                }

                System.Windows.Forms.DialogResult result = problem.ShowDialog(aForm);
                // Only the Ignore result counts as acceptance; Cancel, or any other result,
                // returns false.
                value = (System.Windows.Forms.DialogResult.Ignore == result);
            }

            return value;
        }


        /// <summary>
        /// Returns the first comma-separated part that starts with "CN=", without that prefix. For
        /// example, "CN=server01, O=Lab" gives "server01". If there is no CN part, it returns an
        /// empty string.
        /// </summary>
        static string GetServerName(string subject)
        {
            String[] ss = subject.Split(',');

            for (int i = 0; i < ss.Length; ++i)
            {
                string s = ss[i].Trim();
                if (s.StartsWith("CN="))
                {
                    return s.Substring(3);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds the non-client height to the checkbox bottom so the client area ends just below the
        /// checkbox. For example, a checkbox bottom of 200, a Height of 300 and a ClientSize.Height
        /// of 270 give a Height of 230.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            //Adjusting window size to fit labels
            this.Height = mChkIgnoreCert.Bottom + this.Height - this.ClientSize.Height;
            base.OnLoad(e);
        }


        /// <summary>
        /// Returns true when Ignore may proceed. Any non-empty value already stored for this
        /// host:port triggers a Yes/No warning, and only Yes continues; if there is no stored
        /// value, it proceeds without asking.
        /// </summary>
        bool CheckAndWarnForCertificateChanges()
        {
            //Checks for existing registry entry for specified host.
            RegistryKey key = CreateSslIgnoreRegistryKey();
            string value = key.GetValue(ToAddressPort(_host)) as string;
            // The key comes from CreateSubKey and must be closed by the caller.
            key.Close();

            // Ask user to confirm possible certificate change.
            if (!string.IsNullOrEmpty(value))
            {
                return System.Windows.Forms.DialogResult.Yes ==
                       VpxClient.Utils.Dialogs.ShowYesNoWarning(string.Format(Resources.FormCertificateProblem_ChangedCertificate_Warning, _host.Host),
                                                                Resources.FormCertificateProblem_ChangedCertificate_Caption);
            }
            return true;
        }

        private void btnViewCert_Click(object sender, EventArgs e)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2UI.DisplayCertificate(_certificate);
        }

        /// <summary>
        /// Accepting this certificate by this client, will be refered to this production-vc session only.
        /// Changing certificate for given server will prompt the user for confirmation again.
        /// </summary>
        private void mBtnIgnore_Click(object sender, EventArgs e)
        {
            // When the user declines, DialogResult stays unset, so the modal dialog remains open.
            if (!CheckAndWarnForCertificateChanges())
            {
                return;
            }

            // registering persistent trust should this certificate.
            if (mChkIgnoreCert.Checked)
            {
                RegistryKey key = CreateSslIgnoreRegistryKey();
                // The value name is host:port and the data is the thumbprint, so a later
                // acceptance for the same server overwrites the earlier entry.
                key.SetValue(ToAddressPort(_host), _certificate.Thumbprint);
                key.Close();
            }


            // Setting DialogResult closes the modal dialog, and ShowDialog turns this result into
            // true.
            DialogResult = System.Windows.Forms.DialogResult.Ignore;
        }

        static RegistryKey CreateSslIgnoreRegistryKey()
        {
            // CreateSubKey opens the key if it exists or creates it, with write access, under
            // HKEY_CURRENT_USER.
            return Registry.CurrentUser.CreateSubKey(@"Software\EvteTo\Virtual Infrastructure Client\Preferences\UI\SSLIgnore");
        }

        private void grpCertWarnings_Resize(object sender, EventArgs e)
        {
            // A height of 0 leaves the height unbounded, so the label wraps within the group's
            // inner width. For example, a width of 420 with 5 pixels of padding on each side gives
            // 410.
            lblDetails.MaximumSize =
                new System.Drawing.Size(grpCertWarnings.ClientRectangle.Width - grpCertWarnings.Padding.Left -
                                        grpCertWarnings.Padding.Right, 0);
        }

        private void DisableIgnoreOptions()
        {
            // With both controls disabled, nothing in the form can set DialogResult to Ignore.
            mBtnIgnore.Enabled = false;
            mChkIgnoreCert.Enabled = false;
            label1.Text = " "; //Clears the 'Do you accept...' text.
        }

        /// <summary>
        /// Just a convenience
        /// </summary>
        /// <param name="text"></param>
        /// <param name="issue"></param>
        private void AppendIssue(ref string text, string issue)
        {
            // The first issue is added as is; each later one follows two newlines, leaving a blank
            // line between issues.
            if (!string.IsNullOrEmpty(text))
            {
                text += Environment.NewLine;
                text += Environment.NewLine;
            }

            text += issue;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended while localized resources set each control's text and position, then
        /// resumed once at the end.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormLoginCertificateProblem));
            this.mBtnIgnore = new System.Windows.Forms.Button();
            this.mBtnCancel = new System.Windows.Forms.Button();
            this.mChkIgnoreCert = new System.Windows.Forms.CheckBox();
            this.btnViewCert = new System.Windows.Forms.Button();
            this.lblDetails = new System.Windows.Forms.Label();
            this.tblMain = new System.Windows.Forms.TableLayoutPanel();
            this.label1 = new System.Windows.Forms.Label();
            this.grpCertWarnings = new System.Windows.Forms.GroupBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.grpCertWarnings.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // mBtnIgnore
            // 
            resources.ApplyResources(this.mBtnIgnore, "mBtnIgnore");
            this.mBtnIgnore.Name = "mBtnIgnore";
            this.mBtnIgnore.UseVisualStyleBackColor = true;
            this.mBtnIgnore.Click += new System.EventHandler(this.mBtnIgnore_Click);
            // 
            // mBtnCancel
            // 
            resources.ApplyResources(this.mBtnCancel, "mBtnCancel");
            this.mBtnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.mBtnCancel.Name = "mBtnCancel";
            this.mBtnCancel.UseVisualStyleBackColor = true;
            // 
            // mChkIgnoreCert
            // 
            this.mChkIgnoreCert.AutoEllipsis = true;
            resources.ApplyResources(this.mChkIgnoreCert, "mChkIgnoreCert");
            this.mChkIgnoreCert.Name = "mChkIgnoreCert";
            this.mChkIgnoreCert.UseVisualStyleBackColor = true;
            // 
            // btnViewCert
            // 
            resources.ApplyResources(this.btnViewCert, "btnViewCert");
            this.btnViewCert.Name = "btnViewCert";
            this.btnViewCert.UseVisualStyleBackColor = true;
            this.btnViewCert.Click += new System.EventHandler(this.btnViewCert_Click);
            // 
            // lblDetails
            // 
            resources.ApplyResources(this.lblDetails, "lblDetails");
            this.lblDetails.MaximumSize = new System.Drawing.Size(400, 0);
            this.lblDetails.Name = "lblDetails";
            // 
            // tblMain
            // 
            resources.ApplyResources(this.tblMain, "tblMain");
            this.tblMain.Name = "tblMain";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.MaximumSize = new System.Drawing.Size(400, 0);
            this.label1.Name = "label1";
            // 
            // grpCertWarnings
            // 
            resources.ApplyResources(this.grpCertWarnings, "grpCertWarnings");
            this.grpCertWarnings.Controls.Add(this.lblDetails);
            this.grpCertWarnings.Name = "grpCertWarnings";
            this.grpCertWarnings.TabStop = false;
            this.grpCertWarnings.Resize += new System.EventHandler(this.grpCertWarnings_Resize);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnViewCert);
            this.panel1.Controls.Add(this.mBtnCancel);
            this.panel1.Controls.Add(this.mBtnIgnore);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // FormLoginCertificateProblem
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.mBtnCancel;
            this.ControlBox = false;
            this.Controls.Add(this.mChkIgnoreCert);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.grpCertWarnings);
            this.Controls.Add(this.tblMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormLoginCertificateProblem";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.grpCertWarnings.ResumeLayout(false);
            this.grpCertWarnings.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
