/*
 * A set of distinct items: adding an item that is already present changes nothing. Not thread
 * safe; callers that share one lock around it (as ThumbprintCollectionMBR does) or use SyncSet.
 */
using System.Collections.Generic;

namespace VirtualInfrastructure.Utils
{
   public class Set<T>
   {
      private readonly HashSet<T> _items = new HashSet<T>();

      public Set()
      {
      }

      public bool Contains(T item)
      {
         return _items.Contains(item);
      }

      public void Add(T item)
      {
         _items.Add(item);
      }

      public bool Remove(T item)
      {
         return _items.Remove(item);
      }
   }
}
