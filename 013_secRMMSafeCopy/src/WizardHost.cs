/*
 * Hosts a list of wizard pages in one window, swapping each page's Content into a panel. Next
 * checks PageValid, calls Save and moves forward with Load. Back moves without saving or loading,
 * so a revisited page keeps what it showed. Finish stays disabled until a page calls
 * EncryptCdPage3Finish, and Cancel closes the wizard only when the current page is not busy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace secRMMSafeCopy
{
    /// <summary>
    /// Shows the wizard pages one after another with Back, Next, Finish and Cancel. Next goes on
    /// only when the page is valid (else it shows the page's message), saving it and loading the next.
    /// </summary>
    public class WizardHost : Form
    {
        /// <summary>
        /// Must be filled before the window is shown, since Shown opens page 0.
        /// </summary>
        public List<IWizardPage> Pages = new List<IWizardPage>();
        private int m_intCurrentPage = -1;
        private Panel panelContent = new Panel();
        private Button buttonBack = new Button();
        private Button buttonNext = new Button();
        private Button buttonFinish = new Button();
        private Button buttonCancel = new Button();

        public WizardHost()
        {
            Text = "secRMM SafeCopy - Create Encrypted Cd/Dvd/Blu-ray";
            ClientSize = new Size(640, 520);
            panelContent.SetBounds(0, 0, 640, 480);
            panelContent.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(panelContent);
            int intLeft = 280;
            foreach (Button button in new Button[] { buttonBack, buttonNext, buttonFinish, buttonCancel })
            {
                button.SetBounds(intLeft, 488, 80, 25);
                button.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                Controls.Add(button);
                // Buttons sit 88 pixels apart, at x = 280, 368, 456 and 544, so the last ends at
                // 624 inside the 640-pixel width.
                intLeft += 88;
            }
            buttonBack.Text = "< Back";
            buttonNext.Text = "Next >";
            buttonFinish.Text = "Finish";
            buttonCancel.Text = "Cancel";
            buttonBack.Click += delegate(object sender, EventArgs e) { ShowPage(m_intCurrentPage - 1, false); };
            buttonNext.Click += new EventHandler(buttonNext_Click);
            // Setting DialogResult on a form shown modally closes it and returns that value to the
            // caller.
            buttonFinish.Click += delegate(object sender, EventArgs e) { DialogResult = DialogResult.OK; };
            buttonCancel.Click += new EventHandler(buttonCancel_Click);
            Shown += delegate(object sender, EventArgs e) { ShowPage(0, true); };
        }

        private void ShowPage(int intPage_in, bool boolLoad_in)
        {
            m_intCurrentPage = intPage_in;
            IWizardPage page = Pages[intPage_in];
            panelContent.Controls.Clear();
            page.Content.Dock = DockStyle.Fill;
            panelContent.Controls.Add(page.Content);
            buttonBack.Enabled = intPage_in > 0;
            // On the last page Next is disabled, leaving Finish, enabled only through
            // EncryptCdPage3Finish, as the way forward.
            buttonNext.Enabled = intPage_in < Pages.Count - 1;
            // Finish is turned off on every page change, including Back from the last page.
            buttonFinish.Enabled = false;
            if (boolLoad_in)
            {
                page.Load();
            }
        }

        private void buttonNext_Click(object sender, EventArgs e)
        {
            IWizardPage page = Pages[m_intCurrentPage];
            if (!page.PageValid)
            {
                MessageBox.Show(page.ValidationMessage, Text);
                return;
            }
            page.Save();
            ShowPage(m_intCurrentPage + 1, true);
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            IWizardPage page = Pages[m_intCurrentPage];
            // While the page reports busy, the click does nothing; otherwise the page gets its
            // Cancel call before the wizard closes.
            if (!page.IsBusy)
            {
                page.Cancel();
                DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Page 3 started the CD creation: no going back or cancelling while it runs.
        /// </summary>
        public void EncryptCdPage3Start()
        {
            buttonBack.Enabled = false;
            buttonCancel.Enabled = false;
        }

        /// <summary>
        /// Page 3 ended: Finish closes the wizard.
        /// </summary>
        public void EncryptCdPage3Finish()
        {
            buttonFinish.Enabled = true;
        }
    }
}
