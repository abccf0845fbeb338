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
                    server.ConnectToDevice(DevicePortalStandIn.Host, "000000", true);
                    Assert.False(File.Exists(cookieFile));
                    server.ConnectToDevice(DevicePortalStandIn.Host, "4KX9QZ", true);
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
