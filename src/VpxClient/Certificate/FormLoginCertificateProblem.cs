using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VpxClient.Certificate
{
	public class FormLoginCertificateProblem : Form
	{
		private X509Certificate2 _certificate;
		private Uri _host;

		private Button mBtnIgnore;
		private Button mBtnCancel;
		private CheckBox mChkIgnoreCert;
		private Label lblDetails;
		private Button btnViewCert;
		private System.Windows.Forms.TableLayoutPanel tblMain;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.GroupBox grpCertWarnings;
		private System.Windows.Forms.Panel panel1;

		private static string ToAddressPort(Uri uri)
		{
			return uri.Host + ":" + uri.Port;
		}

		public FormLoginCertificateProblem()
		{
		}

		private IContainer components = null;
		private FormLoginCertificateProblem(HttpWebRequest sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			InitializeComponent();

			_certificate = certificate as X509Certificate2;
			_host = sender.Address;

			lblDetails.Text = string.Format(Resources.FormLoginCertificateProblem_WarningText, _host.Host);
			mBtnCancel.Select();

			string certWarningMessage = string.Empty;
			if (certificate.Issuer.Equals(certificate.Subject) || (sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.RemoteCertificateChainErrors)
			{
				certWarningMessage += string.Format(Resources.FormCertificateProblem_SelfSignedCertificate, sender.Address.Host);
			}

			if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) == SslPolicyErrors.RemoteCertificateNotAvailable)
			{
				if (!string.IsNullOrEmpty(certWarningMessage))
				{
					certWarningMessage += Environment.NewLine;
					certWarningMessage += Environment.NewLine;
				}
				certWarningMessage += Resources.FormCertificateProblem_RemoteCertificateNotAvailable;
			}

			if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.RemoteCertificateNameMismatch)
			{
				if (!string.IsNullOrEmpty(certWarningMessage))
				{
					certWarningMessage += Environment.NewLine;
					certWarningMessage += Environment.NewLine;
				}
				certWarningMessage += string.Format(Resources.FormCertificateProblem_Certificatenamemismatch, GetServerName(certificate.Subject), sender.Address.Host);
			}
			lblDetails.Text = certWarningMessage;

			mChkIgnoreCert.Text = string.Format(Resources.FormCertificateProblem_CheckBoxCaption, sender.Address.Host);

			TopMost = true;
		}

		/// <summary>
		/// Returns true if the user pressed IGNORE
		/// </summary>
		public static bool ShowDialog(HttpWebRequest sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			bool retval;
			using (FormLoginCertificateProblem formWhatToDo = new FormLoginCertificateProblem(sender, certificate, chain, sslPolicyErrors))
			{
				formWhatToDo.StartPosition = FormStartPosition.CenterScreen;
				Form form = Form.ActiveForm;
				if (form != null && form.InvokeRequired)
				{
					form = null;
				}

				DialogResult dr = formWhatToDo.ShowDialog(form);

				retval = (DialogResult.Ignore == dr);
			}
			return retval;
		}

		private string GetServerName(string subject)
		{
			string[] parts = subject.Split(',');
			for (int i = 0; i < parts.Length; i++)
			{
				string part = parts[i].Trim();
				if ( part.StartsWith("CN=") )
				{
					return part.Substring(3);
				}
			}
			return string.Empty;
		}

		protected override void OnLoad(EventArgs e)
		{
			this.Height = mChkIgnoreCert.Bottom + (this.Height - this.ClientSize.Height);
			
			base.OnLoad(e);
		}


		#region certif view, ignore

		private void btnViewCert_Click(object sender, EventArgs e)
		{
			X509Certificate2UI.DisplayCertificate(_certificate);
		}

		private void mBtnIgnore_Click(object sender, EventArgs e)
		{
			if (mChkIgnoreCert.Checked)
			{
				// Store an entry in the registry
				RegistryKey ignoreCertKey = Registry.CurrentUser.CreateSubKey(@"Software\EvteTo\Virtual Infrastructure Client\Preferences\UI\SSLIgnore");
				ignoreCertKey.SetValue(ToAddressPort(_host), _certificate.Thumbprint);

				ignoreCertKey.Close();
			}
		}
		#endregion

		private void groupBox1_Resize(object sender, EventArgs e)
		{
			lblDetails.MaximumSize = new Size(grpCertWarnings.ClientRectangle.Width
						- grpCertWarnings.Padding.Left
							- grpCertWarnings.Padding.Right, 0);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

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
			this.mBtnIgnore.DialogResult = System.Windows.Forms.DialogResult.Ignore;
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
			this.mChkIgnoreCert.UseCompatibleTextRendering = true;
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
			this.grpCertWarnings.Resize += new System.EventHandler(this.groupBox1_Resize);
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
