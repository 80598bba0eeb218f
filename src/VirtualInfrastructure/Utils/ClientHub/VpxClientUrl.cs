using System.Collections.Specialized;
using System.Web;

namespace VirtualInfrastructure.Utils.ClientHub
{
   /// <summary>
   /// A vpxclient://...?name=value link; QueryString gives null for an absent name.
   /// </summary>
   public class VpxClientUrl
   {
      private readonly NameValueCollection _queryString;

      public VpxClientUrl(string url)
      {
         int query = url.IndexOf('?');
         _queryString = HttpUtility.ParseQueryString(query < 0 ? string.Empty : url.Substring(query + 1));
      }

      public NameValueCollection QueryString
      {
         get { return _queryString; }
      }
   }
}
