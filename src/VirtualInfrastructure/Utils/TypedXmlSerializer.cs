/*
 * An XmlSerializer bound to one type that reads and writes strings instead of streams. A value
 * that cannot be written gives null, and text that cannot be read gives the type's default (null
 * for a class); both failures are logged. Callers already treat a null or empty result as
 * "nothing stored".
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace VirtualInfrastructure.Utils
{
   public class TypedXmlSerializer<T>
   {
      // XmlSerializer is thread safe for Serialize and Deserialize, so one instance is shared.
      private readonly XmlSerializer _serializer = new XmlSerializer(typeof(T));

      public TypedXmlSerializer()
      {
      }

      public string Serialize(T value)
      {
         try
         {
            using (StringWriter writer = new StringWriter())
            {
               _serializer.Serialize(writer, value);
               return writer.ToString();
            }
         }
         catch (InvalidOperationException e)
         {
            // XmlSerializer wraps every failure in an InvalidOperationException.
            Log.Trace("Could not serialize " + typeof(T).Name, e);
            return null;
         }
      }

      public T Deserialize(string xml)
      {
         if (string.IsNullOrEmpty(xml))
         {
            return default(T);
         }

         try
         {
            using (StringReader reader = new StringReader(xml))
            {
               return (T)_serializer.Deserialize(reader);
            }
         }
         catch (InvalidOperationException e)
         {
            // For example stored text that was cut short or written by a different version.
            Log.Trace("Could not deserialize " + typeof(T).Name, e);
            return default(T);
         }
      }
   }
}
