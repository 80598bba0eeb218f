/*
 * Finds the program that opens a file type by default, as the "open" command registered for the
 * extension under HKEY_CLASSES_ROOT: the extension's default value names a class (ProgID), whose
 * shell\open\command default value is the command line, with "%1" where the file goes. The command
 * is split into the executable and its arguments. When nothing is registered (the usual case under
 * Mono), the desktop's generic opener is used instead: xdg-open on Unix, explorer.exe on Windows.
 */
using System;
using Microsoft.Win32;
using VirtualInfrastructure.Utils;

namespace VpxClientCommon.Util
{
   public static class DefaultApplication
   {
      /// <summary>
      /// A command line split in two. Arguments may hold "%1" where the file or URL goes.
      /// </summary>
      public class ApplicationCommandTupule
      {
         private readonly string _executablePath;
         private readonly string _arguments;

         public ApplicationCommandTupule(string executablePath, string arguments)
         {
            _executablePath = executablePath;
            _arguments = arguments ?? string.Empty;
         }

         public string ExecutablePath
         {
            get { return _executablePath; }
         }

         public string Arguments
         {
            get { return _arguments; }
         }
      }

      /// <summary>
      /// The default open command for an extension such as ".html"; never null.
      /// </summary>
      public static ApplicationCommandTupule DefaultApplicationCommand(string fileExtension)
      {
         string command = null;
         try
         {
            command = ReadOpenCommand(fileExtension);
         }
         catch (Exception e)
         {
            // For example a key the user may not read.
            Log.Trace("Could not read the open command for " + fileExtension, e);
         }

         if (!string.IsNullOrEmpty(command))
         {
            ApplicationCommandTupule tup = SplitCommand(command);
            if (!string.IsNullOrEmpty(tup.ExecutablePath))
            {
               return tup;
            }
         }

         bool unix = Environment.OSVersion.Platform == PlatformID.Unix ||
                     Environment.OSVersion.Platform == PlatformID.MacOSX;
         return new ApplicationCommandTupule(unix ? "xdg-open" : "explorer.exe", "\"%1\"");
      }

      private static string ReadOpenCommand(string fileExtension)
      {
         if (string.IsNullOrEmpty(fileExtension))
         {
            return null;
         }

         string progId;
         using (RegistryKey extKey = Registry.ClassesRoot.OpenSubKey(fileExtension))
         {
            if (extKey == null)
            {
               return null;
            }

            progId = extKey.GetValue(null) as string;
         }

         if (string.IsNullOrEmpty(progId))
         {
            return null;
         }

         using (RegistryKey commandKey = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command"))
         {
            return commandKey == null ? null : commandKey.GetValue(null) as string;
         }
      }

      /// <summary>
      /// A quoted path ends at its closing quote: "C:\Program Files\A\a.exe" -x "%1" gives the
      /// path without quotes and the arguments -x "%1". An unquoted command is cut after ".exe"
      /// when it has one (the path may hold spaces), else at the first space.
      /// </summary>
      private static ApplicationCommandTupule SplitCommand(string command)
      {
         command = command.Trim();

         if (command.StartsWith("\""))
         {
            int closingQuote = command.IndexOf('"', 1);
            if (closingQuote < 0)
            {
               return new ApplicationCommandTupule(command.Substring(1), string.Empty);
            }

            return new ApplicationCommandTupule(command.Substring(1, closingQuote - 1),
                                                command.Substring(closingQuote + 1).Trim());
         }

         int pathEnd;
         int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
         if (exe >= 0)
         {
            pathEnd = exe + ".exe".Length;
         }
         else
         {
            pathEnd = command.IndexOf(' ');
            if (pathEnd < 0)
            {
               pathEnd = command.Length;
            }
         }

         return new ApplicationCommandTupule(command.Substring(0, pathEnd).Trim(),
                                             command.Substring(pathEnd).Trim());
      }
   }
}
