/*
 * Holder of launch inputs. ClientAppDomain reads ClientDescriptor and passes Thumbprints into the
 * client domain.
 */
using VpxClient.Certificate;
using VirtualInfrastructure.Utils;

namespace VpxClient.Login
{
    class LaunchArgs
    {
        public string LogFileName;

        public ThumbprintCollectionMBR Thumbprints;
        public ClientsXml ClientDescriptor;
        public ConnectionSpec ConnSpec;
    }

}
