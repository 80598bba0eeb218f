/*
 * Remembers the UI thread of the current AppDomain and its synchronization context, so code running
 * on other threads can hand work to that thread. The state is held in static fields, and statics
 * are per AppDomain, so the launcher and each client AppDomain capture their own UI thread.
 * CaptureSyncContext must run on the UI thread after its first control exists, because creating
 * that control installs the Windows Forms synchronization context.
 */
using System;
using System.Threading;

namespace VirtualInfrastructure.Utils
{
   public static class MainUiPostUtils
   {
      private static SynchronizationContext _mainSyncContext;
      private static Thread _mainUIThread;

      public static void CaptureSyncContext()
      {
         _mainSyncContext = SynchronizationContext.Current;
         _mainUIThread = Thread.CurrentThread;

         if (_mainSyncContext == null)
         {
            Log.Trace("MainUiPostUtils: no synchronization context on the UI thread", Log.TraceType.Warning);
         }
      }

      /// <summary>
      /// The captured context, or null before CaptureSyncContext.
      /// </summary>
      public static SynchronizationContext MainSyncContext
      {
         get { return _mainSyncContext; }
      }

      /// <summary>
      /// The thread that called CaptureSyncContext, or null before that.
      /// </summary>
      public static Thread MainUIThread
      {
         get { return _mainUIThread; }
      }

      /// <summary>
      /// Queues the callback on the UI thread and returns at once. Nothing is thrown: when there is
      /// no context, or posting fails (for example because the UI thread has ended), the callback
      /// is dropped and the failure logged, so callers must not wait on it without a timeout.
      /// </summary>
      public static void SafePost(SendOrPostCallback callback, object state)
      {
         SynchronizationContext context = _mainSyncContext;

         if (context == null)
         {
            Log.Trace("MainUiPostUtils.SafePost: no UI synchronization context captured", Log.TraceType.Warning);
            return;
         }

         try
         {
            context.Post(callback, state);
         }
         catch (Exception e)
         {
            Log.Trace("MainUiPostUtils.SafePost: posting to the UI thread failed", e);
         }
      }
   }
}
