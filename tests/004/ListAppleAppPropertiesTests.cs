/*
 * Builds a minimal .ipa zip holding Payload/X.app/Info.plist and checks that the program prints
 * one line with the bundle identifier and the version. It also checks the error lines for a
 * missing file and for no argument.
 */
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Tests.ListAppleAppProperties
{
    public class ListAppleAppPropertiesTests
    {
        static readonly string Exe = Run.Exe("004_ListAppleAppProperties", "ListAppleAppProperties.exe");

        [Fact]
        public void PrintsBundleIdentifierAndVersionOfAnIpa()
        {
            string ipa = Path.Combine(Run.TempDir(), "app.ipa");
            // The plist uses CRLF line breaks, with each string value on the line after its key.
            using (var zip = ZipFile.Open(ipa, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("Payload/X.app/Info.plist").Open()))
                w.Write("<plist><dict>\r\n<key>CFBundleIdentifier</key>\r\n<string>com.example.x</string>\r\n" +
                        "<key>CFBundleVersion</key>\r\n<string>4.2.1</string>\r\n</dict></plist>\r\n");

            Assert.Equal("package: name='com.example.x' versionName='4.2.1'", Run.Mono(Exe, "\"" + ipa + "\"").Output.Trim());
        }

        [Fact]
        public void MissingFileOrArgumentIsAnError()
        {
            string missing = Path.Combine(Run.TempDir(), "none.ipa");
            Assert.Equal("Error: File " + missing + " does not exist.", Run.Mono(Exe, "\"" + missing + "\"").Output.Trim());
            // An empty argument string means no path at all, which gives a different error from a
            // path that does not exist.
            Assert.Equal("Error: ipa file not passed in.", Run.Mono(Exe, "").Output.Trim());
        }
    }
}
