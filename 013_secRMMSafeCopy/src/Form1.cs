/*
 * Runs the SafeCopy main window. On load it checks for the WMI proxy namespace, fills the
 * removable-media tree under the policy, fills the local drives, optionally asks for pre-approval
 * and logs the start; a failed check sets a flag that closes the window once it is shown. After
 * that, each tree fills its folders lazily as they are expanded. A click or the opening of the
 * menu records the node in m_TreeNodeOfContextMenu, and each menu handler reads that node, runs
 * the matching action, dialog or CdDvd call, and refreshes the affected node. Work coming from
 * other threads reaches the controls through DoWorkOnUIThread.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;

namespace secRMMSafeCopy
{
    /// <summary>
    /// The main window: this computer's drives (treeView1) and the removable media the policy
    /// allows (treeView2). Its context menu starts the copy, delete, properties, new folder,
    /// network drive and CD jobs.
    /// </summary>
    public partial class Form1 : Form
    {
        public static bool m_boolUserClickedCancel = false;
        public static int g_intDebugFlag = 0;
        public static string g_stringSecRMMDeviceTracker = "secRMMDeviceTracker.bin";
        public static bool m_boolCDInfoUseSYSTEMAccount = false;

        public secRMMWPD m_secRMMWPD;
        public secRMMWMIProxy m_secRMMWMIProxy;
        public secRMMShell m_secRMMShell = null;
        /// <summary>
        /// Filled by the copy handler from the nearest tagged node at or above the target; both
        /// fields are reset to null first, so they stay null when no such node has a tag.
        /// </summary>
        public string m_stringDiskIdThatIsTheTargetOfTheCopyAction;
        public string m_stringDeviceIdThatIsTheTargetOfTheCopyAction;

        private TreeNodePopulator m_TreeNodePopulator;
        /// <summary>
        /// The node every menu handler acts on; it is set by NodeMouseClick and set again from the
        /// cursor position when the menu opens.
        /// </summary>
        private TreeNode m_TreeNodeOfContextMenu;
        private bool m_boolStarted = false;
        /// <summary>
        /// Set during Load when the window must not stay open; Form1_Shown performs the close.
        /// </summary>
        private bool m_boolCloseWhenShown = false;

        public Form1()
        {
            InitializeComponent();
            // InitializeComponent has already run, so the controls exist before the WPD and WMI
            // helpers receive this form.
            m_secRMMWPD = new secRMMWPD(this);
            m_secRMMWMIProxy = new secRMMWMIProxy(this);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Created first because FillRemovableMedia and the local-drive fill both use it.
            m_TreeNodePopulator = new TreeNodePopulator(this);

            // Without the namespace nothing else is loaded, and the window closes as soon as it is
            // shown.
            if (!secRMMWMIProxy.secRMMWMIProxyNamespaceExists())
            {
                MessageBox.Show("secRMM is not installed on this computer.", this.Text);
                m_boolCloseWhenShown = true;
                return;
            }

            // The policy (allowed directories and file extensions, removable drives) is read before the drives are filled.
            if (!FillRemovableMedia())
            {
                return;
            }

            // Level 0 of treeView1 is this root and the drives sit at level 1; the menu, copy and
            // refresh checks rely on these levels.
            TreeNode treeNodeDrives = treeView1.Nodes.Add("Drives");
            m_TreeNodePopulator.FillLocalDrives(treeNodeDrives);
            treeNodeDrives.Expand();

            // Any approval state other than Approved, including closing the dialog, closes the
            // window before m_boolStarted is set.
            if (m_TreeNodePopulator.boolPreApproveSafeCopy)
            {
                FormPreApproval formPreApproval = new FormPreApproval("GetApprovalToLaunchSafeCopy", "", this);
                formPreApproval.ShowDialog(this);
                formPreApproval.Dispose();
                if (formPreApproval.ApprovalState != FormPreApproval.enumApprovalState.Approved)
                {
                    m_boolCloseWhenShown = true;
                    return;
                }
            }

            // Set only after every check has passed, so FormClosed writes the end event only when
            // the start event was written.
            m_boolStarted = true;
            m_secRMMWMIProxy.WriteToSecRMMEventLog(secRMMWMIProxy.SafeCopyMessageIds.SafeCopyStarted, "secRMM SafeCopy started");
            SetToolStripStatusLabel3Text(string.Format("secRMM {0} (installed {1}). Ready.",
                m_TreeNodePopulator.stringVersion, m_TreeNodePopulator.stringInstallDateTime));
        }

        /// <summary>
        /// Fills treeView2; when the user is not authorized, shows the reason and closes.
        /// </summary>
        private bool FillRemovableMedia()
        {
            // Cleared first so that a refresh rebuilds the tree from scratch instead of adding a
            // second root.
            treeView2.Nodes.Clear();
            TreeNode treeNodeRemovableMedia = treeView2.Nodes.Add("Removable Media");
            // A non-null return is the not-authorized text shown below; null means the devices
            // were added.
            string stringAuthorization = m_TreeNodePopulator.FillRemovableMediaDevices(treeNodeRemovableMedia);
            if (stringAuthorization != null)
            {
                MessageBox.Show(stringAuthorization + "\n" + m_TreeNodePopulator.stringNotAuthorizedReason, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                m_boolCloseWhenShown = true;
                return false;
            }
            treeNodeRemovableMedia.Expand();
            return true;
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            // Load only sets the flag; the window is closed here, once it has been shown.
            if (m_boolCloseWhenShown)
            {
                Close();
            }
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (m_boolStarted)
            {
                m_secRMMWMIProxy.WriteToSecRMMEventLog(secRMMWMIProxy.SafeCopyMessageIds.SafeCopyShutdown, "secRMM SafeCopy ended");
            }
        }

        /// <summary>
        /// Invoke blocks until the delegate has run on the UI thread, so a caller on a worker
        /// thread can read values the delegate assigns as soon as this method returns.
        /// </summary>
        public void DoWorkOnUIThread(MethodInvoker MethodInvoker_in)
        {
            if (InvokeRequired)
            {
                Invoke(MethodInvoker_in);
            }
            else
            {
                MethodInvoker_in();
            }
        }

        public void SetToolStripStatusLabel3Text(string stringText_in)
        {
            DoWorkOnUIThread(delegate() { toolStripStatusLabel3.Text = stringText_in; });
        }

        public string GetCompletePathFromTreeNode(TreeNode TreeNode_in)
        {
            return m_TreeNodePopulator.GetDiskPathFromTreeNodePath(TreeNode_in);
        }

        public structTreeNodeTag GetStructTreeNodeTag(TreeNode TreeNode_in)
        {
            return CdDvd.GetStructTreeNodeTag(TreeNode_in);
        }

        /// <summary>
        /// The node whose texts from level 1 down, joined by '\', are the path; null when none.
        /// </summary>
        public TreeNode GetTargetTreeNodeFromFullPath(string stringFullPath_in, TreeView TreeView_in)
        {
            // The delegate captures this variable; because DoWorkOnUIThread runs it synchronously,
            // the variable is set before the return below.
            TreeNode treeNodeFound = null;
            DoWorkOnUIThread(delegate()
            {
                // Trailing backslashes are trimmed so the split leaves no empty last part: for
                // example C:\Data\ gives the parts C: and Data, which are matched against a root's
                // children and then grandchildren, while the root's own text is not part of the
                // path.
                string[] arrayOfParts = stringFullPath_in.TrimEnd('\\').Split('\\');
                foreach (TreeNode treeNodeRoot in TreeView_in.Nodes)
                {
                    TreeNode treeNode = treeNodeRoot;
                    foreach (string stringPart in arrayOfParts)
                    {
                        TreeNode treeNodeChild = null;
                        // Texts are compared exactly and case-sensitively, and the first child
                        // with that text is taken.
                        foreach (TreeNode treeNodeCandidate in treeNode.Nodes)
                        {
                            if (treeNodeCandidate.Text == stringPart)
                            {
                                treeNodeChild = treeNodeCandidate;
                                break;
                            }
                        }
                        treeNode = treeNodeChild;
                        if (treeNode == null)
                        {
                            break;
                        }
                    }
                    // When the walk under a root breaks off, treeNode is null and the next root is
                    // tried; the first complete match wins.
                    if (treeNode != null)
                    {
                        treeNodeFound = treeNode;
                        break;
                    }
                }
            });
            return treeNodeFound;
        }

        /// <summary>
        /// The CD/DVD drive's information for the wizard: read again, then taken from the tag.
        /// </summary>
        public static CdDvd.CdDvdProperties GetCdDvdDataForGui(TreeNode TreeNode_in, structTreeNodeTag structTreeNodeTag_in)
        {
            // A null node or a null tag leaves the matching fields at their defaults instead of
            // failing.
            CdDvd.CdDvdProperties cdDvdProperties = new CdDvd.CdDvdProperties();
            if (TreeNode_in != null)
            {
                cdDvdProperties.m_stringTreeNodeTargetText = TreeNode_in.Text;
            }
            if (structTreeNodeTag_in != null)
            {
                // Rereads the drive's properties into the tag before the fields are copied, so the
                // wizard sees the disc as it is now.
                CdDvd.GetCdDvdProperties(ref structTreeNodeTag_in, true);
                cdDvdProperties.m_stringCurrentPhysicalMediaType = structTreeNodeTag_in.GetUniqueProperty(CdDvd.CurrentPhysicalMediaType.m_stringCurrentPhysicalMediaTypeKey);
                cdDvdProperties.m_stringDriveLetter = structTreeNodeTag_in.GetUniqueProperty(CdDvd.m_stringDriveLetterKey);
                // File system and media status are converted to display text; the other values are
                // copied as stored.
                cdDvdProperties.m_stringFileSystem = CdDvd.FileSystems.GetFileSystemsForDisplay(structTreeNodeTag_in.GetUniqueProperty(CdDvd.FileSystems.m_stringFileSystemKey));
                cdDvdProperties.m_stringCurrentMediaStatus = CdDvd.CurrentMediaStatus.GetCurrentMediaStatusForDisplay(structTreeNodeTag_in.GetUniqueProperty(CdDvd.CurrentMediaStatus.m_stringCurrentMediaStatusKey));
                cdDvdProperties.m_stringDirectoryCount = structTreeNodeTag_in.GetUniqueProperty(CdDvd.m_stringDirectoryCountKey);
                cdDvdProperties.m_stringFileCount = structTreeNodeTag_in.GetUniqueProperty(CdDvd.m_stringFileCountKey);
                cdDvdProperties.m_stringFinalized = structTreeNodeTag_in.GetUniqueProperty(CdDvd.m_stringFinalized);
                cdDvdProperties.m_stringVendorId = structTreeNodeTag_in.GetUniqueProperty(CdDvd.m_stringVendorIdKey);
                cdDvdProperties.m_stringProductId = structTreeNodeTag_in.GetUniqueProperty(CdDvd.m_stringProductIdKey);
                cdDvdProperties.m_stringSpaceFree = structTreeNodeTag_in.GetUniqueProperty(CdDvd.m_stringSpaceFreeKey);
                cdDvdProperties.m_stringSpaceTotal = structTreeNodeTag_in.GetUniqueProperty(CdDvd.m_stringSpaceTotalKey);
                cdDvdProperties.m_stringSpaceUsed = structTreeNodeTag_in.GetUniqueProperty(CdDvd.m_stringSpaceUsedKey);
                cdDvdProperties.m_stringFreeMediaBlocks = structTreeNodeTag_in.GetUniqueProperty(CdDvd.m_stringFreeMediaBlocksKey);
            }
            return cdDvdProperties;
        }

        private void treeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            // A "*" child stands for contents not read yet.
            if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Text == "*")
            {
                // Expanding such a node replaces the placeholder with the real children; a node
                // that is already filled is left as it is.
                RefreshTreeNode(e.Node);
            }
        }

        private void RefreshTreeNode(TreeNode TreeNode_in)
        {
            // The children are cleared first so the fill does not duplicate nodes; the third
            // argument tells the populator whether the node lies in the local tree.
            TreeNode_in.Nodes.Clear();
            m_TreeNodePopulator.FillChildDirectoryNodes(TreeNode_in, true, TreeNode_in.TreeView == treeView1, WPDState.Unknown);
        }

        private void treeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Recorded for any mouse button, so a right-click sets the node the menu will act on.
            m_TreeNodeOfContextMenu = e.Node;
        }

        private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The node under the mouse (Mono opens the menu before NodeMouseClick).
            TreeView treeViewSource = contextMenuStrip1.SourceControl as TreeView;
            if (treeViewSource != null)
            {
                // A point that is not over any node gives null, which cancels the menu below.
                m_TreeNodeOfContextMenu = treeViewSource.GetNodeAt(treeViewSource.PointToClient(Cursor.Position));
            }
            TreeNode treeNode = m_TreeNodeOfContextMenu;
            // Also cancels when the recorded node belongs to a different tree from the one the
            // menu opened on.
            if (treeNode == null || treeNode.TreeView != contextMenuStrip1.SourceControl)
            {
                e.Cancel = true;
                return;
            }
            bool boolIsCd = CdDvd.IsTreeNodeACd(treeNode);
            // Level 0 is a tree's root. Removable-media items start at level 1, and delete needs
            // level 2, so a node directly under the root is never offered for delete.
            bool boolRemovable = treeNode.TreeView == treeView2 && treeNode.Level > 0;
            toolStripMenuItemCopy.Visible = treeNode.Level > 0;
            toolStripMenuItemDelete.Visible = boolRemovable && treeNode.Level > 1;
            toolStripMenuItemNewFolder.Visible = boolRemovable;
            toolStripMenuItemProperties.Visible = treeNode.Level > 0;
            toolStripMenuItemMapNetworkDrive.Visible = treeNode.TreeView == treeView1;

            // A CD's items follow its disc, read again (GetCdInfo): create on a writable (not finalized) disc, unlock an encrypted
            // one, unmount an unlocked one.
            ArrayList arrayListCdItemsVisible = new ArrayList();
            // Both lists hold item names at index 0 create, 1 unlock and 2 unmount, matching the
            // positions in arrayOfVisible.
            ArrayList arrayListCdItemsNotVisible = new ArrayList { toolStripMenuItemCreateEncryptedCd.Name, toolStripMenuItemUnlockEncryptedCd.Name, toolStripMenuItemUnmountCd.Name };
            if (boolIsCd)
            {
                structTreeNodeTag structTreeNodeTagCd = GetStructTreeNodeTag(treeNode);
                CdDvd.GetCdDvdProperties(ref structTreeNodeTagCd, false);
                bool boolLoaded, boolFormatted, boolEncrypted, boolUnlocked, boolWriteProtected, boolMounted, boolEncryptedDataFile;
                int intFreeSpace;
                CdDvd.GetCdMediaProperties(treeNode, out boolLoaded, out boolFormatted, out boolEncrypted, out boolUnlocked, out boolWriteProtected, out boolMounted, out intFreeSpace);
                bool.TryParse(structTreeNodeTagCd.GetUniqueProperty(CdDvd.m_stringEncryptedDataFileExists), out boolEncryptedDataFile);
                bool boolFinalized;
                bool.TryParse(structTreeNodeTagCd.GetUniqueProperty(CdDvd.m_stringFinalized), out boolFinalized);
                // For a loaded, writable, unfinalized disc that is neither encrypted nor unlocked,
                // this is {true, false, false}: create becomes visible while unlock and unmount
                // stay hidden.
                bool[] arrayOfVisible = { boolLoaded && !boolWriteProtected && !boolFinalized, (boolEncrypted || boolEncryptedDataFile) && !boolUnlocked, boolUnlocked };
                // Walking from the end keeps the lower indexes aligned after RemoveAt; with {true,
                // false, true}, i=2 moves unmount, then i=0 moves create, which leaves only unlock
                // hidden.
                for (int i = arrayOfVisible.Length - 1; i >= 0; i--)
                {
                    if (arrayOfVisible[i])
                    {
                        arrayListCdItemsVisible.Add(arrayListCdItemsNotVisible[i]);
                        arrayListCdItemsNotVisible.RemoveAt(i);
                    }
                }
            }
            // For a node that is not a CD, the visible list is empty and all three names are
            // passed as hidden.
            CdDvd.SetContextMenuStripOnTreeViewForCd(contextMenuStrip1, arrayListCdItemsVisible, arrayListCdItemsNotVisible,
                boolIsCd, CdDvd.IsTreeNodeCDEncryptedDataVhd(treeNode));
        }

        private bool IsFile(TreeNode TreeNode_in, string stringPath_in, structTreeNodeTag structTreeNodeTag_in)
        {
            // Device items have no path on disk, so the tag's folder flag decides; for other items
            // File.Exists is false for a folder or a missing path, and the caller then handles it
            // as a directory.
            if (structTreeNodeTag_in != null && structTreeNodeTag_in.m_boolIsWPD)
            {
                return !structTreeNodeTag_in.m_boolIsFolder;
            }
            return File.Exists(stringPath_in);
        }

        /// <summary>
        /// Copies the node the menu was opened on into the folder selected in the other tree.
        /// </summary>
        private void toolStripMenuItemCopy_Click(object sender, EventArgs e)
        {
            TreeNode treeNodeSource = m_TreeNodeOfContextMenu;
            // A source in the local tree means the target is in the removable-media tree, and the
            // other way round.
            bool boolWritingToRemovableMedia = treeNodeSource.TreeView == treeView1;
            TreeNode treeNodeTarget = (boolWritingToRemovableMedia ? treeView2 : treeView1).SelectedNode;
            // Level 0 is only the tree's root and has no path to copy to.
            if (treeNodeTarget == null || treeNodeTarget.Level == 0)
            {
                MessageBox.Show("First select the folder to copy to in the other tree.", this.Text);
                return;
            }

            // Reset before the walk so that values from an earlier copy cannot carry over; the
            // walk stops at the nearest node, starting with the target itself, that has a tag.
            m_stringDiskIdThatIsTheTargetOfTheCopyAction = null;
            m_stringDeviceIdThatIsTheTargetOfTheCopyAction = null;
            for (TreeNode treeNode = treeNodeTarget; treeNode != null; treeNode = treeNode.Parent)
            {
                structTreeNodeTag structTreeNodeTagTarget = GetStructTreeNodeTag(treeNode);
                if (structTreeNodeTagTarget != null)
                {
                    m_stringDiskIdThatIsTheTargetOfTheCopyAction = structTreeNodeTagTarget.m_stringDiskId;
                    m_stringDeviceIdThatIsTheTargetOfTheCopyAction = structTreeNodeTagTarget.m_stringDeviceId;
                    break;
                }
            }

            string stringSource = GetCompletePathFromTreeNode(treeNodeSource);
            structTreeNodeTag structTreeNodeTagSource = GetStructTreeNodeTag(treeNodeSource);
            bool boolIsWPD = structTreeNodeTagSource != null && structTreeNodeTagSource.m_boolIsWPD;
            ActionCopy actionCopy = new ActionCopy(1, this);
            if (IsFile(treeNodeSource, stringSource, structTreeNodeTagSource))
            {
                actionCopy.AddFile(stringSource, treeNodeSource.Level, boolIsWPD, treeNodeSource);
            }
            else
            {
                actionCopy.AddDirectory(stringSource, false, treeNodeSource.Level, boolIsWPD, treeNodeSource);
            }

            // The dialog performs the copy modally; afterwards the target node is refilled,
            // whatever the outcome, so it shows the copied items.
            using (FormCopyOperation formCopyOperation = new FormCopyOperation(actionCopy, GetCompletePathFromTreeNode(treeNodeTarget), boolWritingToRemovableMedia, false, true, false))
            {
                formCopyOperation.ShowDialog(this);
            }
            RefreshTreeNode(treeNodeTarget);
        }

        private void toolStripMenuItemDelete_Click(object sender, EventArgs e)
        {
            TreeNode treeNode = m_TreeNodeOfContextMenu;
            string stringPath = GetCompletePathFromTreeNode(treeNode);
            structTreeNodeTag structTreeNodeTagNode = GetStructTreeNodeTag(treeNode);
            bool boolIsWPD = structTreeNodeTagNode != null && structTreeNodeTagNode.m_boolIsWPD;
            ActionDelete actionDelete = new ActionDelete(1, this);
            if (IsFile(treeNode, stringPath, structTreeNodeTagNode))
            {
                actionDelete.AddFile(stringPath, treeNode.Level, boolIsWPD, treeNode);
            }
            else
            {
                // The second argument is true only when the node has no child nodes in the tree; a
                // folder not yet expanded still holds its placeholder child.
                actionDelete.AddDirectory(stringPath, treeNode.Nodes.Count == 0, treeNode.Level, boolIsWPD, treeNode);
            }
            // The node is removed only when the delete reports success; otherwise the tree is left
            // unchanged.
            if (actionDelete.PerformDelete())
            {
                treeNode.Remove();
                SetToolStripStatusLabel3Text("Deleted " + stringPath);
            }
        }

        private void toolStripMenuItemNewFolder_Click(object sender, EventArgs e)
        {
            TreeNode treeNode = m_TreeNodeOfContextMenu;
            // InputBox returns an empty string on Cancel, so Cancel and a blank or spaces-only
            // name both return here after Trim.
            string stringName = Microsoft.VisualBasic.Interaction.InputBox("Name of the new folder:", this.Text, "New Folder").Trim();
            if (stringName.Length == 0)
            {
                return;
            }
            string stringPath = GetCompletePathFromTreeNode(treeNode);
            structTreeNodeTag structTreeNodeTagNode = GetStructTreeNodeTag(treeNode);
            bool boolCreated = false;
            // A device folder is created through WPD after the path is split into device id and
            // storage path; if the split fails, nothing is created and no message is shown here.
            if (structTreeNodeTagNode != null && structTreeNodeTagNode.m_boolIsWPD)
            {
                string stringDeviceId, stringStoragePath;
                if (m_secRMMWPD.GetDeviceIdAndStoragePath(stringPath, out stringDeviceId, out stringStoragePath))
                {
                    boolCreated = m_secRMMWPD.CreateFolderOnDevice(stringDeviceId, stringStoragePath, stringName, treeNode);
                }
            }
            else
            {
                try
                {
                    // Path.Combine joins the parent path and the new name; an invalid name or
                    // missing rights throws, and the message is shown in a message box.
                    Directory.CreateDirectory(Path.Combine(stringPath, stringName));
                    boolCreated = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, this.Text);
                }
            }
            // The event is logged and the node refilled only on success; the refill replaces the
            // children so the new folder appears.
            if (boolCreated)
            {
                m_secRMMWMIProxy.WriteToSecRMMEventLog(secRMMWMIProxy.SafeCopyMessageIds.SafeCopyNewFolder, "New folder " + stringPath + "\\" + stringName);
                RefreshTreeNode(treeNode);
                treeNode.Expand();
            }
        }

        private void toolStripMenuItemProperties_Click(object sender, EventArgs e)
        {
            using (FormProperties formProperties = new FormProperties(m_TreeNodeOfContextMenu, this))
            {
                formProperties.ShowDialog(this);
            }
        }

        private void toolStripMenuItemMapNetworkDrive_Click(object sender, EventArgs e)
        {
            string stringShare = Microsoft.VisualBasic.Interaction.InputBox("Network share (\\\\server\\share):", this.Text, "\\\\").Trim();
            // The prompt's default is two backslashes, so an untouched default, Cancel (an empty
            // string) or any entry of two characters or fewer is ignored.
            if (stringShare.Length > 2)
            {
                try
                {
                    // Nodes[0] is the Drives root added in Load, so a share is added beside the
                    // drives.
                    m_TreeNodePopulator.AddNetworkShare(treeView1.Nodes[0], stringShare);
                    m_secRMMWMIProxy.WriteToSecRMMEventLog(secRMMWMIProxy.SafeCopyMessageIds.SafeCopyNetworkDriveMapped, "Network share " + stringShare);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, this.Text);
                }
            }
        }

        private void toolStripMenuItemRefresh_Click(object sender, EventArgs e)
        {
            // In the removable-media tree, any node, root included, rebuilds the whole tree and
            // rereads the authorization; in the local tree the root is skipped and any other node
            // is refilled.
            if (m_TreeNodeOfContextMenu.TreeView == treeView2)
            {
                FillRemovableMedia();
            }
            else if (m_TreeNodeOfContextMenu.Level > 0)
            {
                RefreshTreeNode(m_TreeNodeOfContextMenu);
            }
        }

        private void toolStripMenuItemCreateEncryptedCd_Click(object sender, EventArgs e)
        {
            TreeNode treeNode = m_TreeNodeOfContextMenu;
            structTreeNodeTag structTreeNodeTagCd = GetStructTreeNodeTag(treeNode);
            // The pages share the node and the tag by ref; page 3 also receives the first two
            // pages and the host.
            EncryptCdPage1 encryptCdPage1 = new EncryptCdPage1(ref treeNode, ref structTreeNodeTagCd, this);
            EncryptCdPage2 encryptCdPage2 = new EncryptCdPage2(ref treeNode, ref structTreeNodeTagCd, ref encryptCdPage1);
            using (WizardHost wizardHost = new WizardHost())
            {
                WizardHost wizardHostRef = wizardHost;
                EncryptCdPage3 encryptCdPage3 = new EncryptCdPage3(ref treeNode, ref structTreeNodeTagCd, ref encryptCdPage1, ref encryptCdPage2, ref wizardHostRef);
                wizardHost.Pages.Add(encryptCdPage1);
                wizardHost.Pages.Add(encryptCdPage2);
                wizardHost.Pages.Add(encryptCdPage3);
                wizardHost.ShowDialog(this);
            }
            // Refilled after the wizard closes, whether or not a disc was written.
            RefreshTreeNode(treeNode);
        }

        private void toolStripMenuItemUnlockEncryptedCd_Click(object sender, EventArgs e)
        {
            TreeNode treeNode = m_TreeNodeOfContextMenu;
            structTreeNodeTag structTreeNodeTagCd = GetStructTreeNodeTag(treeNode);
            // CdDvd shows its errors itself (none on Cancel).
            CdDvd.UnlockEncryptedCd(treeNode, ref structTreeNodeTagCd);
            // Runs after the unlock call whatever its result, and is given the local tree.
            CdDvd.VerifyUnlockEncryptedCdInTreeView2(treeNode, treeView1);
        }

        private void toolStripMenuItemUnmountCd_Click(object sender, EventArgs e)
        {
            TreeNode treeNode = m_TreeNodeOfContextMenu;
            CdDvd.UnmountCd(treeNode, GetStructTreeNodeTag(treeNode), 0, 0);
            // Only a null or empty error message from CdDvd counts as a successful unmount.
            if (string.IsNullOrEmpty(CdDvd.m_stringErrorMessageFromUnmountCd))
            {
                // The unlocked data's node goes with its mount point.
                RefreshTreeNode(treeNode);
            }
        }
    }
}
