namespace VpxClient.Login
{
    /// <summary>
    /// How the client starts: normally, or first asking the server for linked servers, in which
    /// case the client may answer with their URLs instead of opening.
    /// </summary>
    public enum RunMode
    {
        RunNormally,
        RunOrGetMultiVCInfo
    }

    /// <summary>
    /// Login progress reported by the client: Status, Successful, InvalidLogin, Failed, Cancelled,
    /// Relogin, Newlogin, DownloadLinkedVc and HandleSSLValidation.
    /// </summary>
    public delegate void LoginEventHandler(string message, object[] args);
}
