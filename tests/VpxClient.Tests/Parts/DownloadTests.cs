using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using VirtualInfrastructure.Localization;
using VirtualInfrastructure.Utils;
using VpxClient.Login;
using VpxClient.Utils;
using Xunit;

namespace VpxClient.Tests.Parts
{
   /// <summary>Fetching clients.xml and the installer, and the error texts of failed fetches.</summary>
   [Collection("Parts")]
   public class DownloadTests
   {
      [Fact]
      public void ClientsXmlLoaderTriesHttpsThenHttpAndReportsEachKindOfFailure()
      {
         // The pairs tried: the given one alone; with no protocol https, then http; a null port kept.
         Assert.Equal(new[] { new KeyValuePair<string, int?>("http", 80) }, PortLookup.GetProtocolPort("http", 80));
         Assert.Equal(new[] { new KeyValuePair<string, int?>("https", null), new KeyValuePair<string, int?>("http", null) },
                      PortLookup.GetProtocolPort(null, null));

         string folder = Path.Combine(Path.GetTempPath(), "parts-" + Guid.NewGuid().ToString("N"));
         Directory.CreateDirectory(Path.Combine(folder, "client"));
         File.WriteAllText(Path.Combine(folder, "client", "clients.xml"), "this is not a clients file");
         try
         {
            using (StandIn server = StandIn.ViServer("--http", "--version", "7", "--patch-version", "2",
                                                     "--download-url", "http://*:{port}/client/installer.exe"))
            using (StandIn notAServer = StandIn.FileServer(folder))
            {
               SslHandler ssl = new SslHandler(false);

               // No protocol: https fails on the plain HTTP server, http answers.
               ClientsXmlLoader loader = new ClientsXmlLoader("viserver", null, server.Port, ssl);
               ClientsXml xml = loader.Download();
               Assert.Null(loader.Exception);
               Assert.Equal(server.Url, xml.URL);
               Assert.Equal("7", xml.ExpectedClientVersion);
               Assert.Equal("2.0.0", xml.ClientPatchVersion);
               Assert.Equal(server.Url + "/client/installer.exe", xml.UpgradeUrl);

               // A given protocol is the only one tried.
               loader = new ClientsXmlLoader("viserver", "https", server.Port, ssl);
               Assert.Null(loader.Download());
               Assert.IsType<WebException>(loader.Exception);

               // An answer that is not clients.xml (wrong port, not a server) is an XmlException.
               loader = new ClientsXmlLoader("viserver", "http", notAServer.Port, ssl);
               Assert.Null(loader.Download());
               Assert.IsType<XmlException>(loader.Exception);

               // Nothing listening: a WebException.
               loader = new ClientsXmlLoader("viserver", null, StandIn.FreePort(), ssl);
               Assert.Null(loader.Download());
               Assert.IsType<WebException>(loader.Exception);

               // Linked servers: those that fail are left out.
               List<ClientsXml> linked = new MultiDownloader(ssl).Download(
                  new[] { "http://viserver:" + StandIn.FreePort() + "/sdk", server.Url + "/sdk", notAServer.Url });
               Assert.Equal(new[] { server.Url }, linked.ConvertAll(c => c.URL));
            }
         }
         finally
         {
            Directory.Delete(folder, true);
         }
      }

      /// <summary>
      /// Shows a launcher fault: WebQuery.Request (used by ClientsXml.ParseXml) rethrows every
      /// WebException as new WebException(text, inner), whose Status is UnknownError. So the
      /// timeout retry after a certificate prompt in ClientsXmlLoader never runs, and the login
      /// error box falls back to the generic text.
      /// </summary>
      [Fact]
      public void FailedClientsXmlFetchKeepsItsNetworkStatus()
      {
         ClientsXmlLoader loader = new ClientsXmlLoader("viserver", "http", StandIn.FreePort(), new SslHandler(false));
         loader.Download();
         WebException error = Assert.IsType<WebException>(loader.Exception);
         Assert.StartsWith(Strings.NetError_ConnectionError_ConnectFailure, ExceptionLocalizer.ToLoginFailedString(error));
         Assert.Equal(WebExceptionStatus.ConnectFailure, error.Status);

         using (StandIn server = StandIn.ViServer("--http"))
         {
            error = Assert.Throws<WebException>(() => WebQuery.Request(server.Url + "/missing", 10));
            Assert.Equal(WebExceptionStatus.ProtocolError, error.Status);
         }
      }

