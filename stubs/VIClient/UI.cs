// Stand-in for the client program (VIClient.dll): VpxClient.UI, the entry object the launcher
// creates in the client AppDomain and drives through VIClientObj (CreateInstance, SetValidator,
// StartUpSecure, StartUpIfNotMultiVcSecure, RequestCancel, Dispose). It logs in to the server
// stand-in's /sdk, asks /sdk/linked, publishes the ClientHub and shows a plain main window.
// A pass-through login presents the logged-on user (header X-Session-User) for the session's token.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security;
using System.Text;
using System.Windows.Forms;

using VirtualInfrastructure.Server;
using VpxClient.Deployment;
using VpxClient.Startup;

namespace VpxClient
{
   public sealed class UI
   {
      private const int RequestTimeoutMs = 60000;

      private readonly object _lock = new object();
      private object _validator;
      private LoginEventHandler _handler;
      private bool _cancelRequested;
      private HttpWebRequest _pending;
      private MainWindow _window;
      private ClientHub _hub;
      private IpcChannel _channel;

      private UI()
      {
      }

      public static UI CreateInstance()
      {
         return new UI();
      }

      /// <summary>
      /// The launcher's certificate validator. It has already put itself into this AppDomain's
      /// ServicePointManager, so every HttpWebRequest here goes through it; it is only kept alive.
      /// </summary>
      public void SetValidator(object validator)
      {
         _validator = validator;
      }

      public int StartUpSecure(Dictionary<string, string> specMap, SecureString password, string[] commandLine,
                               LoginEventHandler handler, string assemblyPath)
      {
         _handler = handler;
         Login login = new Login(specMap, password);
         Raise("Status", "Connecting to " + login.ServerName + "...");
         return LogInAndRun(login);
      }

      public int StartUpIfNotMultiVcSecure(Dictionary<string, string> specMap, SecureString password, string[] commandLine,
                                           LoginEventHandler handler, string assemblyPath, List<string> linkedVcUrls)
      {
         _handler = handler;
         Login login = new Login(specMap, password);
         Raise("Status", "Connecting to " + login.ServerName + "...");

         string[] linked;
         try
         {
            linked = GetLinked(login);
         }
         catch (Exception e)
         {
            if (IsCancelled)
            {
               Raise("Cancelled");
               return 1;
            }
            WebException we = e as WebException;
            if (we == null || we.Status != WebExceptionStatus.ProtocolError)
            {
               // Unreachable, or its certificate refused: asking /sdk would only fail the same way.
               Raise("Failed", e);
               return 1;
            }
            // The server answered with an HTTP error: the login below says whether it lets us in.
            Trace("asking for linked servers failed: " + e.GetBaseException().Message);
            linked = new string[0];
         }

         if (linked.Length > 0)
         {
            linkedVcUrls.AddRange(linked);
            return 0;
         }

         return LogInAndRun(login);
      }

      /// <summary>
      /// Stops a login in progress (the pending request is aborted, and the login raises Cancelled)
      /// or closes the main window when the login is done.
      /// </summary>
      public object RequestCancel()
      {
         HttpWebRequest pending;
         MainWindow window;
         lock (_lock)
         {
            _cancelRequested = true;
            pending = _pending;
            window = _window;
         }

         if (pending != null)
         {
            pending.Abort();
         }

         CloseWindow(window);
         return true;
      }

      /// <summary>Stops publishing the hub, so that a later login in this process can publish it again.</summary>
      public void Dispose()
      {
         Trace("Dispose");
         MainWindow window;
         lock (_lock)
         {
            window = _window;
         }
         CloseWindow(window);
         Unpublish();
      }

      private int LogInAndRun(Login login)
      {
         try
         {
            Request(login, "/sdk");
         }
         catch (Exception e)
         {
            if (IsCancelled)
            {
               Raise("Cancelled");
            }
            else
            {
               WebException we = e as WebException;
               HttpWebResponse response = we != null ? we.Response as HttpWebResponse : null;
               Raise(response != null && response.StatusCode == HttpStatusCode.Unauthorized ? "InvalidLogin" : "Failed", e);
            }
            return 1;
         }

         Raise("Successful");

         // Clients before version 4 know no linked servers.
         ServerSpecificClientVersion version = (ServerSpecificClientVersion)Attribute.GetCustomAttribute(
            typeof(UI).Assembly, typeof(ServerSpecificClientVersion));
         string[] linked = new string[0];
         try
         {
            if (new Version(version.Version + ".0") >= new Version(4, 0))
            {
               linked = GetLinked(login);
            }
         }
         catch (Exception e)
         {
            Trace("asking for linked servers failed: " + e.GetBaseException().Message);
         }
         if (linked.Length > 0)
         {
            // The whole group, this server first, so that the launcher can save it again. The
            // string[] itself is the argument list: the launcher reads it with "args as string[]".
            List<string> group = new List<string>(linked);
            group.Insert(0, new Uri(login.BaseUri, "/sdk").ToString());
            _handler("DownloadLinkedVc", group.ToArray());
         }

         Trace(login.Description + ", locale " + (login.Locale ?? "(default)"));
         MainWindow window = new MainWindow(login.Description, login.Locale);
         window.Relogin += delegate { Raise("Relogin"); };
         window.Newlogin += delegate(string server) { Raise("Newlogin", server); };
         IntPtr handle = window.Handle; // links from the hub are posted to this window, so it needs a handle first
         lock (_lock)
         {
            _window = window;
            if (_cancelRequested)
            {
               window.Dispose();
               _window = null;
               return 1;
            }
         }

         Publish();
         try
         {
            Application.Run(window);
            Trace("main window closed");
         }
         finally
         {
            lock (_lock)
            {
               _window = null;
            }
            Unpublish();
            // Destroys the window now, and lets the windowing system see it: no message loop
            // runs on this thread any more to do that later.
            window.Dispose();
            Application.DoEvents();
         }
         return 0;
      }

