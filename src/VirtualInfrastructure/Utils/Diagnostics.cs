/*
 * Writes failed assertions to a Logger's trace output together with a stack trace that starts at
 * the first caller outside a given type. Assert calls LogStackTrace only when the condition is
 * false. LogStackTrace gets its trace from GetStackTrace_SkippingPastType, which counts the frames
 * to drop with NumFramesToSkip. GetCallstackTop_SkippingPastType uses the same count to name one
 * method and its line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;

namespace VirtualInfrastructure.Utils
{
   public class Diagnostics
   {
      private Logger _log;

      public static bool SuppressAssert
      {
         get { return mSuppressAssert; }
         set { mSuppressAssert = value; }
      }
      public Logger Log
      {
         get { return _log; }
      }

      public static readonly Diagnostics Unknown = new Diagnostics(Logger.Unknown);

      /// <summary>
      /// A null log falls back to Logger.Unknown and a null ignoreType to Diagnostics itself, so
      /// neither field is null after construction.
      /// </summary>
      public Diagnostics(Logger log, Type ignoreType)
      {
         if(log == null)
         {
            log = Logger.Unknown;
         }
         if(ignoreType == null)
         {
            ignoreType = typeof(Diagnostics);
         }

         _log = log;
         _ignoreType = ignoreType;
      }

      public Diagnostics(Logger log) : this(log, null)
      {
      }

      private Type _ignoreType = null;

      public void Assert(bool condition)
      {
         Assert(condition, "No Message Provided", "");
      }

      public void Assert(bool condition, string message)
      {
         Assert(condition, message, "");
      }

      public void Assert(bool condition, string message, string detailMessage)
      {
        if (!condition)
        {
           LogStackTrace(message, detailMessage);
        }
      }

      [NonSerialized]
      private static bool mSuppressAssert = false;

      private void LogStackTrace(string msg, string detailedMsg)
      {
         StackTrace stackTrace = GetStackTrace_SkippingPastType(_ignoreType);

         this.Log.Trace("Assert Triggered: " + msg + " -- " + detailedMsg
            + " -- Stack Trace:" + Environment.NewLine + stackTrace.ToString());
      }

     internal static StackTrace GetStackTrace_SkippingPastType(Type skipPastType)
     {
        if (skipPastType == null)
        {
           return new StackTrace(0, true);
        }

        //need to do a one-time call to get the count of frames
        bool fNeedFileInfo = false;
        // Built without file information, because this trace is only used to count frames.
        StackTrace stackTrace = new StackTrace(fNeedFileInfo);

        // Both traces are taken inside this method, so their frame indexes line up. With
        // typeof(Logger), frame 0 is this method, frames 1 and 2 are Logger.PerformTrace and
        // Logger.Trace, and frame 3 is the caller, giving 3.
        int numFrames = NumFramesToSkip(skipPastType, stackTrace);

        fNeedFileInfo = true;
        stackTrace = new StackTrace(numFrames, fNeedFileInfo);

        return stackTrace;
     }

     private static int NumFramesToSkip(Type ignoreToType, StackTrace stackTrace)
     {
        if (ignoreToType == null)
        {
           return 0;
        }

        int i;

        bool fFound = false;
        // Frames before the first match are passed over, and the loop stops at the first frame
        // after a run of matching frames; that frame's index is returned. If no frame matches, the
        // result is FrameCount.
        for (i = 0; i < stackTrace.FrameCount; i++)
        {
           StackFrame frame = stackTrace.GetFrame(i);

           Type type = frame.GetMethod().DeclaringType;
           bool isSkipFrame = ignoreToType.IsAssignableFrom(type);
           if (isSkipFrame)
           {
              fFound = true;
           }
           else
           {
              if(fFound)
              {
                 break;
              }
           }
        }

        return i;
     }

      internal static string GetCallstackTop_SkippingPastType(Type skipPastType)
      {
         bool needAllParmsInfo = true;

         StackTrace stackTrace = new StackTrace(needAllParmsInfo);

         int numFrames = NumFramesToSkip(skipPastType, stackTrace);

         // GetFrame returns null when the index is past the last frame, for example when no frame
         // matched, and then the result is an empty string.
         StackFrame frame = stackTrace.GetFrame(numFrames);
         if (frame == null)
         {
            return string.Empty;
         }

         string function = string.Format("{0}.{1}", 
            frame.GetMethod().DeclaringType.FullName, 
            frame.GetMethod().Name);

         int line = frame.GetFileLineNumber();
         if (line > 0)
         {
            function += string.Format(" (file line# {0})", line);
         }

         return function;
      }
   }
}
