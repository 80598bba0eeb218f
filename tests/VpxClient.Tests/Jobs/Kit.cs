// Helpers of the process-level job tests: a Session (a private HOME and temp folder per test, and
// every process it started, ended by its own id on Dispose), the server stand-in and launcher
// processes with their output, and the X display through xdotool.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using Xunit.Sdk;

namespace VpxClient.Tests.Jobs
{
   /// <summary>The job tests share one X display and one machine registry: they run one at a time.</summary>
   [CollectionDefinition("Jobs", DisableParallelization = true)]
   public class JobsCollection
   {
   }

   internal static class Wait
   {
      public const int Login = 30;

      public static void Until(Func<bool> condition, int seconds, Func<string> what)
      {
         DateTime end = DateTime.UtcNow.AddSeconds(seconds);
         while (!condition())
         {
            if (DateTime.UtcNow > end)
            {
               throw new XunitException("Timed out after " + seconds + " s waiting for " + what());
            }
            Thread.Sleep(200);
         }
      }
   }

   /// <summary>A private HOME and temp folder; the processes started in it end with it.</summary>
   internal sealed class Session : IDisposable
   {
      public static readonly string Root = Parts.StandIn.RepoDir;
      public readonly string Dir = Path.Combine(Path.GetTempPath(), "vpxjob-" + Guid.NewGuid().ToString("N"));
      private readonly List<Proc> _procs = new List<Proc>();

      public Session()
      {
         Directory.CreateDirectory(Home);
         Directory.CreateDirectory(Tmp);
      }

      public string Home { get { return Path.Combine(Dir, "home"); } }

      /// <summary>TEMP and TMPDIR of the launcher: the installer download and the client hub's socket land here.</summary>
      public string Tmp { get { return Path.Combine(Dir, "tmp"); } }

      /// <summary>Starts the server stand-in on a free port ("{port}" in an argument stands for it).</summary>
      public Server Server(params string[] args)
      {
         int port = Parts.StandIn.FreePort();
         var all = new List<string> { Path.Combine(Root, "stubs", "viserver.py"), "--port", port.ToString() };
         all.AddRange(args.Select(a => a.Replace("{port}", port.ToString())));
         var server = new Server(Info("python3", all), port, !args.Contains("--http"));
         _procs.Add(server);
         server.WaitFor("VI server stand-in on", 20);
         if (server.Https)
         {
            server.WaitFor("thumbprint", 20);
         }
         return server;
      }

      /// <summary>Runs the launcher as a user would: mono VpxClient.exe args, with this session's HOME and temp folder.</summary>
      public Proc Launch(params string[] args)
      {
         return LaunchFrom(Path.Combine(Root, "out", "Launcher", "VpxClient.exe"), args);
      }

      public Proc LaunchFrom(string exe, params string[] args)
      {
         var all = new List<string> { exe };
         all.AddRange(args);
         return Start("mono", all);
      }

      /// <summary>A deployment tree of its own, the launcher beside one client folder of out/ ("clients/2" as "2"); returns the launcher.</summary>
      public string Deploy(string client)
      {
         string baseDir = Path.Combine(Dir, "deploy");
         Copy(Path.Combine(Root, "out", "Launcher"), Path.Combine(baseDir, "Launcher"));
         Copy(Path.Combine(Root, "out", client), Path.Combine(baseDir, Path.GetFileName(client)));
         return Path.Combine(baseDir, "Launcher", "VpxClient.exe");
      }

      /// <summary>The launcher's log files (HOME/.local/share/.../viclient-N.log), joined.</summary>
      public string Log()
      {
         string share = Path.Combine(Home, ".local", "share");
         if (!Directory.Exists(share))
         {
            return "";
         }
         var text = new StringBuilder();
         foreach (string file in Directory.GetFiles(share, "viclient-*.log", SearchOption.AllDirectories))
         {
            text.Append(ReadShared(file));
         }
         return text.ToString();
      }