      /// <summary>
      /// Shows a launcher fault: MultiDownloader.Download builds each ClientsXmlLoader outside any
      /// error handling, and that constructor parses the URL, so one linked-server entry that is
      /// not an absolute URL throws UriFormatException instead of being left out; from
      /// DownloadAsync (the linked-server step of the login) it is unhandled on a pool thread.
      /// </summary>
      [Fact]
      public void LinkedServerEntryThatIsNoUrlIsLeftOut()
      {
         using (StandIn server = StandIn.ViServer("--http"))
         {
            List<ClientsXml> linked = new MultiDownloader(new SslHandler(false)).Download(new[] { "viserver", server.Url + "/sdk" });
            Assert.Equal(new[] { server.Url }, linked.ConvertAll(c => c.URL));
         }
      }

      [Fact]
      public void LoginErrorsGetTheirLocalizedText()
      {
         // A refused connection, as the network reports it, gives the connect-failure text plus
         // the framework's message.
         WebException refused;
         using (WebDownload dl = new WebDownload("http://viserver:" + StandIn.FreePort() + "/client/clients.xml"))
         {
            refused = Assert.Throws<WebException>(() => dl.Response);
         }
         Assert.Equal(WebExceptionStatus.ConnectFailure, refused.Status);
         Assert.Equal(string.Format(Strings.Error_Message_Format, Strings.NetError_ConnectionError_ConnectFailure, refused.Message),
                      ExceptionLocalizer.ToLoginFailedString(refused));

         // A host attached to the exception selects the host variant.
         WebException timeout = new WebException("timed out", WebExceptionStatus.Timeout);
         ExceptionLocalizer.AddHostNameToException(timeout, "viserver");
         Assert.StartsWith(string.Format(Strings.NetError_ConnectionError_Timeout_Host, "viserver"),
                           ExceptionLocalizer.ToLoginFailedString(timeout));

         // The parse-error box of the login: with and without a server name.
         Assert.Equal(string.Format(Resources.FormVpxConnect_ClientXml_ParseError_Host, "viserver"),
                      ExceptionLocalizer.InsertAnyHostNameIntoMessage("viserver", Resources.FormVpxConnect_ClientXml_ParseError,
                                                                      Resources.FormVpxConnect_ClientXml_ParseError_Host));
         Assert.Equal(Resources.FormVpxConnect_ClientXml_ParseError,
                      ExceptionLocalizer.InsertAnyHostNameIntoMessage("", Resources.FormVpxConnect_ClientXml_ParseError,
                                                                      Resources.FormVpxConnect_ClientXml_ParseError_Host));
      }

      [Fact]
      public void DownloadWorkerFetchesTheInstallerAndReportsAMissingOne()
      {
         string installer = Path.GetTempFileName();
         byte[] bytes = new byte[100000];
         new Random(7).NextBytes(bytes);
         File.WriteAllBytes(installer, bytes);
         try
         {
            using (StandIn server = StandIn.ViServer("--http", "--download-url", "http://*:{port}/client/parts-installer.exe",
                                                     "--installer", installer))
            {
               RunWorkerCompletedEventArgs done = Run(new DownloadWorker(server.Url + "/client/parts-installer.exe"));
               Assert.Null(done.Error);
               string file = (string)done.Result;
               try
               {
                  Assert.Equal(bytes, File.ReadAllBytes(file));
               }
               finally
               {
                  File.Delete(file);
               }

               // A missing installer: an HTTP error, and the text the upgrade window shows names
               // the host and the error.
               done = Run(new DownloadWorker(server.Url + "/client/missing.exe"));
               WebException error = Assert.IsType<WebException>(done.Error);
               Assert.Equal(WebExceptionStatus.ProtocolError, error.Status);
               string text = ExceptionLocalizer.InsertAnyHostNameIntoMessage("viserver",
                  Resources.FormUpgradingNotification_ErrorPrompt, Resources.FormUpgradingNotification_ErrorPrompt_Host,
                  ExceptionLocalizer.ToRequestFailedString(error));
               Assert.Contains("viserver", text);
               Assert.Contains(Strings.NetError_RequestError_ProtocolError, text);
            }
         }
         finally
         {
            File.Delete(installer);
         }
      }

      private static RunWorkerCompletedEventArgs Run(DownloadWorker worker)
      {
         RunWorkerCompletedEventArgs result = null;
         using (ManualResetEvent done = new ManualResetEvent(false))
         {
            worker.RunWorkerCompleted += (s, e) => { result = e; done.Set(); };
            worker.RunWorkerAsync();
            Assert.True(done.WaitOne(30000), "the download did not finish");
         }
         return result;
      }
   }
}
