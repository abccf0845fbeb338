// 013 secRMMSafeCopy approvals (under Xvfb): SafeCopy's main window runs in this process, its approval requests go
// through the WMI stand-in's SafeCopy provider, and the test plays the approver (021) on 127.0.0.1:38865.
extern alias SafeCopy013;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CryptographyDll;
using SafeCopy013::secRMMSafeCopy;
using Xunit;

namespace Tests.SafeCopy013
{
    public class SafeCopyApprovalTests : IDisposable
    {
        readonly string dir = Run.TempDir();
        readonly string cwd = Directory.GetCurrentDirectory();

        public void Dispose()
        {
            Directory.SetCurrentDirectory(cwd);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            FormPreApproval.m_stringRequireApprovalForCopyOperations = null;   // no approval asked of later tests
            Directory.Delete(dir, true);
        }

        // The machine policy (every user allowed), with or without pre-approval; resets the process-wide answer.
        void Policy(bool preApprove)
        {
            string state = Path.Combine(dir, "root", "CIMV2", "secRMMSafeCopyWMIProvider");
            Directory.CreateDirectory(state);
            File.WriteAllText(Path.Combine(state, "Default.xml"), "<SafeCopy><AllowedUsers></AllowedUsers><Devices></Devices>" +
                (preApprove ? "<PreApproveSafeCopy>-1</PreApproveSafeCopy>" : "") + "</SafeCopy>");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", dir);
            FormPreApproval.m_stringRequireApprovalForCopyOperations = null;
        }

        // 021's side: connects once the provider listens, sends its name, reads the request and, a moment later (an
        // answer within SafeCopy's first moments races the approval form's start), sends the answer.
        static Task<string> Approver(string name, string answer) => Task.Run(() =>
        {
            var crypt = new CryptographyDllWrapper();
            for (DateTime end = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
            {
                using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    try { s.Connect(IPAddress.Loopback, 38865); }
                    catch (SocketException) { if (DateTime.Now > end) throw; continue; }
                    s.Send(Encoding.UTF8.GetBytes(crypt.Encrypt(name)));
                    var b = new byte[65536];
                    string request = crypt.Decrypt(Encoding.UTF8.GetString(b, 0, s.Receive(b)));
                    Thread.Sleep(1000);
                    s.Send(Encoding.UTF8.GetBytes(crypt.Encrypt(answer)));
                    return request;
                }
            }
        });

        static Control s_ui;

