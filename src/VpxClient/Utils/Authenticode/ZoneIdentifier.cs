/*
 * Marks a file with an Internet security zone through the Windows zone identifier COM object. The
 * object is created from its class id, given the zone, and saved against the file name through
 * IPersistFile, then released even when setting or saving fails.
 */
using System;
using System.Runtime.InteropServices;

namespace VpxClient.Utils.Authenticode
{
    /// <summary>
    /// Class that adds the zone identifier to files
    /// </summary>
    class ZoneIdentifier
    {
        // CLSID coclass Zone Identifier.
        Guid _guid = new Guid("0968E258-16C7-4DBA-AA86-462DD61E31A3");
        public ZoneIdentifier()
        {
        }

        public void SetInetZone(string fileName, UrlZone zone)
        {
            // Passing true makes a missing COM class throw here instead of returning null.
            Type t = Type.GetTypeFromCLSID(_guid, true);
            object obj = Activator.CreateInstance(t);
            try
            {
                IZoneIdentifier zoneId = (IZoneIdentifier)obj;
                zoneId.SetID(zone);
                System.Runtime.InteropServices.ComTypes.IPersistFile persistFile = (System.Runtime.InteropServices.ComTypes.IPersistFile)obj;
                persistFile.Save(fileName, false);
            }
            finally
            {
                Marshal.FinalReleaseComObject(obj);
            }
        }
        // Define the zone interface
        [ComImport,
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        Guid("cd45f185-1b21-48e2-967b-ead743a8914e")]
        private interface IZoneIdentifier
        {
            /// <summary>
            /// A ComImport interface must list its methods in vtable order, so these three must
            /// keep this order.
            /// </summary>
            UrlZone GetID();

            void SetID(UrlZone dwZone);

            void Remove();
        }
    }

}