      /// <summary>The values of a key of this session's HKCU (Mono keeps it in HOME/.mono/registry).</summary>
      public Dictionary<string, string> Hkcu(string key)
      {
         return RegistryValues(Path.Combine(Home, ".mono", "registry", "CurrentUser", key.Replace('\\', '/').ToLowerInvariant()));
      }

      /// <summary>Values of a key in Mono's file registry (a folder per key, values.xml in it); empty when absent.</summary>
      public static Dictionary<string, string> RegistryValues(string keyDir)
      {
         var values = new Dictionary<string, string>();
         try
         {
            foreach (XElement v in XDocument.Parse(ReadShared(Path.Combine(keyDir, "values.xml"))).Root.Elements("value"))
            {
               values[(string)v.Attribute("name")] = v.Value;
            }
         }
         catch (Exception e) when (e is IOException || e is System.Xml.XmlException)
         {
            // absent, or being written: no values yet
         }
         return values;
      }

      private Proc Start(string file, IEnumerable<string> args)
      {
         var proc = new Proc(Info(file, args));
         _procs.Add(proc);
         return proc;
      }

      private ProcessStartInfo Info(string file, IEnumerable<string> args)
      {
         var info = new ProcessStartInfo(file, Proc.Quote(args))
         {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Dir
         };
         info.EnvironmentVariables["HOME"] = Home;
         info.EnvironmentVariables["TEMP"] = Tmp;
         info.EnvironmentVariables["TMPDIR"] = Tmp;
         return info;
      }

      public void Dispose()
      {
         for (int i = _procs.Count - 1; i >= 0; i--)
         {
            _procs[i].Dispose();
         }
         try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      }

      private static string ReadShared(string file)
      {
         using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
         using (var reader = new StreamReader(stream))
         {
            return reader.ReadToEnd();
         }
      }

      private static void Copy(string from, string to)
      {
         Directory.CreateDirectory(to);
         foreach (string file in Directory.GetFiles(from))
         {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
         }
      }
   }

   /// <summary>A started process and its output lines (stdout and stderr together); killed by its id on Dispose.</summary>
   internal class Proc : IDisposable
   {
      private readonly Process _process;
      private readonly List<string> _lines = new List<string>();

      public Proc(ProcessStartInfo info)
      {
         _process = new Process { StartInfo = info };
         _process.OutputDataReceived += (s, e) => Add(e.Data);
         _process.ErrorDataReceived += (s, e) => Add(e.Data);
         _process.Start();
         _process.BeginOutputReadLine();
         _process.BeginErrorReadLine();
      }

      public static string Quote(IEnumerable<string> args)
      {
         return string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
      }

      public string[] Lines
      {
         get { lock (_lines) { return _lines.ToArray(); } }
      }

      public int Count(string text)
      {
         return Lines.Count(l => l.Contains(text));
      }

      public void WaitFor(string text, int seconds = Wait.Login, int count = 1)
      {
         Wait.Until(() => Count(text) >= count, seconds, () => "'" + text + "' (x" + count + ") in the output of " + this);
      }

      public bool WaitExit(int seconds)
      {
         return _process.WaitForExit(seconds * 1000);
      }

      public override string ToString()
      {
         return _process.StartInfo.FileName + " " + _process.StartInfo.Arguments + ":\n" + string.Join("\n", Lines.Reverse().Take(30).Reverse());
      }

      public void Dispose()
      {
         try
         {
            if (!_process.HasExited)
            {
               _process.Kill();
            }
            _process.WaitForExit(5000);
         }
         catch (InvalidOperationException)
         {
         }
      }

      private void Add(string line)
      {
         if (line != null)
         {
            lock (_lines) { _lines.Add(line); }
         }
      }
   }

   /// <summary>The server stand-in (stubs/viserver.py) on 127.0.0.1, addressed as viserver:port.</summary>
   internal sealed class Server : Proc
   {
      public readonly int Port;
      public readonly bool Https;

      public Server(ProcessStartInfo info, int port, bool https)
         : base(info)
      {
         Port = port;
         Https = https;
      }