      private string[] GetLinked(Login login)
      {
         List<string> urls = new List<string>();
         foreach (string line in Request(login, "/sdk/linked").Split('\n'))
         {
            string url = line.Trim();
            if (url.Length > 0)
            {
               urls.Add(url);
            }
         }
         return urls.ToArray();
      }

      /// <summary>GET on the login server with the login's credentials; throws WebException on any HTTP error.</summary>
      private string Request(Login login, string path)
      {
         HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(login.BaseUri, path));
         request.Method = "GET";
         request.Timeout = RequestTimeoutMs;
         request.UserAgent = "VI client stand-in";
         login.Apply(request);

         lock (_lock)
         {
            if (_cancelRequested)
            {
               throw new WebException("The login was cancelled.", WebExceptionStatus.RequestCanceled);
            }
            _pending = request;
         }

         try
         {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
               return reader.ReadToEnd();
            }
         }
         finally
         {
            lock (_lock)
            {
               _pending = null;
            }
         }
      }

      private bool IsCancelled
      {
         get { lock (_lock) { return _cancelRequested; } }
      }

      private void Publish()
      {
         string portName = "VpxClientChannel" + Process.GetCurrentProcess().SessionId;
         lock (_lock)
         {
            if (_hub != null)
            {
               return;
            }
            try
            {
               Hashtable props = new Hashtable();
               props["portName"] = portName;
               props["name"] = portName;
               _channel = new IpcChannel(props, null, null);
               ChannelServices.RegisterChannel(_channel, false);
               _hub = new ClientHub();
               _hub.Navigate += OnNavigate;
               RemotingServices.Marshal(_hub, "ClientHub");
               Trace("published ipc://" + portName + "/ClientHub");
            }
            catch (Exception e)
            {
               // For example another client in this session holds the port: run without the hub.
               Trace("could not publish the client hub on " + portName + ": " + e.GetBaseException().Message);
               UnpublishLocked();
            }
         }
      }

      private void Unpublish()
      {
         lock (_lock)
         {
            UnpublishLocked();
         }
      }

      private void UnpublishLocked()
      {
         if (_hub != null)
         {
            _hub.Navigate -= OnNavigate;
            try { RemotingServices.Disconnect(_hub); } catch (Exception e) { Trace(e.Message); }
            _hub = null;
         }
         if (_channel != null)
         {
            try { ChannelServices.UnregisterChannel(_channel); } catch (Exception e) { Trace(e.Message); }
            _channel = null;
         }
      }

      /// <summary>Runs on a remoting thread; the link is handed to the window's thread.</summary>
      private void OnNavigate(string link)
      {
         Trace("link " + link);
         MainWindow window;
         lock (_lock)
         {
            window = _window;
         }
         if (window == null)
         {
            return;
         }
         try
         {
            window.BeginInvoke(new Action<string>(window.AddLink), link);
         }
         catch (InvalidOperationException)
         {
            // the window is already gone
         }
      }

      private static void CloseWindow(MainWindow window)
      {
         if (window == null)
         {
            return;
         }
         try
         {
            window.BeginInvoke(new MethodInvoker(window.Close));
         }
         catch (InvalidOperationException)
         {
            // no handle any more: the window is closed already
         }
      }

      private void Raise(string message, params object[] args)
      {
         Trace("event " + message);
         LoginEventHandler handler = _handler;
         if (handler != null)
         {
            handler(message, args);
         }
      }

      private static void Trace(string text)
      {
         Console.Error.WriteLine("[client] " + text);
      }

      /// <summary>What the launcher's spec map says about this login, and how a request carries it.</summary>
      private sealed class Login
      {
         public readonly Uri BaseUri;
         public readonly string ServerName;
         public readonly string UserName;
         public readonly string Locale;
         private readonly string _sessionTicket;
         private readonly bool _passthrough;
         private readonly string _password;

         public Login(Dictionary<string, string> specMap, SecureString password)
         {
            string url = Get(specMap, "url");
            string server = Get(specMap, "serverName");
            Uri uri = new Uri(string.IsNullOrEmpty(url) ? "https://" + server + "/sdk" : url);
            BaseUri = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
            ServerName = string.IsNullOrEmpty(server) ? uri.Host : server;
            UserName = Get(specMap, "userName");
            Locale = Get(specMap, "locale");
            _sessionTicket = Get(specMap, "sessionTicket");
            _passthrough = string.Equals(Get(specMap, "passthroughAuth"), "true", StringComparison.OrdinalIgnoreCase);
            _password = ToPlain(password);
         }

         public string Description
         {
            get
            {
               if (!string.IsNullOrEmpty(_sessionTicket))
               {
                  return "Connected to " + ServerName + " with a session ticket";
               }
               return "Connected to " + ServerName + " as " + (UserName ?? Environment.UserName);
            }
         }

         public void Apply(HttpWebRequest request)
         {
            if (!string.IsNullOrEmpty(_sessionTicket))
            {
               request.Headers["X-Session-Ticket"] = _sessionTicket;
            }
            else if (_passthrough)
            {
               // In place of the Windows session's token: the logged-on user, whom the server stand-in checks.
               request.Headers["X-Session-User"] = Environment.UserName;
            }
            else
            {
               string pair = (UserName ?? "") + ":" + (_password ?? "");
               request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(pair));
            }
         }

         private static string Get(Dictionary<string, string> map, string key)
         {
            string value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
         }

         private static string ToPlain(SecureString secure)
         {
            if (secure == null)
            {
               return null;
            }
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
               return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
               Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
         }
      }
   }
}
