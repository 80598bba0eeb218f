using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VpxClient.Tests.Parts
{
   /// <summary>
   /// The parts tests share process-wide state (Dialogs, MainUiPostUtils, Log, the registry), so
   /// they run one at a time, apart from other collections.
   /// </summary>
   [CollectionDefinition("Parts", DisableParallelization = true)]
   public class PartsCollection
   {
   }

   /// <summary>
   /// A server process on 127.0.0.1 (the VI server stand-in, or a plain file server), addressed as
   /// viserver:Port; ended by its own PID on Dispose.
   /// </summary>
   sealed class StandIn : IDisposable
   {
      public static readonly string RepoDir = FindRepoDir();

      private readonly Process _process;
      private readonly StringBuilder _log = new StringBuilder();

      public int Port { get; private set; }
      public string Url { get { return "http://viserver:" + Port; } }

      /// <summary>viserver.py with these options; "{port}" in them stands for the chosen port.</summary>
      public static StandIn ViServer(params string[] options)
      {
         return new StandIn(port => "stubs/viserver.py --port " + port + " " +
                                    string.Join(" ", options).Replace("{port}", port.ToString()));
      }

      /// <summary>A plain HTTP server for the files in a folder.</summary>
      public static StandIn FileServer(string folder)
      {
         return new StandIn(port => "-m http.server " + port + " --bind 127.0.0.1 --directory " + folder);
      }

      private StandIn(Func<int, string> arguments)
      {
         Port = FreePort();
         ProcessStartInfo psi = new ProcessStartInfo("python3", arguments(Port));
         psi.WorkingDirectory = RepoDir;
         psi.UseShellExecute = false;
         psi.RedirectStandardError = psi.RedirectStandardOutput = true;
         _process = Process.Start(psi);
         DataReceivedEventHandler keep = (s, e) => { lock (_log) _log.AppendLine(e.Data); };
         _process.ErrorDataReceived += keep;
         _process.OutputDataReceived += keep;
         _process.BeginErrorReadLine();
         _process.BeginOutputReadLine();

         DateTime end = DateTime.UtcNow.AddSeconds(20);
         while (!Listening(Port))
         {
            if (_process.HasExited || DateTime.UtcNow > end)
            {
               Dispose();
               lock (_log) throw new InvalidOperationException("stand-in did not start: " + _log);
            }
            Thread.Sleep(50);
         }
      }

      public void Dispose()
      {
         if (!_process.HasExited)
         {
            try { _process.Kill(); } catch (InvalidOperationException) { }
         }
         _process.WaitForExit(5000);
      }

      /// <summary>A port nothing listens on (until someone takes it).</summary>
      public static int FreePort()
      {
         TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
         listener.Start();
         int port = ((IPEndPoint)listener.LocalEndpoint).Port;
         listener.Stop();
         return port;
      }

      private static bool Listening(int port)
      {
         try
         {
            using (TcpClient client = new TcpClient())
            {
               client.Connect(IPAddress.Loopback, port);
               return true;
            }
         }
         catch (SocketException)
         {
            return false;
         }
      }

      /// <summary>The stand-in's self-signed certificate; an HTTPS stand-in started once makes it.</summary>
      public static X509Certificate2 Certificate()
      {
         string pem = Path.Combine(RepoDir, "stubs", ".cert", "cert.pem");
         if (!File.Exists(pem))
         {
            ViServer().Dispose();
         }
         const string begin = "-----BEGIN CERTIFICATE-----";
         string text = File.ReadAllText(pem);
         int from = text.IndexOf(begin) + begin.Length;
         return new X509Certificate2(Convert.FromBase64String(text.Substring(from, text.IndexOf("-----END CERTIFICATE-----") - from)));
      }

      private static string FindRepoDir()
      {
         string dir = AppDomain.CurrentDomain.BaseDirectory;
         while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "viserver.py")))
         {
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
         }
         return dir;
      }
   }

   /// <summary>
   /// Runs code on the tests' one UI thread (an STA thread with a message loop: under Mono the
   /// Windows Forms synchronization context posts to the first UI thread of the process, so there
   /// is only one). A timer there hands each form that becomes visible to <c>answer</c> once, so
   /// modal windows can be answered. Bounded by a timeout.
   /// </summary>
   static class Ui
   {
      private static readonly Lazy<Control> Invoker = new Lazy<Control>(StartUiThread);

      public static void Run(Action body, Action<Form> answer, int timeoutMs = 30000)
      {
         Exception error = null;
         using (ManualResetEvent done = new ManualResetEvent(false))
         {
            Invoker.Value.BeginInvoke((MethodInvoker)delegate
            {
               HashSet<Form> seen = new HashSet<Form>();
               System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
               timer.Interval = 100;
               timer.Tick += delegate
               {
                  foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && seen.Add(f)).ToList())
                  {
                     if (answer != null) answer(form);
                  }
               };
               timer.Start();
               try { body(); }
               catch (Exception e) { error = e; }
               finally
               {
                  timer.Dispose();
                  done.Set();
               }
            });
            Assert.True(done.WaitOne(timeoutMs), "the UI thread did not finish in time");
         }
         if (error != null)
         {
            ExceptionDispatchInfo.Capture(error).Throw();
         }
      }

      private static Control StartUiThread()
      {
         Control invoker = null;
         using (ManualResetEvent ready = new ManualResetEvent(false))
         {
            Thread thread = new Thread(() =>
            {
               invoker = new Control();
               IntPtr handle = invoker.Handle;   // made here, so BeginInvoke runs on this thread
               ready.Set();
               Application.Run();
            });
            thread.Name = "Parts UI";
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
         }
         return invoker;
      }

      public static IEnumerable<T> All<T>(Control parent) where T : Control
      {
         foreach (Control c in parent.Controls)
         {
            if (c is T) yield return (T)c;
            foreach (T inner in All<T>(c)) yield return inner;
         }
      }
   }
}
