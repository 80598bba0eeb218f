/*
 * Defines numeric help topic identifiers; the login information topic is 1000.
 */
namespace VpxClient
{
   #region Help Ids
   enum HelpIDs : int
   {
      IDH_LOGIN_INFO = 1000
   }
   #endregion
}
