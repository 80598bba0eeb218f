// The launcher's jobs, one test each, run as a user runs them: out/Launcher/VpxClient.exe started
// under mono against the server stand-in (stubs/viserver.py), hosting the client stand-in
// (stubs/VIClient), whose "[client] ..." lines come out on the launcher's stderr.
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VpxClient.Tests.Jobs
{
   /// <summary>
   /// Putting the class in the "Jobs" collection makes xUnit run these tests one after another,
   /// never side by side. The Caps Lock test depends on that, because it changes the display's
   /// shared Caps Lock state and sets it back.
   /// </summary>
   [Collection("Jobs")]
   public class LauncherJobs
   {
      /// <summary>
      /// Each test waits for this stderr line as proof that a login finished. A test that logs in
      /// twice waits for its second appearance with count: 2.
      /// </summary>
      private const string Successful = "[client] event Successful";
      private const string ErrorStatus = "Failed to connect to this server.";
      /// <summary>
      /// The launcher stores the remembered certificate thumbprints here, one value per host, as
      /// the certificate test checks.
      /// </summary>
      private const string SslIgnore = @"Software\EvteTo\Virtual Infrastructure Client\Preferences\UI\SSLIgnore";
      /// <summary>
      /// Linked-server groups are stored here, one value per server URL, and the data holds the
      /// linked URLs.
      /// </summary>
      private const string LinkedVC = @"Software\EvteTo\Virtual Infrastructure Client\Preferences\UI\LinkedVC";
      /// <summary>
      /// This key sits under a different product key from the two above. It holds
      /// PassthroughConnections, a comma-separated list of hosts.
      /// </summary>
      private const string Preferences = @"Software\EvteTo\EvteTo Infrastructure Client\Preferences";
      private const string CapsLock = "Caps Lock is on.";

      [Fact]
      public void LogsIn()
      {
         using (var s = new Session())
         {
            Server server = s.Server();
            // Passing -i makes the launcher accept the server's certificate without a prompt. The
            // certificate test leaves it out so the Security Warning appears.
            Proc app = s.Launch("-s", server.Host, "-u", "root", "-p", "secret", "-i", "-m");
            app.WaitFor(Successful);
            // Requests() gives "path status" entries, so "/sdk 200" means the server accepted the
            // login.
            Assert.Contains("/sdk 200", server.Requests());
            Screen.WaitGone("&Login");
            Screen.Close("Client"); // the client's window; the login window is hidden
            Assert.True(app.WaitExit(15), "the launcher ends with the client");
         }
      }

      [Fact]
      public void WrongPasswordIsRefused()
      {
         using (var s = new Session())
         {
            Server server = s.Server();
            Proc app = s.Launch("-s", server.Host, "-u", "root", "-p", "wrong", "-i", "-m");
            // The client reports the refused login as its own event, and the login window shows
            // the error status checked below.
            app.WaitFor("[client] event InvalidLogin");
            Assert.Contains("/sdk 401", server.Requests());
            Screen.WaitFor(ErrorStatus);
         }
      }

      [Fact]
      public void PassthroughLoginIsCheckedForTheSessionsUser()
      {
         using (var s = new Session())
         {
            // The second server is started for another user, so a passthrough login as the test's
            // own user is refused there.
            Server server = s.Server(), other = s.Server("--user", "someoneelse");
            // No server or credentials are given on the command line, so the fields below are
            // filled through the keyboard.
            Proc app = s.Launch("-i", "-m");
            Screen.Keys("Client", "alt+s");
            Screen.Type(server.Host);
            Screen.Keys("Client", "alt+w"); // Use Windows session credentials
            Screen.Click("&Login");
            app.WaitFor("[client] Connected to viserver as root"); // the tests run as root
            Assert.Contains("/sdk 200", server.Requests());
            // Wait.Until polls for up to 10 seconds, and the lambda supplies the failure text.
            // After the first login the list must hold exactly one host.
            Wait.Until(() => s.Hkcu(Preferences).TryGetValue("PassthroughConnections", out string hosts) && hosts == server.Host,
                       10, () => "the server remembered under PassthroughConnections");

            // A server the client names takes the mark of the one before, and keeps its own.
            Server second = s.Server();
            // This counts the "Connected" lines seen so far. Each pass waits for one more, so a
            // line from an earlier login cannot satisfy a later wait.
            int logins = 1;
            // The loop goes to the new server and then back to the first one. The assertion after
            // it shows that revisiting a host does not list it twice.
            foreach (Server next in new[] { second, server })
            {
               Screen.WaitGone("&Login");
               Screen.Keys("Client", "Tab", "Tab"); // the client window: its server box
               Screen.Type(next.Host);
               Screen.Keys("Client", "Return"); // Newlogin
               Screen.Click("&Login");
               app.WaitFor("[client] Connected to viserver as root", count: ++logins);
            }
            // Both lists are sorted before comparing, so only the set of hosts matters, not the
            // order they were saved in.
            Assert.Equal(new[] { server.Host, second.Host }.OrderBy(h => h), s.Hkcu(Preferences)["PassthroughConnections"].Split(',').OrderBy(h => h));
            // The first launcher is ended before the refused launch, so only one client is on
            // screen.
            app.Dispose();

            // With -passthroughAuth the session's credentials go to a server that knows only
            // "someoneelse". That should give a 401.
            Proc refused = s.Launch("-s", other.Host, "-passthroughAuth", "-i", "-m");
            refused.WaitFor("[client] event InvalidLogin");
            Assert.Contains("/sdk 401", other.Requests());
            Screen.WaitFor(ErrorStatus);
         }
      }

      [Fact]
      public void CapsLockIsHintedInThePassword()
      {
         using (var s = new Session())
         {
            // Only -m is passed, so the login window waits with an empty password box.
            s.Launch("-m");
            try
            {
               // Caps Lock is switched on before the password box gets focus. The hint must then
               // appear within 10 seconds and go away once Tab moves focus elsewhere.
               Screen.Keys("Client", "Caps_Lock", "alt+p");
               Screen.WaitFor(CapsLock, 10);
               Screen.Keys("Client", "Tab");
               Screen.WaitGone(CapsLock);
            }
            finally
            {
               Screen.Keys("Client", "Caps_Lock"); // the X display's Caps Lock is shared by the tests
            }
            // Caps Lock is off again here, so focusing the box must not bring the hint back.
            Screen.Keys("Client", "alt+p");
            // The one-second pause gives a hint time to appear, so the null result is meaningful.
            Thread.Sleep(1000);
            Assert.Null(Screen.Find(CapsLock));
         }
      }

      [Fact]
      public void CertificatePromptIgnoredAndRemembered()
      {
         using (var s = new Session())
         {
            Server server = s.Server();
            // -i is left out so the certificate prompt is shown. The same arguments are reused for
            // the second launch.
            string[] args = { "-s", server.Host, "-u", "root", "-p", "secret", "-m" };
            Proc first = s.Launch(args);
            Screen.WaitFor("Security Warning");
            Screen.Keys("Security Warning", "alt+d", "alt+i"); // tick "Don't show this warning again", Ignore
            first.WaitFor(Successful);
            // The value is named after the host, and its data must equal the server's thumbprint.
            Wait.Until(() => s.Hkcu(SslIgnore).TryGetValue(server.Host, out string thumbprint) && thumbprint == server.Thumbprint,
                       10, () => "the thumbprint remembered under " + SslIgnore);
            // Ending the first launcher means the second launch cannot reuse the running client.
            first.Dispose();

            Proc second = s.Launch(args); // a prompt would hold the login until it is answered
            second.WaitFor(Successful);
         }
      }

      [Fact]
      public void ReloginAndNewloginShowTheLoginWindowAgain()
      {
         using (var s = new Session())
         {
            Server server = s.Server(), other = s.Server();
            Proc app = s.Launch("-s", server.Host, "-u", "root", "-p", "secret", "-i", "-m");
            app.WaitFor(Successful);
            Screen.WaitGone("&Login");

            // Relogin swaps the client window for the login window. The wait for the other window
            // is there so the next keys reach the right window.
            Screen.Click("Relogin");
            Screen.WaitFor("&Login");
            Screen.WaitGone("Relogin");
            Screen.Keys("Client", "alt+p"); // the password was dropped after the login: type it again
            Screen.Type("secret");
            Screen.Click("&Login");
            // count: 2 needs a second Successful line, the one from this relogin.
            app.WaitFor(Successful, count: 2);
            Screen.WaitGone("&Login");

            Screen.Keys("Client", "Tab", "Tab"); // the client window: its server box
            Screen.Type(other.Host);
            Screen.Keys("Client", "Return"); // Newlogin
            app.WaitFor("[client] event Newlogin", 10);
            Screen.Click("&Login"); // the login window now holds the other server
            // A clients.xml fetch from the other server shows that a login to it began. This test
            // does not wait for that login to finish.
            Wait.Until(() => other.Requests().Contains("/client/clients.xml 200"), 10, () => "a login to " + other.Host);
         }
      }

      [Fact]
      public void VpxclientLinksLogInAndReachTheRunningClient()
      {
         using (var s = new Session())
         {
            // The server is started with ticket T1, the same value the link below sends as
            // sessionTicket.
            Server server = s.Server("--ticket", "T1");
            string classes = "/etc/mono/registry/ClassesRoot/vpxclient"; // Mono's HKCR\VpxClient, written at each start
            // Deleting the key first means the check at the end passes only if this run wrote it.
            if (Directory.Exists(classes))
            {
               Directory.Delete(classes, true);
            }
            // The server's 40-character hex thumbprint is split into 20 two-character pairs joined
            // by colons. For example, "0A1B…" becomes "0A:1B:…", the form the link carries.
            string thumbprint = string.Join(":", Enumerable.Range(0, 20).Select(i => server.Thumbprint.Substring(2 * i, 2)));
            Proc first = s.Launch("-m", "-e", "vpxclient://?server=" + server.Host + "&sessionTicket=T1&locale=de_DE&thumbprint=" + thumbprint);
            first.WaitFor(Successful);
            // The locale from the link reaches the client, which prints it.
            first.WaitFor("locale de_DE");
            Assert.Contains("/sdk 200", server.Requests());

            // This second launcher starts while the first one is still running, with a link that
            // has no login parameters.
            Proc second = s.Launch("-e", "vpxclient://somewhere?x=1");
            Assert.True(second.WaitExit(15), "the second launcher hands the link over and ends");
            first.WaitFor("[client] link somewhere?x=1", 10);

            // When no value exists, FirstOrDefault gives a default pair with a null Value. The ??
            // "" turns that into a plain false instead of an exception.
            Wait.Until(() => (Session.RegistryValues(classes + "/shell/open/command").FirstOrDefault().Value ?? "").EndsWith("VpxClient.exe\" -e \"%1\""),
                       10, () => "the vpxclient protocol in HKCR");
         }
      }

      [Fact]
      public void InsecureServerAsksFirst()
      {
         using (var s = new Session())
         {
            // This server answers plain HTTP, so the launcher is given its full Url rather than
            // the bare host.
            Server server = s.Server("--http");
            Proc app = s.Launch("-s", server.Url, "-u", "root", "-p", "secret");
            Screen.Keys("Insecure Login", "Return"); // No is the default
            // Declining the insecure login leads to a Login Aborted box. After that, the server
            // must have seen no successful /sdk request.
            Screen.Keys("Login Aborted", "Return");
            Screen.WaitGone("Login Aborted");
            Assert.DoesNotContain("/sdk 200", server.Requests());

            // A second attempt asks the question again, and Yes lets the login go through.
            Screen.Click("&Login");
            Screen.WaitFor("Insecure Login");
            Screen.Click("&Yes");
            app.WaitFor(Successful);
            Assert.Contains("/sdk 200", server.Requests());
         }
      }

      [Fact]
      public void NewerServerOffersTheClientDownload()
      {
         using (var s = new Session())
         {
            Server server = s.Server("--version", "6", "--download-url", "https://*:{port}/client/installer.exe");
            // Deploy returns the path of a launcher placed beside a version-5.0 client, while the
            // server reports version 6.
            string launcher = s.Deploy("5.0");
            // A file under a client's name that is no assembly: the scan of the clients fails.
            Directory.CreateDirectory(Path.Combine(s.Dir, "deploy", "9.0"));
            File.WriteAllText(Path.Combine(s.Dir, "deploy", "9.0", "VIClient.DLL"), "no assembly");
            s.LaunchFrom(launcher, "-s", server.Host, "-u", "root", "-p", "secret", "-i", "-m");
            // alt+d picks Download and Install in the update window.
            Screen.Keys("Client Update", "alt+d"); // Download and Install
            Screen.WaitFor("Client Installer"); // the download is complete; starting the installer fails here
            string installer = Path.Combine(s.Tmp, "installer.exe");
            // The downloaded file must be complete: 256 × 1024 = 262144 bytes.
            Assert.Equal(256 * 1024, new FileInfo(installer).Length);
            Assert.StartsWith("Client installer stand-in for client version 6", File.ReadAllText(installer));
         }
      }

      [Fact]
      public void NewerServersClientInstallerIsSavedToAChosenFolder()
      {
         using (var s = new Session())
         {
            string installer = Path.Combine(s.Dir, "served.exe");
            // This writes 300000 bytes where byte i holds i*7 truncated to a byte, so i = 37 gives
            // 259 → 3. Any reordering or truncation of the file shows up in the comparison.
            File.WriteAllBytes(installer, Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray());
            Server server = s.Server("--version", "6", "--api-version", "6.0", "--installer", installer,
                                     "--download-url", "https://*:{port}/client/installer.exe");
            Proc app = s.Launch("-s", server.Host, "-u", "root", "-p", "secret", "-i", "-m");
            Screen.Keys("Client Update", "alt+s"); // Save Installer...
            Screen.Click("Browse For Folder", 100, 86); // "Personal", the home folder
            Screen.Click("OK");
            Screen.WaitFor("Installer Saved To Local Directory");
            // The saved copy in the home folder must match the served file byte for byte.
            Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(Path.Combine(s.Home, "installer-6.0.exe")));
            Screen.Click("OK");
            Assert.True(app.WaitExit(10), "the launcher closes once the installer is saved");
         }
      }

      [Fact]
      public void MissingInstallerIsReported()
      {
         using (var s = new Session())
         {
            Server other = s.Server("--http");
            // The download URL points at a plain HTTP server that does not have the file, so it
            // answers 404.
            Server server = s.Server("--version", "6", "--download-url", other.Url + "/client/installer.exe");
            s.Launch("-s", server.Host, "-u", "root", "-p", "secret", "-i");
            Screen.Keys("Client Update", "alt+d");
            Screen.WaitFor("Saving the client files failed");
            Assert.Contains("/client/installer.exe 404", other.Requests());
            // Besides the on-screen message, the launcher's log names the host the download failed
            // from.
            Assert.Contains("Downloading the client installer from " + other.Host + " failed", s.Log());
         }
      }

      [Fact]
      public void LinkedServersAreSavedAsAGroupAndReused()
      {
         using (var s = new Session())
         {
            Server linked = s.Server();
            // This server lists the other one as a linked server at its /sdk URL.
            Server server = s.Server("--linked", linked.Url + "/sdk");
            string[] args = { "-s", server.Host, "-u", "root", "-p", "secret", "-i", "-m" };
            Proc first = s.Launch(args);
            first.WaitFor(Successful);
            Assert.Contains("/client/clients.xml 200", linked.Requests());
            // Index 1 is the server's second request, so the linked servers are requested before
            // the /sdk login.
            Assert.Equal("/sdk/linked 200", server.Requests()[1]); // the client was asked for the linked servers first
            Wait.Until(() => s.Hkcu(LinkedVC).TryGetValue(server.Url, out string group) && group.Contains(linked.Url),
                       10, () => "the group saved under " + LinkedVC);
            first.Dispose();

            // The request counts are taken before the second launch, so the assertions below look
            // only at that launch's requests.
            int seen = server.Requests().Count, linkedSeen = linked.Requests().Count;
            Proc second = s.Launch(args);
            second.WaitFor(Successful);
            // The second launch goes straight from clients.xml to /sdk with no /sdk/linked in
            // between, because the saved group is used.
            Assert.Equal(new[] { "/client/clients.xml 200", "/sdk 200" }, server.Requests().Skip(seen).Take(2));
            // After the login the group is fetched again in the background, to be used next time.
            Wait.Until(() => linked.Requests().Count > linkedSeen, 10, () => "the group refreshed from " + linked.Url);
            Wait.Until(() => s.Hkcu(LinkedVC).ContainsKey(server.Url), 10, () => "the group still saved for the next login");
         }
      }

      [Fact]
      public void LinkedServersOfVersions4And5AreWarnedAbout()
      {
         using (var s = new Session())
         {
            // The version-4 linked server, together with the 4.0 and 5.0 clients deployed below,
            // produces the warning checked in the log.
            Server linked = s.Server("--version", "4");
            Server server = s.Server("--linked", linked.Url + "/sdk");
            s.Deploy("clients/4.0");
            Proc app = s.LaunchFrom(s.Deploy("5.0"), "-s", server.Host, "-u", "root", "-p", "secret", "-i", "-m");
            app.WaitFor(Successful);
            Assert.Contains("Unsupported Configuration:", s.Log());
         }
      }

      [Fact]
      public void LinkedServerNeedingAnotherClientOffersTheDownload()
      {
         using (var s = new Session())
         {
            Server slow = s.Server("--http", "--stall", "5"); // its /sdk refuses the download, 5 s late
            Server linked = s.Server("--version", "6", "--download-url", "https://*:{port}/client/installer.exe");
            // This server's download URL points at the slow server's /sdk, so its download fails,
            // and only after the stall.
            Server failing = s.Server("--version", "7", "--download-url", slow.Url + "/sdk");
            Server server = s.Server("--linked", linked.Url + "/sdk", "--linked", failing.Url + "/sdk");
            s.Launch("-s", server.Host, "-u", "root", "-p", "secret", "-i", "-m");
            // Save Installer... is clicked while both downloads run. The folder dialog must not
            // appear within a second.
            Screen.Click("Upgrade Client");
            Screen.Click("Save Installer..."); // off while the downloads run
            Thread.Sleep(1000);
            Assert.Null(Screen.Find("Browse For Folder"));
            Screen.WaitFor("Client Installer"); // the failed download ended last; the other one is complete
         }
      }

      [Fact]
      public void LegacyServerStartsTheLegacyClient()
      {
         using (var s = new Session())
         {
            // No client matching this server's version 2 is present, so the first launch must log
            // an error and show the error status.
            Server server = s.Server("--version", "2");
            string[] args = { "-s", server.Host, "-u", "root", "-p", "secret", "-i", "-m" };
            Proc none = s.Launch(args); // out/ holds no version-2 client
            // Wait.Login is a timeout from the shared Wait class and is used in place of a fixed
            // number of seconds.
            Wait.Until(() => s.Log().Contains("Error launching client"), Wait.Login, () => "the error in the log");
            Screen.WaitFor(ErrorStatus);
            none.Dispose();

            // With the clients/2 deployment beside the launcher, the same arguments give a
            // successful login.
            Proc app = s.LaunchFrom(s.Deploy("clients/2"), args);
            app.WaitFor(Successful);
            Assert.Contains("/sdk 200", server.Requests());
         }
      }

      [Fact]
      public void VI3ServerStartsItsClientWithoutLinkedServers()
      {
         using (var s = new Session())
         {
            // A version-3 server with API version 2.5 gets its own client. No /sdk/linked request
            // may be made for it.
            Server server = s.Server("--version", "3", "--api-version", "2.5");
            Proc app = s.LaunchFrom(s.Deploy("clients/3"), "-s", server.Host, "-u", "root", "-p", "secret", "-i", "-m");
            app.WaitFor(Successful);
            Assert.Contains("/sdk 200", server.Requests());
            Assert.DoesNotContain(server.Requests(), r => r.StartsWith("/sdk/linked"));
         }
      }

      [Fact]
      public void CancelStopsALoginAndTheNextOneWorks()
      {
         using (var s = new Session())
         {
            // The server holds the /sdk request for 60 seconds, so Cancel is clicked while the
            // login is still pending.
            Server server = s.Server("--stall", "60");
            Proc app = s.Launch("-s", server.Host, "-u", "root", "-p", "secret", "-i", "-m");
            // Waiting for the server's "holding" line makes sure Cancel interrupts a request
            // already in flight.
            server.WaitFor("holding GET /sdk");
            Screen.Click("&Cancel");
            app.WaitFor("[client] event Cancelled", 10);

            // After the cancel, the same window's Login must still reach the server and succeed.
            Screen.Click("&Login");
            app.WaitFor(Successful);
            Assert.Contains("/sdk 200", server.Requests());
         }
      }
   }
}
