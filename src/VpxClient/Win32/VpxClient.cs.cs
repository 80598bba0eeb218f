using System;
using System.Runtime.InteropServices;

namespace VpxClient.Win32
{
    /// <summary>
    /// Field order matches the native layout, so keep it unchanged.
    /// </summary>
    public struct TOOLINFO
    {
        /// <summary>
        /// Set to Marshal.SizeOf of this struct before sending.
        /// </summary>
        public int cbSize;
        public int uFlags;
        public IntPtr hWnd;
        public int uID;
        public RECT rect;
        public int hinst;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pszText;
        public int lParam;
    }
}
