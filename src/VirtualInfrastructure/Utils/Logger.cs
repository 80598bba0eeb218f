using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// A named log source that formats lines and passes them to Log.LogLine.
   /// </summary>
   public class Logger
   {
      /// <summary>
      /// Source and caption are each exactly 8 characters, followed by local time with milliseconds
      /// and two spaces before the text.
      /// </summary>
      private static string LOG_FORMAT = "[{0}:{1}] {2:yyyy-MM-dd} {2:HH}:{2:mm}:{2:ss.fff}  {3}";

      /// <summary>
      /// Seven spaces, padded to eight, so untagged lines keep the same column layout.
      /// </summary>
      public static readonly Logger Unknown = new Logger("       ");
      
      // StackTrace is logged only for type Error, Warning
      private static Log.TraceType STACKTRACE_TYPES
         = Log.TraceType.Error | Log.TraceType.Warning;
      
      private string _source;      
      public Logger(string source)
      {
         if (source == null)
         {
            throw new ArgumentNullException("source");
         }

         // Padded or cut to exactly 8 characters, e.g. "Inventory" becomes "Inventor".
         if (source.Length < 8)
         {
            source = source.PadRight(8, ' ');
         }
         else if (source.Length > 8)
         {
            source = source.Substring(0, 8);
         }

         _source = source;
      }

      #region Properties & fields for loggers

      /// <summary>
      /// Current source for traces.
      /// </summary>
      public string Source
      {
         get { return _source; }
      }

      /// The last exception traced, so the same exception is not written out twice.
      private Exception _lastError = null;

      #endregion

      /// <summary>
      /// Log an arbitrary string with size and built-in timestap, defaults to QuickInfo trace flag
      /// </summary>
      public void Trace(string text)
      {
         // The caption "QuickInfo" is cut to "QuickInf" in PerformTrace.
         Trace(text, Log.TraceType.QuickInfo.ToString(), Log.TraceType.QuickInfo);
      }

      /// <summary>
      /// Log an arbitrary string with size, timestap, and caller's caption value, defaults to QuickInfo trace flag
      /// </summary>
      public void Trace(string text, string caption)
      {
         Trace(text, caption, Log.TraceType.QuickInfo);
      }

      /// <summary>
      /// Trace an exception, its inner exceptions, stack traces, and a callerProvided message , defaults to Error trace flag
      /// </summary>
      public void Trace(string message, Exception e, string caption)
      {
         Trace(message, null, e, caption);
      }

      /// <summary>
      /// Trace an exception, its inner exceptions, stack traces, and a callerProvided message , defaults to Error trace flag
      /// </summary>
      public void Trace(string message, string callerStackTrace, Exception e, string caption)
      {
         // An exception object already traced by this logger, or last traced by Unknown, is
         // written only as a one-line summary. Each new exception is recorded on both, so the same
         // exception traced through Log and then through a named logger is not dumped twice.
         bool alreadyLogged = false;
         if (e != null)
         {
            alreadyLogged = (_lastError == e);
            if (!alreadyLogged && (this != Unknown)) 
            {
               alreadyLogged = Logger.Unknown._lastError == e;
            }
            if (!alreadyLogged)
            {
               Logger.Unknown._lastError = e;
               _lastError = e;
            }
         }
         
         StringBuilder sb = new StringBuilder();

         if (message != null)
         {
            sb.Append(message);
            sb.Append(Log.NEW_LINE);
         }

         if (e != null)
         {
            if (!alreadyLogged)
            {
               Log.WriteException(sb, callerStackTrace, e);
            }
            else
            {
               sb.AppendFormat("Exception already logged, summary: {0}:{1}", e.GetType().FullName, e.Message);
            }
         }

         // Exception traces are always logged as Error and get no appended stack trace, because
         // the exception's own trace is already in the text. With a null message and a null
         // exception, an empty text line is written.
         PerformTrace(sb.ToString(), caption, Log.TraceType.Error, false);
      }

      /// <summary>
      /// Trace an exception, its inner exceptions, stack traces, and a callerProvided message , defaults to Error trace flag
      /// </summary>
      public void Trace(string message, Exception e)
      {
         Trace(message, e, null);
      }

      /// <summary>
      /// Trace an exception, its inner exceptions, stack traces, and a callerProvided message , defaults to Error trace flag
      /// </summary>
      public void Trace(Exception e, string caption)
      {
         Trace(null, e, caption);
      }
      public void Trace(Exception e)
      {
         Trace(e, null);
      }
      

      /// <summary>
      /// Log an arbitrary string with size and built-in timestap, caption a given trace type
      /// </summary>
      public void Trace(string text, Log.TraceType type)
      {
         Trace(text, null, type);
      }
      
      /// <summary>
      /// Log an arbitrary string with size, timestap, and caller's caption value, caption a given TraceType
      /// </summary>
      public void Trace(string text, string caption, Log.TraceType type)
      {
         PerformTrace(text, caption, type, true);
      }

      private void PerformTrace(string text, string caption, 
                                  Log.TraceType type, bool appendStackTrace)
      {
         // A line is written if any of its flags is enabled. Type None never logs.
         if ((Log.Enabled & type) == 0)
         {
            return;
         }

         #region use exact trace string as caption, if none is given
         if (caption == null)
         {
            Log.TraceType updTraceType = type;
            // NoStackTrace is removed so the default caption names the real type, e.g.
            // Warning|NoStackTrace gives "Warning ". Combined flags give text like "Error, W".
            if ((type & Log.TraceType.NoStackTrace) != 0)
            {
               updTraceType -= (int)Log.TraceType.NoStackTrace;
            }

            caption = updTraceType.ToString ();
         }

         // Pad caption to 8-characters for better formatting:
         // This assumes that all other captions will also be 8 characters.

         if (caption.Length < 8)
         {
            caption = caption.PadRight(8, ' ');
         }
         else
         {
            caption = caption.Substring(0, 8);
         }
         #endregion

         StringBuilder sb = new StringBuilder();
         sb.AppendFormat(LOG_FORMAT, _source, caption, DateTime.Now, text);

         // Only Error or Warning text traces get a stack trace, and only without NoStackTrace.
         // Logger frames are skipped so the trace starts at the caller.
         if (appendStackTrace && (type & STACKTRACE_TYPES) != 0
            && (type & Log.TraceType.NoStackTrace) == 0)
         {
            StackTrace stackTrace = Diagnostics.GetStackTrace_SkippingPastType(typeof(Logger));

            sb.AppendLine();
            sb.Append("Stack Trace: ");

            sb.Append(stackTrace.ToString());
         }

         Log.LogLine(sb.ToString());
      }
   }
}
