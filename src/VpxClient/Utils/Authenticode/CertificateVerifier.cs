/*
 * Checks the Authenticode signer of a file. Init pulls the signing certificate out of the file,
 * Verify checks its chain and that its simple name matches the running assembly's company, and
 * VerifyTimestamp checks that a signing time falls inside an allowed window. Init must succeed
 * before either check, since both return false while no certificate is loaded.
 */
namespace VpxClient.Utils.Authenticode
{
	using System;
   using System.Diagnostics;
   using System.Reflection;
   using System.Security.Cryptography.X509Certificates;
   using VirtualInfrastructure.Utils;

   internal class CertificateVerifier
	{
		private const String _strEvteto = "Evteto, Inc.";
		private String _signedFile;
		private X509Certificate2 _certificate;

      /// <summary>
      /// Lower bound for accepted signing times. VerifyTimestamp uses whichever is later, this
      /// value or the certificate's NotBefore.
      /// </summary>
      DateTime _dateOfFix = new DateTime(2013, 6, 1, 0, 0, 0);

		public CertificateVerifier(String installPath)
		{
			_signedFile = installPath;
		}

		public Boolean Init()
		{
         // Errors from reading the signature are not caught here and reach the caller.
         if (_signedFile == null) return false;

         X509Certificate cert = X509Certificate.CreateFromSignedFile(_signedFile);

         Log.Trace(String.Format("CreateFromSignedFile : Printing the cert Properties : Effective Date : {0} -- Expiration Date {1}" +
                                 "Issuer {2} -- ",
                                 cert.GetEffectiveDateString(), cert.GetExpirationDateString(),
                                 cert.Issuer), Log.TraceType.Config);

         _certificate = new X509Certificate2(cert);
         return true;
		}

		public Boolean VerifyTimestamp(DateTime timestamp)
		{
			if (_certificate == null) return false;

         // If NotBefore is earlier than the cutoff, the window starts at the cutoff. A timestamp
         // between NotBefore and the cutoff is then rejected even though the certificate was valid
         // at that time. Both ends of the window are inclusive.
         DateTime certNotBefore = (_dateOfFix > _certificate.NotBefore) ? _dateOfFix : _certificate.NotBefore;

         if (certNotBefore > timestamp || timestamp > _certificate.NotAfter)
         {
            Log.Trace("Timestamp is not in the acceptable range for this signature. Invalidating the binary",
                      Log.TraceType.Error);
            return false;
         }

         return true;
		}

		public Boolean Verify()
		{
			if (_certificate == null) return false;

         // The expected signer name comes from the running assembly's AssemblyCompany attribute,
         // not from a constant in this class.
         String strCompanyName = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
                                    typeof(AssemblyCompanyAttribute), false)).Company;

         try
         {
            // This only confirms the signature and the signing chain are upheld.
            // It performs no other evaluation
				if (_certificate.Verify() == false)
				{
					Log.Trace("CertificateVerifier.Verify failed because X509Certificate chain Trust Verify() failed", Log.TraceType.Error);
					return false;
				}

            // This confirms the signing entity is the assembly's company despite any other verification.
            // e.g. if someone steals the cert, we still catch the manual modification of the files.
            if (String.Equals(_certificate.GetNameInfo(X509NameType.SimpleName, false), strCompanyName, StringComparison.OrdinalIgnoreCase) == false)
            {
               Log.Trace("CertificateVerifier.Verify failed because this binary is not signed by EvteTo.", Log.TraceType.Error);
               return false;
            }
         }
         catch (Exception ex)
         {
            Log.Trace(ex);
            return false;
         }

         return true;
		}

	}
}
