/*
 * Runs the built uninstallApp program through Mono against a local device portal object and reads
 * back that object's package list and request log. The tests check three things: which package a
 * name prefix removes, that a required PIN with redirected output stops the run before any delete,
 * and that a blank name fails with a message and a nonzero exit code.
 */
using Xunit;

namespace Tests
{
    public class UninstallAppTests
    {
        [Fact]
        public void RemovesOnlyThePackagesStartingWithThePrefix()
        {
            using (var portal = new DevicePortalStandIn())
            {
                // The name comes padded with spaces and in mixed case, yet the matching package is
                // gone afterwards, so the program trims the name and matches it regardless of
                // case.
                Assert.Equal(0, portal.Tool("015_uninstallApp", "uninstallApp.exe", "uninstall \"  fabrikam.SCANNER \"").Code);
                string output = portal.InstalledApps();
                Assert.DoesNotContain("Fabrikam.Scanner", output);
                Assert.Contains("Contoso.Notes_1.2.3.4_x64__8wekyb3d8bbwe", output);
                // the delete goes to the host that listed the packages
                Assert.Contains("DELETE http://127.0.0.1:10080/api/app/packagemanager/package", portal.Log);
            }
        }

        [Fact]
        public void PinThatCannotBeAskedForIsAnError()
        {
            using (var portal = new DevicePortalStandIn("4KX9QZ"))
            {
                // output redirected: no prompt, so nothing is uninstalled
                var result = portal.Tool("015_uninstallApp", "uninstallApp.exe", "fabrikam");
                Assert.Contains("security PIN", result.Output);
                Assert.NotEqual(0, result.Code);
                Assert.DoesNotContain("DELETE", portal.Log);
            }
        }

        [Fact]
        public void BlankNameIsAnError()
        {
            // The quoted single space reaches the program as one blank argument rather than as no
            // argument at all.
            var result = Run.Mono(Run.Exe("015_uninstallApp", "uninstallApp.exe"), "\" \"");
            Assert.Contains("Error: You must pass in the appx PackageFullName.", result.Output);
            Assert.NotEqual(0, result.Code);
        }
    }
}
