/*
 * Decides whether a downloaded installer file passes a chain of signature checks. The constructor
 * rejects an empty or missing path and decodes the file's embedded signed message once. Verify
 * then runs the Windows trust check, requires a counter-signature carrying a signing time, and
 * finally hands the file and that signing time to CertificateVerifier, whose Init,
 * VerifyTimestamp and Verify calls must all succeed in that order. The private helpers read only
 * the stored SignedCms, so a file whose message could not be decoded fails at the
 * counter-signature step.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.IO;

using VirtualInfrastructure.Utils;

namespace VpxClient.Utils.Authenticode
{
    /// <summary>
    /// Class for Downloaded Client Installer Signature Validations.
    /// </summary>
    class SignatureValidator
    {
        private string _fileName = null;
        /// <summary>
        /// Null when the file had no decodable signed message; every helper treats that as no
        /// signature.
        /// </summary>
        private SignedCms _signedCms = null;

        /// <summary>
        /// Order of constructor calls is important.
        /// 
        /// assign file name
        /// get decoded signatures from file
        /// get decoded message from the signature
        /// </summary>
        /// <param name="installPath"></param>
        public SignatureValidator(string installPath)
        {
            _fileName = installPath;

            // An empty path raises ArgumentNullException as well, not only a null one.
            if (string.IsNullOrEmpty(_fileName))
                throw new ArgumentNullException();

            if (!File.Exists(_fileName))
                throw new FileNotFoundException();

            Log.Trace("Constructing AuthenticodeVerifier with " + _fileName, Log.TraceType.Info);

            _signedCms = CryptUtil.GetDecodedSignedCms(_fileName);
            // Construction still succeeds here; the missing message only surfaces when Verify
            // finds no counter-signature.
            if (_signedCms == null)
                Log.Trace("Couldn't retrieve the SignedCms from the file. possibly binary is corrupt or not signed.", Log.TraceType.Error);
        }

        /// <summary>
        /// Orchestrates the signature validation of downloaded ESX Server Installer for Windows
        /// 
        /// <para>1. Checks for Authenticode signed by valid Microsoft and EvteTo Certificates 
        /// 2. Checks for PKCS signature with valid certificate issued by DST Root CA signed by EvteTo and DST Root CA x3
        /// </para>
        /// </summary>
        /// <returns>Valid/InValid signature of the downloaded file.</returns>
        public bool Verify()
        {
            Log.Trace("Start Verify the Pkcs Signature of the client binary at location [" + _fileName + "]", Log.TraceType.Info);
            // The Windows trust check runs first, so files failing it are rejected before the
            // signed message is inspected; any exception in this block, including one from the
            // verifier calls, is logged and becomes false.
            try
            {
                // Authenticode verifications.
                if (!WinTrustVerifier.VerifySignature(_fileName))
                    return false;

                /* All update Client binaries are signed, counter signed and time stamped by EvteTo
                 * Aborting the validations if signatures are not counter signed and not time stamped.
                 */
                if (!IsCounterSigned() || !IsTimeStamped())
                {
                    Log.Trace("Verify : No Signature or Timestamp found. invalid Binary. Aborting", Log.TraceType.Info);
                    return false;
                }

                //PKCS Signature validations.
                Pkcs9SigningTime signingTime = GetSigningTime();

                // signingTime is not null here because IsTimeStamped required GetSigningTime to
                // return a value.
                CertificateVerifier verifier = new CertificateVerifier(_fileName);
                if (!verifier.Init())
                    return false;
                if (!verifier.VerifyTimestamp(signingTime.SigningTime))
                    return false;
                if (!verifier.Verify())
                    return false;
            }
            catch (Exception ex)
            {
                Log.Trace("Exception happened while validating the Pkcs Signature of the downloaded client binary at location [" + _fileName + "]", Log.TraceType.Error);
                Log.Trace(ex.ToString(), Log.TraceType.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Retrieves the Pkcs9SigningTime from the Signed Signature if found, otherwise returns null.
        /// </summary>
        /// <returns></returns>
        private Pkcs9SigningTime GetSigningTime()
        {
            Pkcs9SigningTime pkcs9SigningTime = null;
            if (_signedCms == null)
                return null;

            // Walks each signer's unsigned attributes for a counter-signature, then each
            // counter-signer's signed attributes for a signing time; the first one found is
            // returned, and null means no signer had both.
            foreach (SignerInfo signerInfo in _signedCms.SignerInfos)
            {
                foreach (System.Security.Cryptography.CryptographicAttributeObject attrib in signerInfo.UnsignedAttributes)
                {
                    if (attrib.Oid.Value == WinCrypt.szOID_RSA_counterSign)
                    {

                        foreach (SignerInfo countersignerInfo in signerInfo.CounterSignerInfos)
                        {
                            foreach (System.Security.Cryptography.CryptographicAttributeObject cattrib in countersignerInfo.SignedAttributes)
                            {
                                if (cattrib.Oid.Value == WinCrypt.szOID_RSA_signingTime)
                                {
                                    // Only the first value of the attribute is read.
                                    pkcs9SigningTime = (Pkcs9SigningTime)cattrib.Values[0];
                                    return pkcs9SigningTime;
                                }
                            }
                        }
                    }
                }
            }
            return pkcs9SigningTime;
        }

        /// <summary>
        /// Returns if the signature is counter signed
        /// </summary>
        /// <returns>Yes/No</returns>
        private bool IsCounterSigned()
        {
            if (_signedCms == null)
                return false;

            foreach (SignerInfo signerInfo in _signedCms.SignerInfos)
            {
                foreach (System.Security.Cryptography.CryptographicAttributeObject attrib in signerInfo.UnsignedAttributes)
                {

                    // True as soon as any signer carries a counter-signature attribute, without
                    // looking at its content.
                    if (attrib.Oid.Value == WinCrypt.szOID_RSA_counterSign)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns if the signature has time stamp
        /// </summary>
        /// <returns>Yes/No</returns>
        private bool IsTimeStamped()
        {
            // Timestamped here means a signing time inside a counter-signature, so a file whose
            // only signing time sits elsewhere fails this check.
            return !(GetSigningTime() == null);
        }
    }
}
