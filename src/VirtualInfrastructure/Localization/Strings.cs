/*
 * Exposes the error texts kept in the embedded resource VirtualInfrastructure.Localization.Strings
 * as static string properties, each fetching its entry by key through one shared ResourceManager.
 * The manager is built on the first read of any property and reused for every later read in the
 * AppDomain. The Culture setting is shared by every property and every thread. Nothing is cached
 * per key: each read asks the manager again, so a change of Culture shows on the next read of any
 * property. The keys form a message text, two exception titles, and two parallel NetError
 * families, connection and request, whose keys often have a _Host twin.
 */
namespace VirtualInfrastructure.Localization {

    /// <summary>
    /// Strongly-typed access to the strings in Strings.resx (the texts of network and internal
    /// errors). One property per resource key.
    /// </summary>
    internal class Strings {

        /// <summary>
        /// Created by the ResourceManager getter and not replaced afterwards; it is null until that
        /// getter first runs, so read it only through the property.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Null by default, which makes ResourceManager.GetString use the calling thread's
        /// CurrentUICulture on each read. Once it is set, that culture is used for all threads in
        /// this AppDomain, because the field is static.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        /// Every member is static, so an instance carries no state and the constructor has nothing
        /// to set up.
        /// </summary>
        internal Strings() {
        }

        /// <summary>
        /// Every string property goes through this getter, so the resource lookup is built once and
        /// then shared by all of them.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Only the first read finds the field null; later reads return the stored manager.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name must match the embedded resource's full name, namespace plus
                    // Strings, in this class's own assembly. If the two differ, GetString throws
                    // MissingManifestResourceException on the first property read rather than
                    // here.
                    resourceMan = new global::System.Resources.ResourceManager("VirtualInfrastructure.Localization.Strings", typeof(Strings).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Setting null goes back to the thread's current UI culture. A culture without its own
        /// resources falls back through its parent cultures to the neutral resources.
        /// </summary>
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        /// Each getter passes its own property name as the key and returns the stored text
        /// unformatted, so any placeholders in it are filled by whoever reads the property.
        /// GetString returns null for a key found in no culture, so a property and its key must be
        /// renamed together.
        /// </summary>
        internal static string Error_Message_Format {
            get {
                return ResourceManager.GetString("Error_Message_Format", resourceCulture);
            }
        }

        /// <summary>
        /// The connection and internal-error titles are separate keys, so each culture can word the
        /// two kinds of failure differently.
        /// </summary>
        internal static string Exceptions_ConnectionError_Title {
            get {
                return ResourceManager.GetString("Exceptions_ConnectionError_Title", resourceCulture);
            }
        }

        internal static string Exceptions_ConnectionError_UnknownMessage {
            get {
                return ResourceManager.GetString("Exceptions_ConnectionError_UnknownMessage", resourceCulture);
            }
        }

        internal static string Exceptions_InternalError_Title {
            get {
                return ResourceManager.GetString("Exceptions_InternalError_Title", resourceCulture);
            }
        }

        /// <summary>
        /// The ConnectionError family starts here, one key per failure kind. The RequestError
        /// family further down repeats the same suffixes, so a key added to one family has no
        /// counterpart in the other until it is added there too.
        /// </summary>
        internal static string NetError_ConnectionError_ConnectFailure {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_ConnectFailure", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_ConnectionClosed {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_ConnectionClosed", resourceCulture);
            }
        }

