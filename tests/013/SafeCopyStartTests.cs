// 013 secRMMSafeCopy: the main window (run in this process as Program.Main runs it, under Xvfb) starts from the
// policy the WMI repository's SafeCopy provider holds; the password strength meter's rule.
extern alias SafeCopy013;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using SafeCopy013::secRMMSafeCopy;
using Xunit;

namespace Tests.SafeCopy013
{
    /// <summary>
    /// Each test writes a machine policy, points WMI_REPOSITORY at it and runs Form1 on this
    /// thread's message loop, then checks what the window showed or which messages it raised before
    /// closing itself.
    /// </summary>
    public class SafeCopyStartTests : IDisposable
    {
        /// <summary>
        /// Static because Repository is static; one test may call Repository several times, and
        /// each folder made is kept here until Dispose deletes and forgets them all.
        /// </summary>
        static readonly List<string> s_dirs = new List<string>();

        public void Dispose()
        {
            // Cleared before the folders go, so a later test never reads a repository that no
            // longer exists.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            foreach (string dir in s_dirs) Directory.Delete(dir, true);
            s_dirs.Clear();
        }

        // A repository whose machine policy names these allowed users (null: no repository at all).
        static void Repository(string allowedUsers)
        {
            string dir = null;
            if (allowedUsers != null)
            {
                dir = Run.TempDir();
                s_dirs.Add(dir);
                string state = Path.Combine(dir, "root", "CIMV2", "secRMMSafeCopyWMIProvider");
                Directory.CreateDirectory(state);
                // The allowed users go in exactly as given, as the tests pass them: entries
                // separated by ";". The Version element is what the status bar check later finds.
                File.WriteAllText(Path.Combine(state, "Default.xml"), "<SafeCopy><AllowedUsers>" + allowedUsers +
                    "</AllowedUsers><Version>8.2.1</Version><InstallDateTime>2026-12-01</InstallDateTime><Devices></Devices></SafeCopy>");
            }
            // With allowedUsers null, dir is still null here, so this clears the variable, leaving
            // Form1 with no repository at all.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", dir);
        }

        // Runs Form1; answers each message box (keeping its text); once the window is up, reads it and closes it.
        static (string[] Tree1, string[] Tree2, string Status, List<string> Messages, bool ClosedItself) RunForm1()
        {
            Run.WindowsFormsThread();
            var messages = new List<string>();
            var form = new Form1();
            string[] tree1 = null, tree2 = null;
            string status = null;
            bool shown = false, closedByTest = false;
            form.Shown += (s, e) => shown = true;
            // A Windows Forms timer ticks on this thread, so it also runs inside the loops of
            // modal message boxes Form1 opens during Load.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // Every form but the main one is taken as a message box: its text comes from the
                // private msgbox_text field when its type has one, otherwise from its title.
                // ToList is needed because Close changes OpenForms.
                foreach (Form other in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                {
                    FieldInfo text = other.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    messages.Add(text != null ? (string)text.GetValue(other) : other.Text);
                    other.Close();
                }
                // The window is read once only, after it was shown and with no box left open;
                // closedByTest stops a second read and close, since the timer keeps ticking until
                // Application.Run returns.
                if (shown && form.Visible && !closedByTest && Application.OpenForms.Count == 1)
                {
                    tree1 = Texts(form.treeView1.Nodes, 2);
                    tree2 = Texts(form.treeView2.Nodes, 2);
                    status = form.toolStripStatusLabel3.Text;
                    closedByTest = true;
                    form.Close();
                }
            };
            timer.Start();
            Application.Run(form);
            timer.Dispose();
            // ClosedItself is true when the test never closed the window, that is Form1 closed on
            // its own; the trees and status then stay null.
            return (tree1, tree2, status, messages, !closedByTest);
        }

        /// <summary>
        /// Flattens the nodes to depth levels, each as its text and its children as "parent/child".
        /// With depth 2, a root "Drives" holding "X (C:)" gives "Drives" and "Drives/X (C:)";
        /// deeper nodes are dropped as depth reaches 0.
        /// </summary>
        static string[] Texts(TreeNodeCollection nodes, int depth) => depth == 0 ? new string[0] :
            nodes.Cast<TreeNode>().SelectMany(n => new[] { n.Text }.Concat(Texts(n.Nodes, depth - 1).Select(t => n.Text + "/" + t))).ToArray();

        [Fact]
        public void StartsWithBothTreesWhenThePolicyAllowsTheUser()
        {
            Repository("DOM\\alice;" + WindowsIdentity.GetCurrent().Name);
            var r = RunForm1();

            Assert.Empty(r.Messages);
            Assert.False(r.ClosedItself);
            string root = Path.GetPathRoot(Path.GetTempPath());
            // On Windows a root of "C:\" becomes "C:", so a node ending "(C:)" is expected; a "/"
            // root is left as it is.
            Assert.Contains(r.Tree1, t => t.StartsWith("Drives/") && t.EndsWith("(" + root.TrimEnd('\\') + ")"));
            Assert.Equal(new[] { "Removable Media" }, r.Tree2);
            Assert.Contains("8.2.1", r.Status);
        }

        [Fact]
        public void ShowsTheReasonAndClosesWhenTheUserIsLeftOutOrSecRMMIsMissing()
        {
            Repository("DOM\\alice;DOM\\bob");
            var r = RunForm1();
            Assert.True(r.ClosedItself);
            Assert.Equal(new[] { "Not Authorized.\nUser is not in AllowedUsers" }, r.Messages);

            // a listed name that only begins with the user's name
            Repository("DOM\\alice;" + WindowsIdentity.GetCurrent().Name + "2");
            Assert.Equal(new[] { "Not Authorized.\nUser is not in AllowedUsers" }, RunForm1().Messages);

            Repository(null);
            r = RunForm1();
            Assert.True(r.ClosedItself);
            Assert.Equal(new[] { "secRMM is not installed on this computer." }, r.Messages);

            // Windows without secRMM: the repository holds the drives but not the SafeCopy provider's folder.
            string bare = Run.TempDir();
            s_dirs.Add(bare);
            // This repository has the namespace folder and a logical disk but no provider folder;
            // the last assertion checks that starting Form1 did not create that folder.
            Directory.CreateDirectory(Path.Combine(bare, "root", "CIMV2"));
            File.WriteAllText(Path.Combine(bare, "root", "CIMV2", "Win32_LogicalDisk.xml"), "<Instances><Instance><P N=\"DeviceID\">E:</P></Instance></Instances>");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", bare);
            r = RunForm1();
            Assert.True(r.ClosedItself);
            Assert.Equal(new[] { "secRMM is not installed on this computer." }, r.Messages);
            Assert.False(Directory.Exists(Path.Combine(bare, "root", "CIMV2", "secRMMSafeCopyWMIProvider")));
        }

        [Theory]
        [InlineData("", PasswordScore.Blank)]
        [InlineData("abc", PasswordScore.VeryWeak)]
        [InlineData("abcdefg", PasswordScore.VeryWeak)]
        [InlineData("Abcdefgh1", PasswordScore.Medium)]
        public void PasswordStrength(string password, PasswordScore expected)
        {
            // An empty string is Blank, three or seven lowercase letters are VeryWeak, and nine
            // characters mixing upper case, lower case and a digit are Medium.
            Assert.Equal(expected, PasswordAdvisor.CheckStrength(password));
        }
    }
}
