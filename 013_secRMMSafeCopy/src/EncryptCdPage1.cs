/*
 * A wizard page that collects a password, a source folder, a finalize flag and one data
 * classification for writing encrypted data to a CD/DVD drive. Load fetches the drive's properties
 * through Form1. PageValid then runs its checks in a fixed chain and stops at the first failure:
 * write protection, password, folder exists, folder not empty, disc space, overwrite prompt,
 * pre-approval. ValidationMessage reads m_longAmountNeededOnDisc and m_CopyAction, which PageValid
 * sets, so PageValid must run first. Save copies the trimmed control values into the public
 * fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using secRMMSafeCopy;

namespace secRMMSafeCopy
{
    public class EncryptCdPage1 : UserControl, IWizardPage
    {
        /// <summary>
        /// Drive node and tag passed to the constructor; every CdDvd query on this page uses them.
        /// </summary>
        public TreeNode m_TreeNode;
        public structTreeNodeTag m_structTreeNodeTag;
        /// <summary>
        /// Filled by Load; GetFreeSpaceConsideringOverheadAsLong dereferences it, so Load must run
        /// before any space check.
        /// </summary>
        public CdDvd.CdDvdProperties m_CdDvdProperties;
        public Form1 m_Form1;
        /// <summary>
        /// Created only by GetPreApproval when approval is required; stays null otherwise, which
        /// makes ValidationMessage skip the approval check.
        /// </summary>
        public ActionCopy m_CopyAction;

        //--------------------------// 
        // Values to be set by Save //
        //--------------------------//
        public string m_stringPassword;
        /// <summary>
        /// Set by Save with trailing slashes removed, and also by the folder browser button.
        /// </summary>
        public string m_stringFolderWithFiles;
        public bool m_boolFinalizeCd;
        /// <summary>
        /// Recomputed on each PageValid read, and cleared again when the drive still reports free
        /// space.
        /// </summary>
        private bool m_boolIsMediaWriteProtected = false;

        /// <summary>
        /// String flag that becomes "1" once the user agrees to overwrite an encrypted disc. No
        /// code here sets it back to "0".
        /// </summary>
        public string m_stringOverwriteExistingOnCd = "0";

        /// <summary>
        /// Checked classification names joined by ", ". The ItemCheck handler normally leaves at
        /// most one item checked.
        /// </summary>
        public string m_stringClassification;
        /// <summary>
        /// Number of bytes by which the folder exceeds the usable disc space, or 0 when it fits. It
        /// is written by PageValid and read by ValidationMessage.
        /// </summary>
        public long m_longAmountNeededOnDisc;

        private System.ComponentModel.IContainer components;
        private Label labelTitle;
        private PictureBox pictureBox1;
        private Label labelClassification;
        private TextBox textBoxDescription;
        private TextBox textBoxPassword;
        private Label labelFilesFolder;
        private Label labelPassword;
        private PictureBox pictureBoxPasswordStrength;
        private ToolTip toolTipPassword;
        private PictureBox pictureBoxHelpIconForPassword;
        private TextBox textBoxFolderWithFiles;
        private FolderBrowserDialog folderBrowserDialog1;
        private Button buttonShowFolderBrowserDialog;
        private CheckBox checkBoxFinalizeCd;
        private PictureBox pictureBoxHelpIconForFinalizeCd;
        private PictureBox pictureBoxHelpIconForSelectFolder;
        private ToolTip toolTipFinalizeCd;
        private ToolTip toolTipSelectFolder;
        private CheckBox checkBoxShowPassword;
        public CheckedListBox checkedListBoxClassification;
        private PictureBox pictureBoxHelpIconForClassification;
        private ToolTip toolTipClassification;

        /// <summary>
        /// Only stores the references; the drive is not queried until Load.
        /// </summary>
        public EncryptCdPage1(ref TreeNode TreeNode_in, ref structTreeNodeTag structTreeNodeTag_in, Form1 Form1_in)
        {
            InitializeComponent();

            m_TreeNode = TreeNode_in;
            m_structTreeNodeTag = structTreeNodeTag_in;
            m_Form1 = Form1_in;

        } // End of constructor

        public UserControl Content
        {
            get { return this; }
        }

        public void Load()
        {
            InitializeDialog(m_TreeNode, m_structTreeNodeTag);
        }

        private void InitializeDialog(TreeNode TreeNodeTarget_in, structTreeNodeTag structTreeNodeTag_in)
        {
            // Must come before any free-space calculation, which reads m_CdDvdProperties.
            m_CdDvdProperties = Form1.GetCdDvdDataForGui(TreeNodeTarget_in, structTreeNodeTag_in);

            // Checks the first item ("Unclassified") as the default; the ItemCheck handler
            // unchecks every other item.
            checkedListBoxClassification.SetItemChecked(0, true);

        } // End of InitializeDialog

        public void Save()
        {
            // Trimmed the same way PageValid trims it, so the stored password is the one whose
            // length was checked.
            m_stringPassword = textBoxPassword.Text.Trim();

            m_stringFolderWithFiles = textBoxFolderWithFiles.Text.Trim();
            if (m_stringFolderWithFiles.EndsWith(@"\") || m_stringFolderWithFiles.EndsWith("/"))
            {
                // TrimEnd removes every trailing separator: "C:\Data\\" becomes "C:\Data", and a
                // drive root "C:\" becomes "C:".
                m_stringFolderWithFiles = m_stringFolderWithFiles.TrimEnd(new char[] { '/', '\\' }); // Remove trailing backslash or forward slash
            }

            m_boolFinalizeCd = checkBoxFinalizeCd.Checked;

            List<string> checkedClassifications = new List<string>();

            foreach(object chkItem in checkedListBoxClassification.CheckedItems )
            {
                checkedClassifications.Add(chkItem.ToString());
            }

            // Yields an empty string when nothing is checked.
            m_stringClassification = string.Join(", ", checkedClassifications);

        } // End of Save

        public void Cancel()
        {
        }

        public bool IsBusy
        {
            get { return false; }
        }

        /// <summary>
        /// Prompts only when the disc is already encrypted; otherwise returns true. Yes sets the
        /// overwrite flag and returns true, while No or Cancel return false.
        /// </summary>
        private bool AskUserAboutOverwritingDisc()
        {
            bool boolReturn = true;

            if (CdDvd.IsMediaEncrypted(m_TreeNode))
            {
                string stringDriveLetter = CdDvd.GetDriveLetter(m_structTreeNodeTag);

                switch (MessageBox.Show(string.Format("Drive {0} is already encrypted.\nDo you want to overwrite this disc?", stringDriveLetter), @"secRMM SafeCopy - Burn Cd/Dvd/Blu-Ray", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
                {
                    case DialogResult.Yes: m_stringOverwriteExistingOnCd = "1"; break;
                    case DialogResult.No:
                    case DialogResult.Cancel: boolReturn = false; Cancel(); break;

                }
            }

            return boolReturn;

        } // End of AskUserAboutOverwritingDisc

        /// <summary>
        /// Each check runs only if all earlier ones passed, so the overwrite prompt and the
        /// pre-approval dialog appear only after the cheaper checks succeed. Reading this property
        /// can show dialogs and creates a new m_CopyAction each time approval is required.
        /// </summary>
        public bool PageValid
        {
            get
            {
                bool pageIsValid = true;

                m_boolIsMediaWriteProtected = CdDvd.IsMediaWriteProtected(m_TreeNode);
                if (m_boolIsMediaWriteProtected == true)
                {
                    // Write-protected media is still accepted while the drive reports nonzero free
                    // space. It fails here only when free space is exactly 0.
                    if (CdDvd.GetFreeSpace(m_TreeNode) != 0)
                    {
                        m_boolIsMediaWriteProtected = false;
                    }
                    else
                    {
                        pageIsValid = false;
                    }
                }

                //---------------------//
                // Check password      //
                //---------------------//
                if (pageIsValid == true)
                {
                    string stringTextBoxPassword = textBoxPassword.Text.Trim();
                    // Length is counted after trimming, so "  abc1234  " counts as 7 characters
                    // and fails the 8-character minimum.
                    pageIsValid = (stringTextBoxPassword.Length > 0); // Blank entered?
                    if (pageIsValid == true)
                    {
                        pageIsValid = (stringTextBoxPassword.Length >= 8); 
                    }
                }

                //---------------------------------//
                // Check folder with files to copy //
                //---------------------------------//
                if (pageIsValid == true)
                {
                    pageIsValid = ValidateFolderWithFilesExists();
                }

                if (pageIsValid == true)
                {
                    pageIsValid = ValidateFolderWithFilesIsNotEmpty();
                }

                //---------------------------------------//
                // Check available space on target media //
                //---------------------------------------//

                if (pageIsValid == true)
                {
                    // The shortfall is stored in a field so ValidationMessage can report the exact
                    // numbers without measuring the folder again.
                    m_longAmountNeededOnDisc = CheckAvailableDiscSpace();
                    if (m_longAmountNeededOnDisc != 0)
                    {
                        pageIsValid = false;   // There is not enough space on the disc.
                    }
                }

                // Ask user about overwriting disc
                if (pageIsValid == true)
                {
                    pageIsValid = AskUserAboutOverwritingDisc();
                }

                if(pageIsValid == true)
                {
                    pageIsValid = GetPreApproval();
                }

                return pageIsValid;
            }
        }

        /// <summary>
        /// Approval is needed only when the setting is exactly "1". A null, empty or any other
        /// value returns true without creating m_CopyAction.
        /// </summary>
        private bool GetPreApproval()
        {
            bool b = false;
            if (!String.IsNullOrEmpty(FormPreApproval.stringRequireApprovalForCopyOperations))
            {
                if (FormPreApproval.stringRequireApprovalForCopyOperations == "1")
                {
                    // Preapproval is required
                    m_CopyAction = new ActionCopy(1, m_Form1);
                    // Reads the text box afresh, so the folder matches the one validated above.
                    m_CopyAction.AddDirectory(textBoxFolderWithFiles.Text.Trim(), false, 1, false, null);
                    // The result from the pre-approval process decides whether the page passes.
                    b = m_CopyAction.ProcessPreApproval(false);
                }
                else
                {
                    b = true;
                }
            }
            else
            {
                b = true;
            }

            return b;
        }

        /// <summary>
        /// Returns null when every check passes. It walks the checks in the same order as PageValid
        /// and moves focus to the offending control. The disc-space message depends on the
        /// shortfall stored by the last PageValid.
        /// </summary>
        public string ValidationMessage
        {
            get
            {

                string stringReturn = null;

                //---------------------//
                // Check password      //
                //---------------------//

                string stringTextBoxPassword = textBoxPassword.Text.Trim();

                if (stringReturn == null)
                {
                    if (stringTextBoxPassword.Length == 0)
                    {
                        textBoxPassword.Focus();
                        stringReturn = "Please specify a password.";
                    }
                }

                if (string.IsNullOrEmpty(stringReturn))
                {
                    if (stringTextBoxPassword.Length < 8)
                    {
                        // Password must be at least 8 characters long.
                        textBoxPassword.Focus();
                        stringReturn = "Please specify a password that is at least 8 characters.";
                    }
                }

                //-------------------------------------//
                // Check file folder to copy exists    //
                //-------------------------------------//
                if (string.IsNullOrEmpty(stringReturn))
                {
                    // Check if folder with files to copy exists
                    if (!ValidateFolderWithFilesExists())
                    {
                        // Folder does not exist
                        string stringTextBoxFolderWithFiles = textBoxFolderWithFiles.Text.Trim();
                        textBoxFolderWithFiles.Focus();
                        stringReturn = string.Format(@"ERROR: Folder {0} does not exist.", stringTextBoxFolderWithFiles);
                    }
                }

                //----------------------------------------//
                // Check folder with files to copy is not //
                // empty                                  //
                //----------------------------------------//
                if (string.IsNullOrEmpty(stringReturn))
                {
                    // Check if folder with files to copy is not empty
                    if (!ValidateFolderWithFilesIsNotEmpty())
                    {
                        // Folder is empty
                        string stringTextBoxFolderWithFiles = textBoxFolderWithFiles.Text.Trim();
                        textBoxFolderWithFiles.Focus();
                        stringReturn = string.Format(@"ERROR: Folder {0} is empty.", stringTextBoxFolderWithFiles);
                    }
                }

                //---------------------------------------//
                // Check available space on target disc  //
                //---------------------------------------//
                if (string.IsNullOrEmpty(stringReturn))
                {
                    // Only a positive shortfall produces a message; 0 means the folder fits.
                    if (m_longAmountNeededOnDisc > 0)
                    {
                        string stringTextBoxFolderWithFiles = textBoxFolderWithFiles.Text.Trim();
                        textBoxFolderWithFiles.Focus();
                        string stringFreeSpace = GetFreeSpaceConsideringOverheadAsString();
                        string stringFreeSpaceFormatted = "";
                        if (!string.IsNullOrEmpty(stringFreeSpace))
                        {
                            // Round-trips the number so it can be shown both with group separators
                            // ("N0", current culture) and in the size format from EncryptCdPage2.
                            long longFreeSpaceLocal = long.Parse(stringFreeSpace);
                            stringFreeSpace = longFreeSpaceLocal.ToString("N0");
                            stringFreeSpaceFormatted = EncryptCdPage2.FormatSize(longFreeSpaceLocal);
                        }
                        string stringNeededOnDisc = m_longAmountNeededOnDisc.ToString();
                        string stringNeededOnDiscFormatted = "";
                        if (!string.IsNullOrEmpty(stringNeededOnDisc))
                        {
                            long longNeededOnDiscLocal = long.Parse(stringNeededOnDisc);
                            // For example, a shortfall of 5000000 is shown as "5,000,000" plus the
                            // formatted size in brackets.
                            stringNeededOnDisc = m_longAmountNeededOnDisc.ToString("N0");
                            stringNeededOnDiscFormatted = EncryptCdPage2.FormatSize(longNeededOnDiscLocal);
                        }
                        string stringMessage = @"There is not enough space on the disc for folder {0}: Required={1} ({2}), Available={3} ({4})";
                        string stringReturnFormatted = @"There is not enough space on the disc.";
                        // If formatting throws, the exception text is shown in a message box and
                        // the generic sentence is returned instead.
                        try
                        {
                            stringReturnFormatted = string.Format(stringMessage, stringTextBoxFolderWithFiles, stringNeededOnDisc, stringNeededOnDiscFormatted, stringFreeSpace, stringFreeSpaceFormatted);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message);
                        }
                        stringReturn = stringReturnFormatted;
                    }
                }

                if (string.IsNullOrEmpty(stringReturn))
                {
                    // The approval state matters only when GetPreApproval created a copy action
                    // with an approval form.
                    if ((m_CopyAction != null) && (m_CopyAction.m_FormPreApproval != null))
                    {
                        if (m_CopyAction.m_FormPreApproval.ApprovalState != FormPreApproval.enumApprovalState.Approved)
                        {
                            stringReturn = "Preapproval did not complete successfully";
                        }
                    }
                }

                return stringReturn;
            }
        }

        //--------------------------//
        // GetFreeSpaceConsidering  //
        // the overhead             //
        //--------------------------//
        public string GetFreeSpaceConsideringOverheadAsString()
        {
            return GetFreeSpaceConsideringOverheadAsLong().ToString();
        }

        /// <summary>
        /// Parses the drive's reported free bytes and subtracts 2 MB (2,097,152 bytes). A null or
        /// empty value returns 0 with no subtraction. long.Parse throws on non-numeric text.
        /// </summary>
        public long GetFreeSpaceConsideringOverheadAsLong()
        {

            long longReturn = 0;

            string stringSpaceFree = m_CdDvdProperties.m_stringSpaceFree;

            //----------------//
            // Validity check //
            //----------------//
            if (!string.IsNullOrEmpty(stringSpaceFree))
            {
                longReturn = long.Parse(stringSpaceFree);

                // A reported 0 falls back to the free block count times
                // CdDvd.m_longCdDiscSectorSize. For example, 1,000 free blocks give 1,000 times
                // the sector size, minus 2,097,152.
                if (longReturn == 0)
                {
                    // Theres a bug in IMAPI2 that reports 0 bytes are 
                    // available, even if something like 1.1GB is available.
                    string stringFreeMediaBlocks = m_CdDvdProperties.m_stringFreeMediaBlocks;
                    if (!string.IsNullOrEmpty(stringFreeMediaBlocks))
                    {
                        longReturn = long.Parse(stringFreeMediaBlocks);
                        if (longReturn != 0)
                        {
                            longReturn *= CdDvd.m_longCdDiscSectorSize;
                        }
                    }
                }
                // The result can be negative: 0 bytes and 0 blocks give -2,097,152. Any nonempty
                // folder then counts as too large.
                longReturn = longReturn - (2 * 1024 * 1024);  // minus 2MB for header
            }

            return longReturn;
        }

        /// <summary>
        /// Returns 0 when the folder size is 0 (blank, missing or empty folder) or when it fits.
        /// Otherwise it returns the difference: a 700,000,000-byte folder with 650,000,000 usable
        /// bytes gives 50,000,000.
        /// </summary>
        private long CheckAvailableDiscSpace()
        {

            long longReturn = 0;

            // This function retrieves the length of the given directory including
            // subfolder contents.
            long longSizeOfFolderWithFilesOnHDD = GetFolderWithFilesSize();

            if (longSizeOfFolderWithFilesOnHDD != 0)
            {
                // Get the amount of space on the disc in the target drive
                // NOTE: This function includes the minus 2MB header allowance.
                long longSpaceFreeOnDisc = GetFreeSpaceConsideringOverheadAsLong();

                // Check if enough space is available
                if (longSizeOfFolderWithFilesOnHDD > longSpaceFreeOnDisc)
                {
                    longReturn = longSizeOfFolderWithFilesOnHDD - longSpaceFreeOnDisc;
                }
            }

            return longReturn;

        }

        /// <summary>
        /// Reads the text box directly rather than m_stringFolderWithFiles, so it works before Save
        /// has run. It returns 0 for a blank or nonexistent path.
        /// </summary>
        public long GetFolderWithFilesSize()
        {

            long longReturn = 0;

            //----------------------------//
            // Get folder with files size //
            //----------------------------//
            string stringTextBoxFolderWithFiles = textBoxFolderWithFiles.Text.Trim();
            if (!string.IsNullOrEmpty(stringTextBoxFolderWithFiles))
            {
                if (!string.IsNullOrEmpty(stringTextBoxFolderWithFiles))
                {
                    if (System.IO.Directory.Exists(stringTextBoxFolderWithFiles))
                    {
                        System.IO.DirectoryInfo d = new DirectoryInfo(stringTextBoxFolderWithFiles);
                        longReturn = DirectorySizeInBytes(d);
                    }
                }
            }

            return longReturn;
        }

        private bool ValidateFolderWithFilesExists()
        {
            bool boolReturn = false;

            string stringFolderWithFiles = textBoxFolderWithFiles.Text.Trim();

            // A blank path returns false without touching the file system.
            if (stringFolderWithFiles.Length != 0)
            {
                boolReturn = Directory.Exists(stringFolderWithFiles);
            }

            return boolReturn;

        }

        private bool ValidateFolderWithFilesIsNotEmpty()
        {
            bool boolReturn = false;

            long longSizeOfFolderWithFilesOnHDD = GetFolderWithFilesSize();
            // "Not empty" means a nonzero total byte count. A folder holding only zero-length
            // files or empty subfolders counts as empty.
            if (longSizeOfFolderWithFilesOnHDD != 0)
            {
                boolReturn = true;
            }

            return boolReturn;
        }

        /// <summary>
        /// Sums file lengths in this folder and, recursively, in every subfolder. No exceptions are
        /// caught here, so an access error from GetFiles or GetDirectories reaches the caller.
        /// </summary>
        private long DirectorySizeInBytes(DirectoryInfo DirectoryInfo_in)
        {

            long longReturn = 0;


            // Check files in root directory

            FileInfo[] f = DirectoryInfo_in.GetFiles();
            foreach (FileInfo f2 in f)
            {
                longReturn += f2.Length;
            }

            // Do recursive call to handle subdirectories

            DirectoryInfo[] d = DirectoryInfo_in.GetDirectories();
            foreach (DirectoryInfo d2 in d)
            {
                longReturn += DirectorySizeInBytes(d2);
            }

            return longReturn;

        } // End of DirectorySizeInBytes

        private void textBoxPassword_KeyUp(object sender, KeyEventArgs e)
        {
            // Scores the untrimmed text on every key release. Strong and VeryStrong show green,
            // Weak and Medium show yellow, and Blank, VeryWeak and anything else show red.
            switch (PasswordAdvisor.CheckStrength(textBoxPassword.Text))
            {
                case PasswordScore.Strong:
                case PasswordScore.VeryStrong:
                    pictureBoxPasswordStrength.Image = global::secRMMSafeCopy.Properties.Resources.green_check;
                    break;
                case PasswordScore.Weak:
                case PasswordScore.Medium:
                    pictureBoxPasswordStrength.Image = global::secRMMSafeCopy.Properties.Resources.yellow_check;
                    break;
                default:
                    pictureBoxPasswordStrength.Image = global::secRMMSafeCopy.Properties.Resources.red_check;
                    break;
            }
        }

        private void checkBoxShowPassword_CheckedChanged(object sender, EventArgs e)
        {
            // A PasswordChar of (char)0 shows the text as typed; '*' masks it again.
            textBoxPassword.PasswordChar = checkBoxShowPassword.Checked ? (char)0 : '*';
        }

        private void buttonShowFolderBrowserDialog_Click(object sender, EventArgs e)
        {
            if (folderBrowserDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (!string.IsNullOrEmpty(folderBrowserDialog1.SelectedPath))
                {
                    // The chosen path goes to both the field and the text box. If it trims to
                    // empty, the field becomes null and the text box keeps its old value.
                    m_stringFolderWithFiles = folderBrowserDialog1.SelectedPath.Trim();
                    if (!string.IsNullOrEmpty(m_stringFolderWithFiles))
                    {
                        textBoxFolderWithFiles.Text = m_stringFolderWithFiles;
                    }
                    else
                    {
                        m_stringFolderWithFiles = null;
                    }
                }
            }

        }

        private void EncryptCdPage1_Enter(object sender, EventArgs e)
        {
            // Puts the cursor in the password box whenever the page gains focus.
            textBoxPassword.Focus();
        }

        private void checkedListBoxClassification_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // Unchecks every item except the one changing, so the list acts as a single choice.
            // Unchecking the only checked item leaves none checked, and Save then stores an empty
            // classification.
            for(int ix = 0; ix < checkedListBoxClassification.Items.Count; ++ix)
                if(ix != e.Index) checkedListBoxClassification.SetItemChecked(ix, false);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container that owns the tooltips, then the control itself.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EncryptCdPage1));
            this.labelTitle = new System.Windows.Forms.Label();
            this.labelClassification = new System.Windows.Forms.Label();
            this.textBoxDescription = new System.Windows.Forms.TextBox();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.labelFilesFolder = new System.Windows.Forms.Label();
            this.labelPassword = new System.Windows.Forms.Label();
            this.toolTipPassword = new System.Windows.Forms.ToolTip(this.components);
            this.pictureBoxHelpIconForPassword = new System.Windows.Forms.PictureBox();
            this.pictureBoxHelpIconForFinalizeCd = new System.Windows.Forms.PictureBox();
            this.pictureBoxHelpIconForSelectFolder = new System.Windows.Forms.PictureBox();
            this.pictureBoxPasswordStrength = new System.Windows.Forms.PictureBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.textBoxFolderWithFiles = new System.Windows.Forms.TextBox();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.buttonShowFolderBrowserDialog = new System.Windows.Forms.Button();
            this.checkBoxFinalizeCd = new System.Windows.Forms.CheckBox();
            this.toolTipSelectFolder = new System.Windows.Forms.ToolTip(this.components);
            this.toolTipFinalizeCd = new System.Windows.Forms.ToolTip(this.components);
            this.checkBoxShowPassword = new System.Windows.Forms.CheckBox();
            this.checkedListBoxClassification = new System.Windows.Forms.CheckedListBox();
            this.pictureBoxHelpIconForClassification = new System.Windows.Forms.PictureBox();
            this.toolTipClassification = new System.Windows.Forms.ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHelpIconForPassword)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHelpIconForFinalizeCd)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHelpIconForSelectFolder)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPasswordStrength)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHelpIconForClassification)).BeginInit();
            this.SuspendLayout();
            // 
            // labelTitle
            // 
            this.labelTitle.AutoSize = true;
            this.labelTitle.Location = new System.Drawing.Point(27, 16);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(174, 13);
            this.labelTitle.TabIndex = 7;
            this.labelTitle.Text = "Please specify the following values:";
            // 
            // labelClassification
            // 
            this.labelClassification.AutoSize = true;
            this.labelClassification.Location = new System.Drawing.Point(29, 195);
            this.labelClassification.Name = "labelClassification";
            this.labelClassification.Size = new System.Drawing.Size(96, 13);
            this.labelClassification.TabIndex = 9;
            this.labelClassification.Text = "Data classification:";
            // 
            // textBoxDescription
            // 
            this.textBoxDescription.Location = new System.Drawing.Point(356, 320);
            this.textBoxDescription.Name = "textBoxDescription";
            this.textBoxDescription.Size = new System.Drawing.Size(51, 20);
            this.textBoxDescription.TabIndex = 10;
            this.textBoxDescription.Visible = false;
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Location = new System.Drawing.Point(30, 67);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Size = new System.Drawing.Size(257, 20);
            this.textBoxPassword.TabIndex = 12;
            this.toolTipPassword.SetToolTip(this.textBoxPassword, "Password for the encrypted data.  The icon shows you the strength of the password" +
        " you specify.");
            this.textBoxPassword.KeyUp += new System.Windows.Forms.KeyEventHandler(this.textBoxPassword_KeyUp);
            // 
            // labelFilesFolder
            // 
            this.labelFilesFolder.AutoSize = true;
            this.labelFilesFolder.Location = new System.Drawing.Point(27, 101);
            this.labelFilesFolder.Name = "labelFilesFolder";
            this.labelFilesFolder.Size = new System.Drawing.Size(251, 13);
            this.labelFilesFolder.TabIndex = 13;
            this.labelFilesFolder.Text = "Please selct folder where files are located (optional):";
            // 
            // labelPassword
            // 
            this.labelPassword.AutoSize = true;
            this.labelPassword.Location = new System.Drawing.Point(27, 51);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Size = new System.Drawing.Size(56, 13);
            this.labelPassword.TabIndex = 15;
            this.labelPassword.Text = "Password:";
            // 
            // toolTipPassword
            // 
            this.toolTipPassword.ShowAlways = true;
            this.toolTipPassword.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.toolTipPassword.ToolTipTitle = "Password";
            // 
            // pictureBoxHelpIconForPassword
            // 
            this.pictureBoxHelpIconForPassword.Image = global::secRMMSafeCopy.Properties.Resources.help_tooltip;
            this.pictureBoxHelpIconForPassword.Location = new System.Drawing.Point(268, 45);
            this.pictureBoxHelpIconForPassword.Name = "pictureBoxHelpIconForPassword";
            this.pictureBoxHelpIconForPassword.Size = new System.Drawing.Size(19, 20);
            this.pictureBoxHelpIconForPassword.TabIndex = 17;
            this.pictureBoxHelpIconForPassword.TabStop = false;
            this.toolTipPassword.SetToolTip(this.pictureBoxHelpIconForPassword, "Password for the encrypted data.  The icon shows you the strength of the password" +
        " you specify (red=weak, yellow=medium, green=strong).");
            // 
            // pictureBoxHelpIconForFinalizeCd
            // 
            this.pictureBoxHelpIconForFinalizeCd.Image = global::secRMMSafeCopy.Properties.Resources.help_tooltip;
            this.pictureBoxHelpIconForFinalizeCd.Location = new System.Drawing.Point(105, 165);
            this.pictureBoxHelpIconForFinalizeCd.Name = "pictureBoxHelpIconForFinalizeCd";
            this.pictureBoxHelpIconForFinalizeCd.Size = new System.Drawing.Size(19, 20);
            this.pictureBoxHelpIconForFinalizeCd.TabIndex = 21;
            this.pictureBoxHelpIconForFinalizeCd.TabStop = false;
            this.toolTipFinalizeCd.SetToolTip(this.pictureBoxHelpIconForFinalizeCd, "Finalizing a CD makes it permanently read-only.");
            // 
            // pictureBoxHelpIconForSelectFolder
            // 
            this.pictureBoxHelpIconForSelectFolder.Image = global::secRMMSafeCopy.Properties.Resources.help_tooltip;
            this.pictureBoxHelpIconForSelectFolder.Location = new System.Drawing.Point(388, 102);
            this.pictureBoxHelpIconForSelectFolder.Name = "pictureBoxHelpIconForSelectFolder";
            this.pictureBoxHelpIconForSelectFolder.Size = new System.Drawing.Size(19, 20);
            this.pictureBoxHelpIconForSelectFolder.TabIndex = 22;
            this.pictureBoxHelpIconForSelectFolder.TabStop = false;
            this.toolTipSelectFolder.SetToolTip(this.pictureBoxHelpIconForSelectFolder, "You can optionally copy a folder that contains your files here.");
            // 
            // pictureBoxPasswordStrength
            // 
            this.pictureBoxPasswordStrength.Image = global::secRMMSafeCopy.Properties.Resources.red_check;
            this.pictureBoxPasswordStrength.Location = new System.Drawing.Point(303, 62);
            this.pictureBoxPasswordStrength.Name = "pictureBoxPasswordStrength";
            this.pictureBoxPasswordStrength.Size = new System.Drawing.Size(33, 30);
            this.pictureBoxPasswordStrength.TabIndex = 16;
            this.pictureBoxPasswordStrength.TabStop = false;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(417, 157);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(178, 183);
            this.pictureBox1.TabIndex = 8;
            this.pictureBox1.TabStop = false;
            // 
            // textBoxFolderWithFiles
            // 
            this.textBoxFolderWithFiles.Location = new System.Drawing.Point(29, 125);
            this.textBoxFolderWithFiles.Name = "textBoxFolderWithFiles";
            this.textBoxFolderWithFiles.Size = new System.Drawing.Size(383, 20);
            this.textBoxFolderWithFiles.TabIndex = 18;
            this.toolTipSelectFolder.SetToolTip(this.textBoxFolderWithFiles, "You can optionally copy a folder that contains your files here.");
            // 
            // folderBrowserDialog1
            // 
            this.folderBrowserDialog1.RootFolder = System.Environment.SpecialFolder.MyComputer;
            // 
            // buttonShowFolderBrowserDialog
            // 
            this.buttonShowFolderBrowserDialog.Location = new System.Drawing.Point(419, 121);
            this.buttonShowFolderBrowserDialog.Name = "buttonShowFolderBrowserDialog";
            this.buttonShowFolderBrowserDialog.Size = new System.Drawing.Size(75, 23);
            this.buttonShowFolderBrowserDialog.TabIndex = 19;
            this.buttonShowFolderBrowserDialog.Text = "...";
            this.buttonShowFolderBrowserDialog.UseVisualStyleBackColor = true;
            this.buttonShowFolderBrowserDialog.Click += new System.EventHandler(this.buttonShowFolderBrowserDialog_Click);
            // 
            // checkBoxFinalizeCd
            // 
            this.checkBoxFinalizeCd.AutoSize = true;
            this.checkBoxFinalizeCd.Checked = true;
            this.checkBoxFinalizeCd.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxFinalizeCd.Location = new System.Drawing.Point(30, 166);
            this.checkBoxFinalizeCd.Name = "checkBoxFinalizeCd";
            this.checkBoxFinalizeCd.Size = new System.Drawing.Size(77, 17);
            this.checkBoxFinalizeCd.TabIndex = 20;
            this.checkBoxFinalizeCd.Text = "Finalize Cd";
            this.toolTipFinalizeCd.SetToolTip(this.checkBoxFinalizeCd, "Finalizing a CD makes it permanently read-only.");
            this.checkBoxFinalizeCd.UseVisualStyleBackColor = true;
            // 
            // toolTipSelectFolder
            // 
            this.toolTipSelectFolder.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.toolTipSelectFolder.ToolTipTitle = "Select folder";
            // 
            // toolTipFinalizeCd
            // 
            this.toolTipFinalizeCd.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.toolTipFinalizeCd.ToolTipTitle = "Finalize Cd";
            // 
            // checkBoxShowPassword
            // 
            this.checkBoxShowPassword.AutoSize = true;
            this.checkBoxShowPassword.Location = new System.Drawing.Point(343, 69);
            this.checkBoxShowPassword.Name = "checkBoxShowPassword";
            this.checkBoxShowPassword.Size = new System.Drawing.Size(53, 17);
            this.checkBoxShowPassword.TabIndex = 23;
            this.checkBoxShowPassword.Text = "Show";
            this.checkBoxShowPassword.UseVisualStyleBackColor = true;
            this.checkBoxShowPassword.CheckedChanged += new System.EventHandler(this.checkBoxShowPassword_CheckedChanged);
            // 
            // checkedListBoxClassification
            // 
            this.checkedListBoxClassification.FormattingEnabled = true;
            this.checkedListBoxClassification.Items.AddRange(new object[] {
            "Unclassified",
            "Confidential",
            "Secret",
            "Top Secret"});
            this.checkedListBoxClassification.Location = new System.Drawing.Point(30, 213);
            this.checkedListBoxClassification.Name = "checkedListBoxClassification";
            this.checkedListBoxClassification.Size = new System.Drawing.Size(124, 79);
            this.checkedListBoxClassification.TabIndex = 24;
            this.checkedListBoxClassification.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.checkedListBoxClassification_ItemCheck);
            // 
            // pictureBoxHelpIconForClassification
            // 
            this.pictureBoxHelpIconForClassification.Image = global::secRMMSafeCopy.Properties.Resources.help_tooltip;
            this.pictureBoxHelpIconForClassification.Location = new System.Drawing.Point(160, 213);
            this.pictureBoxHelpIconForClassification.Name = "pictureBoxHelpIconForClassification";
            this.pictureBoxHelpIconForClassification.Size = new System.Drawing.Size(19, 20);
            this.pictureBoxHelpIconForClassification.TabIndex = 25;
            this.pictureBoxHelpIconForClassification.TabStop = false;
            this.toolTipClassification.SetToolTip(this.pictureBoxHelpIconForClassification, "Set the appropriate data classification for the report.");
            this.toolTipClassification.ToolTipTitle = "Classification";
            // 
            // EncryptCdPage1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.pictureBoxHelpIconForClassification);
            this.Controls.Add(this.checkedListBoxClassification);
            this.Controls.Add(this.checkBoxShowPassword);
            this.Controls.Add(this.pictureBoxHelpIconForSelectFolder);
            this.Controls.Add(this.pictureBoxHelpIconForFinalizeCd);
            this.Controls.Add(this.checkBoxFinalizeCd);
            this.Controls.Add(this.buttonShowFolderBrowserDialog);
            this.Controls.Add(this.textBoxFolderWithFiles);
            this.Controls.Add(this.pictureBoxHelpIconForPassword);
            this.Controls.Add(this.pictureBoxPasswordStrength);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.labelFilesFolder);
            this.Controls.Add(this.textBoxPassword);
            this.Controls.Add(this.textBoxDescription);
            this.Controls.Add(this.labelClassification);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.labelTitle);
            this.Name = "EncryptCdPage1";
            this.Size = new System.Drawing.Size(598, 348);
            this.Enter += new System.EventHandler(this.EncryptCdPage1_Enter);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHelpIconForPassword)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHelpIconForFinalizeCd)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHelpIconForSelectFolder)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPasswordStrength)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHelpIconForClassification)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
