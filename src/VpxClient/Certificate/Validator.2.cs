using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;
using VirtualInfrastructure.Utils;

namespace VpxClient.Certificate
{
	public class Validator : IDisposable
	{
		private CertificateProblemCallback mCertificateProblemCallback;
		private readonly ThumbprintCollectionMBR mIgnoreCertificateCollection;
		private readonly SynchronizationContext mSyncContext;

		private readonly SyncSet<Uri> mUnauthorizedUrls;
		public delegate bool CertificateProblemCallback(HttpWebRequest sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);

		public Validator(CertificateProblemCallback sslCallback) : this(sslCallback, new ThumbprintCollectionMBR()) { }
		private bool mEnabled = true;

		public Validator(CertificateProblemCallback sslCallback, ThumbprintCollectionMBR ignores)
		{
			VirtualInfrastructure.Utils.Diagnostics.Unknown.Assert(SynchronizationContext.Current != null, "SynchronizationContext.Current is null");
			mSyncContext = SynchronizationContext.Current;
			mCertificateProblemCallback = sslCallback;
			mIgnoreCertificateCollection = ignores;
			mUnauthorizedUrls = new SyncSet<Uri>();
			StartValidation();
		}

		internal ThumbprintCollectionMBR Thumbprints
		{
			get
			{
				return mIgnoreCertificateCollection;
			}
		}

		private static string ToAddressPort(Uri uri)
		{
			return uri.Host + ":" + uri.Port;
		}

		private bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain,
														 SslPolicyErrors sslPolicyErrors)
		{
			bool result;
			try
			{
				result = OnRemoteCertificateValidationCallback(sender, certificate, chain, sslPolicyErrors);
			}
			catch (Exception)
			{
				result = false;
			}

			return result;

		}

		/// <summary>
		/// Perform certificate validation without asking the user
		/// </summary>
		private bool? AutoValidateCertificate(HttpWebRequest wr, X509Certificate2 certificate2, SslPolicyErrors sslPolicyErrors)
		{
			Thumbprints.AquireLock();
			try
			{
				if (Thumbprints.ContainsKey(certificate2.Thumbprint)) // Allow certificates we have validated before
					return true;

				// Allow certificates the user has told us to
				if (wr != null)
				{
					if (CheckRegistry(ToAddressPort(wr.Address), certificate2.Thumbprint))
					{
						Thumbprints.Add(certificate2.Thumbprint);
						return true;
					}
				}
				// Allow certificates installed in the trusted root store
				X509Store store = null;
				try
				{
					store = new X509Store(StoreName.Root);
					store.Open(OpenFlags.ReadOnly);
					if (store.Certificates.Contains(certificate2))
					{
						Thumbprints.Add(certificate2.Thumbprint);
						return true;
					}
				}
				catch (Exception e)
				{
					Log.Trace(e);
				}
				finally
				{
					if (store != null)
					{
						store.Close();
					}
				}
				// Always accepts certificates if there is no errors
				if (sslPolicyErrors == SslPolicyErrors.None && !certificate2.Subject.Equals(certificate2.Issuer))
					return true;
			}
			finally
			{
				Thumbprints.ReleaseLock();
			}

			// Indicates that the certificate cannot be autmatically valid based upon our validation criteria
			return null;
		}

		private bool OnRemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			HttpWebRequest wr = sender as HttpWebRequest;
			X509Certificate2 certificate2 = certificate as X509Certificate2;
			if (!(certificate is X509Certificate2))
				throw new Exception("X509Certifiate is not X509Certificate2");

			// Validate without the UI lock first
			bool? result = AutoValidateCertificate(wr, certificate2, sslPolicyErrors);
			if (result != null)
				return result.Value;

