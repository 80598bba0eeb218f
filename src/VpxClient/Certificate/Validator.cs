/*
 * Installs a process-wide server-certificate check through ServicePointManager and decides, for
 * each TLS connection, whether to accept the server's certificate. The installed callback first
 * tries to accept automatically, using an in-memory thumbprint collection, a per-user registry
 * entry for the host and port, the machine's trusted root store, or a clean chain for a
 * certificate not issued by itself. Only if none of these decide does it ask the user through the
 * supplied callback, which is run on the main UI thread. Accepted thumbprints are kept in the
 * shared collection, and an address recorded as rejected is refused once without a prompt. Enabled
 * and Dispose switch the global hook off and on.
 */
namespace VpxClient.Certificate
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Threading;
   using System.Net.Security;
   using System.Security.Cryptography.X509Certificates;
   using System.Windows.Forms;
   using Microsoft.Win32;
	using VirtualInfrastructure.Utils;
   using VpxClient.Utils.Authenticode;
   using System.Security.Cryptography;

	public class Validator : IDisposable
	{
		/// <summary>
		/// Signature of the user-facing decision routine. It gets the request, or null when the
		/// sender was not an HttpWebRequest, and returns true to accept the certificate.
		/// </summary>
		public delegate bool CertificateProblemCallback(HttpWebRequest sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
		private CertificateProblemCallback mCertificateProblemCallback;
		/// <summary>
		/// Shared set of accepted thumbprints. It also supplies the two locks that serialize the
		/// automatic checks and the user prompts, and other code in the assembly reaches it through
		/// Thumbprints.
		/// </summary>
		private readonly ThumbprintCollectionMBR mIgnoreCertificateCollection;
		private readonly SynchronizationContext mSyncContext;
		/// <summary>
		/// Addresses whose validation ValidateCertificateCallback reported as failed. An entry
		/// makes the next undecided check for that address return false without prompting, and the
		/// entry is then removed.
		/// </summary>
		private readonly SyncSet<Uri> mUnauthorizedUrls;
		private bool mEnabled = true;

		public Validator(CertificateProblemCallback sslCallback)
			: this(sslCallback, new ThumbprintCollectionMBR())
		{

		}

		public Validator(CertificateProblemCallback sslCallback, ThumbprintCollectionMBR ignores)
		{
			// The validator must be built on a thread that has a SynchronizationContext, such as a
			// Windows Forms UI thread. Construction installs the global callback at once, so
			// building a second Validator replaces the first one's hook.
			Diagnostics.Unknown.Assert(SynchronizationContext.Current != null, "SynchronizationContext.Current is null");
			mSyncContext = SynchronizationContext.Current;
			mCertificateProblemCallback = sslCallback;
			mIgnoreCertificateCollection = ignores;
         mUnauthorizedUrls = new SyncSet<Uri>();

			StartValidation();
		}

		internal ThumbprintCollectionMBR Thumbprints
		{
			get { return mIgnoreCertificateCollection; }
		}

		private static String ToAddressPort(Uri uri)
		{
         return uri.Host + ":" + uri.Port;
		}

      /// <summary>
      /// This is the entry point installed in ServicePointManager. Any exception from the checks or
      /// the prompt, such as a certificate that is not an X509Certificate2, becomes a rejection.
      /// </summary>
      private bool RemoteCertificateValidationCallback(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                                                       System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			bool ret = true;

         try
         {
            ret = OnRemoteCertificateValidationCallback(sender, certificate, chain, sslPolicyErrors);
         }
         catch (Exception)
         {
            ret = false;
         }

			return ret;
		}

      /// <summary>
      /// Returns true to accept or null for undecided, and never returns false. A revoked chain is
      /// therefore not rejected here but falls through to the user prompt. The whole check runs
      /// under the collection's lock.
      /// </summary>
      private System.Nullable<bool> AutoValidateCertificate(HttpWebRequest wr, X509Certificate2 certificate2,
                                                            X509Chain chain, SslPolicyErrors sslPolicyErrors)
      {
         Thumbprints.AquireLock();

         try
         {
            if (SslUtil.IsCertificateRevoked(chain))
            {
               return null;
            }

            if (Thumbprints.ContainsKey(certificate2.Thumbprint)) return true;

            if (wr != null)
            {
               // The registry value must equal the thumbprint exactly, case-sensitively. A match
               // is cached in the collection so later connections skip the registry.
               if (CheckRegistry(ToAddressPort(wr.Address), certificate2.Thumbprint))
               {
                  Thumbprints.Add(certificate2.Thumbprint);
                  return true;
               }
            }

            // Check the local cert store
            X509Store store = null;
            try
            {
               store = new X509Store(StoreName.Root);
               store.Open(OpenFlags.ReadOnly);

               // Only the leaf certificate itself is looked up in the root store. If the store
               // fails, the error is only logged and the remaining checks still run.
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
               if (store != null) { store.Close(); }
            }

            // See whether name in the certificate matches the address the
            // client is trying to connect to.
            if (SslUtil.HasNoPolicyError(sslPolicyErrors, chain) &&
                !certificate2.Subject.Equals(certificate2.Issuer))
            {
               return true;
            }
         }
         finally
         {
            Thumbprints.ReleaseLock();
         }

         return null;
      }

		private bool OnRemoteCertificateValidationCallback(Object sender, X509Certificate certificate,
                                                         X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			HttpWebRequest wr = sender as HttpWebRequest;
			X509Certificate2 certificate2 = certificate as X509Certificate2;

         // This throws before any check runs, and the outer callback turns it into a rejection.
         if (!(certificate is X509Certificate2)) throw new Exception("X509Certifiate is not X509Certificate2");


			bool? autoValidate = AutoValidateCertificate(wr, certificate2, chain, sslPolicyErrors);
			if (autoValidate.HasValue)
			{
				return autoValidate.Value;
			}

			// The UI lock is held across the re-check and the prompt, so concurrent connections do
			// not show several dialogs for the same certificate.
			Thumbprints.AquireUILock();
			try
			{
				// check again since someone else may have added it
				autoValidate = AutoValidateCertificate(wr, certificate2, chain, sslPolicyErrors);
				if (autoValidate.HasValue)
				{
					return autoValidate.Value;
				}

            // A failure recorded for this exact address makes this one attempt fail silently.
            // Removing the entry means the next attempt prompts again.
            if (mUnauthorizedUrls.Contains(wr.Address))
            {
               mUnauthorizedUrls.Remove(wr.Address);
               return false;
            }


				if (mCertificateProblemCallback == null)
				{
               throw new Exception("Validator called without a callback installed");
				}

				// Only a positive answer is cached. A refusal leaves no record, so the next
				// connection asks again.
				bool prompt = Prompt(mCertificateProblemCallback, wr, certificate, chain, sslPolicyErrors);
				if (prompt)
				{
					Thumbprints.Add(certificate2.Thumbprint);
				}

				return prompt;
			}
			finally
			{
				Thumbprints.ReleaseUILock();
			}
		}

      /// <summary>
      /// Shared between the waiting worker and the posted delegate. showUIInProgress is a claim
      /// counter: whichever side increments it to 1 is the only one that calls the user callback.
      /// </summary>
      private sealed class PromptState
      {
         public bool result;
         public int showUIInProgress;
      }

      private static bool Prompt(CertificateProblemCallback certCallback, HttpWebRequest wr, X509Certificate certificate,
                                 X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			try
			{
            // On the main UI thread the callback runs directly, since posting and then waiting
            // there would block the very thread that must run the post.
            if ( Thread.CurrentThread == MainUiPostUtils.MainUIThread)
				{
					return certCallback(wr, certificate, chain, sslPolicyErrors);
				}

            var state = new PromptState();
            state.result = false;
            state.showUIInProgress = 0;

            SendOrPostCallback showUI = null;
				using (var winEvt = new ManualResetEvent(false))
				{
					showUI = delegate
					{
                  if (Interlocked.Increment(ref state.showUIInProgress) != 1) return;

                  try
                  {
                     state.result = certCallback(wr, certificate, chain, sslPolicyErrors);
                  }
                  finally
                  {
                     winEvt.Set();
                  }
					};

					MainUiPostUtils.SafePost(showUI, null);

					// If the event is not set within 5000 ms, the worker tries to claim the
					// callback itself. If the posted delegate has not started, the worker runs the
					// callback on its own thread, and the late delegate later sees a count of 2
					// and returns. If the delegate already started, the worker waits without a
					// limit for it to finish.
					if (!winEvt.WaitOne(5000))
					{
						if (Interlocked.Increment(ref state.showUIInProgress) == 1)
						{
							state.result = certCallback(wr, certificate, chain, sslPolicyErrors);
						}
						else
						{
							winEvt.WaitOne();
						}
					}
					return state.result;
				}
			}
			catch(Exception e)
			{
				// Exceptions from posting, waiting or the callback are logged and count as a
				// rejection.
				Log.Trace(e);
			}

			return false;
		}

		public bool ValidateCertificate(string cert)
		{
         // Only thumbprints accepted in this process are checked here. Registry entries and the
         // root store are not consulted.
         return Thumbprints.ContainsKey(cert);
		}

      public Boolean ValidateCertificateCallback(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
      {
         Boolean valid = false;

         // While this validator's hook is installed, both branches reach the same checks. If
         // another callback has replaced it, that callback decides, and with none installed this
         // class's checks run directly.
         RemoteCertificateValidationCallback otherCallback = ServicePointManager.ServerCertificateValidationCallback;

         if (otherCallback != null)
         {
            valid = otherCallback(sender, certificate, chain, sslPolicyErrors);
         }
         else
         {
            valid = RemoteCertificateValidationCallback(sender, certificate, chain, sslPolicyErrors);
         }

         // A rejection of an HttpWebRequest records its address, so the next undecided check for
         // that address fails once without a prompt.
         if (!valid)
         {
            HttpWebRequest request = sender as HttpWebRequest;
            if (request != null)
            {
               mUnauthorizedUrls.Add(request.Address);
            }
         }
         return valid;
      }

		/// <returns>true if thumbprint exists in registry, false otherwise</returns>
		private bool CheckRegistry(String hostName, string thumbprint)
		{
         // CreateSubKey opens the per-user key and creates it if it is absent. Its value names are
         // "host:port" strings and its values are thumbprints.
         var key = Registry.CurrentUser.CreateSubKey("Software\\EvteTo\\Virtual Infrastructure Client\\Preferences\\UI\\SSLIgnore");

         var tp = key.GetValue(hostName) as string;
         if (tp != null)
         {
            if (tp.Equals(thumbprint))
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
				// Both branches change process-wide ServicePointManager settings, so the change
				// affects every Validator and every request in the process.
				mEnabled = value;
				if (mEnabled)
               StartValidation();
				else
               StopValidation();
			}
		}

      // Determines if we should be using TLS 1.2.
      private Boolean UseTls12()
      {
         // The client directory must contain a tls12 file and the setting must be enabled in the configuration.
         RegistryKey viClientKey = null;

         // TLS 1.2 is enabled only if this machine key exists, the directory formed from
         // VIClientRootPath plus "6.0\\" contains a file named tls12, and the EnableTLS12 app
         // setting parses as true. A missing or unparseable setting yields false.
         String strVIKey = "SOFTWARE\\EvteTo, Inc.\\EvteTo Virtual Infrastructure Client";

         Boolean bRet = false;

         viClientKey = Registry.LocalMachine.OpenSubKey(strVIKey);
         if (viClientKey == null) return bRet;

         String strProgramDir = (String)viClientKey.GetValue("VIClientRootPath");

         String strClientBinaryDirectory = strProgramDir + "6.0\\";

         if (System.IO.Directory.Exists(strClientBinaryDirectory) == true)
         {
            if (System.IO.File.Exists(strClientBinaryDirectory + "tls12") == true)
            {
               Boolean bConfig = false;

               if (Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableTLS12"], out bConfig))
                  bRet = bConfig;
            }
         }

         return bRet;
      }

		private void StopValidation()
		{
			ServicePointManager.CheckCertificateRevocationList = false;
         ServicePointManager.ServerCertificateValidationCallback = null;
		}

      private void StartValidation()
		{
         // When UseTls12 returns false, the protocol set is left as it was, so this code only ever
         // widens it.
         if (UseTls12() == true)
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                SecurityProtocolType.Tls11 |
                                                SecurityProtocolType.Tls12;

         // With revocation checking on, the chain can report Revoked status, which
         // AutoValidateCertificate inspects.
         ServicePointManager.CheckCertificateRevocationList = true;

         ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidationCallback;
		}

		public void Dispose()
		{
         // Dispose clears the global hook and the user callback. A validation that still reaches
         // the prompt afterwards throws, and the outer callback turns that into a rejection.
         ServicePointManager.CheckCertificateRevocationList = false;
         ServicePointManager.ServerCertificateValidationCallback = null;
			mCertificateProblemCallback = null;
		}
	}
}
