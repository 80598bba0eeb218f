/*
 * Holds a set of string keys that can be shared across application domains; a null lifetime lease
 * means the proxy never expires. ContainsKey and Add take mLock, and AquireLock and ReleaseLock
 * expose that same lock so a caller can group several calls. A separate UI lock keeps pumping
 * messages while it waits on a thread that runs a message loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using VirtualInfrastructure.Utils;

namespace VpxClient.Certificate
{
    public class ThumbprintCollectionMBR : MarshalByRefObject
    {
        /// <summary>
        /// Each failed attempt lets the UI process messages before retrying, roughly every 100 ms.
        /// </summary>
        private const int ENTER_WAIT_TIME = 100; // in ms
            
        private Set<string> mSet = new Set<string>();
        
        /// <summary>
        /// Monitor is reentrant, so a thread holding this lock through AquireLock can still call
        /// ContainsKey and Add.
        /// </summary>
        private Object mLock = new Object();
        private Object mUILock = new Object();

        public ThumbprintCollectionMBR()
        {
        }

        public bool ContainsKey(string key)
        {
            lock (mLock)
            {
                return mSet.Contains(key);
            }
        }

        public void Add(string key)
        {
            lock (mLock)
            {
                mSet.Add(key);
            }
        }

        public override Object InitializeLifetimeService()
        {
            return null;
        }

        #region Locking

        // This method must be called explicitly by the caller, when MessageLoop exists. Otherwise deadlock occurs.
        // This method Should call ReleaseLock when done calling contained commands.
        public void AquireLock()
        {
            Monitor.Enter(mLock);
        }
        
        // This method must be called explicitly by the caller, when MessageLoop exists. Otherwise deadlock occurs.
        public void ReleaseLock()
        {
            Monitor.Exit(mLock);
        }

        // This method should be called, in every command sent to obj, when MessageLoop exists. Otherwise deadlock occurs.
        public void AquireUILock()
        {
            if (Application.MessageLoop) // No deadlock here.
            {
                // DoEvents runs between attempts so the message loop keeps working while another
                // holder finishes.
                while (!Monitor.TryEnter(mUILock, ENTER_WAIT_TIME))
                {
                    Application.DoEvents();
                }
            }
            else
            {
                Monitor.Enter(mUILock);
            }

        }
        // This method should be called, in every command sent to obj, when MessageLoop exists. Otherwise deadlock occurs.
        public void ReleaseUILock()
        {
            // Must run on the thread that acquired the lock, or Monitor.Exit throws
            // SynchronizationLockException.
            Monitor.Exit(mUILock);
        }

        #endregion
    }
}
