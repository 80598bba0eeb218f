/*
 * Declares a client-closed callback that carries one showConnect flag.
 */
namespace VpxClient.Login {
   public delegate void ClientClosedEventHandler(bool showConnect);
}
