/*
 * Runs the deviceinfo tool against a DevicePortalStandIn and checks its printed report: without a
 * PIN, the report must hold the device's name, battery, adapter and Wi-Fi values; with a PIN
 * required, a wrong PIN typed at a terminal must print the 401 refusal and end with a nonzero exit
 * code.
 */
using System.Diagnostics;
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
                Assert.Contains("Adapter0.IpAddress0 - 192.168.40.57", output);
                Assert.Contains("WiFiInterface0.ProfileList0.Name - LabNet-5G", output);
                // from https://127.0.0.1:10443/api/wifi/networks?interface=<GUID>
                Assert.Contains("AvailWiFiNetwork0.SSID - LabNet-5G", output);
            }
        }

        [Fact]
        public void WrongPinOnATerminalIsShownAsAnError()
        {
            using (var portal = new DevicePortalStandIn("4KX9QZ"))
            {
                // script -qec gives mono a terminal (its typescript goes to /dev/null) so the tool
                // prompts, and -e makes ExitCode the tool's own.
                var psi = new ProcessStartInfo("script", "-qec \"mono '" + Run.Exe("006_deviceinfo", "deviceinfo.exe") + "'\" /dev/null")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
                psi.EnvironmentVariables["TMPDIR"] = portal.Dir;
                using (var p = Process.Start(psi))
                {
                    // 000000 is not the portal's PIN 4KX9QZ; N follows on the next line.
                    p.StandardInput.Write("000000\nN\n");
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    Assert.Contains("(401) Unauthorized", output);
                    Assert.NotEqual(0, p.ExitCode);
                }
            }
        }
    }
}
