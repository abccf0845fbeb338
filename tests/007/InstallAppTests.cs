/*
 * Uploads a random package file through the install tool to the device portal helper. It then
 * checks the portal's log of the upload and that the next installed-apps listing contains the
 * package.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class InstallAppTests
    {
        [Fact]
        public void UploadsThePackageFileAndTheNextListingHasIt()
        {
            using (var portal = new DevicePortalStandIn())
            {
                string appx = Path.Combine(portal.Dir, "Northwind.Tracker_2.0.1.0_x86__abcdefghjk.appx");
                byte[] bytes = new byte[5000];
                // Seed 5 makes the 5000 bytes the same on every run. The portal log line is
                // matched against the byte count and the lowercase SHA-256 computed here.
                new Random(5).NextBytes(bytes);
                File.WriteAllBytes(appx, bytes);
                var result = portal.Tool("007_installApp", "installApp.exe", "\"" + appx + "\"");
                Assert.Equal(0, result.Code);
                // The word "installed" must appear exactly once in the tool's output.
                Assert.Single(Regex.Matches(result.Output, "installed"));
                string sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                Assert.Contains("5000 bytes, sha256 " + sha256, portal.Log);
                Assert.Contains("package: Northwind.Tracker_2.0.1.0_x86__abcdefghjk - Northwind.Tracker 2.0.1.0", portal.InstalledApps());
            }
        }

        [Fact]
        public void MissingFileIsAnError()
        {
            // The path is passed unquoted. A missing file must give the error line and a nonzero
            // exit code.
            var result = Run.Mono(Run.Exe("007_installApp", "installApp.exe"), "/nonexistent/x.appx");
            Assert.Contains("Error: Appx file /nonexistent/x.appx does not exist.", result.Output);
            Assert.NotEqual(0, result.Code);
        }
    }
}
