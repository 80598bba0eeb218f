/*
 * Extracts the embedded signed message from a file and decodes it as SignedCms through the Windows
 * CryptoAPI. GetDecodedSignedCms asks CryptQueryObject for a message handle to the file. It then
 * calls CryptMsgGetParam twice for the encoded message, once to learn its size and once to fill a
 * buffer of that size, and decodes the bytes. Any failure, whether a Win32 error turned into an
 * exception or a decode error, is logged and gives null. The message handle is closed on every
 * path through ReleaseMsgHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography.Pkcs;

using VirtualInfrastructure.Utils;

namespace VpxClient.Utils.Authenticode
{
    /// <summary>
    /// CryptUtil Class
    /// </summary>
    class CryptUtil
    {
        /// <summary>
        /// GetDecodedSignedCms function.
        /// 
        /// <para>
        /// CryptQueryObject retrieves object information and acquires a cryptographic message handle from a protected Secure/Multipurpose Internet Mail Extensions (S/MIME) message, cryptographic file, or PKCS #7 file. 
        /// 
        /// CryptMsgGetParam function retrieves data from a cryptographic message. CryptMsgGetParam can be called multiple times and in any order to retrieve selected information about a cryptographic message.
        /// </para>
        /// </summary>
        /// <param name="filename"></param>
        /// <returns>Returns valid SignedCms (Signed Cryptographic Message Syntax embodies one or more SignerInfo classes, one for each signer signing the data :))</returns>
        public static SignedCms GetDecodedSignedCms(string filename)
        {
            // Starts as zero so the finally block can tell whether CryptQueryObject produced a
            // handle that needs closing.
            IntPtr cryptMsg = IntPtr.Zero;
            try
            {
                /* Lets query for the signed message - On reference file AES1-esx-4.0.0-164777.exe :
                 * This file is PKCS signed with DST Root CA X3 root certificate as the trusted root certificate */
                int encodingType, contentType, formatType;
                IntPtr certStoreHandle = IntPtr.Zero; /* a handle to the store that contains all certificates included in the signature.                 
                                                          Applications can use the hCertStore to get the signer certificates. However, this handle needs to be freed when it is no longer needed. */
                bool cryptoResult = WinCrypt.CryptQueryObject(WinCrypt.CERT_QUERY_OBJECT_FILE,
                    filename,
                    WinCrypt.CERT_QUERY_CONTENT_FLAG_ALL,
                    WinCrypt.CERT_QUERY_FORMAT_FLAG_ALL,
                    0,
                    out encodingType,
                    out contentType,
                    out formatType,
                    IntPtr.Zero,
                    ref cryptMsg,
                    IntPtr.Zero);
                // A file with no recognizable signed content fails here; the Win32 error is
                // wrapped in an exception that lands in the catch blocks below, so the caller sees
                // null.
                if (!cryptoResult)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                Log.Trace(String.Format("VerifyDownloadedInstaller : Querying file '{0}':", filename), Log.TraceType.Warning);
                Log.Trace(String.Format("VerifyDownloadedInstaller : Using Cert Store: {0}", certStoreHandle.ToInt32()), Log.TraceType.Warning);

                int cbDecoded = 0;
                // This first call passes no buffer and only writes the required byte count into
                // cbDecoded.
                if (!WinCrypt.CryptMsgGetParam(cryptMsg,
                    WinCrypt.CMSG_ENCODED_MESSAGE,
                    0,
                    IntPtr.Zero,
                    ref cbDecoded))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // For example, a message of 5000 bytes gets a 5000-byte buffer, which the second
                // call fills.
                byte[] resultData = new byte[cbDecoded];

                if (!WinCrypt.CryptMsgGetParam(cryptMsg,
                    WinCrypt.CMSG_ENCODED_MESSAGE,
                    0,
                    resultData,
                    ref cbDecoded))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                SignedCms pkcs_signatures = new SignedCms();
                // Decode throws on bytes that are not a valid signed message, which also ends in
                // null.
                pkcs_signatures.Decode(resultData);
                return pkcs_signatures;
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                // COM and other exceptions are logged alike, and both leave the method to return
                // null.
                Log.Trace("Exception occurred during GetDecodedSignedCms, called during VerifyDownloadedInstaller", Log.TraceType.Error);
                Log.Trace("Printing stack trace : ", comEx);
            }
            catch (Exception generalEx)
            {
                Log.Trace("Exception occurred during GetDecodedSignedCms, called during VerifyDownloadedInstaller", Log.TraceType.Error);
                Log.Trace("Printing stack trace : ", generalEx);
            }
            finally
            {
                // Runs on every path, including the successful return above.
                ReleaseMsgHandle(cryptMsg);
            }
            return null;
        }

        /// <summary>
        /// ReleaseMsgHandle function. We need to close the crypt msg handle before we exit the process.
        /// 
        /// <para>CryptMsgClose function closes one or more handles for a message that was opened through CryptMsgOpenToEncode, CryptMsgOpenToDecode, or CryptQueryObject. The function closes the message handle as well as inner content and signer handles, as appropriate.</para>
        /// </summary>
        /// <param name="cryptMsg"></param>
        private static void ReleaseMsgHandle(IntPtr cryptMsg)
        {
            try
            {
                // A zero handle means the query never produced a message, so there is nothing to
                // close.
                if (cryptMsg == IntPtr.Zero)
                    return;

                // Failures while closing are logged and swallowed, so the finally block in
                // GetDecodedSignedCms never throws over its result.
                WinCrypt.CryptMsgClose(cryptMsg);
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                Log.Trace("Exception occurred during ReleaseMsgHandle", Log.TraceType.Error);
                Log.Trace("Printing stack trace : ", comEx);
            }
            catch (Exception generalEx)
            {
                Log.Trace("Exception occurred during ReleaseMsgHandle", Log.TraceType.Error);
                Log.Trace("Printing stack trace : ", generalEx);
            }
        }
    }
}
