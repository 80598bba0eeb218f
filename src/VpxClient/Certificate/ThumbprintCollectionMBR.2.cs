using System;

using VirtualInfrastructure.Utils;

namespace VpxClient.Certificate
{
	public class ThumbprintCollectionMBR : MarshalByRefObject
	{
		private const int ENTER_WAIT_TIME = 100; // TIMEOUT period in ms when waiting for exclusive lock
		private Set<string> mSet = new Set<string>();
		private object mLock = new object();
		private object mUILock = new object();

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


		public void AquireLock()
		{
			System.Threading.Monitor.Enter(mLock);
		}

		public void ReleaseLock()
		{
			System.Threading.Monitor.Exit(mLock);
		}

		public void AquireUILock()
		{
			if (System.Windows.Forms.Application.MessageLoop)
			{
				while (!System.Threading.Monitor.TryEnter(mUILock, ENTER_WAIT_TIME))
				{
					System.Windows.Forms.Application.DoEvents();
				}
			}
			else
			{
				System.Threading.Monitor.Enter(mUILock);
			}
		}

		public void ReleaseUILock()
		{
			System.Threading.Monitor.Exit(mUILock);
		}
	}
}
