/*
 * The few user32 and kernel32 functions the launcher calls. The entry points are named exactly
 * (ExactSpelling), so they resolve the same way on Windows and under Mono, where App.config maps
 * both DLL names to the stand-in library built from stubs/.
 */
using System.Runtime.InteropServices;

namespace VpxClient.Win32
{
    public static class WinUserCall
    {
        /// <summary>
        /// Virtual-key code of the Caps Lock key.
        /// </summary>
        public const int VK_CAPITAL = 0x14;

        /// <summary>
        /// The low-order bit of the result is set when a toggle key (such as Caps Lock) is on.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetKeyState", ExactSpelling = true)]
        public static extern short GetKeyState(int nVirtKey);

        [DllImport("user32.dll", EntryPoint = "MessageBeep", ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool MessageBeep(BeepType uType);

        /// <summary>
        /// Adds a folder to the native DLL search path; false on failure (see GetLastWin32Error).
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetDllDirectoryW", CharSet = CharSet.Unicode,
                   ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// The toggle bit of a GetKeyState result: 1 when the key is toggled on, else 0.
        /// </summary>
        public static int LOWORDER(short state)
        {
            return state & 1;
        }
    }
}
