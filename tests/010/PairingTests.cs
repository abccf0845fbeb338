using System.IO;
using secRMMDevicePortal;
using Xunit;

namespace Tests
{
    public class PairingTests
    {
        [Fact]
        public void PinIsAskedUntilPairedThenCookiesAreKept()
        {
            // The library keeps its cookies in the temp folder of this process.
            string cookieFile = Path.Combine(Path.GetTempPath(), "secRMMSafeSyncWindowsMobile");
            File.Delete(cookieFile);
            try
            {
                using (new DevicePortalStandIn("4KX9QZ"))
                {
                    var server = new secRMMDevicePortalServer();
                    Assert.True(server.IsSecurityPinRequired(DevicePortalStandIn.Host));
                    Assert.Equal("", server.GetInstalledApps());
                    // A wrong PIN answers the portal's refusal (the tools print it); the right one answers nothing.
                    Assert.Contains("(401) Unauthorized", server.ConnectToDevice(DevicePortalStandIn.Host, "000000", true));
                    Assert.False(File.Exists(cookieFile));
                    Assert.Equal("", server.ConnectToDevice(DevicePortalStandIn.Host, "4KX9QZ", true));
                    Assert.Equal(2, File.ReadAllLines(cookieFile).Length);
                    var again = new secRMMDevicePortalServer();
                    Assert.False(again.IsSecurityPinRequired(DevicePortalStandIn.Host));
                    Assert.Contains("Contoso.Notes", again.GetInstalledApps());
                }
            }
            finally { File.Delete(cookieFile); }
        }
    }
}
