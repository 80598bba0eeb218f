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
         Match match = _hostRegex.Match(serverName);
         if (match.Success)
         {
            Host = match.Groups["host"].Value;

            Group proto = match.Groups["proto"];
            if (proto.Success)
            {
               Protocol = proto.Value;
            }
            Group port = match.Groups["port"];
            if (port.Success)
            {
               int portNumber;
               // TryParse rejects digit runs too long for an int, such as 99999999999, and leaves
               // Port null.
               if (int.TryParse(port.Value, out portNumber))
               {
                  Port = portNumber;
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
