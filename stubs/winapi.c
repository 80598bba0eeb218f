/*
 * Stand-in for the Windows API (user32.dll / kernel32.dll) functions the launcher P/Invokes
 * through WinUserCall and FormVpxConnect. Under Mono the launcher's App.config maps both DLLs to
 * this library with <dllmap>. Build: gcc -shared -fPIC -o libwinapi.so stubs/winapi.c
 */

/* user32: key state of a virtual key. No key is ever down or toggled here (Caps Lock reads off). */
short GetKeyState(int nVirtKey)
{
    (void)nVirtKey;
    return 0;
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
