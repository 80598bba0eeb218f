/*
 * Hands out rotating log file names in the log directory, from viclient-0.log to viclient-9.log
 * with the default prefix and ten files. The counter lives in an index XML file opened through
 * LockedSerializerIO, so processes sharing the directory take turns updating it.
 */
using System;
using System.IO;
using VirtualInfrastructure.Utils.Internal;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Utils
{
   public class LogFileSequence
   {
		private static string LOG_DIRECTORY = Log.LOG_DIRECTORY;

      private string _filePrefix = "viclient";

      public LogFileSequence()
      {
      }

      public string FilePrefix
      {
         get { return _filePrefix; }
         set { _filePrefix = value; }
      }

      private string GetFileName(string postfix)
      {
         return Path.Combine(LOG_DIRECTORY, _filePrefix + postfix);
      }

      public string IndexFileName
      {
         get
         {
            return GetFileName("-index.xml");
         }
      }

      public string GenerateNextLogFilename()
      {
         LockedSerializerIO<LogSettings> locked
                    = new LockedSerializerIO<LogSettings>(IndexFileName);

         locked.Open();
         int index = 0;
         try
         {
            LogSettings settings = locked.Object;

            // Post-increment: the current value is used and the next one is stored. With
            // MaxLogFiles 10, index 9 stores 10, which then wraps to 0.
            index = settings.NextIndex++;

            // If NextIndex has grown beyond the max specified, reset it back to zero.
            if(settings.NextIndex >=  settings.MaxLogFiles)
            {
               settings.NextIndex = 0;
            }
            locked.Save();
         }
         finally
         {
            // Runs even when Save throws, so the index file is not left locked.
            locked.Close();
         }

         return GetFileName ("-" + index.ToString() + ".log");
      }
   }
}
