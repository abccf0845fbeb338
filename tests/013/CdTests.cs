// 013 secRMMSafeCopy's CD jobs, in this process as the program runs them: a CD drive E: of the WMI repository (its
// disc the folder E: in the working folder), the CD tool stand-ins in UserUtils\CdDvdBluray\ and powershell.exe on
// PATH, the SafeCopy provider's CD requests.
extern alias SafeCopy013;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SafeCopy013::secRMMSafeCopy;
using Xunit;

namespace Tests.SafeCopy013
{
    /// <summary>
    /// Each test gets its own repository and source folders. The constructor changes state for the
    /// whole process (current directory, PATH, WMI_REPOSITORY and folders under the test base
    /// directory), and Dispose restores or deletes all of it. Tests that depend on that state must
    /// therefore not run alongside these.
    /// </summary>
    public class CdTests : IDisposable
    {
        /// <summary>
        /// This is the folder the test assembly runs from. The UserUtils tools and the folder named
        /// E: are created here and found through the current directory, which the constructor sets
        /// to this folder.
        /// </summary>
        static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The current directory and PATH are captured at construction so Dispose can restore them.
        /// </summary>
        readonly string m_repo = Run.TempDir(), m_source = Run.TempDir(), m_oldDir = Environment.CurrentDirectory, m_oldPath = Environment.GetEnvironmentVariable("PATH");

