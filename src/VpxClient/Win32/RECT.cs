using System.Runtime.InteropServices;

namespace VpxClient.Win32
{
    /// <summary>
    /// The Windows RECT: four 32-bit edges in this order, so keep the field order unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
