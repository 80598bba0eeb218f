namespace VpxClient.Certificate
{
   static class SSLHelper
   {
      /// <summary>
      /// Turns a thumbprint such as "ab:cd:..." into the form of X509Certificate2.Thumbprint:
      /// upper-case hex digits without separators.
      /// </summary>
      public static string ToNETThumbprint(string thumbprint)
      {
         return thumbprint.Replace(":", "").Replace(" ", "").ToUpperInvariant();
      }
   }
}
