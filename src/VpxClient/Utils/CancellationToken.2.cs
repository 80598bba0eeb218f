using System;
using System.Threading;

namespace VpxClient.Utils
{
   /// <summary>
   /// A cancellation mechanism
   /// </summary>
   /// <remarks>This remoting-inheriting class allows users to
   ///          cancel remote calls by registering call completion
   ///          callbacks and cancelling them.
   /// </remarks>
   class CancellationToken : MarshalByRefObject
   {
      private readonly object _stateLock = new object();

      private event SendOrPostCallback _callbacks;
      private volatile bool _isCancelled;
      public bool IsCancelled { get { return _isCancelled; } }

      /// <summary>
      /// Check if the user has requested cancellation of the
      /// associated operation
      /// </summary>
      public void ThrowIfCancelled()
      {
         if (IsCancelled)
         {
            throw new OperationCanceledException();
         }
      }

      /// <summary>
      /// Register a cancellation callback
      /// </summary>
      /// <remarks>If the request is already cancelled, this should return false;
      ///          otherwise, the callback is guaranteed to be called in response
      ///          to the next cancel operation
      /// </remarks>
      /// <param name="callback">The callback to register</param>
      /// <returns>true if the callback was registered, false if already cancelled</returns>
      public bool RegisterCancellationCallback(SendOrPostCallback callback)
      {
         if (!IsCancelled)
         {
            lock (_stateLock)
            {
               if (!IsCancelled)
               {
                  _callbacks += callback;
                  return true;
               }
            }
         }
         return false;
      }

      public void Cancel()
      {
         if (IsCancelled)
         {
            return;
         }

         lock (_stateLock)
         {
            if (IsCancelled)
            {
               return;
            }

            _isCancelled = true;
         }

         if (_callbacks != null)
         {
            _callbacks(this);
            _callbacks = null;
         }
      }

      public override object InitializeLifetimeService() { return null; }
   }
}
