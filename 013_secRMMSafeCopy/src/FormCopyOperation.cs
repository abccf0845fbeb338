/*
 * Runs ActionCopy.PerformCopy on a BackgroundWorker pool thread and shows its progress in a list.
 * A progress report of 0 turns the ActionCopy's current source, type, target and status fields
 * into a new row, then sets its AutoResetEvent. A report of 100, and the completion event, update
 * the status label and relabel Cancel as Close. Cancel acts through the static
 * Form1.m_boolUserClickedCancel flag, which is cleared before each start.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace secRMMSafeCopy
{
    /// <summary>
    /// Runs an ActionCopy on a worker and lists each step it reports; Cancel stops the copy.
    /// </summary>
    public class FormCopyOperation : Form
    {
        private ActionCopy m_ActionCopy;
        private string m_stringTarget;
        private bool m_boolWritingToRemovableMedia;
        private bool m_boolPracticeRun;
        private bool m_boolShowDetailsDialog;
        private bool m_boolShowTraceData;
        private ActionCopyBackgroundworker m_ActionCopyBackgroundworker = new ActionCopyBackgroundworker();
        public ListView listView1 = new ListView();
        public Label labelStatus = new Label();
        private Button buttonCancel = new Button();
        public bool m_boolCopyResult = false;

        public FormCopyOperation(ActionCopy ActionCopy_in, string stringTarget_in, bool boolWritingToRemovableMedia_in,
            bool boolPracticeRun_in, bool boolShowDetailsDialog_in, bool boolShowTraceData_in)
        {
            m_ActionCopy = ActionCopy_in;
            m_stringTarget = stringTarget_in;
            m_boolWritingToRemovableMedia = boolWritingToRemovableMedia_in;
            m_boolPracticeRun = boolPracticeRun_in;
            m_boolShowDetailsDialog = boolShowDetailsDialog_in;
            m_boolShowTraceData = boolShowTraceData_in;

            Text = "secRMM SafeCopy - Copy to " + stringTarget_in;
            ClientSize = new Size(720, 320);
            listView1.Dock = DockStyle.Fill;
            listView1.View = View.Details;
            listView1.FullRowSelect = true;
            foreach (string stringColumn in new string[] { "Source", "Type", "Target", "Status" })
            {
                listView1.Columns.Add(stringColumn, 175);
            }
            labelStatus.Dock = DockStyle.Bottom;
            labelStatus.Text = "Copying...";
            buttonCancel.Dock = DockStyle.Bottom;
            buttonCancel.Text = "Cancel";
            buttonCancel.Click += new EventHandler(buttonCancel_Click);
            // The Fill list is added first so docking lays it out last, in the space left after
            // the button docks to the very bottom and the label docks just above it.
            Controls.Add(listView1);
            Controls.Add(labelStatus);
            Controls.Add(buttonCancel);

            m_ActionCopyBackgroundworker.WorkerReportsProgress = true;
            m_ActionCopyBackgroundworker.DoWork += new DoWorkEventHandler(bw_DoWork);
            m_ActionCopyBackgroundworker.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            m_ActionCopyBackgroundworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            // Starting on Shown rather than in the constructor lets the window appear first.
            // RunWorkerAsync, called here on the UI thread, captures that thread, so
            // ProgressChanged and RunWorkerCompleted run on it.
            Shown += delegate(object sender, EventArgs e)
            {
                // The flag is static, so a cancel left over from an earlier copy is cleared before
                // this one starts.
                Form1.m_boolUserClickedCancel = false;
                m_ActionCopyBackgroundworker.RunWorkerAsync();
            };
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = m_ActionCopy.PerformCopy(m_stringTarget, m_boolWritingToRemovableMedia, this, ref m_ActionCopyBackgroundworker, ref e,
                m_boolPracticeRun, m_boolShowDetailsDialog, m_boolShowTraceData);
            // Reached only when PerformCopy returns. If it throws, this flag stays unset and the
            // exception arrives as e.Error in RunWorkerCompleted.
            m_ActionCopyBackgroundworker.m_boolWorkerThreadCompleted = true;
        }

        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 0)
            {
                string stringStatus = m_ActionCopy.m_stringCurrentStatus;
                if (m_boolShowTraceData && !string.IsNullOrEmpty(m_ActionCopy.m_stringSourceCodeTrace))
                {
                    stringStatus += " (" + m_ActionCopy.m_stringSourceCodeTrace + ")";
                }
                ListViewItem listViewItem = new ListViewItem(new string[] { m_ActionCopy.m_stringCurrentSource ?? "",
                    m_ActionCopy.m_stringCurrentType ?? "", m_ActionCopy.m_stringCurrentTarget ?? "", stringStatus ?? "" });
                listView1.Items.Add(listViewItem).EnsureVisible();
                // The event is set only after the row is in the list, so a thread waiting on it
                // resumes with the row already shown.
                m_ActionCopy.m_AutoResetEventUIProcessed.Set();
            }
            else if (e.ProgressPercentage == 100)
            {
                labelStatus.Text = "Copy operation finished.";
                buttonCancel.Text = "Close";
            }
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result must not be read when Error is set, because its getter then throws; the error
            // branch leaves m_boolCopyResult false.
            if (e.Error != null)
            {
                labelStatus.Text = "Error: " + e.Error.Message;
            }
            else
            {
                m_boolCopyResult = (bool)e.Result;
                labelStatus.Text = m_boolCopyResult ? "Copy operation " + ActionCopy.m_stringCompletedCopyOperationText + "." : "Copy operation failed.";
            }
            buttonCancel.Text = "Close";
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // While the copy runs, the click only raises the shared flag and the window stays
            // open. Once the worker is done, the same button, now labelled Close, closes it.
            if (m_ActionCopyBackgroundworker.IsBusy)
            {
                Form1.m_boolUserClickedCancel = true;
            }
            else
            {
                Close();
            }
        }
    }
}
