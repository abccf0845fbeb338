/*
 * Writes minimal package zips with a single manifest entry and checks the package line the
 * property program prints. For an .appx the name joins Identity Name, Version and
 * ProcessorArchitecture and adds a display name. For a bundle the name is the Identity Name alone.
 */
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Tests.ListWindowsAppProperties
{
    public class ListWindowsAppPropertiesTests
    {
        static readonly string Exe = Run.Exe("008_ListWindowsAppProperties", "ListWindowsAppProperties.exe");

        /// <summary>
        /// Creates a zip with the given file name in a fresh folder, writes one entry holding the
        /// XML text, and returns the zip's path.
        /// </summary>
        static string Zip(string name, string entry, string xml)
        {
            string file = Path.Combine(Run.TempDir(), name);
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(xml);
            return file;
        }

        [Fact]
        public void PrintsThePackageLineOfAnAppxAndOfABundle()
        {
            string appx = Zip("app.appx", "AppxManifest.xml",
                "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\">" +
                "<Identity Name=\"Contoso.App\" Version=\"1.2.3.4\" ProcessorArchitecture=\"x64\" />" +
                "<Properties><DisplayName>Contoso App</DisplayName></Properties></Package>");
            // The name follows the pattern Name_Version_Architecture__ with an empty last part,
            // and displayName comes from Properties/DisplayName.
            Assert.Equal("package: name='Contoso.App_1.2.3.4_x64__' versionName='1.2.3.4' displayName='Contoso App'",
                Run.Mono(Exe, "\"" + appx + "\"").Output.Trim());

            // The bundle manifest is stored under AppxMetadata, and the printed line has no
            // displayName.
            string bundle = Zip("app.appxbundle", "AppxMetadata/AppxBundleManifest.xml",
                "<Bundle><Identity Name=\"Contoso.Bundle\" Version=\"5.6.7.8\" /></Bundle>");
            Assert.Equal("package: name='Contoso.Bundle' versionName='5.6.7.8'", Run.Mono(Exe, "\"" + bundle + "\"").Output.Trim());
        }

        [Fact]
        public void IdentityWithoutArchitecturePrintsNothing()
        {
            // This manifest has a DisplayName but no ProcessorArchitecture and no namespace, and
            // the output must be empty.
            string appx = Zip("app.appx", "AppxManifest.xml",
                "<Package><Identity Name=\"A\" Version=\"1.0.0.0\" /><Properties><DisplayName>A</DisplayName></Properties></Package>");
            Assert.Equal("", Run.Mono(Exe, "\"" + appx + "\"").Output.Trim());
        }

        [Fact]
        public void NoArgumentIsAnError()
        {
            // An empty argument string gives the "not passed in" error.
            Assert.Equal("Error: appx file not passed in.", Run.Mono(Exe, "").Output.Trim());
        }
    }
}
