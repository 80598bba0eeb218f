using System;
using System.Runtime.InteropServices;
using System.Security;

namespace VpxClient.Utils
{
   /// <summary>
   /// Copies a SecureString into a plain string, for older clients that take the password only as
   /// a string. The result stays in managed memory until collected, hence "Insecure".
   /// </summary>
   public static class SecureStringHelper
   {
      public static string ExtractStringInsecure(SecureString secure)
      {
         if (secure == null)
         {
            return null;
         }

         IntPtr bstr = IntPtr.Zero;
         try
         {
            bstr = Marshal.SecureStringToBSTR(secure);
            return Marshal.PtrToStringBSTR(bstr);
         }
         finally
         {
            // Zeroes the unmanaged copy before freeing it.
            if (bstr != IntPtr.Zero)
            {
               Marshal.ZeroFreeBSTR(bstr);
            }
         }
      }
   }
}
