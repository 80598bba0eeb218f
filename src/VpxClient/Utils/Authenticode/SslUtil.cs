namespace VpxClient.Utils.Authenticode
{
   using System;
   using System.Collections.Generic;
   using System.Net.Security;
   using System.Security.Cryptography.X509Certificates;

   public class SslUtil
   {
      public static Boolean IsCertificateRevoked(X509Chain chain)
      {
         // IMPORTANT:
         // If no certificate chain errors are found, this field returns an empty array.
         // If chain errors are found, this set contains the error code for each error found. 
         // This does not necessarily represent an exhaustive list of errors if multiple errors are found.
         // As soon as the chain is judged to be not valid, the chain building code immediately exits so as 
         // not to perform a denial of service attack in large certificate chains.
         if (chain == null || chain.ChainStatus == null) return false;

         foreach (X509ChainStatus cs in chain.ChainStatus)
         {
            if (cs.Status == X509ChainStatusFlags.Revoked) return true;
         }

         return false;
      }

      public static Boolean HasNoPolicyError(SslPolicyErrors policyError, X509Chain chain)
      {
         if (policyError == SslPolicyErrors.None) return true;

         if (policyError != SslPolicyErrors.RemoteCertificateChainErrors) return false;

         if (chain == null || chain.ChainStatus == null) return false;

         List<X509ChainStatus> errors = new List<X509ChainStatus>();

         foreach (X509ChainStatus cs in chain.ChainStatus)
         {
            // If the error is a certificate revocation error, ignore it.
            // Failing to follow CRL and/or OCSP checks cause this error to trigger
            // but this doesn't (for our purposes) mean a valid certificate is invalid
            // because we use the Thumbprint as the verification method anyway.
            // There is a security hole in CRL/OCSP specifications that make it
            // inapplicable to Thumbprint verification.
            // Specifically: you don't necessarily have to read the CRL org or follow 
            // OCSP URL's, having read the CRL or ignoring the OCSP URL makes the entire
            // verification mechanism worthless. (Realistic scenario, internally managed CA's without published CRLs).
            if (cs.Status == X509ChainStatusFlags.OfflineRevocation) continue;
            if (cs.Status == X509ChainStatusFlags.RevocationStatusUnknown) continue;

            errors.Add(cs);
         }

         return errors.Count == 0;
      }
   }
}