      /// <summary>The name the launcher is given: localhost would be turned into the machine's name.</summary>
      public string Host { get { return "viserver:" + Port; } }

      public string Url { get { return (Https ? "https://" : "http://") + Host; } }

      /// <summary>The SHA-1 thumbprint the server printed, upper-case hex.</summary>
      public string Thumbprint
      {
         get { return Lines.Select(l => Regex.Match(l, "thumbprint ([0-9A-F]{40})")).First(m => m.Success).Groups[1].Value; }
      }

      /// <summary>The requests answered so far, as "path status", e.g. "/sdk 200".</summary>
      public List<string> Requests()
      {
         return Lines.Select(l => Regex.Match(l, "\"GET (\\S+) HTTP/1\\.1\" (\\d+)"))
                     .Where(m => m.Success)
                     .Select(m => m.Groups[1].Value + " " + m.Groups[2].Value)
                     .ToList();
      }
   }

   /// <summary>
   /// The shared X display, through xdotool. Mono names each control's X window by its text, so a
   /// window or button is found by its exact text among the viewable windows (a hidden form's
   /// controls are not viewable).
   /// </summary>
   internal static class Screen
   {
      public static string Find(string name)
      {
         string ids = Xdotool("search", "--onlyvisible", "--name", "^" + Regex.Replace(name, @"[\[\].*+?^$|\\(){}]", @"\$0") + "$");
         return ids.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
      }

      public static string WaitFor(string name, int seconds = Wait.Login)
      {
         string id = null;
         Wait.Until(() => (id = Find(name)) != null, seconds, () => "a window '" + name + "'");
         return id;
      }

      public static void WaitGone(string name, int seconds = 10)
      {
         Wait.Until(() => Find(name) == null, seconds, () => "the window '" + name + "' to go");
      }

      /// <summary>Gives the keyboard to the (top-level) window of that name and presses the keys, e.g. "alt+i".</summary>
      public static void Keys(string window, params string[] keys)
      {
         Xdotool("windowfocus", WaitFor(window));
         Thread.Sleep(300);
         Xdotool(new[] { "key", "--delay", "50" }.Concat(keys).ToArray());
      }

      public static void Type(string text)
      {
         Xdotool("type", "--delay", "30", text);
      }

      /// <summary>Clicks a button (any window) of that name with the mouse, or a point of it.</summary>
      public static void Click(string name, int x = 6, int y = 6)
      {
         string id = WaitFor(name);
         Thread.Sleep(300); // a window just mapped may not take input yet
         Xdotool("mousemove", "--window", id, x.ToString(), y.ToString(), "click", "1");
      }

      /// <summary>Asks the window of that name to close, as a window manager's close button does.</summary>
      public static void Close(string name)
      {
         IntPtr display = XOpenDisplay(null);
         try
         {
            var message = new XClientMessageEvent { type = 33 /* ClientMessage */, format = 32 };
            message.window = new IntPtr(long.Parse(WaitFor(name)));
            message.message_type = XInternAtom(display, "WM_PROTOCOLS", false);
            message.data0 = XInternAtom(display, "WM_DELETE_WINDOW", false);
            XSendEvent(display, message.window, false, IntPtr.Zero, ref message);
            XFlush(display);
         }
         finally
         {
            XCloseDisplay(display);
         }
      }

      [StructLayout(LayoutKind.Sequential, Size = 192)] // the size of an XEvent
      private struct XClientMessageEvent
      {
         public int type;
         public IntPtr serial;
         public int send_event;
         public IntPtr display, window, message_type;
         public int format;
         public IntPtr data0;
      }

      [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
      [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
      [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XClientMessageEvent e);
      [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
      [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

      private static string Xdotool(params string[] args)
      {
         var info = new ProcessStartInfo("xdotool", Proc.Quote(args))
         {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
         };
         using (Process p = Process.Start(info))
         {
            var output = p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(10000))
            {
               p.Kill();
               throw new XunitException("xdotool " + info.Arguments + " did not end");
            }
            return output.Result;
         }
      }
   }
}