        /// <summary>
        /// A _Host key is a separate resource entry, not a formatted form of the key without the
        /// suffix. Not every suffix has one: ConnectFailure, Default, RequestCanceled,
        /// RequestProhibitedByProxy and SecureChannelFailure come without a _Host twin.
        /// </summary>
        internal static string NetError_ConnectionError_ConnectionClosed_Host {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_ConnectionClosed_Host", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_Default {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_Default", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_NameResolutionFailure {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_NameResolutionFailure", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_NameResolutionFailure_Host {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_NameResolutionFailure_Host", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_ProtocolError {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_ProtocolError", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_ProtocolError_Host {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_ProtocolError_Host", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_ProxyNameResolutionFailure {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_ProxyNameResolutionFailure", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_ProxyNameResolutionFailure_Host {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_ProxyNameResolutionFailure_Host", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_ReceiveFailure {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_ReceiveFailure", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_ReceiveFailure_Host {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_ReceiveFailure_Host", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_RequestCanceled {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_RequestCanceled", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_RequestProhibitedByProxy {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_RequestProhibitedByProxy", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_SecureChannelFailure {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_SecureChannelFailure", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_SendFailure {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_SendFailure", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_SendFailure_Host {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_SendFailure_Host", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_ServerProtocolViolation {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_ServerProtocolViolation", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_ServerProtocolViolation_Host {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_ServerProtocolViolation_Host", resourceCulture);
            }
        }

        /// <summary>
        /// Timeout and Timeout_Host, like every pair here, are looked up independently. A culture
        /// may therefore supply one of them and fall back to the neutral text for the other.
        /// </summary>
        internal static string NetError_ConnectionError_Timeout {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_Timeout", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_Timeout_Host {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_Timeout_Host", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_TrustFailure {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_TrustFailure", resourceCulture);
            }
        }

        internal static string NetError_ConnectionError_TrustFailure_Host {
            get {
                return ResourceManager.GetString("NetError_ConnectionError_TrustFailure_Host", resourceCulture);
            }
        }

        /// <summary>
        /// The RequestError family mirrors the ConnectionError one key for key. Each has the same
        /// fourteen suffixes and the same nine _Host twins, twenty-three properties in all.
        /// </summary>
        internal static string NetError_RequestError_ConnectFailure {
            get {
                return ResourceManager.GetString("NetError_RequestError_ConnectFailure", resourceCulture);
            }
        }

        internal static string NetError_RequestError_ConnectionClosed {
            get {
                return ResourceManager.GetString("NetError_RequestError_ConnectionClosed", resourceCulture);
            }
        }

        internal static string NetError_RequestError_ConnectionClosed_Host {
            get {
                return ResourceManager.GetString("NetError_RequestError_ConnectionClosed_Host", resourceCulture);
            }
        }

        internal static string NetError_RequestError_Default {
            get {
                return ResourceManager.GetString("NetError_RequestError_Default", resourceCulture);
            }
        }

        internal static string NetError_RequestError_NameResolutionFailure {
            get {
                return ResourceManager.GetString("NetError_RequestError_NameResolutionFailure", resourceCulture);
            }
        }

        internal static string NetError_RequestError_NameResolutionFailure_Host {
            get {
                return ResourceManager.GetString("NetError_RequestError_NameResolutionFailure_Host", resourceCulture);
            }
        }

        internal static string NetError_RequestError_ProtocolError {
            get {
                return ResourceManager.GetString("NetError_RequestError_ProtocolError", resourceCulture);
            }
        }

        internal static string NetError_RequestError_ProtocolError_Host {
            get {
                return ResourceManager.GetString("NetError_RequestError_ProtocolError_Host", resourceCulture);
            }
        }

        internal static string NetError_RequestError_ProxyNameResolutionFailure {
            get {
                return ResourceManager.GetString("NetError_RequestError_ProxyNameResolutionFailure", resourceCulture);
            }
        }

        internal static string NetError_RequestError_ProxyNameResolutionFailure_Host {
            get {
                return ResourceManager.GetString("NetError_RequestError_ProxyNameResolutionFailure_Host", resourceCulture);
            }
        }

        internal static string NetError_RequestError_ReceiveFailure {
            get {
                return ResourceManager.GetString("NetError_RequestError_ReceiveFailure", resourceCulture);
            }
        }

        internal static string NetError_RequestError_ReceiveFailure_Host {
            get {
                return ResourceManager.GetString("NetError_RequestError_ReceiveFailure_Host", resourceCulture);
            }
        }

        internal static string NetError_RequestError_RequestCanceled {
            get {
                return ResourceManager.GetString("NetError_RequestError_RequestCanceled", resourceCulture);
            }
        }

        internal static string NetError_RequestError_RequestProhibitedByProxy {
            get {
                return ResourceManager.GetString("NetError_RequestError_RequestProhibitedByProxy", resourceCulture);
            }
        }

        internal static string NetError_RequestError_SecureChannelFailure {
            get {
                return ResourceManager.GetString("NetError_RequestError_SecureChannelFailure", resourceCulture);
            }
        }

        internal static string NetError_RequestError_SendFailure {
            get {
                return ResourceManager.GetString("NetError_RequestError_SendFailure", resourceCulture);
            }
        }

        internal static string NetError_RequestError_SendFailure_Host {
            get {
                return ResourceManager.GetString("NetError_RequestError_SendFailure_Host", resourceCulture);
            }
        }

        internal static string NetError_RequestError_ServerProtocolViolation {
            get {
                return ResourceManager.GetString("NetError_RequestError_ServerProtocolViolation", resourceCulture);
            }
        }

        internal static string NetError_RequestError_ServerProtocolViolation_Host {
            get {
                return ResourceManager.GetString("NetError_RequestError_ServerProtocolViolation_Host", resourceCulture);
            }
        }

        internal static string NetError_RequestError_Timeout {
            get {
                return ResourceManager.GetString("NetError_RequestError_Timeout", resourceCulture);
            }
        }

        internal static string NetError_RequestError_Timeout_Host {
            get {
                return ResourceManager.GetString("NetError_RequestError_Timeout_Host", resourceCulture);
            }
        }

        internal static string NetError_RequestError_TrustFailure {
            get {
                return ResourceManager.GetString("NetError_RequestError_TrustFailure", resourceCulture);
            }
        }

        /// <summary>
        /// Like every getter, this one does a fresh lookup on each read. A caller that keeps the
        /// returned text will not see a later change of Culture.
        /// </summary>
        internal static string NetError_RequestError_TrustFailure_Host {
            get {
                return ResourceManager.GetString("NetError_RequestError_TrustFailure_Host", resourceCulture);
            }
        }
    }
}
