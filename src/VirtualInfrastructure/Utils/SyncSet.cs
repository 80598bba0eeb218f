/*
 * A Set whose members may be called from any thread; each call takes the set's own lock. A
 * Contains followed by a Remove are two separate steps, so a caller that needs them as one must
 * accept that another thread may act in between (Remove then simply returns false).
 */
namespace VirtualInfrastructure.Utils
{
   public class SyncSet<T>
   {
      private readonly Set<T> _set = new Set<T>();
      private readonly object _lock = new object();

      public SyncSet()
      {
      }

      public bool Contains(T item)
      {
         lock (_lock)
         {
            return _set.Contains(item);
         }
      }

      public void Add(T item)
      {
         lock (_lock)
         {
            _set.Add(item);
         }
      }

      public bool Remove(T item)
      {
         lock (_lock)
         {
            return _set.Remove(item);
         }
      }
   }
}
