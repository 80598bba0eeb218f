using System;
using System.Security;
using System.Runtime.InteropServices;

namespace VpxClient
{
   /// <summary>
   /// Connection parameters passed between the dialog and the login code. Server-derived members
   /// need ServerInfo to be set first.
   /// </summary>
   public class ConnectionSpec
   {
      public ConnectionSpec()
      {
      }

      /// <summary>
      /// Port, Protocol, ServerName and ActiveUrl dereference _serverInfo and throw until
      /// ServerInfo is assigned.
      /// </summary>
      public int? Port
      {
         get { return _serverInfo.Port; }
      }

      public string Protocol
      {
         get { return _serverInfo.Protocol; }
      }

      public string ServerName
      {
         get { return _serverInfo.Host; }
      }

      public ServerInfo ServerInfo
      {
         get { return _serverInfo; }
         set { _serverInfo = value; }
      }

      ServerInfo _serverInfo;

      public string UserName
      {
         get { return _userName; }
         set { _userName = value; }
      }
      string _userName;

      public SecureString Password
      {
         get { return _password; }
         set { _password = value; }
      }

      /// <summary>
      /// Copies the managed string into a SecureString. The source string itself is still held in
      /// memory afterwards.
      /// </summary>
      public void SetPasswordInsecure(string password)
      {
         unsafe
         {
            fixed (char* passwordPtr = password)
            {
               // A null password makes password.Length throw here.
               _password = new SecureString(passwordPtr, password.Length);
            }
         }
      }

      [DllImport("kernel32.dll")]
      static extern void DebugBreak();

      public void ClearPassword()
      {
         // Throws if no password was ever set, or if it is called a second time.
         _password.Dispose();
         _password = null;
      }

      SecureString _password;

      public string Path
      {
         get { return _path; }
         set { _path = value; }
      }
      /// <summary>
      /// Default path segment appended to the server URL.
      /// </summary>
      string _path = "sdk";

      public string Locale
      {
         get { return _locale; }
         set { _locale = value; }
      }
      string _locale;

      // Used for passthrough/session ticket; shortcircuits (most of) the username/password mechanism.
      public bool UsePassthroughAuth
      {
         get { return _usePassthroughAuth; }
         set { _usePassthroughAuth = value; }
      }
      private bool _usePassthroughAuth;

      public Uri ActiveUrl
      {
         get { return _serverInfo.ToUri(); }
      }


      public string SessionTicket
      {
         get { return _sessionTicket; }
         set { _sessionTicket = value; }
      }
      private string _sessionTicket;
   }
}
