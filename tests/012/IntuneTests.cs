/*
 * Runs the Intune command-line program from a copy of its output folder against a local Azure
 * process that answers from tests/012/azure.json. The proxy, HOME, PATH and WMI repository all
 * come from AzureStandIn.Env. The fixture is shared by every test in IntuneTests, so the process
 * and the certificate trust are set up once and any link a test adds must be removed again. Tests
 * pass a command word, its arguments and a trailing 0, then check the exit code and output. Many
 * arguments are the tilde-separated RequireMDMEnrollment value built by Value, whose secret is
 * encrypted once per class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CryptographyDll;
using Xunit;

namespace Tests.P012
{
    // A copy of secRMMMDMIntune's output folder (the program reads files beside itself) and the Azure
    // stand-in with tests/012/azure.json, trusted through cert-sync in a private HOME, as the README runs it.
    public sealed class AzureStandIn : IDisposable
    {
        /// <summary>
        /// Dir holds everything. AppDir is the copied program, Repository is the secRMM namespace
        /// folder of the WMI repository, and Record is the file named in POWERSHELL_RECORD, which a
        /// test reads back as a script's arguments.
        /// </summary>
        public readonly string Dir = Run.TempDir(), AppDir, Repository, Record;
        public readonly Dictionary<string, string> Env;
        readonly Process standIn;

        public AzureStandIn()
        {
            AppDir = Directory.CreateDirectory(Path.Combine(Dir, "app")).FullName;
            // Run.Exe with the file name x only serves to find the output folder. Every file in
            // that folder is copied because the program reads files beside itself.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Run.Exe("012_secRMMMDMIntune", "x"))))
                File.Copy(file, Path.Combine(AppDir, Path.GetFileName(file)));
            Repository = Directory.CreateDirectory(Path.Combine(Dir, "wmi", "root", "CIMV2", "secRMM")).FullName;
            Record = Path.Combine(Dir, "powershell.txt");
            string home = Directory.CreateDirectory(Path.Combine(Dir, "home")).FullName, ca = Path.Combine(Dir, "ca.pem");
            standIn = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" \"{2}\"",
                Run.Exe("stubs/Azure", "AzureStandIn.exe"), Path.Combine(Run.Root, "tests", "012", "azure.json"), ca))
                { UseShellExecute = false, RedirectStandardOutput = true });
            string proxy = "http://127.0.0.1:" + standIn.StandardOutput.ReadLine().Split(' ')[1];
            // cert-sync --user adds ca.pem to the user store under the private HOME, which is the
            // same HOME the program later runs with.
            var sync = new ProcessStartInfo("cert-sync", "--user \"" + ca + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            sync.EnvironmentVariables["HOME"] = home;
            using (var p = Process.Start(sync)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); }
            Env = new Dictionary<string, string> {
                ["HOME"] = home, ["https_proxy"] = proxy, ["http_proxy"] = proxy, ["WMI_REPOSITORY"] = Path.Combine(Dir, "wmi"),
                ["PATH"] = Path.Combine(Run.Root, "stubs", "Azure") + ":" + Environment.GetEnvironmentVariable("PATH"), ["POWERSHELL_RECORD"] = Record };
        }

        public (int Code, string Output) Intune(string args) => Run.Mono(Path.Combine(AppDir, "secRMMMDMIntune.exe"), args, Env);

        public void Dispose()
        {
            // Kill throws if the process has already exited. That exception is ignored so the
            // handle is still disposed.
            try { standIn.Kill(); } catch (Exception) { }
            standIn.Dispose();
        }
    }

    public class IntuneTests : IClassFixture<AzureStandIn>
    {
        readonly AzureStandIn azure;
        /// <summary>
        /// The secret is encrypted once for the class. The user-policy test shows the program
        /// passing it on decrypted as s3cret.
        /// </summary>
        static readonly string Secret = new CryptographyDllWrapper().Encrypt("s3cret");

        public IntuneTests(AzureStandIn azure) { this.azure = azure; }

        // The RequireMDMEnrollment value: ignored~state~source~method~tenant~app~user~encrypted secret~cache folder
        static string Value(string state, string cache = "") =>
            $"\"x~{state}~Intune~AppSecret~tenant1~app1~admin@contoso.test~{Secret}~{cache}\"";

        [Theory]
        [InlineData("INTUNE_TESTCONNECTION")]
        [InlineData("INTUNE_TESTCONNECTION2")]
        public void TestConnectionSignsInAndShowsTheTokenStart(string command)
        {
            // The arguments are method, tenant, app, user, the plain secret and the trailing 0.
            var (code, output) = azure.Intune(command + " AppSecret tenant1 app1 admin@contoso.test s3cret 0");
            Assert.Equal(0, code);
            // Success prints one line and then the first ten characters of the token followed by
            // "...".
            Assert.Matches(@"IntuneGraphApi.TestIntuneConnection: succeeded.\nIntune Authentication Token \(first 10 bytes\): [\w-]{10}\.\.\.", output);
        }

        [Theory]
        [InlineData("INTUNE_TESTCONNECTION FOO tenant1 app1 admin@contoso.test s3cret 0", "Could not obtain the Azure Intune Connection (Authentication Token) with the Credentials specified.")]
        [InlineData("INTUNE_TESTCONNECTION2 AppSecret tenant1 app1 admin@contoso.test wrong 0", "AADSTS7000215")]
        public void BadCredentialsFailWithTheErrorText(string args, string error)
        {
            var (code, output) = azure.Intune(args);
            Assert.NotEqual(0, code);
            Assert.Contains(error, output);
        }

        [Fact]
        public void GetAllListsTheLinkedDevicesThenTheIntuneDevices()
        {
            var (code, output) = azure.Intune("INTUNE_GETALL " + Value("Enrolled") + " 0");
            Assert.Equal(0, code);
            // GETALL prints the linked devices, then a marker line, then the Intune devices, and
            // the marker must appear exactly once.
            string[] parts = output.Split(new[] { "//===Intune Data===" }, StringSplitOptions.None);
            Assert.Equal(2, parts.Length);
            // [^}]* keeps each match inside one JSON object, so the id and the serial belong to
            // the same device. aad-3 has no linked serial and shows null.
            Assert.Matches("\"id\":\"aad-1\"[^}]*\"secRMMSerialNumber\":\"SER1\"", parts[0]);
            Assert.Matches("\"id\":\"aad-3\"[^}]*\"secRMMSerialNumber\":null", parts[0]);
            Assert.Contains("\"id\":\"md-2\"", parts[1]);
        }

        [Theory]
        [InlineData("SER1", "Enrolled", 0, "Intune MDM Name: Phone1(md-1), IMEI: 350000000000001, User: Ann Lee(ann@contoso.test), Type: iPhone, Compliant: compliant")]
        [InlineData("SER2", "Compliant", 255, "Compliant: false ERROR: SerialNumber: SER2 Mobile device is MDM enrolled but not compliant.")]
        [InlineData("NOPE", "Enrolled", 255, "ERROR: SerialNumber: NOPE Mobile device is not MDM enrolled.")]
        public void GetDevice2AsksIntuneBySerialNumber(string serial, string state, int expectedCode, string expected)
        {
            // The state Compliant also requires compliance. SER2 is enrolled but not compliant, so
            // the exit code is 255. An unknown serial fails as not enrolled.
            var (code, output) = azure.Intune($"INTUNE_GETDEVICE2 {serial} {Value(state)} 0");
            Assert.Equal(expectedCode, code);
            Assert.Contains(expected, output);
        }

        [Fact]
        public void AddLinkAndDelLinkSignInWithSecRMMsSettings()
        {
            // ADDLINK, DELLINK and the bare GETALL get no setting value on the command line. The
            // setting is written to secRMMProperties.xml in the repository as nine
            // newline-separated parts, with Dir as the cache folder.
            File.WriteAllText(Path.Combine(azure.Repository, "secRMMProperties.xml"), "<Instances><Instance><P N=\"RequireMDMEnrollment\">" +
                string.Join("\n", "x", "Enrolled", "Intune", "AppSecret", "tenant1", "app1", "admin@contoso.test", Secret, azure.Dir + "/") + "</P></Instance></Instances>");
            // Links serial SER3 to aad-3, and the next GETALL shows the link. DELLINK then prints
            // NoContent with exit code 0, and aad-3 goes back to null, so the shared fixture ends
            // unchanged.
            Assert.Contains("\"secRMMserialnumber\":\"SER3\"", azure.Intune("INTUNE_ADDLINK SER3 aad-3 0").Output);
            Assert.Matches("\"id\":\"aad-3\"[^}]*\"secRMMSerialNumber\":\"SER3\"", azure.Intune("INTUNE_GETALL 0").Output);
            Assert.Equal((0, "NoContent\n"), azure.Intune("INTUNE_DELLINK aad-3 0"));
            Assert.Matches("\"id\":\"aad-3\"[^}]*\"secRMMSerialNumber\":null", azure.Intune("INTUNE_GETALL 0").Output);
        }

        [Fact]
        public void GetUserPolicyStartsTheScriptWithTheUserAndSecret()
        {
            // The user policy reads tenant, client and encrypted secret from
            // ConnectionCredentials.json beside the program. An empty script file is written next
            // to it.
            File.WriteAllText(Path.Combine(azure.AppDir, "ConnectionCredentials.json"),
                "{\"AzureTenantId\":\"tenant1\",\"AzureClientId\":\"app1\",\"AzureApplicationSecret\":\"" + Secret + "\"}");
            File.WriteAllText(Path.Combine(azure.AppDir, "secRMMIntuneUserConfiguration.ps1"), "");
            string user = "S-1-5-21-1111111111-2222222222-1001~ann@contoso.test";
            Assert.Equal(0, azure.Intune("INTUNE_GETUSERPOLICY " + user + " 0").Code);
            // The record can appear after the program returns. The loop polls up to 5 seconds (50
            // × 100 ms), then waits 200 ms more so that the file is complete.
            for (int i = 0; i < 50 && !File.Exists(azure.Record); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            string[] args = File.ReadAllLines(azure.Record);
            Assert.Equal(new[] { "-NoProfile", "-ExecutionPolicy", "unrestricted", "-file" }, args.Take(4));
            Assert.EndsWith("secRMMIntuneUserConfiguration.ps1", args[4]);
            // After -file and the script path come the user string and the decrypted secret.
            Assert.Equal(new[] { user, "s3cret" }, args.Skip(5));
        }

        [Theory]
        [InlineData("SER1", 0, "SCCM MDM Name: PC1(aad-1)")]
        [InlineData("SER0", 255, "ERROR: Mobile device is MDM enrolled but not compliant.")]
        public void SccmGetDeviceAnswersFromTheCacheFile(string serial, int expectedCode, string expected)
        {
            string cache = Run.TempDir();
            // Each cache line is name~id~serial~flag. With state Compliant, SER1 (flag 1) passes
            // with exit 0 and SER0 (flag 0) fails with exit 255.
            File.WriteAllText(Path.Combine(cache, "secRMMCacheSCCM.txt"), "PC1~aad-1~SER1~1\nPC0~aad-0~SER0~0\n");
            // The setting selects SCCM with empty Intune fields, and the last part is the cache
            // folder with a trailing slash.
            var (code, output) = azure.Intune($"SCCM_GETDEVICE {serial} \"x~Compliant~SCCM~~~~~~{cache}/\" 0");
            Assert.Equal(expectedCode, code);
            Assert.Contains(expected, output);
        }

        [Theory]
        [InlineData("SER1", "Enrolled", 0, "Intune MDM Name: Phone1(aad-1), IMEI: 350000000000001, UserId: u-1, Type: iPhone, Compliant: compliant")]
        [InlineData("SER2", "Compliant", 255, "ERROR: SerialNumber: SER2 Mobile device is MDM enrolled but not compliant.")]
        public void GetDeviceAnswersFromFreshCacheFilesOfGetAll(string serial, string state, int expectedCode, string expected)
        {
            // The cache files hold what INTUNE_GETALL printed, split at its marker line, as a refresh saves them.
            string cache = Run.TempDir();
            // Fresh GETALL output is split at the marker. The linked-device part becomes
            // secRMMCacheIntune.txt and the Intune part becomes secRMMCacheIntune2.txt.
            string[] parts = azure.Intune("INTUNE_GETALL " + Value("Enrolled") + " 0").Output.Split(new[] { "//===Intune Data===" }, StringSplitOptions.None);
            File.WriteAllText(Path.Combine(cache, "secRMMCacheIntune.txt"), parts[0]);
            File.WriteAllText(Path.Combine(cache, "secRMMCacheIntune2.txt"), parts[1]);
            // The last part of the value points INTUNE_GETDEVICE at these files. The expected text
            // names id aad-1 and a UserId, where GETDEVICE2 names md-1 and the user's name.
            var (code, output) = azure.Intune($"INTUNE_GETDEVICE {serial} {Value(state, cache + "/")} 0");
            Assert.Equal(expectedCode, code);
            Assert.Contains(expected, output);
        }
    }
}
