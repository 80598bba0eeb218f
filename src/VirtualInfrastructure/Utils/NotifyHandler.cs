namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// Event handler that receives only the object the event is about, for example a loader that
   /// has finished.
   /// </summary>
   public delegate void NotifyHandler<T>(T sender);
}
