/*
 * Mirrors the Win32 tooltip TOOLINFO structure; field order defines the sequential native layout.
 */
using System;
using System.Runtime.InteropServices;

namespace VpxClient.Win32
{
    public struct TOOLINFO
    {
        /// <summary>
        /// Must hold the struct's marshaled size before any tooltip message uses it.
        /// </summary>
        public int cbSize;
        public int uFlags;
        public IntPtr hWnd;
        public IntPtr uID;
        public RECT rect;
        public IntPtr hinst;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pszText;
        public IntPtr lParam;
    }
}
