/*
 * Turns a WebException into a localized message for a failed login or a failed request, chosen by
 * the exception's Status. Both public converters first apply any culture set through UiCultureInfo
 * to the current thread's UI culture. They then pick a resource string for the status. Where a
 * host name has been stored in the exception's Data by AddHostNameToException, they use a
 * host-specific variant instead. The chosen text is then joined with the exception's own message,
 * so a caller that wants the host named must store it on the exception before passing it in.
 */
using System;
using System.Globalization;
using System.Net;
using System.Threading;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Localization
{
    public static class ExceptionLocalizer
    {
        /// <summary>
        /// Key under which AddHostNameToException stores, and GetHostNameFromException reads, the
        /// host name in Exception.Data.
        /// </summary>
        private static readonly string EXCEPTION_HOST_KEY = "HOST_KEY";
        /// <summary>
        /// Null until the setter is used, and while null SetUICultureInfo leaves the thread's UI
        /// culture alone. This is static, so the last value set applies to every later call from
        /// any thread.
        /// </summary>
        private static CultureInfo _uiCultureInfo;

        /// <summary>
        /// Write-only: there is no getter, so the stored culture can only be replaced, not read
        /// back.
        /// </summary>
        public static CultureInfo UiCultureInfo
        {
            set { _uiCultureInfo = value; }
        }

        /// <summary>
        /// ConnectFailure, SecureChannelFailure, RequestProhibitedByProxy, RequestCanceled and
        /// unlisted statuses map to one fixed string each. Every other listed status chooses
        /// between a plain and a host-specific string. Status is read without a null check on we.
        /// </summary>
        public static string ToLoginFailedString(WebException we)
        {
            // Runs before any Strings property is read below, so resource lookups that follow the
            // thread's UI culture see the configured one.
            SetUICultureInfo();

            string msg;
            switch (we.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                    msg = Strings.NetError_ConnectionError_ConnectFailure;
                    break;
                case WebExceptionStatus.ConnectionClosed:
                // KeepAliveFailure falls through and shares the ConnectionClosed text.
                case WebExceptionStatus.KeepAliveFailure:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_ConnectionError_ConnectionClosed,
                        Strings.NetError_ConnectionError_ConnectionClosed_Host);
                    break;
                case WebExceptionStatus.NameResolutionFailure:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_ConnectionError_NameResolutionFailure,
                        Strings.NetError_ConnectionError_NameResolutionFailure_Host);
                    break;
                case WebExceptionStatus.ProtocolError:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_ConnectionError_ProtocolError,
                        Strings.NetError_ConnectionError_ProtocolError_Host);
                    break;
                case WebExceptionStatus.ReceiveFailure:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_ConnectionError_ReceiveFailure,
                        Strings.NetError_ConnectionError_ReceiveFailure_Host);
                    break;
                case WebExceptionStatus.SendFailure:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_ConnectionError_SendFailure,
                        Strings.NetError_ConnectionError_SendFailure_Host);
                    break;
                case WebExceptionStatus.ServerProtocolViolation:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_ConnectionError_ServerProtocolViolation,
                        Strings.NetError_ConnectionError_ServerProtocolViolation_Host);
                    break;
                case WebExceptionStatus.Timeout:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_ConnectionError_Timeout,
                        Strings.NetError_ConnectionError_Timeout_Host);
                    break;
                case WebExceptionStatus.SecureChannelFailure:
                    msg = Strings.NetError_ConnectionError_SecureChannelFailure;
                    break;
                case WebExceptionStatus.TrustFailure:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_ConnectionError_TrustFailure,
                        Strings.NetError_ConnectionError_TrustFailure_Host);
                    break;
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_ConnectionError_ProxyNameResolutionFailure,
                        Strings.NetError_ConnectionError_ProxyNameResolutionFailure_Host);
                    break;
                case WebExceptionStatus.RequestProhibitedByProxy:
                    msg = Strings.NetError_ConnectionError_RequestProhibitedByProxy;
                    break;
                case WebExceptionStatus.RequestCanceled:
                    msg = Strings.NetError_ConnectionError_RequestCanceled;
                    break;
                // Any status not listed above, for example PipelineFailure, gets the generic
                // connection message.
                default:
                    msg = Strings.NetError_ConnectionError_Default;
                    break;
            }

            // If the chosen text is "Could not connect" and we.Message is "Unable to connect to
            // the remote server", the result is Error_Message_Format filled with those two strings
            // in that order.
            msg = AddAnyExceptionMessage(msg, we);

            return msg;
        }

        /// <summary>
        /// Same status mapping as ToLoginFailedString, but with the RequestError resources. A
        /// status added to one switch needs a matching case here to keep the two in step.
        /// </summary>
        public static string ToRequestFailedString(WebException we)
        {
            SetUICultureInfo();

            string msg;
            switch (we.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                    msg = Strings.NetError_RequestError_ConnectFailure;
                    break;
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_RequestError_ConnectionClosed,
                        Strings.NetError_RequestError_ConnectionClosed_Host);
                    break;
                case WebExceptionStatus.NameResolutionFailure:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_RequestError_NameResolutionFailure,
                        Strings.NetError_RequestError_NameResolutionFailure_Host);
                    break;
                case WebExceptionStatus.ProtocolError:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_RequestError_ProtocolError,
                        Strings.NetError_RequestError_ProtocolError_Host);
                    break;
                case WebExceptionStatus.ReceiveFailure:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_RequestError_ReceiveFailure,
                        Strings.NetError_RequestError_ReceiveFailure_Host);
                    break;
                case WebExceptionStatus.SendFailure:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_RequestError_SendFailure,
                        Strings.NetError_RequestError_SendFailure_Host);
                    break;
                case WebExceptionStatus.ServerProtocolViolation:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_RequestError_ServerProtocolViolation,
                        Strings.NetError_RequestError_ServerProtocolViolation_Host);
                    break;
                case WebExceptionStatus.Timeout:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_RequestError_Timeout,
                        Strings.NetError_RequestError_Timeout_Host);
                    break;
                case WebExceptionStatus.SecureChannelFailure:
                    msg = Strings.NetError_RequestError_SecureChannelFailure;
                    break;
                case WebExceptionStatus.TrustFailure:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_RequestError_TrustFailure,
                        Strings.NetError_RequestError_TrustFailure_Host);
                    break;
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    msg = InsertAnyHostNameIntoMessage(
                        we,
                        Strings.NetError_RequestError_ProxyNameResolutionFailure,
                        Strings.NetError_RequestError_ProxyNameResolutionFailure_Host);
                    break;
                case WebExceptionStatus.RequestProhibitedByProxy:
                    msg = Strings.NetError_RequestError_RequestProhibitedByProxy;
                    break;
                case WebExceptionStatus.RequestCanceled:
                    msg = Strings.NetError_RequestError_RequestCanceled;
                    break;
                default:
                    msg = Strings.NetError_RequestError_Default;
                    break;
            }

            msg = AddAnyExceptionMessage(msg, we);
           
            return msg;
        }

        /// <summary>
        /// Only ever sets the culture and never restores the previous one, so the change stays on
        /// the calling thread after the converter returns.
        /// </summary>
        private static void SetUICultureInfo()
        {
            if (_uiCultureInfo != null)
            {
                Thread.CurrentThread.CurrentUICulture = _uiCultureInfo;
            }
        }

        /// <summary>
        /// A null or whitespace-only msg becomes empty, and a null or whitespace-only exception
        /// message is ignored. With both present the two are formatted together. With only one
        /// present, that one is returned as is. With neither, the empty string is returned.
        /// </summary>
        private static string AddAnyExceptionMessage(string msg, WebException we)
        {
            var errMsg = string.Empty;

            if (we != null &&
                !string.IsNullOrEmpty(we.Message) &&
                0 < we.Message.Trim().Length)
            {
                errMsg = we.Message;
            }

            if (msg == null ||
                0 == msg.Trim().Length)
            {
                msg = string.Empty;
            }

            if (string.IsNullOrEmpty(errMsg))
            {
                return msg;
            }
                
            if (string.IsNullOrEmpty(msg))
            {
                return errMsg;
            }

            // Placeholder {0} receives the localized text and {1} the exception's own message.
            return string.Format(Strings.Error_Message_Format, msg, errMsg);
        }

        /// <summary>
        /// Takes any Exception, not only WebException, because the host name lives in the general
        /// Exception.Data dictionary.
        /// </summary>
        private static string InsertAnyHostNameIntoMessage(
            Exception we,
            string noHostMsg,
            string hostMsg)
        {
            return InsertAnyHostNameIntoMessage(
                GetHostNameFromException(we), 
                noHostMsg,
                hostMsg);
        }

        /// <summary>
        /// hostMsg is a format string taking the host name as {0}. With a null or empty host,
        /// noHostMsg is returned without formatting, so it needs no placeholder. That covers the
        /// null GetHostNameFromException returns when the key is absent.
        /// </summary>
        internal static string InsertAnyHostNameIntoMessage(
            string hostName, 
            string noHostMsg, 
            string hostMsg)
        {
            var msg = noHostMsg;
            if (!string.IsNullOrEmpty(hostName))
            {
                msg = string.Format(hostMsg, hostName);
            }
            return msg; 
        }

        /// <summary>
        /// In this variant noHostMsg receives the error as {0}, while hostMsg receives the host as
        /// {0} and the error as {1}. Any exception from formatting, such as a template referring to
        /// a missing argument, is traced and turned into an empty string instead of propagating.
        /// </summary>
        internal static string InsertAnyHostNameIntoMessage(
            string hostName, 
            string noHostMsg, 
            string hostMsg,
            string error)
        {
            try
            {
                if (string.IsNullOrEmpty(hostName))
                {
                    return string.Format(noHostMsg, error);
                }

                return string.Format(hostMsg, hostName, error);
            }
            catch (Exception ex)
            {
                Log.Trace(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns null when the key is absent or its value is not a string, but the empty string
        /// when ex itself is null. Callers therefore test the result with IsNullOrEmpty instead of
        /// comparing against either value.
        /// </summary>
        internal static string GetHostNameFromException(Exception ex)
        {
            if (null != ex)
            {
                return ex.Data[EXCEPTION_HOST_KEY] as string;
            }

            return string.Empty;
        }

        /// <summary>
        /// A null exception or a null or empty host name leaves Data untouched, so an earlier
        /// stored host is never erased by a blank one. A later call with a non-empty name replaces
        /// it.
        /// </summary>
        internal static void AddHostNameToException(Exception ex, string hostName)
        {
            if (null == ex)
            {
                return;
            }

            if (string.IsNullOrEmpty(hostName))
            {
                return;
            }

            ex.Data[EXCEPTION_HOST_KEY] = hostName;
        }
    }
}
