using System;

namespace VirtualInfrastructure.Server
{
   /// <summary>
   /// Remoting object that a running client publishes on
   /// ipc://VpxClientChannel&lt;SessionId&gt;/ClientHub, so that a second launcher started with a
   /// vpxclient:// link hands the link to it.
   /// </summary>
   public class ClientHub : MarshalByRefObject
   {
      /// <summary>
      /// Raised with each link handed over through DoNavigation.
      /// </summary>
      public event Action<string> Navigate;

      public bool Exists()
      {
         return true;
      }

      public void DoNavigation(string link)
      {
         Action<string> handler = Navigate;
         if (handler != null) {
            handler(link);
         }
      }

      public override object InitializeLifetimeService()
      {
         return null;
      }
   }
}
