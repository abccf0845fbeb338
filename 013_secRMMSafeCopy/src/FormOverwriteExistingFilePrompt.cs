/*
 * Asks from the copy thread whether an existing target file is replaced, returning OK for
 * Overwrite and Cancel for Skip. A check box lets the caller reuse the answer for later conflicts.
 * ShowDialog marshals the modal dialog onto the copy window's thread.
 */
using System.Drawing;
using System.Windows.Forms;

namespace secRMMSafeCopy
{
    /// <summary>
    /// Asks whether an existing target file is overwritten: OK overwrites, Cancel skips it.
    /// </summary>
    public class FormOverwriteExistingFilePrompt : Form
    {
        /// <summary>
        /// Public so the caller can read Checked after the dialog closes.
        /// </summary>
        public CheckBox checkBoxDoThisForAllConflicts = new CheckBox();
        private FormCopyOperation m_FormCopyOperation;

        public FormOverwriteExistingFilePrompt(string stringFile_in, FormCopyOperation FormCopyOperation_in, bool boolShowDetailsDialog_in)
        {
            m_FormCopyOperation = FormCopyOperation_in;
            Text = "secRMM SafeCopy";
            ClientSize = new Size(460, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Label label = new Label();
            label.SetBounds(10, 10, 440, 40);
            label.Text = "The file " + stringFile_in + " already exists. Overwrite it?";
            checkBoxDoThisForAllConflicts.SetBounds(10, 55, 300, 20);
            checkBoxDoThisForAllConflicts.Text = "Do this for all conflicts";
            Button buttonOK = new Button();
            buttonOK.SetBounds(280, 85, 80, 25);
            buttonOK.Text = "Overwrite";
            buttonOK.DialogResult = DialogResult.OK;
            Button buttonCancel = new Button();
            buttonCancel.SetBounds(370, 85, 80, 25);
            buttonCancel.Text = "Skip";
            buttonCancel.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { label, checkBoxDoThisForAllConflicts, buttonOK, buttonCancel });
            // Enter chooses Overwrite and Esc chooses Skip; closing the window from its title bar
            // also gives Cancel.
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
        }

        /// <summary>
        /// Shown from the copy thread: the dialog runs on the copy window's thread.
        /// </summary>
        public new DialogResult ShowDialog()
        {
            // With no copy window, the dialog opens on the calling thread with no owner.
            if (m_FormCopyOperation == null)
            {
                return base.ShowDialog();
            }
            DialogResult dialogResult = DialogResult.Cancel;
            // Invoke blocks this thread until the dialog closes on the window's own thread. The
            // copy window is the owner, so CenterParent centres the dialog over it.
            m_FormCopyOperation.Invoke(new MethodInvoker(delegate() { dialogResult = base.ShowDialog(m_FormCopyOperation); }));
            return dialogResult;
        }
    }
}
