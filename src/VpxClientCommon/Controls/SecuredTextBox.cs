using System.Security;
using System.Windows.Forms;

namespace VpxClientCommon
{
   /// <summary>
   /// A masked text box for a password that is read and written as a SecureString. The typed text
   /// is the password: SecureText returns a new SecureString built from it each time (empty, not
   /// null, when nothing was typed), which the caller owns and may dispose. Setting null or an
   /// empty SecureString clears the box.
   /// </summary>
   public class SecuredTextBox : TextBox
   {
      public SecuredTextBox()
      {
         PasswordChar = '*';
      }

      public SecureString SecureText
      {
         get
         {
            SecureString result = new SecureString();
            foreach (char c in Text)
            {
               result.AppendChar(c);
            }

            return result;
         }
         set
         {
            Text = value == null ? string.Empty : VpxClient.Utils.SecureStringHelper.ExtractStringInsecure(value);
         }
      }
   }
}
