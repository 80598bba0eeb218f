/*
 * Builds one startup line naming the product, process id, version, build and option, plus the user
 * and URL when set, and traces it as CriticalInfo, which the default flags enable.
 */
namespace VirtualInfrastructure.Utils
{
   public class LogHeader
   {
		public string VersionNumber;
		public string ProductName;
		public string BuildNumber;
		public string CompilationOption;
		public string UserName;
		public string Url;

      public void Trace()
      {
         string title =
				"Log for " + ProductName + ", " +
				"pid=" + System.Diagnostics.Process.GetCurrentProcess().Id + ", " +
				"version=" + VersionNumber + ", " +
				"build=build-" + BuildNumber + ", " +
				"option=" + CompilationOption + 
				(UserName != null ? ", user=" + UserName : "" ) +
				(Url != null ? ", url = " + Url: "");

			Log.Trace(title, "startup", Log.TraceType.CriticalInfo);
		}
   }
}
