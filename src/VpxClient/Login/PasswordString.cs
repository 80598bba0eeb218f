using System;
using System.Security;
using VpxClient.Utils;

namespace VpxClient.Login
{
    /// <summary>
    /// Carries a password by value into the client AppDomain, which a SecureString cannot cross.
    /// A null password (session ticket or pass-through login) stays null.
    /// </summary>
    [Serializable]
    class PasswordString
    {
        private char[] _chars;

        public PasswordString(SecureString ps)
        {
            if (ps != null)
            {
                _chars = SecureStringHelper.ExtractStringInsecure(ps).ToCharArray();
            }
        }

        /// <summary>
        /// Recreates the password, then wipes this copy.
        /// </summary>
        public SecureString GetAndReleaseSecureString()
        {
            if (_chars == null)
            {
                return null;
            }

            SecureString ps = new SecureString();
            foreach (char c in _chars)
            {
                ps.AppendChar(c);
            }
            Array.Clear(_chars, 0, _chars.Length);
            _chars = null;
            return ps;
        }
    }
}
