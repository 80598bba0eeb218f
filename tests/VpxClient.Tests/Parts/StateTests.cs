/*
 * Each test checks one piece of state the login keeps or hands on: command-line switches, a
 * password carried through serialization, descriptors and federations saved under
 * HKEY_CURRENT_USER, installed client versions, log filtering, and callbacks marshalled to the UI
 * thread. They run in the serial Parts collection because they change process-wide values. Each
 * one puts back what it changes in a finally block, such as registry values,
 * Dialogs.PopupMessagesEnabled or the Log target. The UI test uses StandIn for a live HTTP server
 * and Ui.Run for the shared message-loop thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using VirtualInfrastructure.Utils;
using VpxClient.Login;
using VpxClient.Upgrade;
using VpxClient.Utils;
using Xunit;

namespace VpxClient.Tests.Parts
{
   /// <summary>What the login keeps and hands on: switches, password, saved descriptors, installed
   /// clients, the log, and work sent back to the UI thread.</summary>
   [Collection("Parts")]
   public class StateTests
   {
      [Fact]
      public void IgnoreCertificateSwitchReadsAsLoginProcessUsesIt()
      {
         // Without the switch GetBool gives null, not false, so a caller can tell "not given"
         // apart from "turned off".
         Assert.Null(new CommandLine(new[] { "-s", "viserver" }).GetBool("i", "ignorecert"));
         Assert.True(new CommandLine(new[] { "-i" }).GetBool("i", "ignorecert"));
         // The long name is expected to match with a slash prefix and different case, even after
         // other switches.
         Assert.True(new CommandLine(new[] { "-u", "root", "/IgnoreCert" }).GetBool("i", "ignorecert"));
         // An explicit value after the switch decides it, so "false" and "0" both read as off.
         Assert.False(new CommandLine(new[] { "-i", "false" }).GetBool("i", "ignorecert"));
         Assert.False(new CommandLine(new[] { "-i", "0" }).GetBool("i", "ignorecert"));
      }

      /// <summary>
      /// Shows a launcher fault: GetFirstValue(params names) returns "" for the first name when it
      /// is absent and never looks at the long names, so -server, -user and -password are ignored.
      /// </summary>
      [Fact]
      public void LongSwitchNamesGiveTheirValues()
      {
         CommandLine cl = new CommandLine(new[] { "-server", "viserver:8443", "-user", "root", "-p", "secret" });
         Assert.Equal("viserver:8443", cl.GetFirstValue("s", "server"));
         Assert.Equal("root", cl.GetFirstValue("u", "user"));
         Assert.Equal("secret", cl.GetFirstValue("p", "password"));
      }

      [Fact]
      public void PasswordCrossesADomainBoundaryAndIsWipedAfterUse()
      {
         SecureString secure = new SecureString();
         foreach (char c in "s3cret!") secure.AppendChar(c);

         BinaryFormatter formatter = new BinaryFormatter();
         MemoryStream stream = new MemoryStream();
         // Serializing a filled and a null-wrapped PasswordString into one stream copies them as a
         // hand-over between domains would; they come back in the same order.
         formatter.Serialize(stream, new PasswordString(secure));
         formatter.Serialize(stream, new PasswordString(null));
         stream.Position = 0;
         PasswordString copy = (PasswordString)formatter.Deserialize(stream);
         PasswordString none = (PasswordString)formatter.Deserialize(stream);

         // The private buffer is taken before the first read so the test can check afterwards that
         // reading zeroed it.
         char[] chars = (char[])typeof(PasswordString).GetField("_chars", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(copy);
         // The first GetAndReleaseSecureString gives back the password, and after it every char of
         // the buffer must be '\0'.
         Assert.Equal("s3cret!", SecureStringHelper.ExtractStringInsecure(copy.GetAndReleaseSecureString()));
         Assert.All(chars, c => Assert.Equal('\0', c));
         // A second call gives null, so the password can be taken only once.
         Assert.Null(copy.GetAndReleaseSecureString());
         Assert.Null(none.GetAndReleaseSecureString());
      }

      [Fact]
      public void DescriptorsAndFederationsRoundTripThroughTheRegistry()
      {
         // Twelve hex chars of a new GUID keep these registry value names from clashing with
         // values left by other runs.
         string id = Guid.NewGuid().ToString("N").Substring(0, 12);
         ClientsXml a = Descriptor("https", "parts-a-" + id, 8443, "5", "1.2.0");
         ClientsXml b = Descriptor("http", "parts-b-" + id, 8080, "4", "");
         try
         {
            Assert.Null(ClientsXml.FetchIfClientsXmlExists(a.URL));
            a.Save();
            // A lookup by the service URL with "/sdk/" appended is expected to find the descriptor
            // saved under the bare URL.
            ClientsXml back = ClientsXml.FetchIfClientsXmlExists(a.URL + "/sdk/");
            // All five fields are compared as one array so a failure shows every mismatch at once.
            Assert.Equal(new object[] { a.URL, "5", "1.2.0", "https://x/i.exe", true },
                         new object[] { back.URL, back.ExpectedClientVersion, back.ClientPatchVersion, back.UpgradeUrl, back.Loaded });

            // A federation needs two servers; saved, it is found from either of them.
            Assert.Null(Federation.Create(new List<ClientsXml> { a }));
            Federation federation = Federation.Create(new List<ClientsXml> { a, b });
            federation.Save();
            Federation found = Federation.FetchIfFederationExists(b.URL + "/sdk");
            Assert.Equal(new[] { a.URL, b.URL }, found.ListClientXml.ConvertAll(c => c.URL));
            // Members come back in the order given, a before b, each with its own version.
            Assert.Equal(new[] { "5", "4" }, found.ListClientXml.ConvertAll(c => c.ExpectedClientVersion));
            // Only a was saved directly; b is found because saving the federation stored it too.
            Assert.NotNull(ClientsXml.FetchIfClientsXmlExists(b.URL));

            found.Delete();
            Assert.Null(Federation.FetchIfFederationExists(a.URL));
         }
         finally
         {
            // Cleanup runs even on failure; a key may not exist yet, and DeleteValue with false
            // ignores values that are absent.
            foreach (string key in new[] { ClientsXml.REGISTRY_KEY, Federation.REGISTRY_KEY })
            {
               using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key, true))
               {
                  if (k != null)
                  {
                     k.DeleteValue(a.URL, false);
                     k.DeleteValue(b.URL, false);
                  }
               }
            }
         }
      }

      [Fact]
      public void ServersOfOneClientVersionAreOrderedByTheirPatch()
      {
         // Both descriptors share the host and differ only in port, so their URLs stay distinct.
         string host = "parts-p-" + Guid.NewGuid().ToString("N").Substring(0, 12);
         ClientsXml older = Descriptor("https", host, 1, "5", "1.0.0");
         ClientsXml newer = Descriptor("https", host, 2, "5", "1.1.0");
         // Both expect client version "5", so the patch decides: 1.1.0 against 1.0.0 gives 1,
         // swapped gives -1, and a descriptor against itself gives 0.
         Assert.Equal(new[] { 1, -1, 0 }, new[] { ClientDllScanner.CompareClientXml(newer, older),
            ClientDllScanner.CompareClientXml(older, newer), ClientDllScanner.CompareClientXml(newer, newer) });
         try
         {
            older.Save();
            newer.Save();
            // CompareServices takes only URLs, so both descriptors must already be saved for it to
            // read them.
            Assert.Equal(new[] { 1, -1 }, new[] { ClientsXml.CompareServices(newer.URL, older.URL),
               ClientsXml.CompareServices(older.URL, newer.URL) });
         }
         finally
         {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ClientsXml.REGISTRY_KEY, true))
            {
               k.DeleteValue(older.URL, false);
               k.DeleteValue(newer.URL, false);
            }
         }
      }

      [Fact]
      public void InstalledClientsAreNeitherUpgradedNorMissedByTheLauncher()
      {
         // out/5.0 holds the client stand-in for version 5.
         ClientsXml installed = Descriptor("https", "viserver", 1, "5", "");
         ClientsXml missing = Descriptor("https", "viserver", 2, "9", "");
         ClientsXml missingToo = Descriptor("https", "viserver", 3, "9", "");
         // Versions 5, 9, 9 yield just [missing]: version 5 is installed, and the second
         // descriptor for version 9 is expected to add nothing.
         List<ClientsXml> upgrades = UpgradeManager.CheckForUpgrades(new[] { installed, missing, missingToo });
         Assert.Same(missing, Assert.Single(upgrades));

         bool popups = Dialogs.PopupMessagesEnabled;
         // With pop-ups off, the launcher's failure cannot open a modal box that would stall the
         // test; the old setting comes back in finally.
         Dialogs.PopupMessagesEnabled = false;
         try
         {
            LaunchArgs args = new LaunchArgs();
            args.ClientDescriptor = missing;
            args.ConnSpec = new ConnectionSpec();
            // StartClient reports false when no client of the descriptor's version is installed.
            Assert.False(new Launcher(args).StartClient(RunMode.RunNormally));
         }
         finally
         {
            Dialogs.PopupMessagesEnabled = popups;
         }
      }

      [Fact]
      public void LogWritesErrorsByDefaultAndResponseBodiesOnlyWithServerMessages()
      {
         string file = Path.GetTempFileName();
         try
         {
            // With null trace types the defaults apply: ERROR and Crash lines are written, Full
            // lines are not.
            Log.Init(file, null, true, false);
            Log.Trace("parts-error-line", Log.TraceType.ERROR);
            Log.Trace("parts-crash-line", Log.TraceType.Crash);
            Log.Trace("parts-body-line", Log.TraceType.Full);
            string text = File.ReadAllText(file);
            Assert.Contains("parts-error-line", text);
            Assert.Contains("parts-crash-line", text);
            Assert.DoesNotContain("parts-body-line", text);

            // Setting ServerMessages lets Full lines, which carry response bodies, into the same
            // file.
            Log.Init(file, Log.TraceType.Error | Log.TraceType.ServerMessages, true, false);
            Log.Trace("parts-body-line", Log.TraceType.Full);
            Assert.Contains("parts-body-line", File.ReadAllText(file));
         }
         finally
         {
            // Pointing the log at no file stops later tests from writing to the temp file deleted
            // next.
            Log.Init(null, null, false, false);
            File.Delete(file);
         }
      }

      [Fact]
      public void WorkFromOtherThreadsLandsOnTheUiThread()
      {
         Thread ui = null, posted = null, downloaded = null;
         List<ClientsXml> linked = null;
         using (StandIn server = StandIn.ViServer("--http"))
         {
            Ui.Run(() =>
            {
               ui = Thread.CurrentThread;
               // The context must be captured on the UI thread so SafePost later posts back to
               // that thread.
               MainUiPostUtils.CaptureSyncContext();
               using (Form form = new Form())
               {
                  // Starting the download in Shown means ShowDialog's message loop is already
                  // running to receive posted callbacks.
                  form.Shown += delegate
                  {
                     MultiDownloader downloader = new MultiDownloader(new SslHandler(false));
                     downloader.DownloadedAsyncCompleted += list =>
                     {
                        downloaded = Thread.CurrentThread;
                        linked = list;
                        // Queuing to the thread pool calls SafePost from a non-UI thread; the
                        // posted callback closes the form, which ends ShowDialog and lets Ui.Run
                        // finish.
                        ThreadPool.QueueUserWorkItem(_ => MainUiPostUtils.SafePost(state =>
                        {
                           posted = Thread.CurrentThread;
                           ((Form)state).Close();
                        }, form));
                     };
                     // One URL is expected to produce a list holding one descriptor.
                     downloader.DownloadAsync(new[] { server.Url });
                  };
                  form.ShowDialog();
               }
            }, null);
         }
         Assert.Same(ui, downloaded);
         Assert.Same(ui, posted);
         Assert.Single(linked);
      }

      /// <summary>
      /// Every descriptor is marked Loaded with a fixed upgrade URL, so only protocol, host, port,
      /// version and patch vary between tests.
      /// </summary>
      private static ClientsXml Descriptor(string protocol, string host, int port, string version, string patch)
      {
         ClientsXml xml = new ClientsXml(host, protocol, port);
         xml.ExpectedClientVersion = version;
         xml.ClientPatchVersion = patch;
         xml.UpgradeUrl = "https://x/i.exe";
         xml.Loaded = true;
         return xml;
      }
   }
}
