// Tests of 021 secRMMSafeCopyApprover: its Main runs on a UI thread of this process (under Xvfb), the form's
// handlers are called as its buttons would call them, and a loopback listener on 38865 plays SafeCopy.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CryptographyDll;
using Xunit;

namespace Tests.Approver
{
    /// <summary>
    /// Each test starts the approver in this process and disposes it, so only one approver window
    /// is open at a time. The assembly attribute in Run.cs turns off parallel test runs, which also
    /// leaves port 38865 to one listener.
    /// </summary>
    public class ApproverTests
    {
        /// <summary>
        /// Hosts the approver exe's Main on its own thread and reaches the form's private fields
        /// and handlers by reflection. Controls belong to that thread, so every read or write of
        /// them goes through the form's Invoke.
        /// </summary>
        class Ui : IDisposable
        {
            public Form Form;
            /// <summary>
            /// The thread running the exe's Main; Dispose joins it or aborts it.
            /// </summary>
            Thread thread;

            public Ui(string arg)
            {
                // LoadFrom loads the exe into this AppDomain, so its entry point and form types
                // can be called directly.
                Assembly exe = Assembly.LoadFrom(Run.Exe("021_secRMMSafeCopyApprover", "secRMMSafeCopyApprover.exe"));
                // The exe's config redirects System.Resources.Extensions to the copy beside it; here this does it.
                AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                {
                    // Looks only in the exe's folder, by simple assembly name; returning null lets
                    // resolution fail as it would without this handler.
                    string dll = Path.Combine(Path.GetDirectoryName(exe.Location), new AssemblyName(e.Name).Name + ".dll");
                    return File.Exists(dll) ? Assembly.LoadFrom(dll) : null;
                };
                // Main gets a one-element args array holding arg unchanged, so tests can pass
                // padded or empty computer names.
                thread = new Thread(() => exe.EntryPoint.Invoke(null, new object[] { new[] { arg } }));
                // WinForms windows and dialogs need a single-threaded apartment, and it must be
                // set before Start.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Waits until Form1 is visible and has a handle, so later Invoke calls have
                // somewhere to go.
                Form = WaitForm(f => f.Name == "Form1");
            }

            public static Form WaitForm(Func<Form, bool> match)
            {
                // Polls up to 200 times at 50 ms, about 10 seconds. The Sleep is in the increment,
                // so a match on the first pass returns at once.
                for (int i = 0; i < 200; i++, Thread.Sleep(50))
                {
                    // ToArray copies OpenForms before the search, because the window thread may
                    // open or close forms in the meantime.
                    Form f = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(match);
                    if (f != null && f.IsHandleCreated && f.Visible) return f;
                }
                throw new TimeoutException("no such window");
            }

            // Closes the next message box and returns its text.
            public string MessageBoxText()
            {
                // Takes any other open form whose type name contains "MessageBox".
                Form box = WaitForm(f => f != Form && f.GetType().Name.Contains("MessageBox"));
                // Joins every private string field of the box with "|", so the message is
                // somewhere in the result; callers test it with Contains.
                string text = string.Join("|", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(fi => fi.FieldType == typeof(string)).Select(fi => fi.GetValue(box)));
                // Closing the box on its own thread ends its modal loop, so the handler that
                // showed it carries on.
                box.Invoke((Action)box.Close);
                return text;
            }

            // Runs a handler the way its button does, without waiting (it may show a modal window).
            public void Click(string handler) =>
                Form.BeginInvoke((Action)(() => Form.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(Form, new object[] { null, EventArgs.Empty })));

            /// <summary>
            /// Reads a private field by name; read the control's properties only inside Do.
            /// </summary>
            public T Get<T>(string field) where T : Control =>
                (T)Form.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);

            /// <summary>
            /// Runs f on the window thread and returns its result as object, which is why tests
            /// cast it to bool.
            /// </summary>
            public object Do(Func<object> f) => Form.Invoke(f);

            public void Dispose()
            {
                // Closing the main form lets Application.Run in Main return and the thread end.
                Form.Invoke((Action)Form.Close);
                // Mono may leave the program's message loop running after a message box: no window thread may stay
                // behind, taking the X events of the windows of later tests.
                if (!thread.Join(3000)) thread.Abort();
                // The second Join waits for the abort to take effect.
                thread.Join(10000);
            }
        }

        // Plays SafeCopy: reads the approver's name, sends the request, returns the decrypted answer.
        static string Requester(string request, Action<Ui> act, Ui ui, out string approverName)
        {
            var crypt = new CryptographyDllWrapper();
            // The listener starts before the Connect click so the approver finds it waiting, and
            // the finally stops it even when an assertion in act throws.
            var listener = new TcpListener(IPAddress.Loopback, 38865);
            listener.Start();
            try
            {
                ui.Click("buttonConnect_Click");
                // Blocks until the approver connects. The first Receive is taken to hold the
                // approver's whole encrypted name.
                using (Socket s = listener.AcceptSocket())
                {
                    // Twenty seconds, so a missing answer fails the test instead of hanging it.
                    s.ReceiveTimeout = 20000;
                    byte[] buffer = new byte[65536];
                    approverName = crypt.Decrypt(Encoding.UTF8.GetString(buffer, 0, s.Receive(buffer)));
                    // the request arrives in two pieces, as a long one does over a network
                    byte[] bytes = Encoding.UTF8.GetBytes(crypt.Encrypt(request));
                    // A 101-byte request goes as 50 bytes, a 100 ms pause, then 51 bytes.
                    s.Send(bytes, bytes.Length / 2, SocketFlags.None);
                    Thread.Sleep(100);
                    s.Send(bytes, bytes.Length / 2, bytes.Length - bytes.Length / 2, SocketFlags.None);
                    // act runs on the test thread while the approver shows the request; it ends by
                    // clicking the button that sends the answer.
                    act(ui);
                    // Receive returns 0 when the approver closes the connection without answering,
                    // which gives null.
                    int n = s.Receive(buffer);
                    return n == 0 ? null : crypt.Decrypt(Encoding.UTF8.GetString(buffer, 0, n));
                }
            }
            finally { listener.Stop(); }
        }

