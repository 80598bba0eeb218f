using System.Collections.Generic;

namespace VpxClient.Login
{
    /// <summary>
    /// The protocol and port pairs to try, in order, when fetching clients.xml.
    /// </summary>
    static class PortLookup
    {
        /// <summary>
        /// The given pair; with no protocol, https then http. A null port means the protocol's
        /// default.
        /// </summary>
        public static KeyValuePair<string, int?>[] GetProtocolPort(string protocol, int? port)
        {
            if (!string.IsNullOrEmpty(protocol))
            {
                return new KeyValuePair<string, int?>[] { new KeyValuePair<string, int?>(protocol, port) };
            }

            return new KeyValuePair<string, int?>[] {
                new KeyValuePair<string, int?>("https", port),
                new KeyValuePair<string, int?>("http", port)
            };
        }
    }
}
