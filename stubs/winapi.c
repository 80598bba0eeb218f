/*
 * Stand-in for the Windows API (user32.dll / kernel32.dll) functions the launcher P/Invokes
 * through WinUserCall and FormVpxConnect. Under Mono the launcher's App.config maps both DLLs to
 * this library with <dllmap>. GetKeyState reads the keyboard of the X display ($DISPLAY) the
 * launcher runs on. Build: gcc -shared -fPIC -o libwinapi.so stubs/winapi.c -lX11
 */
#include <X11/XKBlib.h>
#include <X11/keysym.h>

#define VK_CAPITAL 0x14

static Display *display;

/* user32: key state of a virtual key: the low-order bit while the key is toggled on, the
 * high-order bit while it is held down. Caps Lock is the one key asked for; others read 0. */
short GetKeyState(int nVirtKey)
{
    XkbStateRec xkb;
    char keys[32];
    KeyCode code;
    short state = 0;

    if (nVirtKey != VK_CAPITAL || (display == NULL && (display = XOpenDisplay(NULL)) == NULL))
        return 0;
    if (XkbGetState(display, XkbUseCoreKbd, &xkb) == Success && (xkb.locked_mods & LockMask))
        state |= 1;
    code = XKeysymToKeycode(display, XK_Caps_Lock);
    XQueryKeymap(display, keys);
    if (code != 0 && (keys[code / 8] & (1 << (code % 8))))
        state |= (short)0x8000;
    return state;
}

/* user32: plays a system sound. There is no sound device to ring; report success. */
int MessageBeep(unsigned int uType)
{
    (void)uType;
    return 1;
}

/* kernel32: adds a folder to the native DLL search path. Mono finds native libraries through
 * dllmap and LD_LIBRARY_PATH, so there is nothing to change; report success. Both the
 * plain and the wide-character entry point are exported, whichever name the marshaller asks. */
int SetDllDirectoryW(const void *lpPathName)
{
    (void)lpPathName;
    return 1;
}

int SetDllDirectory(const void *lpPathName)
{
    return SetDllDirectoryW(lpPathName);
}

/* kernel32: breaks into an attached debugger. No debugger here: do nothing. */
void DebugBreak(void)
{
}
