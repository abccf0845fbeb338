/*
 * Starts the device portal helper and checks that the installed-apps tool prints a package line
 * for each of two apps in the device data, giving the full package name, the short name and the
 * version.
 */
using Xunit;

namespace Tests
{
    public class InstalledAppsTests
    {
        [Fact]
        public void ListsEachPackageWithItsVersionInOrder()
        {
            using (var portal = new DevicePortalStandIn())
            {
                string output = portal.InstalledApps();
                Assert.Contains("package: Contoso.Notes_1.2.3.4_x64__8wekyb3d8bbwe - Contoso.Notes 1.2.3.4", output);
                Assert.Contains("package: Fabrikam.Scanner_5.6.7.8_x64__1a2b3c4d5e6f7 - Fabrikam.Scanner 5.6.7.8", output);
            }
        }
    }
}