			// If you still wish to continue after the UI works ask the user
			Thumbprints.AquireUILock();
			try
			{
				/* we have to retry this function once the UI lock has been aquired since the installed certificate may have changed while we was waiting for the lock 
				 * all validations must be re-evaluated once the lock is aquired to avoid reprompting if the user has already added the certificate to the installed-certificate-list 
				 */
				result = AutoValidateCertificate(wr, certificate2, sslPolicyErrors);
				if (result != null)
					return result.Value;

				if (mUnauthorizedUrls.Contains(wr.Address))
				{
					mUnauthorizedUrls.Remove(wr.Address);
					return false;
				}
				
				if (mCertificateProblemCallback == null)
					throw new Exception("Validator called without a callback installed");

				bool userAccepted = Prompt(mCertificateProblemCallback, wr, certificate, chain, sslPolicyErrors);

				if (userAccepted)
				{
					// Save the valid thumbprint so that we won't ask again
					Thumbprints.Add(certificate2.Thumbprint);
				}

				return userAccepted;
			}
			finally
			{
				Thumbprints.ReleaseUILock();
			}
		}

		private sealed class MyMutableBool
		{
			public bool result;
			public int showUIInProgress;
		}

		private static bool Prompt(CertificateProblemCallback certCallback, HttpWebRequest wr,
					X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			try
			{

				if (MainUiPostUtils.MainUIThread == Thread.CurrentThread)
				{
					// Use this when the UI-Thread is frozen
					return certCallback(wr, certificate, chain, sslPolicyErrors);
				}

				/* 
				 * The worker threads using Validator are already synchronized using the UI lock.. 
				 * However the main thread is not under control - may be it is attempting a new conncection 
				 * Here we try to bring the main thread to display the dialog and start UI message pumping(in case the UIthread just did an update)
				 * (if this succeeds then the certCallback() will display the Dialog, else we will show the dialog on the calling thread)
				 */
				
				SendOrPostCallback cb = null;

				/* 0 means UI has not yet started, 1 means UI is showing */
				MyMutableBool uiShowingIndicator = new MyMutableBool();
				uiShowingIndicator.result = false;
				uiShowingIndicator.showUIInProgress = 0;

				using (ManualResetEvent winEvt = new ManualResetEvent(false))
				{
					if (cb == null) cb = delegate
					{
						//Double-check if its okay to proceed
						if (Interlocked.Increment(ref uiShowingIndicator.showUIInProgress) != 1)
						{
							// Do nothing, quit quickly, main thead is not waiting 
							return;
						}
						
						try
						{
							uiShowingIndicator.result = certCallback(wr, certificate, chain, sslPolicyErrors);
						}
						finally
						{
							winEvt.Set(); //Signal that user as chosen a option and work is done in UI thread
						}
					};

					MainUiPostUtils.SafePost(cb, null);

					bool mainThreadFinishedUpdating = winEvt.WaitOne(5000);
					
					//uiShowingIndicator is the double-check criteria
					if (!mainThreadFinishedUpdating)
					{
						//Try to proceed 
						if (Interlocked.Increment(ref uiShowingIndicator.showUIInProgress) == 1)
						{
							uiShowingIndicator.result = certCallback(wr, certificate, chain, sslPolicyErrors);
						}
						else
						{
							// UI is showing, will wait until
							winEvt.WaitOne();
						}
					}
				}

				return uiShowingIndicator.result;
			}
			catch (Exception e)
			{
				Log.Trace(e);
				return false;
			}
		}

		/// <summary>
		/// Confirm if a given certificate is valid or not previously been validate by make a call to this class to validate the certificate
		/// </summary>
		public bool ValidateCertificate(string cert)
		{
			return Thumbprints.ContainsKey(cert);
		}

		public bool ValidateCertificateCallback(object sender, X509Certificate certificate, X509Chain chain,
												SslPolicyErrors sslPolicyErrors)
		{
			bool isValidCert = false;
			RemoteCertificateValidationCallback remoteCertificateValidationCallback =
				ServicePointManager.ServerCertificateValidationCallback;
			if (remoteCertificateValidationCallback != null)
			{
				isValidCert = remoteCertificateValidationCallback(sender, certificate, chain, sslPolicyErrors);
			}
			else
			{
				isValidCert = RemoteCertificateValidationCallback(sender, certificate, chain, sslPolicyErrors);
			}
			if (!isValidCert)
			{
				HttpWebRequest wr = sender as HttpWebRequest;
				if (wr != null)
				{
					mUnauthorizedUrls.Add(wr.Address);
				}
			}
			return isValidCert;
		}


		private bool CheckRegistry(string hostName, string thumbprint)
		{
			RegistryKey ignoreCertKey = Registry.CurrentUser.CreateSubKey(@"Software\EvteTo\Virtual Infrastructure Client\Preferences\UI\SSLIgnore");
			string certThumbprint = ignoreCertKey.GetValue(hostName) as string;
			if (certThumbprint != null)
			{
				if (certThumbprint.Equals(thumbprint))
				{
					return true;
				}
			}
			return false;
		}

		public bool Enabled
		{
			get
			{
				return mEnabled;
			}
			set
			{
				mEnabled = value;
				if (mEnabled)
				{
					StartValidation();
				}
				else
				{
					StopValidation();
				}
			}
		}

		private void StopValidation()
		{
			ServicePointManager.ServerCertificateValidationCallback = null;
		}

		private void StartValidation()
		{
			ServicePointManager.ServerCertificateValidationCallback
				= RemoteCertificateValidationCallback;
		}

		public void Dispose()
		{
			ServicePointManager.ServerCertificateValidationCallback = null;
			mCertificateProblemCallback = null;
		}

	}
}