        // Shows Form1 (its Load and Shown run as under Program.Main's Application.Run, whose loop Mono may leave
        // running after a dialog) while the script drives it from another thread, through s_ui, a control of this
        // thread (Form1's Load may be waiting in the approval dialog); then closes what is open.
        static void RunForm1(Action<Form1> script)
        {
            Run.WindowsFormsThread();
            s_ui = new Control();
            s_ui.CreateControl();
            var form = new Form1();
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try { script(form); }
                catch (Exception e) { failure = e; }
                finally
                {
                    // A form closed while the loop of a dialog just closed unwinds stays open: try again.
                    for (int i = 0; i < 100 && !form.IsDisposed; i++, Thread.Sleep(300))
                        s_ui.BeginInvoke(new MethodInvoker(() => { foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToList()) f.Close(); }));
                }
            });
            thread.Start();
            form.Show();
            while (thread.IsAlive) { Application.DoEvents(); Thread.Sleep(20); }
            s_ui.Dispose();
            if (failure != null) throw new Exception("script failed", failure);
        }

        static void WaitFor(Func<bool> condition)
        {
            for (DateTime end = DateTime.Now.AddSeconds(30); !(bool)s_ui.Invoke(condition); Thread.Sleep(100))
                Assert.True(DateTime.Now < end, "timed out");
        }

        static void OnUi(MethodInvoker action) => s_ui.Invoke(action);

        static T Open<T>() where T : Form => Application.OpenForms.OfType<T>().FirstOrDefault();

        static void Ready(Form1 form) =>
            WaitFor(() => Application.OpenForms.Count == 1 && form.toolStripStatusLabel3.Text.EndsWith("Ready."));

        // Waits for the approval form to reach the state, and closes it with OK or Cancel as the user would.
        static FormPreApproval Answered(FormPreApproval.enumApprovalState state)
        {
            WaitFor(() => Open<FormPreApproval>()?.ApprovalState == state);
            FormPreApproval approval = (FormPreApproval)s_ui.Invoke(new Func<FormPreApproval>(Open<FormPreApproval>));
            bool approved = state == FormPreApproval.enumApprovalState.Approved;
            // Cancel joins the form's progress thread, which calls into the UI thread each second until it sees the
            // answer: the user reads the answer first.
            if (!approved) Thread.Sleep(1200);
            string button = approved ? "buttonOK" : "buttonCancel";
            OnUi(() => ((Button)approval.Controls[button]).PerformClick());
            WaitFor(() => Open<FormPreApproval>() == null);
            return approval;
        }

        // Copies a.txt into the drive E: (the folder E: here) as the menu's Copy does; true when the copy succeeded.
        static bool CopyToDrive(Form1 form, Func<bool> whileRunning)
        {
            s_ui.BeginInvoke(new MethodInvoker(() =>
            {
                var copy = new ActionCopy(1, form);
                copy.AddFile(Path.GetFullPath("a.txt"), 1, false, null);
                new FormCopyOperation(copy, "E:", true, false, true, false).ShowDialog(form);
            }));
            Assert.True(whileRunning());
            WaitFor(() => new[] { "Copy operation completed.", "Copy operation failed." }.Contains(Open<FormCopyOperation>()?.labelStatus.Text));
            bool result = (bool)s_ui.Invoke(new Func<bool>(() => Open<FormCopyOperation>().m_boolCopyResult));
            OnUi(() => Open<FormCopyOperation>().Close());
            WaitFor(() => Open<FormCopyOperation>() == null);
            return result;
        }

        [Fact]
        public void LaunchApprovalThenEachCopyAsksTheApprover()
        {
            Policy(true);
            Directory.SetCurrentDirectory(dir);
            File.WriteAllText("a.txt", "data");
            Directory.CreateDirectory("E:");
            string user = WindowsIdentity.GetCurrent().Name;

            RunForm1(form =>
            {
                Task<string> launch = Approver("DOM\\boss", "1Approved.~1");
                FormPreApproval approval = Answered(FormPreApproval.enumApprovalState.Approved);
                Assert.Equal("GetApprovalToLaunchSafeCopy~" + user + "~" + Application.ExecutablePath + "~" +
                    System.Diagnostics.Process.GetCurrentProcess().Id + "~", launch.Result);
                Assert.Equal("DOM\\boss", approval.stringApprover);
                Assert.Equal("1", FormPreApproval.stringRequireApprovalForCopyOperations);
                Ready(form);

                Task<string> copy = Approver("DOM\\boss", "0Approved.~0");
                Assert.True(CopyToDrive(form, () => copy.Result.EndsWith("~file " + Path.GetFullPath("a.txt"))));
                Assert.Equal("data", File.ReadAllText("E:/a.txt"));

                File.Delete("E:/a.txt");
                Task<string> rejected = Approver("DOM\\boss", "0Rejected.~0");
                Assert.False(CopyToDrive(form, () => Answered(FormPreApproval.enumApprovalState.Disapproved).stringApproval == "0Rejected."));
                Assert.False(File.Exists("E:/a.txt"));
            });
            string log = File.ReadAllText(Path.Combine(dir, "root", "CIMV2", "secRMMSafeCopyWMIProvider", "EventLog.txt"));
            Assert.Contains("802: Approver: DOM\\boss Approval: 1Approved.~1", log);
            Assert.Contains("803: Approver: DOM\\boss Approval: 0Rejected.~0", log);
        }

        [Fact]
        public void SelfApprovalAndAnAnswerWithoutItsSecondFieldAreRefused()
        {
            Policy(false);
            RunForm1(form =>
            {
                Ready(form);
                string self = WindowsIdentity.GetCurrent().Name;
                // approver's name, answer, then the approver and approval SafeCopy takes from it
                foreach (string[] c in new[] { new[] { self, "1Approved.~0", self, "Rejected." }, new[] { "DOM\\boss", "1Approved.", "?", "?" } })
                {
                    Task<string> request = Approver(c[0], c[1]);
                    s_ui.BeginInvoke(new MethodInvoker(() => new FormPreApproval("GetApprovalToLaunchSafeCopy", "", form).ShowDialog(form)));
                    FormPreApproval refused = Answered(FormPreApproval.enumApprovalState.Disapproved);
                    Assert.StartsWith("GetApprovalToLaunchSafeCopy~", request.Result);
                    Assert.Equal(c[2], refused.stringApprover);
                    Assert.Equal(c[3], refused.stringApproval);
                }
            });
        }
    }
}
