using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// Static entry point for the process log. The file name and enabled flags can be stored in
   /// AppDomain data by Init, and later reads in the same domain use those stored values.
   /// </summary>
   public static class Log
   {
      /// <summary>
      /// Combinable flags. NoStackTrace lies above the 0xFF mask applied to stored flags, so it
      /// never survives as an enabled flag.
      /// </summary>
      [Flags]
public enum TraceType
   {
      None                    = 0x00,
	   Error 				   = 0x01,
	   Warning       		   = 0x02,
      CriticalInfo            = 0x04,   // all other   
      QuickInfo               = 0x08,   // all other   
      ServerMessages          = 0x010,  // ctrl and response, uri 
      ChannelMessages         = 0x020,
      Profiling               = 0x040,
      DetailedInfo            = 0x080,  // state, pump, command, response info

      // The eight bits under the 0xFF mask are all taken above, so the types below each pair a
      // private bit above the mask, which names the type in the log caption, with the mask bit
      // that decides whether it is logged: ERROR and Crash log whenever Error does (on by
      // default), Full only with ServerMessages, Config and Info only with DetailedInfo.
      ERROR                   = 0x200 | Error,           // shown in an error box
      Crash                   = 0x400 | Error,           // fatal unhandled exception
      Full                    = 0x800 | ServerMessages,  // whole HTTP response bodies
      Config                  = 0x1000 | DetailedInfo,   // configuration and certificate details
      Info                    = 0x2000 | DetailedInfo,   // progress of longer checks


      // flag that the for StackTrace should NOT be shown in the log output
      NoStackTrace            = 0x100   //** also must be updated in Logger.PerformTrace
   }

      private const string LOG_FOLDER = "EvteTo/vpx";
      
      /// <summary>
      /// Evaluated when the type is first used; creates the folder under local application data if
      /// it is missing.
      /// </summary>
      public static readonly string LOG_DIRECTORY = GetLogFileStartupPath();
      #region AppDomain variables
      /// <summary>
      /// If set, indicates the full log path.
      /// </summary>
      private const string LOG_APPDOMAIN_FILENAME_KEY = "vi-log-filename";
      /// <summary>
      /// If set, indicates the enabled log flags.
      /// </summary>
      private const string LOG_APPDOMAIN_ENABLED_KEY = "vi-log-enabled";

      /// <summary>
      /// The objet used to lock the AppDomain log file.
      /// </summary>
      private const string LOG_APPDOMAIN_LOCK_KEY = "vi-log-lock";

      /// <summary>
      /// Reuses the lock object stored under LOG_APPDOMAIN_LOCK_KEY and creates and stores one only
      /// when none is present.
      /// </summary>
      private static object GetAppDomainLogLock()
      {
         object lockObj = AppDomain.CurrentDomain.GetData(LOG_APPDOMAIN_LOCK_KEY);

         if (lockObj == null)
         {
            lockObj = new object();
            AppDomain.CurrentDomain.SetData(LOG_APPDOMAIN_LOCK_KEY, lockObj);
         }

         return lockObj;
      }
      #endregion

      private static string GetLogFileStartupPath()
      {
         string profilePath = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData );
         string logDirectory = Path.Combine( profilePath, LOG_FOLDER );

         if ( !Directory.Exists( logDirectory ) )
         {
            Directory.CreateDirectory( logDirectory );
         }

         return logDirectory;
      }

      #region FileName property
      private static TraceType? _sEnabled = null;
      private static readonly Regex INVALID_ENDL = new Regex(@"[^\r]\n", RegexOptions.Compiled);
      private static readonly Regex ENDL_REGEX = new Regex(@"\r?\n", RegexOptions.Compiled);

      /// <summary>
      /// 0x0F: Error, Warning, CriticalInfo and QuickInfo. ServerMessages, ChannelMessages,
      /// Profiling and DetailedInfo are off unless enabled explicitly.
      /// </summary>
      private static TraceType DEFAULT_ENABLED_FLAGS =
         TraceType.Error | TraceType.Warning | TraceType.CriticalInfo | TraceType.QuickInfo;
      private static int TRACE_MASK = 0xFF;

      public static TraceType Enabled
      {
         get
         {
            // Cached after the first read. Init can set the value directly; a null from Init makes
            // the next read fall back to AppDomain data or to the defaults.
            if(_sEnabled == null)
            {
               object fromAppDomain = AppDomain.CurrentDomain.GetData(LOG_APPDOMAIN_ENABLED_KEY);

               if(fromAppDomain is int)
               {
                  int flags = (int)fromAppDomain;
                  // Drops NoStackTrace and any higher bits, e.g. stored 0x1FF becomes 0xFF.
                  flags &= TRACE_MASK;
                  _sEnabled = (TraceType)flags;

               }
               else
               {
                  _sEnabled = DEFAULT_ENABLED_FLAGS;
               }
            }

            return _sEnabled.Value;
         }
      }

      /// <summary>
      /// The key string serves as a "not yet resolved" marker, because null is a real value meaning
      /// no file output.
      /// </summary>
      private static string _filename = LOG_APPDOMAIN_FILENAME_KEY;
      public static string FileName
      {
         get
         {
            if(_filename == LOG_APPDOMAIN_FILENAME_KEY)
            {
               // "NULL" is what Init stores when it had no file name; a stored null would read the
               // same as never set. Missing data also resolves to null.
               if(DefaultLogFile == "NULL")
               {
                  _filename = null;
               }
               else
               {
                  _filename = DefaultLogFile;
               }
            }
            return _filename;
         }
      }
      #endregion

      private static Logger Unknown { get { return Logger.Unknown; } }

      private static string DefaultLogFile
      {
         get
         {
            return AppDomain.CurrentDomain.GetData(LOG_APPDOMAIN_FILENAME_KEY) as string;
         }
      }

      /// <summary>
      /// Is log initialized?
      /// </summary>
      public static bool AppDomainVarsAreSet
      {
         get
         {
            return DefaultLogFile != null;
         }
      }

      #region Init overloads
      /// <summary>
      /// Only one Init per AppDomain may store variables; once a filename entry exists, any further
      /// Init throws. A null fileName turns file output off, and an empty one is rejected. clearLog
      /// deletes an existing file first.
      /// </summary>
      public static void Init(string fileName, TraceType? traceFlags, 
                                    bool clearLog, bool setAppDomainVars)
      {
         if(DefaultLogFile != null)
         {
            throw new InvalidOperationException("Logging has already been initialized");
         }

         if(fileName != null && fileName.Length == 0)
         {
            throw new ArgumentException("Log filename cannot be empty string.", "fileName");
         }

         _filename = fileName;
         _sEnabled = traceFlags;

         if (clearLog && (fileName != null))
         {
            
            if (File.Exists(_filename))
            {
               File.Delete(_filename);
            }
         }

         if (setAppDomainVars)
         {
            if (_filename == null)
            {
               AppDomain.CurrentDomain.SetData(LOG_APPDOMAIN_FILENAME_KEY, "NULL");
            }
            else
            {
               AppDomain.CurrentDomain.SetData(LOG_APPDOMAIN_FILENAME_KEY, _filename);
            }

            // Flags are stored only when given; otherwise other readers use the defaults.
            if (_sEnabled.HasValue)
            {
               AppDomain.CurrentDomain.SetData(LOG_APPDOMAIN_ENABLED_KEY, (int)_sEnabled.Value);
            }
         }
      }
      #endregion Init overloads

      #region Trace(...) overloads, us Unknown logger

      /// <summary>
      /// Log an arbitrary string with size and built-in timestap, defaults to QuickInfo trace flag
      /// </summary>
      public static void Trace(string text)
      {
         Unknown.Trace(text);
      }

      /// <summary>
      /// Log an arbitrary string with size, timestap, and caller's caption value, defaults to QuickInfo trace flag
      /// </summary>
      public static void Trace(string text, string caption)
      {
         Unknown.Trace(text, caption);
      }

      /// <summary>
      /// Prints out the exception message and stack trace for this exception and any inner exceptions
      /// </summary>
      public static void WriteException(StringBuilder sb, Exception exp)
      {
         WriteException(sb, null, exp);
      }

      /// <summary>
      /// Prints out the exception message and stack trace for this exception and any inner exceptions
      /// </summary>
      internal static void WriteException(StringBuilder sb, string callerStackTrace, Exception exp)
      {
         if (exp == null)
         {
            return;
         }

         sb.AppendFormat("{0}: {1}", exp.GetType().FullName, exp.Message);
         sb.Append(NEW_LINE);
         if (exp.InnerException != null)
         {
            sb.Append(" ");
            Log.WriteException(sb, null, exp.InnerException);
            sb.Append(NEW_LINE);
            sb.Append("   --- End of inner exception stack trace ---");
            sb.Append(NEW_LINE);
         }

         string expStackTrace = exp.StackTrace;
         if (!string.IsNullOrEmpty(expStackTrace))
         {
            sb.Append(expStackTrace);
         }

         if (!string.IsNullOrEmpty(callerStackTrace))
         {
            if (!string.IsNullOrEmpty(expStackTrace))
            {
               sb.Append("   --- End of exception stack trace ---");
               sb.Append(NEW_LINE);
            }

            if (callerStackTrace.EndsWith(NEW_LINE))
            {
               sb.Append(callerStackTrace, 0, callerStackTrace.Length - NEW_LINE.Length);
            }
            else
            {
               sb.Append(callerStackTrace);
            }
            
         }
      }
      
      /// <summary>
      /// Trace an exception, its inner exceptions, stack traces, and a callerProvided message , defaults to Error trace flag
      /// </summary>
      public static void Trace(string message, string callerStackTrace, Exception e, string caption)
      {
         Unknown.Trace(message, callerStackTrace, e, caption);
      }
      public static void Trace(string message, Exception e, string caption)
      {
         Unknown.Trace(message, e, caption);
      }
      public static void Trace(string message, Exception e)
      {
         Unknown.Trace(message, e);
      }
      public static void Trace(Exception e, string caption)
      {
         Unknown.Trace(e, caption);
      }
      public static void Trace(Exception e)
      {
         Unknown.Trace(e);
      }
      
      public static void Trace(string text, TraceType type)
      {
         Unknown.Trace(text, type);
      }
      
      public static void Trace(string text, string caption, TraceType type)
      {
         Unknown.Trace(text, caption, type);
      }
      #endregion

      internal static string NEW_LINE = Environment.NewLine;

      private static object _logLock = GetAppDomainLogLock();

      internal static void LogLine(string line)
      {
         try
         {
            // Opening, appending and closing all happen under the lock, so lines from different
            // threads are not interleaved and no handle stays open between writes.
            lock (_logLock)
            {
               string fileName = FileName;

               if (fileName == null)
               {
                  return;
               }

               using (FileStream file = new FileStream(fileName, FileMode.Append))
               using (StreamWriter logFile = new StreamWriter(file))
               {
                  // Only text with a "\n" preceded by a non-"\r" character is rewritten; then every
                  // "\r?\n" becomes Environment.NewLine. For example, "a\nb" becomes "a\r\nb". A "\n"
                  // at the very start does not trigger the rewrite.
                  if ( INVALID_ENDL.Match(line).Success )
                  {
                     line = ENDL_REGEX.Replace(line, Log.NEW_LINE);
                  }

                  logFile.WriteLine(line);

                  logFile.Close();
               }
            }
         }
         catch(Exception)
         {
         }
      }

      /// <summary>
      /// Called when the AppDomain is about to go down. LogLine opens, writes and closes the file
      /// for every line, so nothing is buffered; ShutDown waits, under the file lock, for a write
      /// in progress on another thread to finish. Logging stays usable afterwards, so the caller
      /// can still trace the cause of the shutdown.
      /// </summary>
      public static void ShutDown()
      {
         lock (_logLock)
         {
         }
      }

      internal static bool CanLog
      {
         get
         {
            // Requires both a file and the ServerMessages flag, which is not among the default
            // flags.
            return FileName != null && (Enabled & TraceType.ServerMessages) != 0;
         }
      }
   }
}
