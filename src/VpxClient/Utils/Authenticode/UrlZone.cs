namespace VpxClient.Utils.Authenticode
{
    /// <summary>
    /// Internet security zones as the Windows URLZONE values; a 4-byte enum, as the zone
    /// identifier COM interface passes it.
    /// </summary>
    public enum UrlZone : int
    {
        Invalid = -1,
        LocalMachine = 0,
        Intranet = 1,
        Trusted = 2,
        Internet = 3,
        Untrusted = 4
    }
}
