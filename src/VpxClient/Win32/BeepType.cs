namespace VpxClient.Win32
{
    /// <summary>
    /// Sounds for MessageBeep, the Windows MB_ICON* values (a UINT).
    /// </summary>
    public enum BeepType : uint
    {
        SimpleBeep = 0xFFFFFFFF,
        OK = 0x00,
        IconHand = 0x10,
        IconQuestion = 0x20,
        IconExclamation = 0x30,
        IconAsterisk = 0x40
    }
}
