/*
 * Shows a read-only summary before an encrypted disc is written. On Load it reads the
 * classification, approval state, drive properties, space figures, source folder and finalize
 * choice from the EncryptCdPage1 passed to the constructor, and writes them as text into
 * richTextBox1. GetSpaceLineForGui and FormatSize are static helpers that parse byte counts from
 * strings and print each as a grouped number with a binary-unit size beside it. The page takes no
 * input, so PageValid is always true and Save and Cancel do nothing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Security;
using System.Windows.Forms;

namespace secRMMSafeCopy {
	public class EncryptCdPage2 : UserControl, IWizardPage {
		private EncryptCdPage1 m_EncryptCdPage1;
		public string m_stringPassword;
		public string m_stringFolderWithFiles;

		private string m_stringDriveLetter;
		private string m_stringFileSystem;
		private string m_stringCurrentMediaStatus;
		private IContainer components;
		private PictureBox pictureBox1;
		private ToolTip toolTipPassword;
		private FolderBrowserDialog folderBrowserDialog1;
		private ToolTip toolTipFinalizeCd;
		private ToolTip toolTipSelectFolder;
		private Label labelTitle;
		public RichTextBox richTextBox1;

		public EncryptCdPage2(ref TreeNode TreeNode_in, ref structTreeNodeTag structTreeNodeTag_in, ref EncryptCdPage1 EncryptCdPage1_in) {
			InitializeComponent();
			// Every value in the summary is read from this page 1 reference, so page 1 must be
			// filled in before Load runs.
			m_EncryptCdPage1 = EncryptCdPage1_in;
		}

		public UserControl Content {
			get { return this; }
		}

		/// <summary>
		/// Rebuilds the whole summary from page 1's current values each time it is called.
		/// </summary>
		public void Load() {
			InitializeRichTextBox1();
		}

		private void InitializeRichTextBox1() {
			string stringTemp = "";

			//Classification line:
			string stringTemp1 = String.Format("*** DATA CLASSIFICATION: {0} ***\n\n", m_EncryptCdPage1.m_stringClassification);
			stringTemp += stringTemp1;


			//Date line:
			DateTime dateTimeNow = DateTime.Now;
			// HH is the 24-hour clock and tt still adds the AM/PM designator, so 2:05 in the
			// afternoon prints as "14:05:00 PM".
			string stringDateTimeFormatted = dateTimeNow.ToString("yyyy:MM:dd HH:mm:ss tt");
			stringTemp += String.Format("Date: {0}\n", stringDateTimeFormatted);

			stringTemp += String.Format("UserName: {0}\n", System.Security.Principal.WindowsIdentity.GetCurrent().Name);
			stringTemp += String.Format("ComputerName: {0}\n", System.Environment.MachineName);


			//Approval info:
			string stringApproverName = "NOT REQUIRED";
			// The approver is shown only if the copy action and its pre-approval form both exist
			// and the state is Approved. Any null link or any other state leaves "NOT REQUIRED".
			if (m_EncryptCdPage1.m_CopyAction != null) {
				if (m_EncryptCdPage1.m_CopyAction.m_FormPreApproval != null) {
					if (m_EncryptCdPage1.m_CopyAction.m_FormPreApproval.ApprovalState == FormPreApproval.enumApprovalState.Approved) {
						stringApproverName = m_EncryptCdPage1.m_CopyAction.m_FormPreApproval.stringApprover;
					}
				}
			}
			stringTemp += String.Format("This disc creation was approved by: {0}\n\n", stringApproverName);


			//Drive line:
			if (!string.IsNullOrEmpty(m_EncryptCdPage1.m_CdDvdProperties.m_stringDriveLetter)) {
				// Drive letter, file system and media status are also kept in fields. The other
				// drive properties are only printed, and each line is left out when its value is
				// null or empty.
				m_stringDriveLetter = m_EncryptCdPage1.m_CdDvdProperties.m_stringDriveLetter;
				stringTemp += String.Format("Drive: {0}\n", m_EncryptCdPage1.m_CdDvdProperties.m_stringDriveLetter);
			}

			if (!string.IsNullOrEmpty(m_EncryptCdPage1.m_CdDvdProperties.m_stringVendorId))
				stringTemp += String.Format("Vendor Id: {0}\n", m_EncryptCdPage1.m_CdDvdProperties.m_stringVendorId);

			if (!string.IsNullOrEmpty(m_EncryptCdPage1.m_CdDvdProperties.m_stringProductId))
				stringTemp += String.Format("Product Id: {0}\n", m_EncryptCdPage1.m_CdDvdProperties.m_stringProductId);

			if (!string.IsNullOrEmpty(m_EncryptCdPage1.m_CdDvdProperties.m_stringCurrentPhysicalMediaType))
				stringTemp += String.Format("Physical Media Type: {0}\n", m_EncryptCdPage1.m_CdDvdProperties.m_stringCurrentPhysicalMediaType);

			if (!string.IsNullOrEmpty(m_EncryptCdPage1.m_CdDvdProperties.m_stringFileSystem)) {
				m_stringFileSystem = m_EncryptCdPage1.m_CdDvdProperties.m_stringFileSystem;
				stringTemp += String.Format("File system: {0}\n", m_stringFileSystem);
			}

			if (!string.IsNullOrEmpty(m_EncryptCdPage1.m_CdDvdProperties.m_stringCurrentMediaStatus)) {
				m_stringCurrentMediaStatus = m_EncryptCdPage1.m_CdDvdProperties.m_stringCurrentMediaStatus;

				// Strips "Unknown" out of a comma-separated status. "Unknown,Blank" becomes
				// "Blank" and "Appendable,Unknown" becomes "Appendable". A bare "Unknown" becomes
				// empty and still prints as "Media status: ".
				if (m_stringCurrentMediaStatus.IndexOf("Unknown") != -1) {
					m_stringCurrentMediaStatus = m_stringCurrentMediaStatus.Replace("Unknown,", "");
					m_stringCurrentMediaStatus = m_stringCurrentMediaStatus.Replace(",Unknown", "");
					m_stringCurrentMediaStatus = m_stringCurrentMediaStatus.Replace("Unknown", "");
				}

				stringTemp += String.Format("Media status: {0}\n", m_stringCurrentMediaStatus);
			}

			//Disk space:
            string stringSpaceForGui = GetSpaceLineForGui(m_EncryptCdPage1.GetFreeSpaceConsideringOverheadAsString(), m_EncryptCdPage1.m_CdDvdProperties.m_stringSpaceTotal, m_EncryptCdPage1.m_CdDvdProperties.m_stringSpaceUsed, m_EncryptCdPage1.m_CdDvdProperties.m_stringSpaceFree, m_EncryptCdPage1.m_CdDvdProperties.m_stringFreeMediaBlocks, m_EncryptCdPage1.m_CdDvdProperties.m_stringFinalized);
			// The space block already ends with a newline, so this extra one leaves a blank line
			// before the folder section.
			stringTemp += String.Format("{0}\n", stringSpaceForGui);


			//Copy folder
			if (!string.IsNullOrEmpty(m_EncryptCdPage1.m_stringFolderWithFiles)) {
				// The size comes from page 1. The file count comes from a recursive
				// Directory.GetFiles, which counts files in every subfolder and throws if the
				// folder is missing or cannot be read.
				long longFolderSize = m_EncryptCdPage1.GetFolderWithFilesSize();
				// For 1536000 bytes, N0 gives "1,536,000" with the current culture's separators,
				// and FormatSize gives "1.46 MB".
				string stringFolderSize = longFolderSize.ToString("N0");
				string stringFolderSizeFormatted = FormatSize(longFolderSize);
				int intFilesCount = System.IO.Directory.GetFiles(m_EncryptCdPage1.m_stringFolderWithFiles, "*", System.IO.SearchOption.AllDirectories).Length;

				stringTemp += String.Format("Copying folder:\n   {0}\n   Size: {1} ({2})\n   Files: {3}\n", m_EncryptCdPage1.m_stringFolderWithFiles, stringFolderSize, stringFolderSizeFormatted, intFilesCount);
			} else {
				stringTemp += String.Format("No data being copied to disc.\n", m_EncryptCdPage1.m_stringFolderWithFiles);
			}

			//Finalize:
			if (m_EncryptCdPage1.m_boolFinalizeCd) {
				stringTemp += String.Format("   The disc will be finalized after copying the folder above.\n");
			} else {
				stringTemp += String.Format("The disc will NOT be finalized.\n");
			}

			stringTemp += "\n";
			richTextBox1.Text = stringTemp;
		}

		/// <summary>
		/// Each non-empty string is parsed with long.Parse, which throws on non-numeric text. A
		/// null or empty input leaves its value at 0 and its line printed as "unknown".
		/// </summary>
		public static string GetSpaceLineForGui(string stringFree_in, string stringTotal_in, string stringUsed_in, string stringSpaceFree_in, string stringFreeMediaBlocks_in, string stringFinalized_in) {
			const string stringUnknown = "unknown";
			string stringSpace = "Space:\n";
			string stringFree_temp = null, stringTotal_temp = null, stringUsed_temp = null;
			string stringFreeFormatted_temp = null, stringTotalFormatted_temp = null, stringUsedFormatted_temp = null;

			long longFree = 0;
			long longTotal = 0;
			long longUsed = 0;
			long longFreeMediaBlocks = 0;

			if (string.IsNullOrEmpty(stringFree_in) == false) {
				longFree = long.Parse(stringFree_in);
				stringFree_temp = longFree.ToString("N0");
				stringFreeFormatted_temp = FormatSize(longFree);


			}

			//Try to get free from media blocks.  Many multisession discs seems to not report free space...
			if (longFree == 0 && string.IsNullOrEmpty(stringFreeMediaBlocks_in) == false) {
				// Fallback for discs that report no free space: the free block count times
				// CdDvd.m_longCdDiscSectorSize. A block count of 0 leaves free as it was, either
				// "0" or unknown.
				longFreeMediaBlocks = long.Parse(stringFreeMediaBlocks_in);
				string stringFreeMediaBlocks = longFreeMediaBlocks.ToString("N0");
				string stringFreeMediaBlocksFormatted = FormatSize(longFreeMediaBlocks);

				if (longFreeMediaBlocks != 0) {
					longFree = longFreeMediaBlocks * CdDvd.m_longCdDiscSectorSize;
					stringFree_temp = longFree.ToString("N0");
					stringFreeFormatted_temp = FormatSize(longFree);
				}
			}

			if (string.IsNullOrEmpty(stringTotal_in) == false) {
				longTotal = long.Parse(stringTotal_in);
				stringTotal_temp = longTotal.ToString("N0");
				stringTotalFormatted_temp = FormatSize(longTotal);

			}


			if (string.IsNullOrEmpty(stringUsed_in) == false) {
				longUsed = long.Parse(stringUsed_in);
				stringUsed_temp = longUsed.ToString("N0");
				stringUsedFormatted_temp = FormatSize(longUsed);

				//Hack where disc is not finalized and total space == used space, so we have to use freespace
				if (longTotal == longUsed && longFree != 0) {
					// Runs only when used is given, and after the block fallback, so free space
					// derived from blocks counts here too. With used 100,000,000, total
					// 100,000,000 and free 600,000,000, total becomes 700,000,000. A missing total
					// with used "0" also matches, so total becomes equal to free.
					longTotal = longUsed + longFree;
					stringTotal_temp = longTotal.ToString("N0");
					stringTotalFormatted_temp = FormatSize(longTotal);
				}

			}

			// Each of the three lines prints as "grouped bytes (unit size)", or as "unknown" when
			// no value was parsed.
			stringSpace += "   Total: ";
			if (string.IsNullOrEmpty(stringTotal_temp) == false) {
				stringSpace += String.Format("{0} ({1})", stringTotal_temp, stringTotalFormatted_temp);
			} else {
				stringSpace += stringUnknown;
			}
			stringSpace += "\n";

			stringSpace += "   Used: ";
			if (string.IsNullOrEmpty(stringUsed_temp) == false) {
				stringSpace += String.Format("{0} ({1})", stringUsed_temp, stringUsedFormatted_temp);
			} else {
				stringSpace += stringUnknown;
			}
			stringSpace += "\n";

			stringSpace += "   Free: ";
			if (string.IsNullOrEmpty(stringFree_temp) == false) {
				stringSpace += String.Format("{0} ({1})", stringFree_temp, stringFreeFormatted_temp);
			} else {
				stringSpace += stringUnknown;
			}
			stringSpace += "\n";



			return stringSpace;
		}


		/// <summary>
		/// There is nothing to persist, because this page only displays values owned by page 1.
		/// </summary>
		public void Save() {}

		public void Cancel() {
		}

		public bool IsBusy {
			get { return false; }
		}

		public bool PageValid {
			get { return true; }
		}

		public string ValidationMessage {
			get { return null; }
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the fixed layout: the title label, the read-only rich text box that Load fills,
		/// and a picture loaded from the control's resources.
		/// </summary>
		private void InitializeComponent() {
			this.components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(EncryptCdPage2));
			this.toolTipPassword = new ToolTip(this.components);
			this.pictureBox1 = new PictureBox();
			this.folderBrowserDialog1 = new FolderBrowserDialog();
			this.toolTipSelectFolder = new ToolTip(this.components);
			this.toolTipFinalizeCd = new ToolTip(this.components);
			this.labelTitle = new Label();
			this.richTextBox1 = new RichTextBox();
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
			this.labelTitle.Location = new Point(14, 14);
			this.labelTitle.Name = "labelTitle";
			this.labelTitle.Size = new Size(286, 13);
			this.labelTitle.TabIndex = 9;
			this.labelTitle.Text = "You are about to create an encrypted disc for the following:";
			// 
			// richTextBox1
			// 
			this.richTextBox1.Location = new Point(17, 30);
			this.richTextBox1.Name = "richTextBox1";
			this.richTextBox1.ReadOnly = true;
			this.richTextBox1.Size = new Size(394, 310);
			this.richTextBox1.TabIndex = 11;
			this.richTextBox1.Text = "";
			// 
			// EncryptCdPage2
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = SystemColors.Window;
			this.BorderStyle = BorderStyle.FixedSingle;
			this.Controls.Add(this.richTextBox1);
			this.Controls.Add(this.labelTitle);
			this.Controls.Add(this.pictureBox1);
			this.Name = "EncryptCdPage2";
			this.Size = new Size(598, 348);
			((ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}



		/// <summary>
		/// Uses binary units. Values below 1024, including negatives, print as plain bytes.
		/// Otherwise exp = floor(log base 1024 of the value) picks the letter from "KMGTPE". For
		/// example, 1536 gives exp 1, so 1536/1024 prints as "1.50 KB". The largest long gives exp
		/// 6, which is "E".
		/// </summary>
		public static string FormatSize(long longBytes_in) {
			int unit = 1024;
			if (longBytes_in < unit) return string.Format("{0} B", longBytes_in);
			int exp = (int)(Math.Log(longBytes_in) / Math.Log(unit));
			return string.Format("{0:F2} {1}B", longBytes_in / Math.Pow(unit, exp), "KMGTPE"[exp - 1]);
		}

	}
}
