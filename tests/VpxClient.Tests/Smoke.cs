using Xunit;
namespace VpxClient.Tests
{
   public class Smoke
   {
      [Fact]
      public void PortLookupTriesHttpsThenHttp()
      {
         var pairs = VpxClient.Login.PortLookup.GetProtocolPort(null, 8443);
         Assert.Equal("https", pairs[0].Key);
         Assert.Equal("http", pairs[1].Key);
      }
   }
}
