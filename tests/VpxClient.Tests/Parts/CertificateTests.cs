/*
 * Tests the launcher's certificate handling inside the test process. An SslHandler accepts or
 * refuses a certificate error depending on whether the request's host was made expected, and the
 * prompt it shows is answered through Ui.Run's form callback. SslUtil decides which policy errors
 * pass. A Validator is built after the machine's install key is removed, and the key is restored
 * afterwards. A VpxClientUrl's query values are decoded, and its colon-form thumbprint is
 * converted back to .NET's form by SSLHelper.
 */
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;
using VirtualInfrastructure.Utils.ClientHub;
using VpxClient.Certificate;
using VpxClient.Login;
using VpxClient.Utils.Authenticode;
using Xunit;

namespace VpxClient.Tests.Parts
{
   /// <summary>Deciding on an untrusted server certificate, and the thumbprint a launch link carries.</summary>
   [Collection("Parts")]
   public class CertificateTests
   {
      [Fact]
      public void SslHandlerPromptsOnlyForExpectedHostsAndRetriesOnceAfterIgnore()
      {
         X509Certificate2 cert = StandIn.Certificate();
         int port = StandIn.FreePort();   // a host:port with no remembered certificate
         HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://viserver:" + port + "/client/clients.xml");
         SslPolicyErrors errors = SslPolicyErrors.RemoteCertificateChainErrors;

         // -i accepts at once.
         Assert.True(new SslHandler(true).CertificateProblemHandler(request, cert, null, errors));

         SslHandler ssl = new SslHandler(false);
         int prompts = 0;
         object promptType = null;
         string answerButton = "mBtnCancel";
         // Ui.Run runs the first lambda and passes each form that opens to the second. That
         // callback counts prompts and clicks the button named by answerButton.
         Ui.Run(() =>
         {
            // Nothing expected, another host expected, or expectations cleared: refused, no prompt.
            Assert.False(ssl.CertificateProblemHandler(request, cert, null, errors));
            ssl.SetExpectedHosts(new[] { "https://otherhost:" + port + "/sdk" });
            Assert.False(ssl.CertificateProblemHandler(request, cert, null, errors));
            ssl.SetExpectedHosts(new[] { "https://viserver:" + port + "/sdk" });
            // Passing null clears expectations that were just set, so the next check is refused
            // again without a prompt.
            ssl.SetExpectedHosts(null);
            Assert.False(ssl.CertificateProblemHandler(request, cert, null, errors));
            Assert.Equal(0, prompts);

            // The expected host: the prompt decides. Cancel refuses and asks for no retry.
            ssl.SetExpectedHosts(new[] { "https://viserver:" + port + "/sdk" });
            Assert.False(ssl.CertificateProblemHandler(request, cert, null, errors));
            Assert.Equal(1, prompts);
            // Retry is false after Cancel, so the refused request is not repeated.
            Assert.False(ssl.Retry());

            // Ignore accepts; the waiting request is retried once.
            ssl.SslFormShown = false;
            answerButton = "mBtnIgnore";
            Assert.True(ssl.CertificateProblemHandler(request, cert, null, errors));
            Assert.Equal(2, prompts);
            Assert.True(ssl.SslFormShown);
            Assert.True(ssl.Retry());
            // Retry gives true only once per accepted prompt. The second call is false.
            Assert.False(ssl.Retry());

            // Within the same download the answer stands without another prompt.
            Assert.True(ssl.CertificateProblemHandler(request, cert, null, errors));
            Assert.Equal(2, prompts);
         }, form =>
         {
            prompts++;
            promptType = form.GetType();
            Button button = form.Controls.Find(answerButton, true).OfType<Button>().FirstOrDefault();
            // If the form has no button with that name, it is simply closed, which stands for
            // dismissing the prompt.
            if (button != null) button.PerformClick(); else form.Close();
         });
         Assert.Equal(typeof(FormLoginCertificateProblem), promptType);
      }

      [Fact]
      public void OnlyChainErrorsWithoutAFaultInTheChainPassAsNoPolicyError()
      {
         X509Chain chain = new X509Chain(); // built for nothing: no chain status
         // Chain errors pass only with a chain that has no status entries. Name mismatch and a
         // missing certificate fail even with that empty chain.
         Assert.True(SslUtil.HasNoPolicyError(SslPolicyErrors.RemoteCertificateChainErrors, chain));
         Assert.False(SslUtil.HasNoPolicyError(SslPolicyErrors.RemoteCertificateNameMismatch, chain));
         Assert.False(SslUtil.HasNoPolicyError(SslPolicyErrors.RemoteCertificateNotAvailable, chain));
      }

      [Fact]
      public void ValidatorStartsOnAMachineWithoutTheInstallKey()
      {
         const string install = @"SOFTWARE\EvteTo, Inc.\EvteTo Virtual Infrastructure Client";
         // VIClientRootPath is saved before the key is deleted, and only that value is written
         // back afterwards.
         object root = Registry.LocalMachine.OpenSubKey(install).GetValue("VIClientRootPath");
         Registry.LocalMachine.DeleteSubKeyTree(install);
         try
         {
            Ui.Run(() => new Validator(null).Dispose(), null);
         }
         finally
         {
            // This runs in finally, so the key is restored even when the Validator constructor
            // throws.
            Registry.LocalMachine.CreateSubKey(install).SetValue("VIClientRootPath", root);
         }
      }

      [Fact]
      public void LaunchLinkGivesItsValuesAndAThumbprintInCertificateForm()
      {
         X509Certificate2 cert = StandIn.Certificate();
         // The thumbprint is lowercased and split into colon-separated hex pairs. For example,
         // "A1B2…" becomes "a1:b2:…".
         string colonForm = string.Join(":", Enumerable.Range(0, cert.Thumbprint.Length / 2)
                                                      .Select(i => cert.Thumbprint.Substring(2 * i, 2).ToLowerInvariant()));

         // The percent-escapes in the query are decoded: %3A gives ':' and %2F gives '/'.
         VpxClientUrl link = new VpxClientUrl("vpxclient://viserver/?server=viserver%3A8443&sessionTicket=T-1%2F2&thumbprint=" + colonForm);
         Assert.Equal("viserver:8443", link.QueryString["server"]);
         Assert.Equal("T-1/2", link.QueryString["sessionTicket"]);
         Assert.Null(link.QueryString["locale"]);
         // ToNETThumbprint must turn the colon form back into cert.Thumbprint exactly, including
         // its case.
         Assert.Equal(cert.Thumbprint, SSLHelper.ToNETThumbprint(link.QueryString["thumbprint"]));

         // A link with no query gives null for any parameter instead of throwing.
         Assert.Null(new VpxClientUrl("vpxclient://viserver").QueryString["server"]);
      }
   }
}
