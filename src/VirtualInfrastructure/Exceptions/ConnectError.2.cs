using System;
using System.Runtime.Serialization;
using System.Net;

using VirtualInfrastructure.Localization;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Exceptions
{
   [Serializable]
   public class ConnectError : VIException
   {
      static readonly string DEFAULT_MSG = Strings.Exceptions_ConnectionError_UnknownMessage;

      public ConnectError() : base(DEFAULT_MSG) { }

      public ConnectError(string msg) : base(msg) { }

      public ConnectError(string msg, Exception exp) : base(msg, exp) { }

      public ConnectError(Exception exp) : base(exp.Message, exp) { }

      protected ConnectError(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

      public WebExceptionStatus WebExceptionStatus {
         get {
            return FindWebExceptionStatus(this);
         }
      }

      private WebExceptionStatus FindWebExceptionStatus(Exception e)
      {
          if (e is WebException)
          {
              return (e as WebException).Status;
          }
          else if (e.InnerException != null)
          {
              return FindWebExceptionStatus(e.InnerException);
          }
          return WebExceptionStatus.Success;
      }

      public System.Net.Sockets.SocketError SocketError
      {
          get 
          {
              return FindSocketException(this);
          }
      }

      private System.Net.Sockets.SocketError FindSocketException(Exception e){
          if (e is System.Net.Sockets.SocketException)
          {
              return (e as System.Net.Sockets.SocketException).SocketErrorCode;
          }
          else if (e.InnerException != null)
          {
              return FindSocketException(e.InnerException);
          }
          return System.Net.Sockets.SocketError.Success;
      }

      public override string Title
      {
         get { return Strings.Exceptions_ConnectionError_Title; }
      }

   }
}
