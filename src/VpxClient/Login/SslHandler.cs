using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using VpxClient.Certificate;

namespace VpxClient.Login
{
    /// <summary>
    /// Decides on untrusted server certificates met while logging in: accepts them all with the
    /// ignore-certificate switch, else asks the user for the expected hosts only.
    /// </summary>
    class SslHandler
    {
        private readonly bool _ignoreCert;
        private readonly object _lock = new object();
        private List<string> _expectedHosts;
        private bool _newDecision;

        public SslHandler(bool ignoreCert)
        {
            _ignoreCert = ignoreCert;
        }

        /// <summary>
        /// The answer of the last certificate prompt.
        /// </summary>
        public bool SslSucceeded { get; set; }

        /// <summary>
        /// True once the prompt was shown for the current download; its answer then stands.
        /// </summary>
        public bool SslFormShown { get; set; }

        /// <summary>
        /// Limits prompts to the hosts of these URLs; null stops prompting.
        /// </summary>
        public void SetExpectedHosts(IEnumerable<string> urls)
        {
            List<string> hosts = null;
            if (urls != null)
            {
                hosts = new List<string>();
                foreach (string url in urls)
                {
                    Uri uri;
                    hosts.Add(Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.Host : url);
                }
            }

            lock (_lock)
            {
                _expectedHosts = hosts;
            }
        }

        public bool CertificateProblemHandler(HttpWebRequest sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (_ignoreCert)
            {
                return true;
            }

            lock (_lock)
            {
                if (sender == null || _expectedHosts == null ||
                    !_expectedHosts.Exists(delegate(string host) { return string.Equals(host, sender.Address.Host, StringComparison.OrdinalIgnoreCase); }))
                {
                    return false;
                }
            }

            if (SslFormShown)
            {
                return SslSucceeded;
            }

            bool accepted = FormLoginCertificateProblem.ShowDialog(sender, certificate, chain, sslPolicyErrors);
            SslFormShown = true;
            SslSucceeded = accepted;
            lock (_lock)
            {
                _newDecision = accepted;
            }
            return accepted;
        }

        /// <summary>
        /// True once after a prompt was answered "Ignore", so a request that timed out while the
        /// prompt was open is tried again.
        /// </summary>
        public bool Retry()
        {
            lock (_lock)
            {
                bool retry = _newDecision;
                _newDecision = false;
                return retry;
            }
        }
    }
}
