/*
 * Exception for failed connections that can report the web and socket error codes held in its
 * inner exceptions. Both properties search from this exception down the InnerException chain and
 * return the first matching status, or Success when none is found. For example, a ConnectError
 * wrapping a WebException with status ConnectFailure reports ConnectFailure.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;

using VirtualInfrastructure.Localization;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Exceptions {
	[Serializable]
	public class ConnectError : VIException
	{
      /// <summary>
      /// The localized text is read once, when the type is initialized, so a later change of client
      /// locale does not change it.
      /// </summary>
      private static readonly string DEFAULT_MSG = Strings.Exceptions_ConnectionError_UnknownMessage;
      public ConnectError() : base(DEFAULT_MSG) { }
      public ConnectError( string msg ) : base( msg ) { }
      public ConnectError( string msg, Exception exp ) : base( msg, exp ) { }
      /// <summary>
      /// Uses the wrapped exception's message, so exp must not be null.
      /// </summary>
      public ConnectError( Exception exp ) : base(exp.Message, exp) { }
		/// <summary>
		/// Needed so the exception can be deserialized when it crosses a serialization boundary.
		/// </summary>
		protected ConnectError( SerializationInfo info, StreamingContext context ) : base( info, context ) { }
      public WebExceptionStatus WebExceptionStatus
      {
         get { return FindWebExceptionStatus(this); }
      }
      
      /// <summary>
      /// Finds the web exception status in the exception stack. If the first exception is not
      /// a WebException, it will check the inner exception. This guarantees that all exceptions,
      /// that are actually WebExceptions with a status, are returned.
      /// </summary>
      private WebExceptionStatus FindWebExceptionStatus( Exception e )
      {
         if ( e is WebException ) {
            return ( e as WebException ).Status;
         }
         else if ( e.InnerException != null ) {
            return FindWebExceptionStatus( e.InnerException );
         }
         return WebExceptionStatus.Success;
      }

      public SocketError SocketError
      {
         get { return FindSocketException(this); }
      }

      /// <summary>
      /// Finds the socket error code in the exception stack. If the first exception is not
      /// a SocketException, it will check the inner exception.
      /// </summary>
      private SocketError FindSocketException(Exception e)
      {
         if (e is SocketException) {
            return (e as SocketException).SocketErrorCode;
         }
         else if (e.InnerException != null) {
            // A SocketException nested at any depth is found, for example through a WebException's
            // inner exception.
            return FindSocketException(e.InnerException);
         }
         return SocketError.Success;
      }

      public override string Title
      {
         get
         {
            return Strings.Exceptions_ConnectionError_Title;
         }
      }
	}
}