        public CdTests()
        {
            // Tool files from the program's build output are copied next to the test assembly,
            // overwriting older copies, with an OutputErrorDebugFiles folder beside them.
            string tools = Path.Combine(Run.Root, "013_secRMMSafeCopy", "bin", "Debug", "net48", "UserUtils", "CdDvdBluray");
            string target = Path.Combine(Base, "UserUtils", "CdDvdBluray");
            Directory.CreateDirectory(Path.Combine(target, "OutputErrorDebugFiles"));
            foreach (string file in Directory.GetFiles(tools)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            // Because the current directory is set to Base, the relative path E: resolves to this
            // folder, which serves as the disc's contents.
            Directory.CreateDirectory(Path.Combine(Base, "E:"));
            Environment.CurrentDirectory = Base;
            // Puts the CdTools build folder first, using the ':' separator, so tools started by
            // name are found there.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Run.Root, "stubs", "CdTools", "bin", "Debug", "net48") + ":" + m_oldPath);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", m_repo);
            string cimv2 = Path.Combine(m_repo, "root", "CIMV2");
            Directory.CreateDirectory(Path.Combine(cimv2, "secRMMSafeCopyWMIProvider"));
            // The SafeCopy settings list E: as a device with no allowed users. Win32_LogicalDisk
            // describes E: as a CD-ROM disc with an empty serial number.
            File.WriteAllText(Path.Combine(cimv2, "secRMMSafeCopyWMIProvider", "Default.xml"), "<SafeCopy><AllowedUsers></AllowedUsers><Devices>E:</Devices></SafeCopy>");
            File.WriteAllText(Path.Combine(cimv2, "Win32_LogicalDisk.xml"), "<Instances><Instance><P N=\"DeviceID\">E:</P><P N=\"Description\">CD-ROM Disc</P><P N=\"VolumeSerialNumber\"/></Instance></Instances>");
            // 2 × 1024 × 1024 + 4096 = 2101248 bytes free, the SpaceFree value the CD information
            // test expects.
            Drive(2 * 1024 * 1024 + 4096);
            File.WriteAllText(Path.Combine(m_source, "report.txt"), "secret report");
        }

        public void Dispose()
        {
            // Form1's flag and CdDvd's mapping are static and outlive the instance. They are reset
            // here so the next test does not inherit the provider setting or old mappings.
            Environment.CurrentDirectory = m_oldDir;
            Environment.SetEnvironmentVariable("PATH", m_oldPath);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            Environment.SetEnvironmentVariable("SECRMM_CD_PASSWORD", null);
            Form1.m_boolCDInfoUseSYSTEMAccount = false;
            CdDvd.m_DictionaryEncryptedDataVhdToCdMapping.Clear();
            foreach (string dir in new[] { m_repo, m_source, Path.Combine(Base, "UserUtils"), Path.Combine(Base, "E:"), Path.Combine(Base, "Z:") })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // The CD drive E: with a blank disc of this much free space.
        void Drive(long spaceFree) => File.WriteAllText(Path.Combine(m_repo, "root", "CIMV2", "Win32_CDROMDrive.xml"),
            "<Instances><Instance><P N=\"Drive\">E:</P><P N=\"MediaLoaded\" T=\"boolean\">true</P><P N=\"CurrentMediaStatus\">IMAPI_FORMAT2_DATA_MEDIA_STATE_BLANK</P>" +
            "<P N=\"SpaceFree\" T=\"sint64\">" + spaceFree + "</P><P N=\"SpaceTotal\" T=\"sint64\">" + spaceFree + "</P></Instance></Instances>");

        /// <summary>
        /// Builds a tree with a drive node under a "Removable Media" root. The tag's path is drive
        /// plus a backslash and its device id is the drive. Both node and tag are handed back so
        /// callers can pass them by ref.
        /// </summary>
        static TreeNode CdNode(string drive, out structTreeNodeTag tag)
        {
            var tree = new TreeView();
            TreeNode node = tree.Nodes.Add("Removable Media").Nodes.Add(drive);
            node.Tag = tag = new structTreeNodeTag(drive + "\\", "", false, true) { m_stringDeviceId = drive };
            return node;
        }

        // Runs the action in a window's message loop; answers each message box, returning their texts.
        static List<string> WithMessageBoxes(Action action)
        {
            Run.WindowsFormsThread();
            var messages = new List<string>();
            // The form supplies a message loop. The action runs once when the form is shown, and
            // the form then closes even if the action throws, which ends Application.Run.
            var form = new Form { ShowInTaskbar = false };
            var timer = new Timer { Interval = 100 };
            // Forms with a private msgbox_text field are taken to be message boxes; each one's
            // text is recorded and the box is closed. As a Windows Forms timer it ticks on this
            // thread, so it only runs while the action is inside a modal loop such as a message
            // box.
            timer.Tick += (s, e) =>
            {
                foreach (Form other in Application.OpenForms.Cast<Form>().Where(f => f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance) != null).ToList())
                {
                    messages.Add((string)other.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(other));
                    other.Close();
                }
            };
            form.Shown += (s, e) => { timer.Start(); try { action(); } finally { form.Close(); } };
            Application.Run(form);
            timer.Dispose();
            return messages;
        }

        /// <summary>
        /// Reads a private instance field by name. It throws if the type has no such field.
        /// </summary>
        static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        [Fact]
        public void WizardPage1ChecksPasswordFolderAndSpace()
        {
            TreeNode node = CdNode("E:", out structTreeNodeTag tag);
            var page = new EncryptCdPage1(ref node, ref tag, null);
            page.Load();
            // Seven characters fail the minimum-length check.
            Field<TextBox>(page, "textBoxPassword").Text = "abcdefg";
            Assert.False(page.PageValid);
            Assert.Equal("Please specify a password that is at least 8 characters.", page.ValidationMessage);

            Field<TextBox>(page, "textBoxPassword").Text = "abcdefgh";
            // A valid password with an empty folder fails next.
            Field<TextBox>(page, "textBoxFolderWithFiles").Text = Run.TempDir();
            Assert.False(page.PageValid);
            Assert.Equal("ERROR: Folder " + Field<TextBox>(page, "textBoxFolderWithFiles").Text + " is empty.", page.ValidationMessage);

            Field<TextBox>(page, "textBoxFolderWithFiles").Text = m_source;
            // Adding 8192 bytes makes the required size exceed the available space. The message
            // gives both values in bytes and in KB.
            File.WriteAllBytes(Path.Combine(m_source, "big.bin"), new byte[8192]);
            Assert.False(page.PageValid);
            Assert.Contains("Required=4,109 (4.01 KB), Available=4,096 (4.00 KB)", page.ValidationMessage);
            // 1536 / 1024 = 1.5, shown with two decimals as 1.50 KB.
            Assert.Equal("1.50 KB", EncryptCdPage2.FormatSize(1536));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CdInformationFromGetCdInfoAsTheUserOrThroughTheProvider(bool throughProvider)
        {
            // The same answers are expected whether the CD information is read as this user or
            // requested through the provider.
            Form1.m_boolCDInfoUseSYSTEMAccount = throughProvider;
            TreeNode node = CdNode("E:", out structTreeNodeTag tag);
            Assert.NotNull(CdDvd.GetCdDvdProperties(ref tag, false));
            Assert.True(CdDvd.IsMediaLoaded(node));
            // 2101248 is the SpaceFree value written by Drive in the constructor.
            Assert.Equal("2101248", Form1.GetCdDvdDataForGui(node, tag).m_stringSpaceFree);

            // F: is not in the repository, so it has neither properties nor loaded media.
            TreeNode other = CdNode("F:", out structTreeNodeTag otherTag);
            Assert.Null(CdDvd.GetCdDvdProperties(ref otherTag, false));
            Assert.False(CdDvd.IsMediaLoaded(other));
        }

        [Fact]
        public void UnlockAddsTheUnlockedDataUnderTheVhdCancelChangesNothingUnmountRemovesIt()
        {
            // 700 MiB of free space leaves room for the encrypted data.
            Drive(700 * 1024 * 1024);
            string output = CdDvd.GetUserCdDvdBlurayOutputErrorDebugDirectory();
            // An empty return means the encrypted CD was created. The output folder is passed
            // without its trailing backslash.
            Assert.Equal("", new secRMMWMIProxy(null).CreateCd("E:", "Passw0rd!26", m_source, "1", "0", "user", output.TrimEnd('\\'), Path.GetTempPath(), 0));
            TreeNode node = CdNode("E:", out structTreeNodeTag tag);
            // The encrypted file's node is added by hand so the unlock has a node to put the
            // unlocked data under.
            TreeNode vhd = node.Nodes.Add(CdDvd.m_stringCdDvdEncryptedFileName);
            CdDvd.GetCdDvdProperties(ref tag, false);

            // With the password answer set to Cancel, the unlock must show no message and leave
            // the mapping and the node unchanged.
            Environment.SetEnvironmentVariable("SECRMM_CD_PASSWORD", "Cancel");
            Assert.Empty(WithMessageBoxes(() => CdDvd.UnlockEncryptedCd(node, ref tag)));
            Assert.Empty(CdDvd.m_DictionaryEncryptedDataVhdToCdMapping);
            Assert.Equal(0, vhd.Nodes.Count);

            Environment.SetEnvironmentVariable("SECRMM_CD_PASSWORD", "Passw0rd!26");
            Assert.Empty(WithMessageBoxes(() => CdDvd.UnlockEncryptedCd(node, ref tag)));
            // Looks up the mount folder for E:. It must hold the source file's text, and the node
            // below the encrypted file names it.
            string mount = CdDvd.GetUnlockedEncryptedDataVhdAssociatedMountOrAccessPoint("E:");
            Assert.Equal("secret report", File.ReadAllText(Path.Combine(mount, "report.txt")));
            Assert.Equal(mount + " encrypted data on Cd E:", vhd.Nodes.Cast<TreeNode>().Single().Text);

            // Unmounting must clear the mapping and remove the mount folder without any message
            // box.
            Assert.Empty(WithMessageBoxes(() => CdDvd.UnmountCd(node, tag, 0, 0)));
            Assert.Empty(CdDvd.m_DictionaryEncryptedDataVhdToCdMapping);
            Assert.False(Directory.Exists(mount));
        }

        [Fact]
        public void TheWizardOnACdNodeOfTheRepositoryBurnsTheDiscAndWritesTheReport()
        {
            Drive(700 * 1024 * 1024);
            Run.WindowsFormsThread();
            var form = new Form1();
            var messages = new List<string>();
            string[] reports = null, tree = null;
            // step moves forward one stage per tick: 0 opens the wizard from the CD node, 1 fills
            // page one, 2 passes page two, 3 reads the reports and clicks Finish, and 4 reads the
            // tree and closes everything. Each click goes through BeginInvoke so it runs after the
            // tick returns, which lets the timer keep ticking while the wizard is open.
            int step = 0;
            // After 60 seconds the last branch closes everything whatever the step, so a stuck
            // wizard fails the asserts instead of hanging.
            var started = DateTime.Now;
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance) != null).ToList())
                {
                    messages.Add(Field<string>(box, "msgbox_text"));
                    box.Close();
                }
                WizardHost wizard = Application.OpenForms.OfType<WizardHost>().FirstOrDefault();
                Button Button(string name) => Field<Button>(wizard, name);
                if (step == 0 && form.Visible && form.treeView2.Nodes.Count > 0)
                {
                    TreeNode cd = form.treeView2.Nodes[0].Nodes.Cast<TreeNode>().Single();
                    Assert.True(CdDvd.IsTreeNodeACd(cd));
                    // Sets the private node the context menu acts on, as a right-click would,
                    // before the menu item is clicked.
                    typeof(Form1).GetField("m_TreeNodeOfContextMenu", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, cd);
                    step = 1;
                    form.BeginInvoke((Action)(() => form.contextMenuStrip1.Items.Find("toolStripMenuItemCreateEncryptedCd", false)[0].PerformClick()));
                }
                else if (step == 1 && wizard != null && wizard.Pages[0].Content.Parent != null)
                {
                    Field<TextBox>(wizard.Pages[0], "textBoxPassword").Text = "Passw0rd!26";
                    Field<TextBox>(wizard.Pages[0], "textBoxFolderWithFiles").Text = m_source;
                    step = 2;
                    wizard.BeginInvoke((Action)(() => Button("buttonNext").PerformClick()));
                }
                else if (step == 2 && wizard != null && wizard.Pages[1].Content.Parent != null)
                {
                    step = 3;
                    wizard.BeginInvoke((Action)(() => Button("buttonNext").PerformClick()));
                }
                else if (step == 3 && wizard != null && Button("buttonFinish").Enabled)
                {
                    // The CreateCd_*.rpt reports are read once Finish is enabled, before it is
                    // clicked.
                    reports = Directory.GetFiles(CdDvd.GetUserCdDvdBlurayOutputErrorDebugDirectory(), "CreateCd_*.rpt").Select(f => File.ReadAllText(f)).ToArray();
                    step = 4;
                    wizard.BeginInvoke((Action)(() => Button("buttonFinish").PerformClick()));
                }
                else if ((step == 4 && wizard == null) || DateTime.Now - started > TimeSpan.FromSeconds(60))
                {
                    // Collects the child node texts of the CD node. Only the encrypted file is
                    // expected there.
                    tree = form.treeView2.Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                    wizard?.Close();
                    form.Close();
                }
            };
            timer.Start();
            Application.Run(form);
            timer.Dispose();

            // No message box may appear during the whole run, and exactly one report must exist,
            // mentioning both the folder copy and the end of CreateCd.ps1.
            Assert.Empty(messages);
            Assert.Contains("Copying folder:", Assert.Single(reports));
            Assert.Contains("CreateCd.ps1 ended.", reports[0]);
            Assert.Equal(new[] { CdDvd.m_stringCdDvdEncryptedFileName }, tree);
        }
    }
}
