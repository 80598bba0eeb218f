/*
 * Downloads a URL into a local file on the worker's background thread, reporting whole-percent
 * progress and honouring cancellation. The constructors only pick a destination path. OnDoWork
 * then moves it to an unused name, streams the response into it in 1 KB chunks, and returns the
 * final path as the worker result. DestFileName shows that renamed path only once the work has
 * run.
 */
using System;
using System.ComponentModel;
using System.IO;
using VirtualInfrastructure.Utils;
using System.Net;

namespace VpxClient.Utils
{
   /// <summary>
   /// Subclasses BackgroundWorker to allow downloading
   /// with progress.
   /// </summary>
   public class DownloadWorker : BackgroundWorker
   {
      private Uri _url;
      private string _dest;

      /// <summary>
      /// Ctor
      /// </summary>
      /// <param name="url">URL to download from</param>
      public DownloadWorker(string url)
      {
         if (url == null)
         {
            throw new ArgumentNullException("url");
         }

         _url = new Uri(url);

         string fileName = Path.GetFileName(url);
         string tempPath = Path.GetTempPath();
         _dest = Path.Combine(tempPath, fileName);

         WorkerReportsProgress = true;
         WorkerSupportsCancellation = true;
      }

      /// <summary>
      /// Ctor
      /// </summary>
      /// <param name="url">URL to download from</param>
      /// <param name="destination">Temp directory where the file should be downloaded</param>
      public DownloadWorker(string url, string destination)
            : this(url)
      {
         // Replaces the path set by the chained constructor; the file is placed under the TEMP
         // environment variable, not Path.GetTempPath.
         string tempDir = System.Environment.GetEnvironmentVariable("TEMP");
         _dest = Path.Combine(tempDir, destination);
      }

      /// <summary>
      /// Property for getting the URL
      /// </summary>
      public Uri Url
      {
         get
         {
            return _url;
         }
      }

      /// <summary>
      /// Get the name of the file to which the download
      /// is progressing.
      /// </summary>
      public string DestFileName
      {
         get
         {
            return _dest;
         }
      }

      /// <summary>
      /// An existing file is never overwritten. Numbered suffixes go before the extension until a
      /// free name turns up, so C:\Temp\setup.exe becomes C:\Temp\setup_1.exe, then setup_2.exe.
      /// </summary>
      private static string CreateUniqueFileName(string dest)
      {
         if (!File.Exists(dest))
         {
            return dest;
         }

         string fileName = Path.GetFileNameWithoutExtension(dest);
         string extension = Path.GetExtension(dest);
         string dir = Path.GetDirectoryName(dest);
         string path = Path.Combine(dir, fileName);
         int fileCount = 0;

         string result;
         do
         {
            result = String.Format("{0}_{1}{2}", path, ++fileCount, extension);
         }
         while (File.Exists(result));

         return result;
      }

      protected override void OnDoWork(DoWorkEventArgs e)
      {
         using (WebDownload download = new WebDownload(_url))
         {
            download.Request.UserAgent = "EvteTo VI Client/4.0.0";
            WebResponse response = download.Response;
            // This length is the divisor for every percentage computed below.
            long totalBytes = WebAnswer.GetContentLength(response);

            Stream stream = download.ResponseStream;

            // Create a unique file name
            _dest = CreateUniqueFileName(_dest);

            // Create the local file
            using (FileStream file = new FileStream(_dest, FileMode.OpenOrCreate, FileAccess.Write))
            {
               // Allocate a buffer for reading of the file
               byte[] buf = new byte[1024];
               long bytesWritten = 0;

               int count = 0;
               int percentComplete = 0;
               while ((count = stream.Read(buf, 0, buf.Length)) > 0)
               {
                  file.Write(buf, 0, count);
                  bytesWritten += count;

                  // Checked only after a chunk is written. A cancelled download therefore leaves a
                  // partial file behind, and e.Result stays unset.
                  if (CancellationPending)
                  {
                     e.Cancel = true;
                     return;
                  }

                  // Multiplying before dividing keeps integer precision: 512 of 2048 bytes gives
                  // 51200 / 2048 = 25.
                  int percentage = (int)((bytesWritten * 100) / totalBytes);
                  if (percentage > 100)
                  {
                     percentage = 100;
                  }

                  // ReportProgress is called only when the whole percentage changes, so a download
                  // raises at most about a hundred progress events.
                  if (percentage != percentComplete)
                  {
                     percentComplete = percentage;
                     ReportProgress(percentComplete);
                  }
               }
            }
         }

         e.Result = _dest;
      }
   }
}
