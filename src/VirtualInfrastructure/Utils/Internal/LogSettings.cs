/*
 * Persisted state for rotating log files: the next index to use and the count at which it wraps.
 */
using System.Xml.Serialization;

namespace VirtualInfrastructure.Utils.Internal
{
   [XmlRoot(Namespace = "www.evteto.com", IsNullable = false)]
   public class LogSettings
   {
      public int MaxLogFiles = 10;
      public int NextIndex = 0;

      public LogSettings()
      {
      }
   }
}
