using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Text.RegularExpressions;

namespace VpxClient.Localization
{
   // This class not to be confused with EvteTo.Localization.I18N.

   public class I18N
   {
      /// <summary>
      /// accessors to the current culture information
      /// </summary>
      /// <returns></returns>
      public static CultureInfo GetLocale()
      {
         return m_ci;
      }

      /// <summary>
      /// Init is called to pass in the current Culture string passed down from the
      /// server.  
      /// </summary>
      /// <param name="lang">String value corresponding to the "Culture" string (such as "en-us")</param>
      /// <remarks>It is better to call this function SetClientLocale() to make use of the logic to compare to the 
      /// original instead of this function.</remarks>
      public static void Init(string lang)
      {

         // An empty lang keeps the current culture name. The second argument lets user overrides
         // of the culture settings apply. Invalid names throw from CultureInfo.
         m_ci = new CultureInfo(lang.Length > 0 ? lang : m_ci.Name, /*default is true which never raises exceptions */ true);
         // Only the calling thread gets the new UI culture; other threads keep their own.
         Thread.CurrentThread.CurrentUICulture = m_ci;
         m_defCode = Encoding.Default;
      }

      /// <summary>
      /// Reinitialize the current locale.
      /// </summary>
      public static void ReInit()
      {
         Init(m_ci.Name);
      }

      /// <summary>
      /// So that we give the correct Culture Name (e.g. "en_US", we need the appropriate
      /// transformation.  .Net returns en-US to us
      /// </summary>
      /// <returns></returns>
      public static string GetServerLocale()
      {
         // For example, "en-US" becomes "en_US" for the server.
         return m_ci.Name.Replace('-', '_');
      }

      /// <summary>
      /// so that we get a correct locale if the server tells us a new one other than our
      /// current one.
      /// </summary>
      /// <param name="svrLang"></param>
      public static void SetClientLocale(string svrLang)
      {
         if (!String.IsNullOrEmpty(svrLang))
         {
            // The server form "de_DE" is converted to "de-DE"; Init runs only when the culture
            // name differs.
            string newLang = svrLang.Replace('_', '-');
            if (newLang != m_ci.Name)
            {
               Init(newLang);
            }
         }
      }

      /// <summary>
      /// Helper function which looks for the existence of the file passed in
      /// under the given path + the appropriate sub directory of the
      /// CultureInfo name.  It tries the current Culture Name (e.g. en-US), then its
      /// two letter language name (e.g. "en"), then the same two for the culture
      /// the application started with, then "en".  If none is found, the file
      /// directly under the path is returned.
      /// </summary>
      /// <param name="fileName">name of the file to localize.  Is not expected to contain a language directory harness</param>
      /// <param name="dllPath">The path to start looking for the applicable language directory</param>
      /// <returns>The full path for the localized file</returns>
      public static string FindLocalizedFilePath(string fileName, string dllPath)
      {
         if (string.IsNullOrEmpty(fileName))
         {
            return "";
         }

         string path = dllPath;
         if (!path.EndsWith("\\"))
         {
            path += "\\";
         }

         // Lookup order: current culture, its language, startup culture, its language, then "en".
         // For example, fr-CA checks fr-CA, fr, the startup culture, and finally en.
         if (File.Exists(path + m_ci.Name + "\\" + fileName))
         {
            return path + m_ci.Name + "\\" + fileName;
         }
         else if (File.Exists(path + m_ci.TwoLetterISOLanguageName + "\\" + fileName))
         {
            return path + m_ci.TwoLetterISOLanguageName + "\\" + fileName;
         }
         else if (File.Exists(path + def_ci.Name + "\\" + fileName))
         {
            return path + def_ci.Name + "\\" + fileName;
         }
         else if (File.Exists(path + def_ci.TwoLetterISOLanguageName + "\\" + fileName))
         {
            return path + def_ci.TwoLetterISOLanguageName + "\\" + fileName;
         }
         else if (File.Exists(path + "en\\" + fileName))
         {
            return path + "en\\" + fileName;
         }

         // The unlocalized path is returned even when the file does not exist there either.
         return path + fileName;
      }

      /// <summary>
      /// No need to localize
      /// </summary>
      /// <param name="strTxt"></param>
      /// <returns></returns>
      public static bool IsEnglishText(string strTxt)
      {
         if ("" == strTxt)
            return true;

         string strPattern =
             @"(^[0-9a-zA-Z_ -;:,~!@#%&=<>~\(\)\.\$\^\`\'\""\&\{\}\[\]\|\*\+\?]{0,80}$)";

         return Regex.IsMatch(strTxt, strPattern);
      } // IsEnglishText


      #region Data
      static Encoding m_utf8 = Encoding.UTF8;
      static Encoding m_ucs2 = Encoding.Unicode;
      static Encoding m_defCode = Encoding.Default;
      /// <summary>
      /// Both values capture the UI culture of whichever thread first touches this class; def_ci is
      /// never changed afterwards.
      /// </summary>
      static CultureInfo m_ci = Thread.CurrentThread.CurrentUICulture;
      static CultureInfo def_ci = Thread.CurrentThread.CurrentUICulture;
      #endregion
   }
}