        /// <summary>
        /// The current Windows account; the approver sends this as its name and refuses requests
        /// from it.
        /// </summary>
        static string Me => WindowsIdentity.GetCurrent().Name;

        [Fact]
        public void CopyRequestIsShownAndAcceptedThenRejected()
        {
            // The padded address still reaches the loopback listener.
            using (var ui = new Ui(" 127.0.0.1 "))
            {
                // The fields are split by "~": request kind, user, program, PID, SID, then one
                // entry per file or directory, which gives two list items.
                string request = "GetApprovalToPerformCopy~CORP\\ann~secRMMSafeCopy.exe~4242~S-1-5-21-1~file C:/Data/a.txt~directory C:/Data/b";
                string name;
                string answer = Requester(request, u =>
                {
                    Assert.Equal("CORP\\ann", u.Do(() => u.Get<Label>("labelUser").Text));
                    Assert.Equal("secRMMSafeCopy.exe", u.Do(() => u.Get<Label>("labelProgram").Text));
                    Assert.Equal("4242", u.Do(() => u.Get<Label>("labelPID").Text));
                    Assert.Equal(2, u.Do(() => u.Get<ListBox>("listBoxRequestingCopies").Items.Count));
                    Assert.True((bool)u.Do(() => u.Get<Button>("buttonAccept").Visible));
                    u.Click("buttonAccept_Click");
                }, ui, out name);
                Assert.Equal(Me, name);
                // An approval starts with 1 and a rejection with 0; both end with "~1".
                Assert.Equal("1Approved.~1", answer);

                answer = Requester(request, u =>
                {
                    // With lockdown unchecked, the reject answer is still the same.
                    u.Do(() => u.Get<CheckBox>("checkBoxSetSecRMMLockdownMode").Checked = false);
                    u.Click("buttonReject_Click");
                }, ui, out name);
                Assert.Equal("0Rejected.~1", answer);
            }
        }

        [Fact]
        public void ImproperOrOwnRequestsCannotBeAccepted()
        {
            using (var ui = new Ui("127.0.0.1"))
            {
                string name;
                // This request has no SID field, and the approver calls it improper.
                Requester("GetApprovalToLaunchSafeCopy~CORP\\ann~secRMMSafeCopy.exe~4242", u =>
                {
                    Assert.Contains("Improper request", u.MessageBoxText());
                    Assert.False((bool)u.Do(() => u.Get<Button>("buttonAccept").Visible));
                    u.Click("buttonReject_Click");
                }, ui, out name);

                // The requesting user is the current account.
                Requester("GetApprovalToLaunchSafeCopy~" + Me + "~secRMMSafeCopy.exe~4242~S-1-5-21-1", u =>
                {
                    Assert.Contains("cannot approve yourself", u.MessageBoxText());
                    Assert.False((bool)u.Do(() => u.Get<Button>("buttonAccept").Visible));
                    u.Click("buttonReject_Click");
                }, ui, out name);
            }
        }

        [Fact]
        public void BlankComputerDoesNothingAndIsMarked()
        {
            // An empty argument means Main makes no connection at startup.
            using (var ui = new Ui(""))
            {
                ui.Do(() => ui.Get<TextBox>("textBoxComputer").Text = "  ");
                ui.Click("buttonConnect_Click");
                // Connect staying enabled shows that no connection was started for the blank name.
                Assert.True((bool)ui.Do(() => ui.Get<Button>("buttonConnect").Enabled));
                // ValidateChildren runs the validating handlers, which put the error message on
                // errorProvider1.
                ui.Do(() => ui.Form.ValidateChildren());
                Assert.Equal("Please specify a computer.", ui.Do(() =>
                    ((ErrorProvider)ui.Form.GetType().GetField("errorProvider1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ui.Form))
                    .GetError(ui.Get<TextBox>("textBoxComputer"))));
            }
        }

        [Fact]
        public void PickedComputerFillsTheBox()
        {
            using (var ui = new Ui(""))
            {
                // The picker opens modally; Click does not wait for it.
                ui.Click("buttonDialogHelper_Click");
                Form picker = Ui.WaitForm(f => f.Text == "Select Computer");
                picker.Invoke((Action)(() =>
                {
                    // Two names separated by a semicolon; only the first fills the box.
                    picker.Controls["textBoxNames"].Text = "PC1;PC2";
                    ((Button)picker.AcceptButton).PerformClick();
                }));
                // Gives the handler time to copy the name after the picker closes.
                Thread.Sleep(300);
                Assert.Equal("PC1", ui.Do(() => ui.Get<TextBox>("textBoxComputer").Text));
            }
        }
    }
}
