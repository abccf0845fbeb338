/*
 * Runs the last step of an encrypted disc wizard. A BackgroundWorker calls CdDvd.CreateCd while a
 * named-pipe listener, started just before it, receives the script's text lines and turns them
 * into log lines and progress values. The worker and the listener both feed the page through
 * ReportProgress, whose handler runs on the UI thread and drives the progress bar; log lines reach
 * the rich text box through Invoke. When the worker finishes it stops the listener. The completion
 * handler then writes the log to a report file named after the disc label the script sent, and
 * shows a Print button that reflows that report into 80-column lines and prints it page by page.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Drawing;
using System.Drawing.Printing;
using System.Management;

namespace secRMMSafeCopy
{
    public class EncryptCdPage3: UserControl, IWizardPage
    {
        private EncryptCdPage1      m_EncryptCdPage1;
        private EncryptCdPage2      m_EncryptCdPage2;
        private WizardHost          m_WizardHost;
        /// <summary>
        /// Bar value shown once work starts. The pipe listener also starts its own counter from
        /// this value, so the first script line reports 6.
        /// </summary>
        public int                  m_intInitialProgressBar1Value = 5;
        /// <summary>
        /// Shared with the pipe listener, which reports its progress through this worker's
        /// ReportProgress.
        /// </summary>
        public ActionCopyBackgroundworker m_ActionCreateCdBackgroundworker;
        /// <summary>
        /// Set as the last step of bw_DoWork, after the listener has been told to stop.
        /// </summary>
        public bool m_boolEncryptCdCompleted;
        private GetMessagesFromPowershell m_GetMessagesFromPowershell;
        private DateTime            m_DateTimeStart;
        private DateTime            m_DateTimeEnd;
        /// <summary>
        /// Folder path returned by CreateCd. The report file name is formed by appending text
        /// directly to it, so it has to end with a separator for the report to land inside the
        /// folder.
        /// </summary>
        private string              m_stringOutputErrorDebugFilesFolder;
        /// <summary>
        /// Written by the pipe thread when the script sends a "Label on Cd " line. If none arrives,
        /// the completion handler fills it with a local timestamp.
        /// </summary>
        public string               m_stringCdLabel;
        /// <summary>
        /// Set only when the report was written and stays null otherwise; File.Exists then returns
        /// false, so Print shows the not-found message.
        /// </summary>
        private string              m_stringCreateCdReportFileName;
        private Font                m_FontForPrintingReportVerdana10Font;
        /// <summary>
        /// Open over the reflowed print copy while printing, so each PrintPage call continues
        /// reading where the previous page stopped.
        /// </summary>
        private StreamReader        m_StreamReaderForPrintingReport;

        private IContainer          components;
        private PictureBox          pictureBox1;
        private ToolTip             toolTipPassword;
        private FolderBrowserDialog folderBrowserDialog1;
        private ToolTip             toolTipFinalizeCd;
        private ToolTip             toolTipSelectFolder;
        private Label               labelTitle;
        private RichTextBox         richTextBox1;
        private ProgressBar         progressBar1;
        private Label               labelStatus;
        private Button              buttonPrint;


        /// <summary>
        /// Keeps page 1 for the settings CreateCd needs, page 2 for its log text, and the host for
        /// the start and finish notifications.
        /// </summary>
        public
        EncryptCdPage3(
            ref System.Windows.Forms.TreeNode          TreeNode_in,
            ref structTreeNodeTag           structTreeNodeTag_in,
            ref EncryptCdPage1              EncryptCdPage1_in,
            ref EncryptCdPage2              EncryptCdPage2_in,
            ref WizardHost                  WizardHost_in
        )
        {
            InitializeComponent();
            
            m_EncryptCdPage1 = EncryptCdPage1_in;
            m_EncryptCdPage2 = EncryptCdPage2_in;

            m_WizardHost = WizardHost_in;
        }


        public UserControl
        Content
        {
            get { return (this); }
        }


        /// <summary>
        /// Handlers are wired before the worker runs so that its first ReportProgress(0) is
        /// handled. The listener is created before RunWorkerAsync so that lines sent while CreateCd
        /// runs have a pipe to connect to.
        /// </summary>
        public void
        Load()
        {
            InitializeRichTextBox1();

            labelStatus.Text = "Creating encrypted Cd...";

            m_ActionCreateCdBackgroundworker = new ActionCopyBackgroundworker();
            m_ActionCreateCdBackgroundworker.WorkerReportsProgress = true;
            m_ActionCreateCdBackgroundworker.WorkerSupportsCancellation = true;
            
            m_ActionCreateCdBackgroundworker.DoWork += new DoWorkEventHandler(bw_DoWork);
            m_ActionCreateCdBackgroundworker.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            m_ActionCreateCdBackgroundworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);

            if (m_ActionCreateCdBackgroundworker.IsBusy != true)
            {
                StartNamedPipeServer();
                
                m_ActionCreateCdBackgroundworker.RunWorkerAsync();
            }
        }


        /// <summary>
        /// Starts the log with page 2's text followed by a line announcing the script call, so the
        /// report file holds the whole wizard's log.
        /// </summary>
        private void
        InitializeRichTextBox1()
        {
            string l_stringEncryptCdPage2richTextBoxText;

            l_stringEncryptCdPage2richTextBoxText = string.Format("{0}\nCalling CreateCd.ps1...\n", m_EncryptCdPage2.richTextBox1.Text);
            richTextBox1.AppendText(l_stringEncryptCdPage2richTextBoxText);
        }


        private void
        StartNamedPipeServer()
        {
            m_GetMessagesFromPowershell = new GetMessagesFromPowershell(this);

            m_GetMessagesFromPowershell.Start();
        }


        /// <summary>
        /// Runs on a worker thread. CreateCd returns the output/error/debug folder and leaves any
        /// failure text in CdDvd.m_stringErrorMessageFromCreateCd. Exceptions are caught here, so
        /// they reach bw_RunWorkerCompleted as a normal finish rather than as e.Error.
        /// </summary>
        private void
        bw_DoWork(object sender, DoWorkEventArgs e)
        {
            m_DateTimeStart = System.DateTime.Now;

            var worker = sender as ActionCopyBackgroundworker;
            
            // Checked once, before CreateCd; a request made while CreateCd runs doesn't stop it.
            if (m_ActionCreateCdBackgroundworker.CancellationPending)
            {
                e.Cancel = true;
            }
            else
            {
                try
                {
                    // Progress 0 is the start signal. bw_ProgressChanged answers it by notifying
                    // the host and setting the bar to the initial value.
                    m_ActionCreateCdBackgroundworker.ReportProgress(0);

                    m_stringOutputErrorDebugFilesFolder = CdDvd.CreateCd(m_EncryptCdPage1.m_TreeNode,
                                                                        m_EncryptCdPage1.m_structTreeNodeTag,
                                                                        m_EncryptCdPage1.m_stringPassword,
                                                                        m_EncryptCdPage1.m_stringFolderWithFiles,
                                                                        m_EncryptCdPage1.m_boolFinalizeCd ? "1" : "0",
                                                                        m_EncryptCdPage1.m_stringOverwriteExistingOnCd);
                    if (!string.IsNullOrEmpty(CdDvd.m_stringErrorMessageFromCreateCd))
                    {
                        MessageBox.Show("Create Cd failed.\n" + CdDvd.m_stringErrorMessageFromCreateCd, "secRMM SafeCopy");
                    }
                }
                catch (Exception Ex)
                {
                    MessageBox.Show("Create Cd failed.\n" + Ex.Message, "secRMM SafeCopy");
                }
            }

            m_DateTimeEnd = System.DateTime.Now;

            worker.m_boolWorkerThreadCompleted = true;
            
            // Setting the listener's shutdown event ends its accept loop. A connection already
            // being read keeps going until its own end line.
            if (m_GetMessagesFromPowershell != null)
            {
                m_GetMessagesFromPowershell.Stop();
            }
            
            m_boolEncryptCdCompleted = true;
        }


        /// <summary>
        /// Runs on the UI thread for reports from both this worker and the pipe thread. Values over
        /// 100 are cut to 100 because ProgressBar.Value throws outside its default 0 to 100 range.
        /// </summary>
        private void
        bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int l_intProgressPercentage  = e.ProgressPercentage;
            
            if (l_intProgressPercentage > 100)
            {
                l_intProgressPercentage = 100;
            }
            progressBar1.Value = l_intProgressPercentage;

            // A 0 report becomes the start notification and then shows the initial value, for
            // example 5, instead of an empty bar.
            if (l_intProgressPercentage == 0)
            {
                m_WizardHost.EncryptCdPage3Start();
                progressBar1.Value = m_intInitialProgressBar1Value;
            }
        }


        private void
        bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                labelStatus.Text = "Canceled!";
                return;
            }

            if (e.Error != null)
            {
                labelStatus.Text = "Error: " + e.Error.Message;
                return;
            }

            // Failure text left by CreateCd turns the result into "with errors" and is added to
            // the log before the end line, so both end up in the report.
            string l_stringResult = "successfully";

            if (!string.IsNullOrEmpty(CdDvd.m_stringErrorMessageFromCreateCd))
            {
                richTextBox1.AppendText(string.Format("ERROR: {0}\n", CdDvd.m_stringErrorMessageFromCreateCd));
                l_stringResult = "with errors";
            }

            string l_stringCreateCdEndedMessage = "CreateCd.ps1 ended.";
            richTextBox1.AppendText(string.Format("{0}\n", l_stringCreateCdEndedMessage));

            labelStatus.Text = string.Format("Encrypted Cd creation completed {0}.  Please click the Finish button now.", l_stringResult);
            
            m_WizardHost.EncryptCdPage3Finish();

            // Report path example: folder C:\out\ and label DISC1 give C:\out\CreateCd_DISC1.rpt.
            // Without a label the name uses local time in yyyy.MM.dd_HHmm form. AppendAllText adds
            // to a file already there with the same name.
            if (!string.IsNullOrEmpty(m_stringOutputErrorDebugFilesFolder))
            {
                if (Directory.Exists(m_stringOutputErrorDebugFilesFolder))
                {
                    if (string.IsNullOrEmpty(m_stringCdLabel))
                    {
                        DateTime l_DateTimeNow_LocalTime = System.DateTime.Now;
                        m_stringCdLabel = l_DateTimeNow_LocalTime.ToString("yyyy.MM.dd_HHmm");
                    }
                    m_stringCreateCdReportFileName = string.Format("{0}CreateCd_{1}.rpt", m_stringOutputErrorDebugFilesFolder, m_stringCdLabel);

                    File.AppendAllText(m_stringCreateCdReportFileName, richTextBox1.Text);                    
                }
            }

            // Shown even when no report was written; the click handler then reports the file as
            // not found.
            buttonPrint.Visible = true;
       }


        /// <summary>
        /// Fires for each append, including those made through Invoke from the pipe thread, so the
        /// view follows the newest line.
        /// </summary>
        private void
        richTextBox1_TextChanged(object sender, EventArgs e)
        {
            // set the current caret position to the end
            richTextBox1.SelectionStart = richTextBox1.Text.Length;
            // scroll it automatically
            richTextBox1.ScrollToCaret();
        }


        /// <summary>
        /// IWizardPage members: this page keeps no inputs, so Save and Cancel do nothing, it never
        /// reports busy, it always counts as valid and it has no validation message.
        /// </summary>
        public void
        Save()
        {
            return;
        }


        public void
        Cancel()
        {
            return;
        }


        public bool
        IsBusy
        {
            get { return (false); }
        }


        public bool
        PageValid
        {
            get
            {
                return (true);
            }
        }


        public string
        ValidationMessage
        {
            get
            {
                return (null);
            }
        }


        /// <summary>
        /// Prints only if the report written at completion still exists.
        /// </summary>
        private void buttonPrint_Click(object sender, EventArgs e)
        {
            if (File.Exists(m_stringCreateCdReportFileName))
            {
                PerformPrint();
            }
            else
            {
                MessageBox.Show("Error\n" + string.Format("ERROR: Report file {0} not found.", m_stringCreateCdReportFileName),
                                    "Print report - File not found",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error,
                                    MessageBoxDefaultButton.Button1);
            }
        }


        /// <summary>
        /// Cuts value into chunkSize pieces, with the last piece holding the remainder. With 80,
        /// length 170 gives rest 10 and 3 chunks: 0–79, 80–159, and a 10-character 160–169. Length
        /// 160 gives rest 0 and 2 chunks, and the last takes a full 80. Callers pass only strings
        /// longer than chunkSize, so at least one chunk exists.
        /// </summary>
        private string[]
        SplitLine(string value, int chunkSize)
        {
            int rest = value.Length % chunkSize;
            int totalChunks = (value.Length / chunkSize) + (rest > 0 ? 1 : 0);

            string[] chunks = new string[totalChunks];

            int i = 0; ;
            for (; i < totalChunks - 1; i++)
            {
                chunks[i] = value.Substring(i * chunkSize, chunkSize);
            }

            int leftOver = rest > 0 ? rest : chunkSize;
            chunks[i] = value.Substring(i * chunkSize, leftOver);

            return (chunks);
        }


        /// <summary>
        /// Writes a .prt copy of the report with lines cut at 80 characters, because
        /// PrintTextFileHandler draws each line at a point with no wrapping. The reader over that
        /// copy and the font are kept in fields for the page handler. Print runs all pages before
        /// returning, so both can be disposed afterward.
        /// </summary>
        private void
        PerformPrint()
        {
            int l_intMaxSizeOfLineInCreateCdReportFile = 80;

            string l_stringPrintFileName = string.Format("{0}.prt", m_stringCreateCdReportFileName);
 
            using (StreamWriter outputFile = new StreamWriter(l_stringPrintFileName))
            {
                foreach (string path in File.ReadLines(m_stringCreateCdReportFileName))
                {
                    if (path.Length > l_intMaxSizeOfLineInCreateCdReportFile)
                    {
                        string[] result = SplitLine(path, l_intMaxSizeOfLineInCreateCdReportFile);
                        for (int i = 0; i < result.Length; i++)
                        {
                            outputFile.WriteLine(result[i]);
                        }

                    }
                    else
                    {
                        outputFile.WriteLine(path);
                    }
                }                
            }

            m_StreamReaderForPrintingReport = new StreamReader(l_stringPrintFileName);

            PrintDocument pd = new PrintDocument();
            m_FontForPrintingReportVerdana10Font = new Font("Verdana", 10);
            pd.PrintPage += new PrintPageEventHandler(PrintTextFileHandler);

            PrintDialog printDialog1 = new PrintDialog();
            printDialog1.Document = pd;
            printDialog1.ShowHelp = true;

            // Printing happens only on OK. Cancelling the dialog still falls through to the
            // cleanup that removes the copy.
            if (printDialog1.ShowDialog() == DialogResult.OK)
            {
                pd.Print();
            }

            //Clean up variables and temp files
            try
            {
                if (pd != null)
                {
                    pd.Dispose();
                    pd = null;
                }

                if (m_FontForPrintingReportVerdana10Font != null)
                {
                    m_FontForPrintingReportVerdana10Font.Dispose();
                    m_FontForPrintingReportVerdana10Font = null;
                }

                //close the reader
                if (m_StreamReaderForPrintingReport != null)
                {
                    m_StreamReaderForPrintingReport.Dispose();
                    m_StreamReaderForPrintingReport = null;
                }

                if (printDialog1 != null)
                {
                    printDialog1.Dispose();
                    printDialog1 = null;
                }

                // The copy can be deleted only after the reader above has released it. Any error
                // in this cleanup is ignored.
                if (File.Exists(l_stringPrintFileName))
                {
                    File.Delete(l_stringPrintFileName);
                }
            }

            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Called once per page. Lines per page is the margin height divided by the font's line
        /// height, for example 960 / 16 = 60. Each line is drawn one line height below the previous
        /// one, starting at the top margin.
        /// </summary>
        private void PrintTextFileHandler(object sender, PrintPageEventArgs ppeArgs)
        {
            Graphics g = ppeArgs.Graphics;
            float linesPerPage = 0;
            float yPos = 0;
            int count = 0;
            float leftMargin = ppeArgs.MarginBounds.Left;
            float topMargin = ppeArgs.MarginBounds.Top;
            string line = null;

            linesPerPage = ppeArgs.MarginBounds.Height / m_FontForPrintingReportVerdana10Font.GetHeight(g);

            while (count < linesPerPage && ((line = m_StreamReaderForPrintingReport.ReadLine()) != null))
            {
                yPos = topMargin + (count * m_FontForPrintingReportVerdana10Font.GetHeight(g));
                g.DrawString(line, m_FontForPrintingReportVerdana10Font, Brushes.Black, leftMargin, yPos, new StringFormat());
                count++;
            }

            // A non-null line means the loop stopped at the page limit rather than at end of file,
            // so another page is requested and the shared reader resumes there.
            if (line != null)
            {
                ppeArgs.HasMorePages = true;
            }
            else
            {
                ppeArgs.HasMorePages = false;
            }
        }


        /// <summary>
        /// Disposing the designer container also disposes the tooltips created with it.
        /// </summary>
        protected override void
        Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Layout code. WordWrap is off so that each text line of the log is one display line; the
        /// Writing media replacement relies on Lines indices matching GetFirstCharIndexFromLine.
        /// The Print button starts hidden until completion.
        /// </summary>
        private void
        InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(EncryptCdPage3));
            this.toolTipPassword = new ToolTip(this.components);
            this.pictureBox1 = new PictureBox();
            this.folderBrowserDialog1 = new FolderBrowserDialog();
            this.toolTipSelectFolder = new ToolTip(this.components);
            this.toolTipFinalizeCd = new ToolTip(this.components);
            this.labelTitle = new Label();
            this.richTextBox1 = new RichTextBox();
            this.progressBar1 = new ProgressBar();
            this.labelStatus = new Label();
            this.buttonPrint = new Button();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // toolTipPassword
            // 
            this.toolTipPassword.ShowAlways = true;
            this.toolTipPassword.ToolTipIcon = ToolTipIcon.Info;
            this.toolTipPassword.ToolTipTitle = "Password";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new Point(417, 157);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(178, 183);
            this.pictureBox1.TabIndex = 8;
            this.pictureBox1.TabStop = false;
            // 
            // folderBrowserDialog1
            // 
            this.folderBrowserDialog1.RootFolder = Environment.SpecialFolder.MyComputer;
            // 
            // toolTipSelectFolder
            // 
            this.toolTipSelectFolder.ToolTipIcon = ToolTipIcon.Info;
            this.toolTipSelectFolder.ToolTipTitle = "Select folder";
            // 
            // toolTipFinalizeCd
            // 
            this.toolTipFinalizeCd.ToolTipIcon = ToolTipIcon.Info;
            this.toolTipFinalizeCd.ToolTipTitle = "Finalize Cd";
            // 
            // labelTitle
            // 
            this.labelTitle.AutoSize = true;
            this.labelTitle.Location = new Point(14, 9);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new Size(184, 13);
            this.labelTitle.TabIndex = 9;
            this.labelTitle.Text = "Encrypted disc creation status/report:";
            // 
            // richTextBox1
            // 
            this.richTextBox1.Location = new Point(17, 30);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new Size(394, 257);
            this.richTextBox1.TabIndex = 11;
            this.richTextBox1.Text = "";
            this.richTextBox1.WordWrap = false;
            this.richTextBox1.TextChanged += new EventHandler(this.richTextBox1_TextChanged);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new Point(17, 316);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(394, 23);
            this.progressBar1.TabIndex = 12;
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new Point(17, 294);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new Size(37, 13);
            this.labelStatus.TabIndex = 13;
            this.labelStatus.Text = "Status";
            // 
            // buttonPrint
            // 
            this.buttonPrint.Location = new Point(427, 30);
            this.buttonPrint.Name = "buttonPrint";
            this.buttonPrint.Size = new Size(75, 23);
            this.buttonPrint.TabIndex = 14;
            this.buttonPrint.Text = "Print";
            this.buttonPrint.UseVisualStyleBackColor = true;
            this.buttonPrint.Visible = false;
            this.buttonPrint.Click += new EventHandler(this.buttonPrint_Click);
            // 
            // EncryptCdPage3
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Window;
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(this.buttonPrint);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.labelTitle);
            this.Controls.Add(this.pictureBox1);
            this.Name = "EncryptCdPage3";
            this.Size = new Size(598, 348);
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }


        /// <summary>
        /// Listens on a named pipe for text lines from the script and turns them into log entries,
        /// the disc label and progress values for the owning page. One accept loop on its own
        /// thread creates a server instance per connection. Each connection is read in an
        /// asynchronous callback until an end line.
        /// </summary>
        public class
        GetMessagesFromPowershell
        {
            EncryptCdPage3 m_EncryptCdPage3;
            /// <summary>
            /// Manual reset, so once Stop sets it, it stays set for every later wait in the accept
            /// loop.
            /// </summary>
            private EventWaitHandle shutdownEvent = new ManualResetEvent(false);
            private string m_stringNamedPipeServerName;
            /// <summary>
            /// Progress counter shared by all connections, starting at the page's initial value.
            /// </summary>
            private int m_intProgressBar1Value;

            public GetMessagesFromPowershell(EncryptCdPage3 EncryptCdPage3_in)
            {
                m_EncryptCdPage3 = EncryptCdPage3_in;

                m_intProgressBar1Value = m_EncryptCdPage3.m_intInitialProgressBar1Value;
            }


            /// <summary>
            /// The pipe name is the process name followed by the process id padded to six digits;
            /// for example, process App with id 1234 gives App001234.
            /// </summary>
            public void
            Start()
            {
                string l_stringProcessName = Process.GetCurrentProcess().ProcessName;
                int l_intProcessId = Process.GetCurrentProcess().Id;
                string l_stringProcessIdD6 = l_intProcessId.ToString("D6");
                
                m_stringNamedPipeServerName = l_stringProcessName + l_stringProcessIdD6;

                // Mono has neither message-mode pipes nor WindowsIdentity.User: there the page goes without the
                // script's messages instead of the thread's exception ending the program.
                Thread l_ThreadGetNamedPipeServerStreamClientConnections = new Thread(() =>
                {
                    try { GetNamedPipeServerStreamClientConnections(); }
                    catch (Exception e) when (e is PlatformNotSupportedException || e is NotImplementedException) { }
                });
                l_ThreadGetNamedPipeServerStreamClientConnections.Start();
            }


            public void
            Stop()
            {
                shutdownEvent.Set();
            }


            /// <summary>
            /// Each pass builds a fresh server instance that LocalSystem and the current user can
            /// open, allowing as many instances as the system permits. It then waits for either a
            /// client or the shutdown event. The callback takes ownership of a connected instance,
            /// which is why only the shutdown and IOException paths close it here.
            /// </summary>
            private void
            GetNamedPipeServerStreamClientConnections()
            {
                bool boolNamedPipeServerThreadsStarted = false;
                while( !boolNamedPipeServerThreadsStarted )
                {
                    PipeAccessRule rule1 = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow);
                    // The current user gets read/write plus new instances and LocalSystem gets
                    // read/write, so the script can open the pipe.
                    PipeAccessRule rule2 = new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance, AccessControlType.Allow);          
                    PipeSecurity pipeSecurity = new PipeSecurity();
                    pipeSecurity.AddAccessRule(rule1);
                    pipeSecurity.AddAccessRule(rule2);

                    NamedPipeServerStream l_NamedPipeServerStream = new NamedPipeServerStream(m_stringNamedPipeServerName,
                                                                                              PipeDirection.In,
                                                                                              NamedPipeServerStream.MaxAllowedServerInstances,
                                                                                              PipeTransmissionMode.Message,
                                                                                              PipeOptions.Asynchronous,
                                                                                              0, 0,
                                                                                              pipeSecurity);
                    try
                    {
                        IAsyncResult iar = l_NamedPipeServerStream.BeginWaitForConnection(ProcessClientConnection, l_NamedPipeServerStream);

                        // Index 0 means a client connected and the loop goes round to offer a new
                        // instance; index 1 means Stop was called.
                        int i = WaitHandle.WaitAny(new WaitHandle[] { iar.AsyncWaitHandle, shutdownEvent });
                        if( i == 0 )
                        {
                            // Got a connection - will spin up a new named pipe server instance next time around.
                        }
                        else if( i == 1 )
                        {
                            //Program is shutting down, don't spin up a new named pipe server.
                            l_NamedPipeServerStream.Close();
                            l_NamedPipeServerStream.Dispose();
                            // Setting this flag ends the loop; it is set only on shutdown.
                            boolNamedPipeServerThreadsStarted = true;
                        }
                    }
                    catch( IOException )
                    {
                        // An IOException from the wait drops this instance, and the loop tries
                        // again with a new one.
                        l_NamedPipeServerStream.Close();
                        l_NamedPipeServerStream.Dispose();
                    }
                }
            }


            /// <summary>
            /// Runs on a thread-pool thread when a client connects, and owns and disposes the
            /// instance passed as state. It reads lines until an empty line, end of stream, or a
            /// line beginning "disconnecting ". Any exception ends this connection without a
            /// message.
            /// </summary>
            private void
            ProcessClientConnection(IAsyncResult iar)
            {
                try
                {
                    using (NamedPipeServerStream l_NamedPipeServerStream = (NamedPipeServerStream)iar.AsyncState)
                    { 
                         // End waiting for the connection
                        using (StreamReader l_StreamReader = new StreamReader(l_NamedPipeServerStream))
                        {
                            l_NamedPipeServerStream.EndWaitForConnection(iar);

                            bool bMessagesWillSoonBeSent = true;

                            while (bMessagesWillSoonBeSent)
                            {
                                string l_stringPowershellText = l_StreamReader.ReadLine();

                                if (!string.IsNullOrEmpty(l_stringPowershellText))
                                {
                                    m_intProgressBar1Value++;

                                    if ("Calling FormatCdInternal".Equals(l_stringPowershellText))
                                    {
                                        m_intProgressBar1Value = 20;
                                    }
                                    else if ("Calling EncryptCdInternal".Equals(l_stringPowershellText))
                                    {
                                        m_intProgressBar1Value = 30;
                                    }
                                    else if (l_stringPowershellText.StartsWith("Label on Cd "))
                                    {
                                        // The label is the last space-separated word; for example,
                                        // "Label on Cd DISC1" gives DISC1.
                                        string l_stringCdLabel = l_stringPowershellText.Split(' ').Last();
                                        m_EncryptCdPage3.m_stringCdLabel = l_stringCdLabel;
                                    }

                                    else if (l_stringPowershellText.StartsWith("disconnecting "))
                                    {
                                        // An end line isn't logged. It stops reading, and it sets
                                        // the bar to 100 only if it names CreateCd.ps1.
                                        bMessagesWillSoonBeSent = false;

                                        if (l_stringPowershellText.IndexOf("CreateCd.ps1") != -1)
                                        {
                                            m_intProgressBar1Value = 100;
                                        }
                                    }

                                    if (bMessagesWillSoonBeSent)
                                    {
                                        // Invoke runs the update on the UI thread and waits for
                                        // it, so lines appear in the order they were read.
                                        m_EncryptCdPage3.richTextBox1.Invoke((MethodInvoker)(() =>
                                        {
                                            bool l_bUpdatedExisting = false;
                                            string l_stringWritingMedia = "Writing media: ";

                                            // A "Writing media: " line replaces the last such line
                                            // instead of adding a new one. Because each append
                                            // ends with \n, Lines ends with an empty entry, which
                                            // the check skips; the search covers the last three
                                            // entries. For example, "A\nWriting media: 10%\n"
                                            // gives [A, Writing media: 10%, ""], so entry 1 is
                                            // selected without its newline and overwritten.
                                            if (l_stringPowershellText.StartsWith(l_stringWritingMedia))
                                            {
                                                string[] l_astringRichTextBoxLines = m_EncryptCdPage3.richTextBox1.Lines;

                                                int l_intLastLine = l_astringRichTextBoxLines.Length;
                                                if (l_intLastLine > 0)
                                                {
                                                    l_intLastLine--;
                                                    for (int i = l_intLastLine; i != l_intLastLine - 3; i--)
                                                    {
                                                        if (!string.IsNullOrEmpty(l_astringRichTextBoxLines[i]))
                                                        {
                                                            if (l_astringRichTextBoxLines[i].StartsWith(l_stringWritingMedia))
                                                            {
                                                                int l_intRichTextLineStart = m_EncryptCdPage3.richTextBox1.GetFirstCharIndexFromLine(i);
                                                                // One before the next line's start, so the newline
                                                                // stays and the replaced line keeps its line break.
                                                                int l_intRichTextLineEnd = m_EncryptCdPage3.richTextBox1.GetFirstCharIndexFromLine(i + 1) - 1;
                                                                m_EncryptCdPage3.richTextBox1.Select(l_intRichTextLineStart, l_intRichTextLineEnd - l_intRichTextLineStart);
                                                                
                                                                m_EncryptCdPage3.richTextBox1.SelectedText = l_stringPowershellText;
                                                                l_bUpdatedExisting = true;

                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            if (!l_bUpdatedExisting)
                                            {
                                                m_EncryptCdPage3.richTextBox1.AppendText(string.Format("{0}\n", l_stringPowershellText));
                                            }
                                        }));
                                    }
                                
                                    // While reading continues, a count past 100 is set back to 99;
                                    // for example, 100 plus one line gives 101 and then 99.
                                    if (m_intProgressBar1Value > 100)
                                    {
                                        if (bMessagesWillSoonBeSent)
                                        {
                                            m_intProgressBar1Value = 99;
                                        }
                                    }
                                    // ReportProgress can be called from this thread; the worker
                                    // passes the value to bw_ProgressChanged on the UI thread.
                                    m_EncryptCdPage3.m_ActionCreateCdBackgroundworker.ReportProgress(m_intProgressBar1Value);

                                }
                                else
                                {
                                    bMessagesWillSoonBeSent = false;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
        }
    }
}
