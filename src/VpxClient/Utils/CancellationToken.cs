/*
 * One-way cancellation flag that can be shared across remoting boundaries. Callbacks registered
 * before Cancel run once, on the thread calling Cancel, with the token as argument. A registration
 * after cancellation returns false and its callback never runs, so callers must check that result.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Lifetime;
using System.Threading;

namespace VpxClient.Utils
{
   internal class CancellationToken : MarshalByRefObject
   {
      #region Public members

      public bool IsCancelled
      {
         get { return _isCancelled; }
      }

      public void ThrowIfCancelled()
      {
         if ( IsCancelled ) {
            throw new OperationCanceledException();
         }
      }

      public bool RegisterCancellationCallback( SendOrPostCallback callback )
      {
         // Unlocked fast path; the flag is read again under the lock because Cancel may set it in
         // between.
         if ( IsCancelled ) {
            return false;
         }

         lock ( _stateLock ) {
            if ( IsCancelled ) {
               return false;
            }

            _callbacks += callback;

            return true;
         }
      }

      public void Cancel()
      {
         if ( IsCancelled ) {
            return;
         }

         lock ( _stateLock ) {
            if ( IsCancelled ) {
               return;
            }

            // Only the call that flips the flag gets past this point, so callbacks run once.
            _isCancelled = true;
         }

         if ( null != _callbacks ) {
            _callbacks( this );
            _callbacks = null;
         }
      }
      #endregion

      /// <summary>
      /// Disable MarshalByRef lease
      /// </summary>
      /// <returns></returns>
      public override Object InitializeLifetimeService()
      {
         // Null gives the remoting object no lease, so proxies to it do not expire.
         return null;
      }

      #region Private members

      private event SendOrPostCallback _callbacks;
      private readonly object _stateLock = new object();
      private volatile bool _isCancelled;

      #endregion
   }
}
