// 013 secRMMSafeCopy on removable media, run in this process under Xvfb as Program.Main runs Form1: a phone is a
// device folder of the WMI repository (WPD SDK stand-in), a USB drive E: a Win32_LogicalDisk with its associators.
// The window's menu handlers and copy window run as a click runs them; the tests answer their dialogs.
extern alias SafeCopy013;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SafeCopy013::secRMMSafeCopy;
using Xunit;

namespace Tests.SafeCopy013
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets fresh repository and local
    /// folders; WMI_REPOSITORY is process-wide, set by the constructor and cleared by Dispose.
    /// </summary>
    public class SafeCopyRemovableMediaTests : IDisposable
    {
        /// <summary>
        /// Written into XML files, so &amp;amp; reads as &amp; once parsed: the browse test's
        /// expected reason shows the other phone's id with a plain &amp;.
        /// </summary>
        const string PhoneId = @"\\?\usb#vid_05ac&amp;pid_12a8#R58M001";
        /// <summary>
        /// m_repo holds the WMI repository and the phones' contents; m_local is the one folder
        /// listed in AllowedDirectories.
        /// </summary>
        readonly string m_repo = Run.TempDir(), m_local = Run.TempDir();
        string Storage => Path.Combine(m_repo, "root/CIMV2/Win32ext_WPD/My Phone/Internal Storage");
        /// <summary>
        /// Filled by Answer in the order dialogs were met; tests compare it whole or search it.
        /// </summary>
        readonly List<string> m_seen = new List<string>();

        /// <summary>
        /// Two phones under Win32ext_WPD, a logical disk E: and the policy; My Phone's serial
        /// R58M001 and E:'s volume serial 1A2B are in AllowedSerialNumbers, Other Phone's X9 is
        /// not.
        /// </summary>
        public SafeCopyRemovableMediaTests()
        {
            string cimv2 = Path.Combine(m_repo, "root/CIMV2");
            Directory.CreateDirectory(Path.Combine(Storage, "DCIM"));
            Directory.CreateDirectory(Path.Combine(cimv2, "Win32ext_WPD/Other Phone/Internal Storage"));
            Directory.CreateDirectory(Path.Combine(cimv2, "secRMMSafeCopyWMIProvider"));
            // (AllowedDirectories ends in a ';', as a policy's list may)
            File.WriteAllText(Path.Combine(cimv2, "secRMMSafeCopyWMIProvider/Default.xml"), "<SafeCopy><AllowedDirectories>" + m_local + ";</AllowedDirectories><AllowedSerialNumbers>R58M001;1A2B</AllowedSerialNumbers>" +
                "<AllowedFileExtensions>.txt;.jpg</AllowedFileExtensions><Devices>E:;Internal Storage" + PhoneId + ";Internal Storage\\\\?\\usb#vid_04e8&amp;pid_6860#X9</Devices></SafeCopy>");
            File.WriteAllText(Path.Combine(Storage, "../device.xml"), Instance("strId", PhoneId, "strSerialNumber", "R58M001", "strManufacturer", "Apple Inc.",
                "strDisk1Name", "Internal Storage", "Model", "iPhone 15"));
            File.WriteAllText(Path.Combine(cimv2, "Win32ext_WPD/Other Phone/device.xml"), Instance("strId", @"\\?\usb#vid_04e8&amp;pid_6860#X9",
                "strSerialNumber", "X9", "strDisk1Name", "Internal Storage"));
            File.WriteAllText(Path.Combine(cimv2, "Win32_LogicalDisk.xml"), Instance("DeviceID", "E:", "Description", "Removable Disk", "VolumeSerialNumber", "1A2B"));
            // E: links to its partition, the partition to PHYSICALDRIVE1, and that drive to the
            // PnP entity whose Name the tree shows after E: in parentheses.
            File.WriteAllText(Path.Combine(cimv2, "Win32_DiskPartition.xml"), Instance("DeviceID", "Disk #1, Partition #0", "Win32_LogicalDisk", "E:"));
            File.WriteAllText(Path.Combine(cimv2, "Win32_DiskDrive.xml"), Instance("DeviceID", @"\\.\PHYSICALDRIVE1",
                "PNPDeviceID", @"USBSTOR\DISK&amp;VEN_SANDISK&amp;PROD_CRUZER\1A2B&amp;0", "Win32_DiskPartition", "Disk #1, Partition #0"));
            File.WriteAllText(Path.Combine(cimv2, "Win32_PnpEntity.xml"), Instance("Name", "SanDisk Cruzer", "Win32_DiskDrive", @"\\.\PHYSICALDRIVE1"));
            File.WriteAllText(Path.Combine(Storage, "DCIM/a.jpg"), "photo");
            // The browse test expects this file missing from the tree, and the delete test expects
            // it to survive a delete.
            File.WriteAllText(Path.Combine(Storage, "secRMMDeviceTracker.bin"), "tracker");
            // Set only after every file exists, before any window reads the repository.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", m_repo);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            Directory.Delete(m_repo, true);
            Directory.Delete(m_local, true);
        }

        /// <summary>
        /// Builds one instance from name/value pairs: Instance("DeviceID", "E:") gives
        /// &lt;Instances&gt;&lt;Instance&gt;&lt;P
        /// N="DeviceID"&gt;E:&lt;/P&gt;&lt;/Instance&gt;&lt;/Instances&gt;. Values are not escaped,
        /// so callers write &amp;amp; themselves; an odd count drops the last name.
        /// </summary>
        static string Instance(params string[] nameValues) => "<Instances><Instance>" + string.Concat(Enumerable.Range(0, nameValues.Length / 2)
            .Select(i => "<P N=\"" + nameValues[2 * i] + "\">" + nameValues[2 * i + 1] + "</P>")) + "</Instance></Instances>";

        // Runs Form1 and, once it is up, act on it; the dialogs opened meanwhile are answered (message boxes Yes,
        // the new folder's name "Raw", overwrite prompts Skip) and what they showed is kept in m_seen.
        void RunForm1(Action<Form1> act)
        {
            Run.WindowsFormsThread();
            var form = new Form1();
            bool done = false;
            Exception error = null;
            // An exception in the window's handlers (Mono would close the window on it) fails the test.
            System.Threading.ThreadExceptionEventHandler failed = (s, e) => error = error ?? e.Exception;
            Application.ThreadException += failed;
            // Two timers: the dialogs act opens are answered while act (in its own tick) waits for them.
            var start = new Timer { Interval = 100 };
            start.Tick += (s, e) =>
            {
                // Stopped before act runs: act's modal dialogs pump messages, and another tick of
                // this timer would start act again inside the first.
                start.Stop();
                try { act(form); } catch (Exception x) { error = error ?? x; }
                done = true;
            };
            // Started on Shown, so act meets a displayed window.
            form.Shown += (s, e) => start.Start();
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // ToList copies the open forms first, since Answer closes forms while the loop
                // runs.
                foreach (Form other in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    Answer(other);
                // done alone is not enough: the window closes only once every dialog act left open
                // has been answered, which ends Application.Run.
                if (done && Application.OpenForms.Count == 1) form.Close();
            };
            timer.Start();
            // Blocks until the main window closes; both timers tick on this thread, also inside
            // act's modal dialogs.
            Application.Run(form);
            timer.Dispose();
            start.Dispose();
            // Application.ThreadException is static, so the handler is removed before another
            // test's window starts.
            Application.ThreadException -= failed;
            if (error != null) throw new Exception("failed in the window", error);
        }

        void Answer(Form form)
        {
            if (form is FormCopyOperation copy)
            {
                // A copy still running, or whose status ends in "finished.", is left for a later
                // tick, so only its final state is recorded.
                if (copy.labelStatus.Text == "Copying..." || copy.labelStatus.Text.EndsWith("finished.")) return;
                // Backslashes become '/' so Path.GetFileName splits the tree's paths: My
                // Phone\Internal Storage\DCIM\a.txt gives "copy True: a.txt completed". A copy
                // with no rows records "copy False: ".
                m_seen.Add("copy " + copy.m_boolCopyResult + ": " + string.Join(" | ", copy.listView1.Items.Cast<ListViewItem>()
                    .Select(i => Path.GetFileName(i.SubItems[2].Text.Replace('\\', '/')) + " " + i.SubItems[3].Text)));
            }
            else if (form is FormOverwriteExistingFilePrompt) m_seen.Add("overwrite?");
            else if (form is FormProperties properties)
                m_seen.Add(string.Join(";", properties.GetProperties().Rows.Cast<DataRow>().Select(r => r["Name"] + "=" + r["Value"])));
            else if (form.Controls.OfType<TextBox>().Any())
            {
                // The text box is the new folder's name; OK closes the dialog, so the Close below
                // is skipped.
                form.Controls.OfType<TextBox>().First().Text = "Raw";
                form.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
                return;
            }
            else
            {
                // A message box keeps its message in the private msgbox_text field; any other form
                // is recorded by its title.
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                m_seen.Add(text != null ? (string)text.GetValue(form) : form.Text);
                Button yes = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Yes");
                // Yes answers and closes the box; a box without Yes falls through to Close.
                if (yes != null) { yes.PerformClick(); return; }
            }
            // For the overwrite prompt this Close is the Skip the tests expect: the asking copy
            // then reports False with no rows.
            form.Close();
        }

        // The node at these texts below the tree's root, expanding each on the way as a click does.
        static TreeNode Node(TreeView tree, params string[] texts)
        {
            TreeNode node = tree.Nodes[0];
            foreach (string text in texts)
            {
                // Expanding first lets the node add its children, as a click would; only then are
                // they searched.
                node.Expand();
                // "/" stands for the root drive, whose text ends in "(/)".
                node = node.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == text || (text == "/" && n.Text.EndsWith("(/)")));
                // A missing step yields null, which tests use to show that the policy hides a
                // file.
                if (node == null) return null;
            }
            return node;
        }

        // The texts of a local path's nodes below "Drives": the root drive "… (/)", then each folder.
        static string[] Local(string path) => new[] { "/" }.Concat(path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();

        // Runs one of the window's menu commands on the node, as its context menu does.
        static void Menu(Form1 form, TreeNode node, string item)
        {
            // The handlers act on the node the context menu was opened on, kept in this private
            // field, so it must be set before the call.
            typeof(Form1).GetField("m_TreeNodeOfContextMenu", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, node);
            // Calls the private handler item + "_Click" on the UI thread; it returns once the
            // handler and any modal dialog it showed, answered by RunForm1's timer, are done.
            typeof(Form1).GetMethod(item + "_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// Flattens depth-first, each node before its children, prefixing each text with its
        /// ancestors' texts and '/': Removable Media/My Phone/Internal Storage. Only nodes already
        /// added appear, which is why tests expand first.
        /// </summary>
        static string[] Texts(TreeNodeCollection nodes) =>
            nodes.Cast<TreeNode>().SelectMany(n => new[] { n.Text }.Concat(Texts(n.Nodes).Select(t => n.Text + "/" + t))).ToArray();

        [Fact]
        public void BrowseShowsWhatThePolicyAllowsWithoutTheTrackerFile()
        {
            // Filled inside act and asserted after RunForm1 returns, outside the window's
            // handlers.
            string[] tree = null, local = null;
            string reason = null;
            RunForm1(form =>
            {
                // Only the first part of m_local's path is expected here, since nothing else leads
                // to AllowedDirectories.
                local = Node(form.treeView1, "/").Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                Node(form.treeView2, "My Phone", "Internal Storage", "DCIM").Expand();
                tree = Texts(form.treeView2.Nodes);
                // The private populator keeps why a device was left out of the tree.
                object populator = typeof(Form1).GetField("m_TreeNodePopulator", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                reason = (string)populator.GetType().GetProperty("stringNotAuthorizedReason").GetValue(populator);
            });

            // Browsing must open no dialog at all.
            Assert.Empty(m_seen);
            Assert.Equal(new[] { Local(m_local)[1] }, local);    // only the way to AllowedDirectories
            // Other Phone is missing (X9 is not an allowed serial), and so is
            // secRMMDeviceTracker.bin.
            Assert.Equal(new[] { "Removable Media", "Removable Media/E: (SanDisk Cruzer)", "Removable Media/My Phone", "Removable Media/My Phone/Internal Storage",
                "Removable Media/My Phone/Internal Storage/DCIM", "Removable Media/My Phone/Internal Storage/DCIM/a.jpg" }, tree);
            Assert.Equal(@"Device Internal Storage\\?\usb#vid_04e8&pid_6860#X9 is not in AllowedSerialNumbers", reason);
        }

        [Fact]
        public void AllowedInternalIdsEndingInASeparatorLetOnlyTheListedDevice()
        {
            // Replaces the constructor's policy before the window starts: Devices lists only the
            // two phones, so E: is absent, and AllowedInternalIds ends in ';'.
            File.WriteAllText(Path.Combine(m_repo, "root/CIMV2/secRMMSafeCopyWMIProvider/Default.xml"), "<SafeCopy><AllowedInternalIds>vid_05ac&amp;pid_12a8;" +
                "</AllowedInternalIds><Devices>Internal Storage" + PhoneId + ";Internal Storage\\\\?\\usb#vid_04e8&amp;pid_6860#X9</Devices></SafeCopy>");
            string[] tree = null;
            RunForm1(form => tree = form.treeView2.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
            Assert.Equal(new[] { "My Phone" }, tree);
        }

        [Fact]
        public void CopiesToTheDeviceUnlessThePolicyRefusesOrTheOverwriteIsSkipped()
        {
            File.WriteAllText(Path.Combine(m_local, "a.txt"), "new");
            File.WriteAllText(Path.Combine(m_local, "b.exe"), "program");
            RunForm1(form =>
            {
                // A copy from treeView1 goes to treeView2's selected node.
                form.treeView2.SelectedNode = Node(form.treeView2, "My Phone", "Internal Storage", "DCIM");
                Menu(form, Node(form.treeView1, Local(m_local + "/a.txt")), "toolStripMenuItemCopy");
                // Written after the first copy, so the second meets an existing a.txt and the
                // overwrite prompt, which Answer skips.
                File.WriteAllText(Path.Combine(Storage, "DCIM/a.txt"), "old");
                Menu(form, Node(form.treeView1, Local(m_local + "/a.txt")), "toolStripMenuItemCopy");
                // b.exe is not in the tree (AllowedFileExtensions): copied as the Copy menu copies a file.
                Assert.Null(Node(form.treeView1, Local(m_local + "/b.exe")));
                var copy = new ActionCopy(1, form);
                copy.AddFile(Path.Combine(m_local, "b.exe"), 3, false, null);
                // The target is given as the tree's path, with backslashes.
                new FormCopyOperation(copy, @"My Phone\Internal Storage\DCIM", true, false, true, false).ShowDialog(form);
            });

            // Exact order: first copy, the overwrite prompt, the skipped copy with no rows, then
            // the refused b.exe.
            Assert.Equal(new[] { "copy True: a.txt completed", "overwrite?", "copy False: ",
                "copy False: b.exe Blocked by policy: the file type .exe of " + m_local + "/b.exe is not in AllowedFileExtensions (.txt;.jpg)." }, m_seen);
            Assert.Equal("old", File.ReadAllText(Path.Combine(Storage, "DCIM/a.txt")));
            Assert.False(File.Exists(Path.Combine(Storage, "DCIM/b.exe")));
        }

        [Fact]
        public void CopiesAFolderFromTheDeviceButNoEntryOutsideTheTarget()
        {
            RunForm1(form =>
            {
                // A copy from treeView2 goes to treeView1's selected node.
                form.treeView1.SelectedNode = Node(form.treeView1, Local(m_local));
                Menu(form, Node(form.treeView2, "My Phone", "Internal Storage", "DCIM"), "toolStripMenuItemCopy");
                // A device listing "..\x.txt" (a file named so) would land beside the target folder.
                Process.Start("touch", "'" + Path.Combine(Storage, "DCIM") + "/..\\x.txt'").WaitForExit();
                // The second copy meets the file named ..\x.txt; Answer records its row as x.txt,
                // and that row must show the refusal.
                Menu(form, Node(form.treeView2, "My Phone", "Internal Storage", "DCIM"), "toolStripMenuItemCopy");
            });

            Assert.Equal("photo", File.ReadAllText(Path.Combine(m_local, "DCIM/a.jpg")));
            Assert.Contains(m_seen, s => s.Contains("x.txt failed (target path is outside the target directory)"));
            Assert.False(File.Exists(Path.Combine(m_local, "x.txt")));
        }

        [Fact]
        public void DeletesOnTheDeviceButNotTheTrackerFileOrAStorage()
        {
            RunForm1(form =>
            {
                // Taken before the deletes; it is later the parent of the hand-made tracker node.
                TreeNode storage = Node(form.treeView2, "My Phone", "Internal Storage");
                Menu(form, Node(form.treeView2, "My Phone", "Internal Storage", "DCIM", "a.jpg"), "toolStripMenuItemDelete");
                // Deleting the storage itself must raise a message box, which Answer records.
                Menu(form, storage, "toolStripMenuItemDelete");
                // The tree does not list the tracker file, so its node is added here with a tag
                // built from the storage's disk id and the file's name.
                TreeNode tracker = storage.Nodes.Add("secRMMDeviceTracker.bin");
                tracker.Tag = new structTreeNodeTag(((structTreeNodeTag)storage.Tag).m_stringDiskId, tracker.Text, true);
                Menu(form, tracker, "toolStripMenuItemDelete");
            });

            Assert.False(File.Exists(Path.Combine(Storage, "DCIM/a.jpg")));
            // The tracker file and the storage folder survive; only a.jpg is gone.
            Assert.True(File.Exists(Path.Combine(Storage, "secRMMDeviceTracker.bin")));
            Assert.True(Directory.Exists(Storage));
            Assert.Contains(@"Deletion of My Phone\Internal Storage not permitted.", m_seen);
            string log = File.ReadAllText(Path.Combine(m_repo, "root/CIMV2/secRMMSafeCopyWMIProvider/EventLog.txt"));
            Assert.Contains(@"806: Removable Media File  My Phone\Internal Storage\DCIM\a.jpg deleted", log);
            Assert.DoesNotContain("secRMMDeviceTracker.bin deleted", log);
        }

        [Fact]
        public void BrowsesCopiesFromDeletesOnAndCopiesAFolderToAUsbDrive()
        {
            // E: is a folder of that name in the working directory; the finally removes it.
            Directory.CreateDirectory("E:/reports");
            Directory.CreateDirectory(Path.Combine(m_local, "docs"));
            File.WriteAllText("E:/reports/q1.txt", "quarter");
            File.WriteAllText("E:/readme.txt", "read me");
            File.WriteAllText(Path.Combine(m_local, "docs/a.txt"), "a");
            File.WriteAllText(Path.Combine(m_local, "docs/b.txt"), "b");
            File.WriteAllText(Path.Combine(m_local, "b.exe"), "program");
            // a file of the folder whose target a folder takes (Mono copies into a folder of the file's name: two deep)
            File.WriteAllText(Path.Combine(m_local, "docs/c.txt"), "c");
            Directory.CreateDirectory("E:/docs/c.txt/c.txt");
            try
            {
                string[] reports = null;
                RunForm1(form =>
                {
                    // If any step is missing, q1 and then reports stay null, and the first
                    // assertion fails.
                    TreeNode q1 = Node(form.treeView2, "E: (SanDisk Cruzer)", "reports", "q1.txt");
                    reports = q1?.Parent.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                    form.treeView1.SelectedNode = Node(form.treeView1, Local(m_local));
                    Menu(form, q1, "toolStripMenuItemCopy");
                    Menu(form, Node(form.treeView2, "E: (SanDisk Cruzer)", "readme.txt"), "toolStripMenuItemCopy");
                    Menu(form, Node(form.treeView2, "E: (SanDisk Cruzer)", "readme.txt"), "toolStripMenuItemDelete");
                    // From here, copies from treeView1 go to the drive's root.
                    form.treeView2.SelectedNode = Node(form.treeView2, "E: (SanDisk Cruzer)");
                    Menu(form, Node(form.treeView1, Local(m_local + "/docs")), "toolStripMenuItemCopy");
                    // b.exe (not in the tree: AllowedFileExtensions) copied to the drive as the Copy menu copies a file
                    var copy = new ActionCopy(1, form);
                    copy.AddFile(Path.Combine(m_local, "b.exe"), 3, false, null);
                    new FormCopyOperation(copy, "E:", true, false, true, false).ShowDialog(form);
                });

                Assert.Equal(new[] { "q1.txt" }, reports);
                Assert.Equal("quarter", File.ReadAllText(Path.Combine(m_local, "q1.txt")));
                Assert.Equal("read me", File.ReadAllText(Path.Combine(m_local, "readme.txt")));
                Assert.False(File.Exists("E:/readme.txt"));
                Assert.Contains("806: Removable Media File  E:/readme.txt deleted", File.ReadAllText(Path.Combine(m_repo, "root/CIMV2/secRMMSafeCopyWMIProvider/EventLog.txt")));
                Assert.Equal("a", File.ReadAllText("E:/docs/a.txt"));
                Assert.Equal("b", File.ReadAllText("E:/docs/b.txt"));
                // The docs copy reports False: a.txt and b.txt land, but c.txt fails on the folder
                // at its target.
                Assert.Contains(m_seen, s => s.StartsWith("copy False: docs completed") && s.Contains("c.txt Access to the path"));
                Assert.Contains(m_seen, s => s.StartsWith("copy False: b.exe Blocked by policy"));
                Assert.False(File.Exists("E:/b.exe"));
            }
            finally { Directory.Delete("E:", true); }
        }

        [Fact]
        public void ShowsAnAppleDevicesPropertiesAndMakesAFolderOnIt()
        {
            RunForm1(form =>
            {
                // The properties dialog is the first one shown, so its rows end up in m_seen[0].
                Menu(form, Node(form.treeView2, "My Phone"), "toolStripMenuItemProperties");
                // Answer types Raw into the new folder's name.
                Menu(form, Node(form.treeView2, "My Phone", "Internal Storage", "DCIM"), "toolStripMenuItemNewFolder");
            });

            Assert.Contains("SerialNumber2=R58M001", m_seen[0]);
            Assert.Contains("Model=iPhone 15", m_seen[0]);
            Assert.True(Directory.Exists(Path.Combine(Storage, "DCIM/Raw")));
        }
    }
}
