// Tests of the 018 snap-in: run in the MMC host stand-in (stubs/MmcHost) on a GPO folder made here, and its
// licence parsing in this process.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Privoria.ManagementConsole.SecRMM;
using Xunit;

namespace Tests.SnapIn
{
    public class SnapInTests
    {
        /// <summary>
        /// Makes a fresh temp folder holding secRMMGPO.xml, whose single Application has a
        /// Properties child named by side (Computer or User) that wraps the raw Reg elements given.
        /// It returns the folder so the host can be pointed at it and the same file read back
        /// afterwards.
        /// </summary>
        static string Gpo(string side, string regs)
        {
            string dir = Run.TempDir();
            File.WriteAllText(Path.Combine(dir, "secRMMGPO.xml"),
                "<Applications><Application><Properties><" + side + ">" + regs + "</" + side + "></Properties></Application></Applications>");
            return dir;
        }

        static string Host(string gpo, string side, string args)
        {
            // Runs the host under Mono with the quoted snap-in DLL path as the first argument and
            // the test's arguments after it. The GPO folder and side reach the host only through
            // the SECRMM_GPO_PATH and SECRMM_GPO_SIDE environment variables.
            var r = Run.Mono(Path.Combine(Run.Root, "stubs", "MmcHost", "bin", "Debug", "net48", "MmcHost.exe"),
                "\"" + Run.Exe("018_PrivoriaManagementConsoleSecRMM", "PrivoriaManagementConsoleSecRMM.dll") + "\" " + args,
                new Dictionary<string, string> { { "SECRMM_GPO_PATH", gpo }, { "SECRMM_GPO_SIDE", side } });
            // A non-zero exit fails the test with the combined stdout and stderr as the message,
            // so callers only ever get output from successful runs.
            Assert.True(r.Code == 0, r.Output);
            return r.Output;
        }

        /// <summary>
        /// Reparses the file as the host left it and returns the value attribute of the first node
        /// matching xpath, or null when nothing matches. The cast assumes the xpath selects an
        /// element.
        /// </summary>
        static string Stored(string gpo, string xpath) =>
            ((XmlElement)new XmlDocument { InnerXml = File.ReadAllText(Path.Combine(gpo, "secRMMGPO.xml")) }.SelectSingleNode(xpath))?.GetAttribute("value");

        [Fact]
        public void HostListsTheGpoSettings()
        {
            string gpo = Gpo("Computer", "<Reg id='SNMP' value='udp:127.0.0.1:162'/><Reg id='DebugSecRMM' value='1'/><Reg id='AllowRMSFilesOnly' value='1'/>");
            // Splits the output on newlines, trims each line (which also drops carriage returns)
            // and removes blank lines, so the index and Contains checks compare clean lines.
            string[] lines = Host(gpo, "Computer", "--print").Split('\n').Select(l => l.Trim()).Where(l => l.Length != 0).ToArray();
            Assert.Equal("secRMM", lines[0]);
            // Only three Reg elements were written, yet 24 lines must contain " =". Settings
            // missing from the file are therefore still listed, as AllowedUsers shows with nothing
            // after the equals sign.
            Assert.Equal(24, lines.Count(l => l.Contains(" =")));
            Assert.Contains("SNMP = udp:127.0.0.1:162", lines);
            Assert.Contains("AllowedUsers =", lines);
            // Action lines carry a state prefix, and this action is expected to be shown as
            // enabled for this GPO.
            Assert.Contains("[enabled] Send SNMP Test Trap", lines);
        }

        [Theory]
        [InlineData("Computer", "machine=True")]
        [InlineData("User", "machine=False")]
        public void EditWritesTheSideAndNotifiesTheEditor(string side, string notice)
        {
            string gpo = Gpo(side, "<Reg id='SNMP' value='udp:127.0.0.1:162'/>");
            // Runs the Edit action on the LogWriteDetails setting with the new value 1, in its own
            // host process.
            Host(gpo, side, "--run LogWriteDetails Edit 1");
            // The xpath names the side element, so the new Reg must land under the side the host
            // was given.
            Assert.Equal("1", Stored(gpo, "/Applications/Application/Properties/" + side + "/Reg[@id='LogWriteDetails']"));
            // GPOPolicyChanged.log in the GPO folder holds the editor notification. Its whole
            // trimmed content must be machine=True for Computer or machine=False for User,
            // followed by update=True.
            Assert.Equal(notice + " update=True", File.ReadAllText(Path.Combine(gpo, "GPOPolicyChanged.log")).Trim());
            // A second host process reads the file afresh, so the printed value shows the edit was
            // written to disk.
            Assert.Contains("LogWriteDetails = 1", Host(gpo, side, "--print"));
        }

        [Fact]
        public void ToggleStoresTrialMode()
        {
            string gpo = Gpo("Computer", "<Reg id='LicenseType' value='FREEWAREPELSALIO'/>");
            // The action is run with "-" where the edit test gives a setting name. It stores the
            // LicenseType value with a leading "!", and the host's output already lists the new
            // value.
            Assert.Contains("LicenseType = !FREEWAREPELSALIO", Host(gpo, "Computer", "--run - \"Toggle Freeware Mode\""));
            // "//Computer" matches the side element at any depth, so this reads the value as
            // written to the file rather than as printed.
            Assert.Equal("!FREEWAREPELSALIO", Stored(gpo, "//Computer/Reg[@id='LicenseType']"));
        }

        /// <summary>
        /// Invokes the non-public instance method ParseLicenseInformation by reflection on a new
        /// object, passing the licence text, and returns the object so tests can read the state it
        /// set. If the name or binding flags stop matching, GetMethod returns null and the Invoke
        /// call throws.
        /// </summary>
        static SecRMMLicenseInformation Parsed(string lines)
        {
            var info = new SecRMMLicenseInformation();
            typeof(SecRMMLicenseInformation).GetMethod("ParseLicenseInformation", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(info, new object[] { lines });
            return info;
        }

        [Fact]
        public void LicenceLinesDecideTheFeatures()
        {
            var trial = Parsed("secRMM license mode is Computer\r\nsecRMM license state is Trial\r\nsecRMM freeware license is from Pelsalio\r\n");
            Assert.Equal(SecRMMLicenseInformation.m_enumLicenseState.Trial, trial.LicenseState);
            // A Trial state must not enable all MMC actions, and it must show the freeware
            // warning.
            Assert.False(trial.EnableAllSecRMMMMCActionsBasedOnLicense());
            Assert.True(trial.ShowFreewareWarningDialog());
            // A single line with no line ending is enough to set the state to Invalid.
            Assert.Equal(SecRMMLicenseInformation.m_enumLicenseState.Invalid, Parsed("secRMM license state is Invalid").LicenseState);

            // This copy of the snap-in has no AdminUtils folder beside it.
            var missing = new SecRMMLicenseInformation();
            // Here GetSecRMMLicenseInformation returns null and leaves LicenseState at
            // Uninitialized, the value a new object has before any parsing.
            Assert.Null(missing.GetSecRMMLicenseInformation());
            Assert.Equal(SecRMMLicenseInformation.m_enumLicenseState.Uninitialized, missing.LicenseState);
        }
    }
}
