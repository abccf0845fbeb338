using Xunit;

namespace Tests
{
    public class DeviceInfoTests
    {
        [Fact]
        public void ReportHoldsTheDevicesValues()
        {
            using (var portal = new DevicePortalStandIn())
            {
                string output = portal.Tool("006_deviceinfo", "deviceinfo.exe", "").Output;
                Assert.Contains("ComputerName : LAB-TABLET-7", output);
                Assert.Contains("BatteryRemainingCapacity : 31200", output);
                // Indexed entries print as "name - value", single ones as "name : value".
                Assert.Contains("Adapter0.IpAddress0 - 192.168.40.57", output);
                Assert.Contains("WiFiInterface0.ProfileList0.Name - LabNet-5G", output);
                // from https://127.0.0.1:10443/api/wifi/networks?interface=<GUID>
                Assert.Contains("AvailWiFiNetwork0.SSID - LabNet-5G", output);
            }
        }
    }
}
