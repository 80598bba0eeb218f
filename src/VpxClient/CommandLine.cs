using System;
using System.Collections.Generic;

namespace VpxClient
{
   /// <summary>
   /// Parses switches that start with '-' or '/' (prefix dropped, lowercased) followed by their
   /// values. A repeated switch replaces its earlier values. For example, "/Server a b -u x" gives
   /// server = [a, b] and u = [x].
   /// </summary>
   public class CommandLine
   {
      Dictionary<string, string[]> _items = new Dictionary<string,string[]>();

      /// <summary>
      /// Parses this process's own arguments, without the program path that comes first.
      /// </summary>
      public CommandLine()
         : this(VpxClient.Login.ClientAppObject.GetCommandLineArgs())
      {
      }

      public CommandLine(string[] arguments)
      {
         if (arguments == null)
         {
            return;
         }

         string switchName = null;

         List<string> values = new List<string>();
         foreach (string s in arguments)
         {
            if (s == null)
            {
               continue;
            }
            if (s.StartsWith("-") || s.StartsWith("/"))
            {
               // AddItem ignores a null name without clearing the list, so values before the first
               // switch are attached to it, e.g. "a /x b" gives x = [a, b]. With no switch at all,
               // every value is dropped.
               AddItem(switchName, values);
               switchName = s.Substring(1);

               if (s.StartsWith("-"))
               {
                  switchName = s.Substring(1);
               }

               switchName = switchName.ToLower();
            }
            else
            {
               values.Add(s);
            }
         }
         AddItem(switchName, values);
      }

      private void AddItem(string name, List<string> values)
      {
         if (name == null)
         {
            return;
         }

         // ToArray copies, so clearing the shared list afterwards leaves the stored array intact.
         _items[name] = values.ToArray();
         values.Clear();
      }

      #region GetValues, IsSpecified, GetValue, GetFirstValue overloads

      public string[] GetValues(string name)
      {
         return GetValuesInternal(name);
      }

      public bool IsSpecified(string name)
      {
         return ContainsInternal(name);
      }

      public string GetValue(string name)
      {
         return GetValueInternal(name);
      }

      public string GetFirstValue(string name)
      {
         return GetFirstValueInternal(name);
      }

      public string[] GetValues(params string[] names)
      {
         foreach(string name in names)
         {
            if(!ContainsInternal(name))
            {
               continue;
            }
            string[] result = GetValuesInternal(name);
            if(result != null)
            {
               return result;
            }
         }

         return null;
      }

      public bool IsSpecified(params string[] names)
      {
         foreach(string name in names)
         {
            if(ContainsInternal(name))
            {
               return true;
            }
         }


         return false;
      }
      public string GetValue(params string[] names)
      {
         foreach(string name in names)
         {
            if(!ContainsInternal(name))
            {
               continue;
            }
            string result = GetValueInternal(name);
            if(result != null)
            {
               return result;
            }
         }

         return null;
      }
      public string GetFirstValue(params string[] names)
      {
         foreach(string name in names)
         {
            if(!ContainsInternal(name))
            {
               continue;
            }
            string result = GetFirstValue(name);
            if(result != null)
            {
               return result;
            }
         }

         return null;
      }

      /// <summary>
      /// The first of the names that was given decides: a bare switch, or one whose first value is
      /// not "false" or "0", is true (so "-i" and "-i true" are true, and "-i false" and "-i 0" are
      /// false). Null when none of the switches was given.
      /// </summary>
      public bool? GetBool(params string[] names)
      {
         foreach(string name in names)
         {
            if(!ContainsInternal(name))
            {
               continue;
            }

            // A value that is not a boolean word, e.g. a stray argument after the switch, does
            // not turn the switch off.
            string value = GetFirstValueInternal(name);
            return !(string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) || value == "0");
         }

         return null;
      }

      /// <summary>
      /// Unknown names yield {""} rather than null, so GetValue and GetFirstValue return "" for
      /// them; the params overloads skip names that were not given. Use IsSpecified to test
      /// presence. The name must not be null.
      /// </summary>
      private string[] GetValuesInternal(string name)
      {
         // Lowercasing the lookup matches the lowercased stored names, so lookups are
         // case-insensitive.
         name = name.ToLower();
         string[] value = new string[]{ "" };
         if (_items.ContainsKey(name))
            value = name == null ? null : _items[ name ];
         return value;
      }

      private bool ContainsInternal(string name)
      {
         name = name.ToLower ();
         return name == null ? false : _items.ContainsKey ( name );
      }

      private string GetValueInternal(string name)
      {
         string[] values = GetValuesInternal( name );
         // Values are joined with single spaces, e.g. [a, b] gives "a b". A switch with no values
         // gives "".
         return values == null ? null : string.Join( " ", values );
      }

      public string GetFirstValueInternal(string name)
      {
         string[] values = GetValuesInternal( name );
         if (values == null)
         {
            return null;
         }
         else if (values.Length > 0)
         {
            return values[ 0 ];
         }
         else
         {
            return string.Empty;
         }
      }
      #endregion
   }
}
