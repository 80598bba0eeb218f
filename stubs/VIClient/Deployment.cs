// Stand-in for the client program (VIClient.dll): the version attributes DeploymentScout reads
// from an installed client, and the login event delegate VIClientObj binds to by name.
using System;

namespace VpxClient.Deployment
{
   /// <summary>
   /// The server client version this client serves. DeploymentScout matches the simple type name
   /// "ServerSpecificClientVersion" (so no "Attribute" suffix) and its one string argument.
   /// The assembly attribute is generated from the MSBuild property ClientVersion.
   /// </summary>
   [AttributeUsage(AttributeTargets.Assembly)]
   public sealed class ServerSpecificClientVersion : Attribute
   {
      public ServerSpecificClientVersion(string version) { Version = version; }
      public string Version { get; private set; }
   }

   /// <summary>The patch level of this client; generated from the MSBuild property ClientPatchVersion.</summary>
   [AttributeUsage(AttributeTargets.Assembly)]
   public sealed class ServerSpecificPatchVersion : Attribute
   {
      public ServerSpecificPatchVersion(string version) { Version = version; }
      public string Version { get; private set; }
   }
}

namespace VpxClient.Startup
{
   /// <summary>
   /// How the client reports login progress to the launcher: Status, Successful, InvalidLogin,
   /// Failed, Cancelled, Relogin, Newlogin, DownloadLinkedVc.
   /// </summary>
   public delegate void LoginEventHandler(string message, object[] args);
}
