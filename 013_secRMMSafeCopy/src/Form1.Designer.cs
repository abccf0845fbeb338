namespace secRMMSafeCopy
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.treeView2 = new System.Windows.Forms.TreeView();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel3 = new System.Windows.Forms.ToolStripStatusLabel();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItemCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelete = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemNewFolder = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemProperties = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemMapNetworkDrive = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemRefresh = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemCreateEncryptedCd = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemUnlockEncryptedCd = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemUnmountCd = new System.Windows.Forms.ToolStripMenuItem();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageList1: [0] folder, [1] file, [2] drive, [3] portable device, [4] device storage, then the keyed icons
            // 
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
            foreach (string stringKey in new string[] { "Folder", "File", "Drive", "PortableDevice", "DeviceStorage", "SymbolicLink.ico", CdDvd.m_stringCdDvdEncryptedIconName, CdDvd.m_stringCdDvdEncryptedVhdIconName })
            {
                this.imageList1.Images.Add(stringKey, new System.Drawing.Bitmap(16, 16));
            }
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.treeView1);
            this.splitContainer1.Panel2.Controls.Add(this.treeView2);
            this.splitContainer1.Size = new System.Drawing.Size(784, 539);
            this.splitContainer1.SplitterDistance = 390;
            // 
            // treeView1 (this computer) and treeView2 (removable media)
            // 
            foreach (System.Windows.Forms.TreeView treeView in new System.Windows.Forms.TreeView[] { this.treeView1, this.treeView2 })
            {
                treeView.Dock = System.Windows.Forms.DockStyle.Fill;
                treeView.ImageList = this.imageList1;
                treeView.ContextMenuStrip = this.contextMenuStrip1;
                treeView.HideSelection = false;
                treeView.ShowNodeToolTips = true;
                treeView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeView_BeforeExpand);
                treeView.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treeView_NodeMouseClick);
            }
            this.treeView1.Name = "treeView1";
            this.treeView2.Name = "treeView2";
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.toolStripStatusLabel3 });
            this.statusStrip1.Name = "statusStrip1";
            this.toolStripStatusLabel3.Name = "toolStripStatusLabel3";
            this.toolStripStatusLabel3.Spring = true;
            this.toolStripStatusLabel3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.toolStripMenuItemCopy, this.toolStripMenuItemDelete, this.toolStripMenuItemNewFolder,
                this.toolStripMenuItemProperties, this.toolStripMenuItemMapNetworkDrive, this.toolStripMenuItemRefresh,
                this.toolStripMenuItemCreateEncryptedCd, this.toolStripMenuItemUnlockEncryptedCd, this.toolStripMenuItemUnmountCd });
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            this.toolStripMenuItemCopy.Name = "toolStripMenuItemCopy";
            this.toolStripMenuItemCopy.Text = "Copy to the selected folder of the other side";
            this.toolStripMenuItemCopy.Click += new System.EventHandler(this.toolStripMenuItemCopy_Click);
            this.toolStripMenuItemDelete.Name = "toolStripMenuItemDelete";
            this.toolStripMenuItemDelete.Text = "Delete";
            this.toolStripMenuItemDelete.Click += new System.EventHandler(this.toolStripMenuItemDelete_Click);
            this.toolStripMenuItemNewFolder.Name = "toolStripMenuItemNewFolder";
            this.toolStripMenuItemNewFolder.Text = "New Folder";
            this.toolStripMenuItemNewFolder.Click += new System.EventHandler(this.toolStripMenuItemNewFolder_Click);
            this.toolStripMenuItemProperties.Name = "toolStripMenuItemProperties";
            this.toolStripMenuItemProperties.Text = "Properties";
            this.toolStripMenuItemProperties.Click += new System.EventHandler(this.toolStripMenuItemProperties_Click);
            this.toolStripMenuItemMapNetworkDrive.Name = "toolStripMenuItemMapNetworkDrive";
            this.toolStripMenuItemMapNetworkDrive.Text = "Map Network Drive...";
            this.toolStripMenuItemMapNetworkDrive.Click += new System.EventHandler(this.toolStripMenuItemMapNetworkDrive_Click);
            this.toolStripMenuItemRefresh.Name = "toolStripMenuItemRefresh";
            this.toolStripMenuItemRefresh.Text = "Refresh";
            this.toolStripMenuItemRefresh.Click += new System.EventHandler(this.toolStripMenuItemRefresh_Click);
            this.toolStripMenuItemCreateEncryptedCd.Name = "toolStripMenuItemCreateEncryptedCd";
            this.toolStripMenuItemCreateEncryptedCd.Text = "Create Encrypted Cd/Dvd/Blu-ray...";
            this.toolStripMenuItemCreateEncryptedCd.Click += new System.EventHandler(this.toolStripMenuItemCreateEncryptedCd_Click);
            this.toolStripMenuItemUnlockEncryptedCd.Name = "toolStripMenuItemUnlockEncryptedCd";
            this.toolStripMenuItemUnlockEncryptedCd.Text = "Unlock Encrypted Cd/Dvd/Blu-ray";
            this.toolStripMenuItemUnlockEncryptedCd.Click += new System.EventHandler(this.toolStripMenuItemUnlockEncryptedCd_Click);
            this.toolStripMenuItemUnmountCd.Name = "toolStripMenuItemUnmountCd";
            this.toolStripMenuItemUnmountCd.Text = "Lock (Unmount) Cd/Dvd/Blu-ray";
            this.toolStripMenuItemUnmountCd.Click += new System.EventHandler(this.toolStripMenuItemUnmountCd_Click);
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(784, 561);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.statusStrip1);
            this.Name = "Form1";
            this.Text = "secRMM SafeCopy";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.SplitContainer splitContainer1;
        public System.Windows.Forms.TreeView treeView1;
        public System.Windows.Forms.TreeView treeView2;
        public System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        public System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel3;
        public System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemCopy;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelete;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemNewFolder;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemProperties;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemMapNetworkDrive;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRefresh;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemCreateEncryptedCd;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemUnlockEncryptedCd;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemUnmountCd;
    }
}
