/*
 * Asks a remote approver, through the proxy on the owning Form1, for permission either to launch
 * the program or to perform a copy, and shows the outcome as HTML in an embedded browser. When the
 * form loads, GetApproval is posted, and it starts three threads. One steps the progress bar once
 * a second until the state reaches Approved, Disapproved or Cancelled. One waits on a named pipe
 * for a single message saying the approver has connected, and one makes the blocking proxy call
 * and then marshals to the UI thread to parse and show the reply. Cancel instead marks the state
 * Cancelled, sends an encrypted cancel over local TCP and joins the workers, so the state field,
 * the result string and the static copy flag are shared between the UI thread and the workers.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32.SafeHandles;

namespace secRMMSafeCopy
{
    public class FormPreApproval : Form
    {
        /// <summary>
        /// Approved, Disapproved and Cancelled are terminal, and each one ends the progress loop;
        /// Initializing and Waiting both keep it running.
        /// </summary>
        public enum enumApprovalState
        {
            Initializing,
            Waiting,
            Approved,
            Disapproved,
            Cancelled
        }

        /// <summary>
        /// Raised on the pipe thread with the ASCII text read from the pipe; the handler must
        /// marshal to the UI thread itself.
        /// </summary>
        public delegate void MessageReceivedHandler(string message);

        public event MessageReceivedHandler MessageReceived;

        /// <summary>
        /// The same number serves as the local TCP port SelfCancelApproval connects to and as the
        /// suffix of the named pipe's name.
        /// </summary>
        const int m_intTcpIpPort = 38865;

        /// <summary>
        /// These mirror the Win32 values PIPE_ACCESS_DUPLEX, FILE_FLAG_OVERLAPPED and
        /// PIPE_UNLIMITED_INSTANCES; BUFFER_SIZE also caps the single pipe read at 4096 bytes.
        /// </summary>
        const uint pipeAccessDuplex = 0x00000003;
        const uint overlapped = 0x40000000;
        const uint PIPE_UNLIMITED_INSTANCES = 255;
        const int BUFFER_SIZE = 4096;
        const uint NMPWAIT_USE_DEFAULT_WAIT = 0;

        /// <summary>
        /// Prefix for the results page: auto-style1 marks the approver, auto-style2 marks an
        /// approval, and auto-style3 marks a rejection or a warning.
        /// </summary>
        const string m_stringHTMLCSS = @"<head><style type=""text/css""> " +
                                               ".auto-style1 {background-color: #FFFF00;} " +
                                               ".auto-style2 { background-color: #00FF00; } " +
                                               ".auto-style3 { background-color: #FF0000; }" +
                                       @"</style></head>";

        enumApprovalState m_ApprovalState;
        string m_stringApprover;
        string m_stringApproval;
        /// <summary>
        /// Static, so it is shared by every instance; PreApprovalResults2 sets it once, from the
        /// first usable reply, and never overwrites it.
        /// </summary>
        static public string m_stringRequireApprovalForCopyOperations;
        /// <summary>
        /// Raw reply from the proxy, written by ThreadGetApproval and parsed by GetApprovalValues
        /// on the UI thread.
        /// </summary>
        string m_stringApprovalResults;
        Thread m_ThreadShowProgressBar;
        Thread m_ThreadThreadGetApproval;
        Thread m_ThreadNamedPipe;

        ApprovalData m_ApprovalData;

        /// <summary>
        /// Created and closed by the pipe thread, and also closed by Dispose, so either side may
        /// find it already closed or null.
        /// </summary>
        SafeFileHandle m_SafeFileHandleForNamedPipe;
        FileStream m_FileStreamForNamedPipe;

        private Form1 m_Form1 = null;

        private IContainer components = null;
        private WebBrowser webBrowser1;
        private ProgressBar progressBar1;
        private Button buttonCancel;
        private Button buttonOK;

        [DllImport("kernel32.dll", EntryPoint = "CreateNamedPipe", SetLastError = true)]
        public static extern SafeFileHandle CreateNamedPipe(string pipeName, uint dwOpenMode, uint dwPipeMode, uint nMaxInstances, uint nOutBufferSize, uint nInBufferSize, uint nDefaultTimeOut, IntPtr lpSecurityAttributes);

        [DllImport("kernel32.dll", EntryPoint = "ConnectNamedPipe", SetLastError = true)]
        public static extern int ConnectNamedPipe(SafeFileHandle hNamedPipe, IntPtr lpOverlapped);

        /// <summary>
        /// Bundles both constructor strings so that they can pass through Thread.Start's single
        /// object parameter.
        /// </summary>
        private class ApprovalData
        {
            public ApprovalData(string stringPreApprovalRequest_in, string stringAssociatedDataForRequest_in)
            {
                m_stringPreApprovalRequest = stringPreApprovalRequest_in;
                m_stringAssociatedDataForRequest = stringAssociatedDataForRequest_in;
            }

            public string m_stringPreApprovalRequest;
            public string m_stringAssociatedDataForRequest;
        }

        /// <summary>
        /// These getters expose the backing fields; the values are written only by
        /// PreApprovalResults2 through the fields themselves.
        /// </summary>
        public enumApprovalState ApprovalState
        {
            get
            {
                return m_ApprovalState;
            }
            private set { }
        }

        public string stringApprover
        {
            get
            {
                return m_stringApprover;
            }
            private set { }
        }

        public string stringApproval
        {
            get
            {
                return m_stringApproval;
            }
            private set { }
        }

        public static string stringRequireApprovalForCopyOperations
        {
            get
            {
                return m_stringRequireApprovalForCopyOperations;
            }
            private set { }
        }

        /// <summary>
        /// Form1_in must not be null, because both worker paths and the result path call its proxy.
        /// </summary>
        public FormPreApproval(string stringPreApprovalRequest_in, string stringAssociatedDataForRequest_in, Form1 Form1_in)
        {
            InitializeComponent();

            m_ApprovalData = new ApprovalData(stringPreApprovalRequest_in, stringAssociatedDataForRequest_in);

            m_Form1 = Form1_in;
        }

        private void FormPreApproval_Load(object sender, EventArgs e)
        {
            progressBar1.Visible = true;

            // With a range of 1 to 100 and a step of 1, one tick per second sweeps the bar in 99
            // seconds before CallProgressBarPerformStep wraps it back to 1.
            progressBar1.Minimum = 1;
            progressBar1.Maximum = 100;
            progressBar1.Value = 1;
            progressBar1.Step = 1;

            // Mono raises Load before the form's handle is complete (Invoke from another thread would then run
            // inline), so the approval threads start once the form is up.
            BeginInvoke(new MethodInvoker(GetApproval));
        }

        /// <summary>
        /// The pipe stream and handle are closed whenever disposing. Closing the
        /// handle can unblock the pipe thread still waiting in ConnectNamedPipe.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }

                try
                {
                    if (m_FileStreamForNamedPipe != null)
                    {
                        m_FileStreamForNamedPipe.Close();
                    }
                }
                catch (Exception)
                {

                }

                try
                {
                    if (m_SafeFileHandleForNamedPipe != null)
                    {
                        m_SafeFileHandleForNamedPipe.Close();
                    }
                }
                catch (Exception)
                {

                }
            }
            base.Dispose(disposing);
        }

        private void GetApproval()
        {
            // This progress thread is a foreground thread, so buttonCancel_Click can join it, and
            // it exits only once the state is terminal.
            m_ThreadShowProgressBar = new Thread(ShowProgressBar);

            m_ThreadShowProgressBar.Start();

            // Setup the named event
            MessageReceived += NamedPipeServer_MessageReceived;

            m_ThreadNamedPipe = new Thread(ThreadNamedPipe);
            // Background, so the process can exit while this thread is still blocked in
            // ConnectNamedPipe waiting for a client.
            m_ThreadNamedPipe.IsBackground = true;

            m_ThreadNamedPipe.Start();

            m_ThreadThreadGetApproval = new Thread(ThreadGetApproval);

            m_ThreadThreadGetApproval.Start(m_ApprovalData);

            // Set only after the threads start; the progress loop treats Initializing the same way
            // as Waiting, so it runs either way.
            m_ApprovalState = enumApprovalState.Waiting;
        }

        private void ShowProgressBar()
        {
            // Runs synchronously on the UI thread through Invoke, so the contact page is set
            // before the first tick.
            LoadPreApprovalMessage(0);

            // approval will happen via SelfCancelApproval for canceling, or ThreadGetApproval for disapproval or approval.
            while ((m_ApprovalState != enumApprovalState.Approved) && (m_ApprovalState != enumApprovalState.Disapproved) && (m_ApprovalState != enumApprovalState.Cancelled))
            {
                // Argument 0 means step the bar; any other value hides it.
                CallProgressBarPerformStep(0);

                Thread.Sleep(1000);
            }
        }

        private delegate void LoadPreApprovalMessageCallback(int intFunction_in);

        private void LoadPreApprovalMessage(int intFunction_in)
        {
            // Invoke blocks this worker until the page has been assigned on the UI thread.
            if (progressBar1.InvokeRequired)
            {
                LoadPreApprovalMessageCallback d = new LoadPreApprovalMessageCallback(LoadPreApprovalMessage);

                this.Invoke(d, new object[] { intFunction_in });
            }
            else
            {
                LoadPreApprovalMessage2();
            }
        }

        private void LoadPreApprovalMessage2()
        {
            // The contact HTML is looked up next to the executable; if it is missing or cannot be
            // read, the plain default sentence is shown instead.
            string stringConfigFile = System.IO.Directory.GetParent(Application.ExecutablePath).FullName + @"\secRMMSafeCopyContactInfo.html";

            string stringMessage = @"Please contact security for approval.";

            try
            {
                if (System.IO.File.Exists(stringConfigFile))
                {
                    // Open the file to read from.
                    using (StreamReader sr = File.OpenText(stringConfigFile))
                    {
                        stringMessage = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
            }

            // The file's content is given to the browser as raw HTML, not encoded.
            webBrowser1.DocumentText = stringMessage;
        }

        private delegate void UpdateProgressBarCallback(int intFunction_in);

        private void CallProgressBarPerformStep(int intFunction_in)
        {
            // must test of InvokeRequired
            if (progressBar1.InvokeRequired)
            {
                UpdateProgressBarCallback d = new UpdateProgressBarCallback(CallProgressBarPerformStep);

                // BeginInvoke posts the step without waiting, so the once-per-second loop is never
                // held up by the UI thread.
                this.BeginInvoke(d, new object[] { intFunction_in });
            }
            else
            {
                if (intFunction_in == 0)
                {
                    progressBar1.PerformStep();

                    // Example: value 99, PerformStep gives 100, which equals Maximum, so the value
                    // is reset to 1 and the sweep repeats.
                    if (progressBar1.Value == progressBar1.Maximum)
                    {
                        progressBar1.Value = progressBar1.Minimum;
                    }
                }
                else
                {
                    progressBar1.Visible = false;
                }
            }
        }

        private void ThreadGetApproval(Object object_in)
        {
            ApprovalData ApprovalData_in = (ApprovalData)object_in;

            // The request string chooses which blocking proxy call is made; both calls write a log
            // entry first and store the raw reply for GetApprovalValues.
            if (ApprovalData_in.m_stringPreApprovalRequest == "GetApprovalToLaunchSafeCopy")
            {
                // put caller on log
                m_Form1.m_secRMMWMIProxy.WriteToSecRMMEventLog(secRMMWMIProxy.SafeCopyMessageIds.SafeCopyApprovalRequested, "User is requesting approval to use secRMM SafeCopy");

                m_stringApprovalResults = m_Form1.m_secRMMWMIProxy.GetApprovalToLaunchSafeCopy();
            }
            else if (ApprovalData_in.m_stringPreApprovalRequest == "GetApprovalToPerformCopy")
            {
                // put caller on log
                m_Form1.m_secRMMWMIProxy.WriteToSecRMMEventLog(secRMMWMIProxy.SafeCopyMessageIds.SafeCopyApprovalRequested, "User is requesting approval to use secRMM SafeCopy to copy file(s)");

                m_stringApprovalResults = m_Form1.m_secRMMWMIProxy.GetApprovalToPerformCopy(ApprovalData_in.m_stringAssociatedDataForRequest);
            }

            // if cancelled, dont' need to do anything
            if (m_ApprovalState != enumApprovalState.Cancelled)
            {
                PreApprovalResults(0);
            }
        }

        /// <summary>
        /// Serves a single pipe instance for a single client and reads at most one message. After
        /// raising MessageReceived it closes the stream and the handle and nulls the field, so
        /// Dispose has nothing left to close.
        /// </summary>
        private void ThreadNamedPipe()
        {
            // https://docs.microsoft.com/en-us/windows/win32/ipc/named-pipe-server-using-overlapped-i-o

            String strPipeName = @"\\.\pipe\secRMMNamedPipe" + m_intTcpIpPort;

            // The CreateNamedPipe function creates an instance of a named pipe and returns a handle for subsequent pipe
            // operations. A named pipe server process uses this function either to create the first instance of a
            // specific named pipe and establish its basic attributes or to create a new instance of an existing named
            // pipe.
            m_SafeFileHandleForNamedPipe = CreateNamedPipe(
                strPipeName,
                pipeAccessDuplex | overlapped,
                (uint)0,
                PIPE_UNLIMITED_INSTANCES,
                BUFFER_SIZE,
                BUFFER_SIZE,
                NMPWAIT_USE_DEFAULT_WAIT,
                IntPtr.Zero); // default security attribute

            // If the pipe cannot be created, the thread just ends and no connect notice is ever
            // shown.
            if (m_SafeFileHandleForNamedPipe.IsInvalid)
            {
                return;
            }

            // The ConnectNamedPipe function waits until a client process has opened the opposite end of a named pipe.
            // A client process connects by calling either the CreateFile or CallNamedPipe function.
            if (ConnectNamedPipe(m_SafeFileHandleForNamedPipe, IntPtr.Zero) == 0)
            {
                return;
            }

            // must create file stream after connect pipe
            FileStream fileStreamForNamedPipe = new FileStream(m_SafeFileHandleForNamedPipe, FileAccess.ReadWrite, BUFFER_SIZE, isAsync: true);

            // Read from the pipe.


            byte[] bRequest = new byte[BUFFER_SIZE];

            var encoding = new System.Text.ASCIIEncoding();

            int intBytesUsed = 0;

            try
            {
                // One Read returns whatever the client wrote first, up to 4096 bytes; a failed
                // read counts as zero bytes, and then the event is not raised.
                intBytesUsed = fileStreamForNamedPipe.Read(bRequest, 0, BUFFER_SIZE);
            }
            catch
            {
                intBytesUsed = 0;
            }

            if (intBytesUsed != 0)
            {
                // Notify client that a message has been sent
                this.MessageReceived?.Invoke(encoding.GetString(bRequest, 0, intBytesUsed));
            }

            fileStreamForNamedPipe.Close();

            m_SafeFileHandleForNamedPipe.Close();
            m_SafeFileHandleForNamedPipe = null;
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // After a final result, Cancel only closes the form; the cancel message is sent only
            // while the request is still pending.
            if ((m_ApprovalState != enumApprovalState.Approved) && (m_ApprovalState != enumApprovalState.Disapproved))
            {
                // Setting Cancelled first ends the progress loop and makes ThreadGetApproval skip
                // PreApprovalResults once its call returns.
                m_ApprovalState = enumApprovalState.Cancelled;

                Thread ThreadSelfCancelApproval = new Thread(SelfCancelApproval);

                ThreadSelfCancelApproval.Start();

                // this has to execute before ThreadGetApproval is able to timeout, and cause
                // PreApprovalResults call (which will display a dialog asking the user what
                // they want to do.
                ThreadSelfCancelApproval.Join();
            }

            // this forces form to wait till threads are done before closing
            m_ThreadShowProgressBar.Join();
            m_ThreadThreadGetApproval.Join();
        }

        /// <summary>
        /// Runs a short exchange with the local listener on m_intTcpIpPort. It sends the encrypted
        /// current Windows account name, waits for one reply of up to 1024 bytes, sends the
        /// encrypted text "Cancelled." and logs the cancel. The reply's content is not examined;
        /// only its arrival is awaited.
        /// </summary>
        private void SelfCancelApproval()
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            byte[] bodyApproval = new byte[1024];

            s.Connect("localhost", m_intTcpIpPort);

            // Blocks until send returns.

            string stringTextToSendThroughTcpIp = null;

            CryptographyDll.CryptographyDllWrapper CryptographyDllWrapper = new CryptographyDll.CryptographyDllWrapper();

            if (CryptographyDllWrapper != null)
            {
                stringTextToSendThroughTcpIp = CryptographyDllWrapper.Encrypt(WindowsIdentity.GetCurrent().Name);
            }

            s.Send(Encoding.UTF8.GetBytes(stringTextToSendThroughTcpIp));

            // Get reply from the server.
            int intBytes = 0;

            try
            {
                // A socket failure here is caught and ignored, so the cancel text is still sent
                // and the cancel is still logged.
                intBytes = s.Receive(bodyApproval);
            }
            catch (SocketException e)
            {
                string stringMessage = e.Message;
            }

            // must send results
            // Blocks until send returns.

            if (CryptographyDllWrapper != null)
            {
                stringTextToSendThroughTcpIp = CryptographyDllWrapper.Encrypt("Cancelled.");
            }

            try
            {
                s.Send(Encoding.UTF8.GetBytes(stringTextToSendThroughTcpIp));
            }
            catch (SocketException e)
            {
                string stringMessage = e.Message;
            }

            // do not close, or if user cancels, secRMM plugin will throw SocketException
            // when trying to send approval or disapproval.

            // put caller on log
            m_Form1.m_secRMMWMIProxy.WriteToSecRMMEventLog(secRMMWMIProxy.SafeCopyMessageIds.SafeCopyApprovalCancelled, "User canceled request for approval to use secRMM SafeCopy");
        }

        private delegate void PreApprovalResultsCallback(int intFunction_in);

        /// <summary>
        /// Invoke rather than BeginInvoke keeps ThreadGetApproval alive until the result page is
        /// built, which buttonCancel_Click's join relies on.
        /// </summary>
        private void PreApprovalResults(int intFunction_in)
        {
            // must test of InvokeRequired
            if (progressBar1.InvokeRequired)
            {
                PreApprovalResultsCallback d = new PreApprovalResultsCallback(PreApprovalResults);

                this.Invoke(d, new object[] { intFunction_in });
            }
            else
            {
                PreApprovalResults2();
            }
        }

        /// <summary>
        /// Decides and shows the final result on the UI thread. A reply whose approver is the
        /// current user is always rejected. Otherwise the request is approved only when the
        /// approval text contains "Approved." in any case; every other outcome leaves the state
        /// Disapproved.
        /// </summary>
        private void PreApprovalResults2()
        {
            // this could have happened prior to timeout.
            string stringHtml = m_stringHTMLCSS;

            string stringLogEntry = "";

            secRMMWMIProxy.SafeCopyMessageIds SafeCopyMessageId = secRMMWMIProxy.SafeCopyMessageIds.SafeCopyApprovalRejected;

            // This local shadows the static property's name; the test below reads the static
            // field, and this local holds only the value just parsed.
            string stringRequireApprovalForCopyOperations = null;

            // assume we will deny
            m_ApprovalState = enumApprovalState.Disapproved;

            progressBar1.Visible = false;

            GetApprovalValues(out m_stringApprover, out m_stringApproval, out stringRequireApprovalForCopyOperations);

            // The copy flag is cached only when nothing is cached yet, the reply was parsed
            // (approver is not "?"), and the value is "0" or "1"; any other value leaves it unset
            // for a later reply.
            if ((m_stringRequireApprovalForCopyOperations == null) && (m_stringApprover != "?"))
            {
                if ((stringRequireApprovalForCopyOperations == "0") || (stringRequireApprovalForCopyOperations == "1"))
                {
                    m_stringRequireApprovalForCopyOperations = stringRequireApprovalForCopyOperations;
                }
            }

            stringHtml += @"<p><strong>Approver: </strong> <span class=""auto-style1"">" + WebUtility.HtmlEncode(m_stringApprover) + "</span></p>";
            stringLogEntry += "Approver: " + m_stringApprover;

            // Approver and current user are compared as exact strings, so the same account spelled
            // in a different case would not match.
            if (m_stringApprover != WindowsIdentity.GetCurrent().Name)
            {
                if (m_stringApproval.IndexOf("Approved.", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    stringHtml += @"<p><strong>Approval: </strong> <span class=""auto-style2"">" + WebUtility.HtmlEncode(m_stringApproval) + "</span></p>";

                    // For a launch approval with the copy flag set to "1", the user is warned that
                    // each copy will also need approval.
                    if ((m_stringRequireApprovalForCopyOperations == "1") && (m_ApprovalData.m_stringPreApprovalRequest == "GetApprovalToLaunchSafeCopy"))
                    {
                        stringHtml += @"<p><strong><span class=""auto-style3"">You will also need approval to perform copy operations.</span></strong></p>";
                    }
                    else if (m_ApprovalData.m_stringPreApprovalRequest == "GetApprovalToPerformCopy")
                    {
                        stringHtml += @"<p><strong><span class=""auto-style2"">Your copy request has been approved.</span></strong></p>";
                    }

                    // OK must be enabled before PerformClick, because PerformClick does nothing
                    // while the button cannot be selected.
                    buttonOK.Enabled = true;

                    m_ApprovalState = enumApprovalState.Approved;

                    SafeCopyMessageId = secRMMWMIProxy.SafeCopyMessageIds.SafeCopyApprovalApproved;

                    // if the approval is for a copy request, and not just to launch secRMM SafeCopy
                    // automatically copy the file
                    if (m_ApprovalData.m_stringPreApprovalRequest == "GetApprovalToPerformCopy")
                    {
                        // auto click OK
                        buttonOK.PerformClick();
                    }
                }
                else
                {
                    buttonCancel.Enabled = true;
                    stringHtml += @"<p><strong>Approval: </strong> <span class=""auto-style3"">" + WebUtility.HtmlEncode(m_stringApproval) + "</span></p>";

                    // Both values are still "?" only when GetApprovalValues could not split the
                    // reply into three parts.
                    if (m_stringApprover == "?" && m_stringApproval == "?")
                    {
                        stringHtml += @"<p><strong><span class=""auto-style3"">Approver terminated communication.  You must restart this program.  Click cancel now.</span></strong></p>";
                    }
                }
                stringLogEntry += " Approval: " + m_stringApproval;
            }
            else
            {
                buttonCancel.Enabled = true;
                stringHtml += @"<p><strong>Approval: </strong> <span class=""auto-style3"">You cannot approve yourself.</span></p>";
                // The stored approval is overwritten, so callers that read stringApproval see a
                // rejection, not the text the approver sent.
                m_stringApproval = "Rejected.";
                stringLogEntry += " Approval: " + m_stringApproval + " Attempt to approve self.";
            }
            webBrowser1.DocumentText = stringHtml;

            // log the approval or denial
            m_Form1.m_secRMMWMIProxy.WriteToSecRMMEventLog(SafeCopyMessageId, stringLogEntry);
        }

        /// <summary>
        /// Parses a reply of the form "Approver: A~Approval: Approved.~1". Splitting on '~' must
        /// give exactly three parts. In the first two, the text after the only colon is trimmed,
        /// which gives "A" and "Approved."; the third part, "1", is taken whole. Any other shape
        /// leaves "?".
        /// </summary>
        private void GetApprovalValues(out string stringApprover_out, out string stringApproval_out, out string stringRequireApprovalForCopyOperations_out)
        {
            stringApprover_out = "?";
            stringApproval_out = "?";
            stringRequireApprovalForCopyOperations_out = "?";

            string[] stringSplit2ReturnedValues = m_stringApprovalResults.Split('~');

            if (stringSplit2ReturnedValues.Length == 3)
            {
                string[] stringSplit = stringSplit2ReturnedValues[0].Split(':');
                string[] stringSplit3 = stringSplit2ReturnedValues[1].Split(':');

                // A value that contains its own colon splits into more than two pieces, so that
                // field stays "?".
                if (stringSplit.Length == 2)
                {
                    stringApprover_out = stringSplit[1].Trim();
                }

                if (stringSplit3.Length == 2)
                {
                    stringApproval_out = stringSplit3[1].Trim();
                }

                stringRequireApprovalForCopyOperations_out = stringSplit2ReturnedValues[2].Trim();
            }
        }

        private void NamedPipeServer_MessageReceived(string message)
        {
            try
            {
                // The pipe thread raises the event, so the handler re-enters itself on the UI
                // thread through Invoke.
                if (buttonCancel.InvokeRequired)
                {
                    MessageReceivedHandler MessageReceivedHandler = new MessageReceivedHandler(NamedPipeServer_MessageReceived);
                    Invoke(MessageReceivedHandler, message);
                }
                else
                {
                    // Appending to DocumentText adds the notice after the current page, and the
                    // sender's text is encoded before it is shown.
                    webBrowser1.DocumentText += WebUtility.HtmlEncode(message) + " has connected and is now processing your request, please wait.\r\n";

                    // Cancel is disabled once the approver is handling the request;
                    // PreApprovalResults2 enables it again when the result is a rejection.
                    buttonCancel.Enabled = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// OK starts disabled and the control box is hidden, so the dialog can be left only through
        /// Cancel or through OK once a request is approved.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FormPreApproval));
            this.webBrowser1 = new WebBrowser();
            this.progressBar1 = new ProgressBar();
            this.buttonCancel = new Button();
            this.buttonOK = new Button();
            this.SuspendLayout();
            // 
            // webBrowser1
            // 
            this.webBrowser1.Location = new Point(13, 13);
            this.webBrowser1.MinimumSize = new Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Size = new Size(580, 250);
            this.webBrowser1.TabIndex = 0;
            this.webBrowser1.Url = new Uri("", UriKind.Relative);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new Point(13, 282);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(580, 23);
            this.progressBar1.TabIndex = 1;
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(218, 311);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = DialogResult.OK;
            this.buttonOK.Enabled = false;
            this.buttonOK.Location = new Point(311, 311);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 23);
            this.buttonOK.TabIndex = 3;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // FormPreApproval
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(605, 347);
            this.ControlBox = false;
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.webBrowser1);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormPreApproval";
            this.Text = "Preapproval Required";
            this.Load += new EventHandler(this.FormPreApproval_Load);
            this.ResumeLayout(false);
        }
    }
}
