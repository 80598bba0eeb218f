using System.Text.RegularExpressions;

namespace VpxClient.Startup
{
   public struct ServerInfo
   {
      public string Protocol;
      public string Host;
      public int? Port;

      private static readonly Regex _hostRegex = 
          new Regex(@"((?<proto>http|https):(//)?)?(?<host>[^:]+)(:(?<port>[0-9]+))?",
                                       RegexOptions.Compiled|RegexOptions.IgnoreCase);

      public ServerInfo(string serverName)
      {
         Host = null;
         Protocol = null;
         Port = null;

         //any throwing expression (all the access to Value) would be
         //a bug b/c the regex makes it safe
         Match host = _hostRegex.Match(serverName);
         // With no match (for example an empty string), all three fields stay null.
         if (host.Success)
         {
            Host = host.Groups["host"].Value;

            Group p = host.Groups["proto"];
            if (p.Success)
            {
               Protocol = p.Value;
            }
            Group o = host.Groups["port"];
            if (o.Success)
            {
               int temp;
               // A port number too large for an int fails TryParse and leaves Port null instead of
               // throwing.
               if (int.TryParse(o.Value, out temp))
               {
                  Port = temp;
               }
            }
         }

         //default to localhost
         if (Host == "")
         {
            Host = "localhost";
         }
      }
   }

}
