/*
 * Walks the shell namespace through a ShellBrowser and builds a tree of nodes under the desktop
 * item. Children of the computer node are split into two groups: ordinary drives become tree
 * nodes, and portable or removable devices go into a separate list. InitBaseItems does the walk.
 * It runs when the control's handle is created and again on each GetDrivesFromShell call, which
 * returns a clone of the computer node. The ShellBrowser setter registers this control with the
 * browser and, once the handle exists, reruns the destroy and create handlers around the swap.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ShellDll;
using FileBrowser;
using secRMMSafeCopy;

namespace secRMMSafeCopy
{
    public class secRMMShell : System.Windows.Forms.ContainerControl
    {
        ShellBrowser shellBrowser;
        BrowserTreeView folderView = new BrowserTreeView();

        /// <summary>
        /// This one instance is returned to callers and cleared at the start of every walk, so a
        /// list a caller holds changes contents after the next walk.
        /// </summary>
        List<ShellItem> m_ListShellItemsWPD = new List<ShellItem>();

        /// <summary>
        /// Set only after the create handler finishes. It keeps the destroy handler from running
        /// twice and tells the ShellBrowser setter whether to rerun the handlers.
        /// </summary>
        bool handleCreated;

        Form1 m_Form1;

        public secRMMShell(Form1 Form1_in)
        {
            m_Form1 = Form1_in;
            HandleCreated += new EventHandler(FileBrowser_HandleCreated);
            HandleDestroyed += new EventHandler(FileBrowser_HandleDestroyed);
        }
        /// <summary>
        /// Return a List of executable path as ShellItems of type
        /// Portable Device
        /// Portable Media Player
        /// Mobile Phone
        /// Removable Disk
        /// </summary>
        /// <returns></returns>
        public List<ShellItem> GetWPDObjectsFromShell()
        {
            return m_ListShellItemsWPD;
        }

        TreeNode m_TreeNodeDesktop = null;
        TreeNode m_TreeNodeComputer = null;
        /// <summary>
        /// Return a TreeNode with the object listed under the computer name node eg. Computer (named computer).
        /// </summary>
        /// <returns></returns>
        public TreeNode GetDrivesFromShell()
        {
            // Clears children left by an earlier walk; InitBaseItems then assigns fresh nodes to
            // both fields.
            if (m_TreeNodeDesktop != null)
            {
                m_TreeNodeDesktop.Nodes.Clear();
            }
            if (m_TreeNodeComputer != null)
            {
                m_TreeNodeComputer.Nodes.Clear();
            }

            //first iterate thru the drives and add the info for each found
            InitBaseItems();

            //now we have My Computer Added - check for if and what is there
            TreeNode ReturnNode = (TreeNode)m_TreeNodeComputer.Clone();

            // TreeNode.Clone copies the child nodes too, so the returned node keeps its drives
            // while the working nodes are emptied here.
            m_TreeNodeDesktop.Nodes.Clear();
            m_TreeNodeComputer.Nodes.Clear();
            return ReturnNode;
        }

        public ShellBrowser ShellBrowser
        {
            get
            {
                return shellBrowser;
            }
            set
            {
                // Assigning the browser already held does nothing, so no handler is rerun.
                if (!object.Equals(ShellBrowser, value))
                {
                    if (ShellBrowser != null)
                        ShellBrowser.Browsers.Remove(this);

                    // Tears down the tree and stops updates on the old browser before the field
                    // changes. The create handler then rebuilds the tree from the new one.
                    if (handleCreated)
                        FileBrowser_HandleDestroyed(this, new EventArgs());

                    shellBrowser = value;

                    if (handleCreated)
                        FileBrowser_HandleCreated(this, new EventArgs());

                    // The Contains check stops this control from being registered twice with the
                    // same browser.
                    if (!ShellBrowser.Browsers.Contains(this))
                        ShellBrowser.Browsers.Add(this);
                }
            }
        }

        private void FileBrowser_HandleCreated(object sender, EventArgs e)
        {
            // The walk runs before the flag is set. On the first call, the setter reached from
            // InitBaseItems therefore skips the handler reruns.
            InitBaseItems();
            System.GC.Collect();
            handleCreated = true;
        }

        private void FileBrowser_HandleDestroyed(object sender, EventArgs e)
        {
            if (handleCreated)
            {
                handleCreated = false;
                folderView.Nodes.Clear();
                ShellBrowser.UpdateCondition.ContinueUpdate = false;
                System.GC.Collect();
            }
        }

        public void InitBaseItems()
        {
            if (ShellBrowser == null)
            {
                // Assigning through the property, not the field, also registers this control in
                // the new browser's Browsers list.
                ShellBrowser = new ShellBrowser(m_Form1);
            }

            m_TreeNodeDesktop = new TreeNode(ShellBrowser.DesktopItem.Text,
                ShellBrowser.DesktopItem.ImageIndex,
                ShellBrowser.DesktopItem.SelectedImageIndex);
            m_TreeNodeDesktop.Tag = ShellBrowser.DesktopItem;
            m_TreeNodeDesktop.Name = m_TreeNodeDesktop.Text;

            folderView.Nodes.Clear();
            folderView.Nodes.Add(m_TreeNodeDesktop);

            ShellBrowser.DesktopItem.Expand(false, true, IntPtr.Zero);

            m_ListShellItemsWPD.Clear();

            // add drive to list
            foreach (ShellItem thisItem in ShellBrowser.DesktopItem.SubFolders)
            {
                TreeNode thisTreeNode = new TreeNode(thisItem.Text, thisItem.ImageIndex,
                    thisItem.SelectedImageIndex);
                thisTreeNode.Tag = thisItem;
                thisTreeNode.Name = thisTreeNode.Text;

                // Only the child whose display text equals MyComputerName has its own children
                // sorted; the match is by text, not by item type.
                if (thisTreeNode.Text == ShellBrowser.MyComputerName)
                {
                    m_TreeNodeComputer = thisTreeNode;
                    thisItem.Expand(false, true, IntPtr.Zero);
                    foreach (ShellItem thisDriveItem in thisItem.SubFolders)
                    {
                        // For example, type "System Folder" is dropped, "Removable Disk" goes to
                        // the device list, and a drive whose text contains "blackberry" in any
                        // case also goes there. Any other type becomes a child tree node.
                        if (thisDriveItem.Type != "System Folder" &&
                            thisDriveItem.Type != "Media Server")
                        {
                            //here get the portabledevices classes
                            if (thisDriveItem.Type == "Portable Device" ||
                                thisDriveItem.Type == "Portable Media Player" ||
                                thisDriveItem.Type == "Removable Disk" ||
                                thisDriveItem.Type == "Mobile Phone" ||
                                thisDriveItem.Text.IndexOf("BlackBerry", StringComparison.CurrentCultureIgnoreCase) != -1)
                            {
                                // The list is cleared before each walk, so it holds only
                                // devices found by this walk.
                                m_ListShellItemsWPD.Add(thisDriveItem);
                            }
                            else
                            {
                                TreeNode subTreeNode = new TreeNode(thisDriveItem.Text, thisDriveItem.ImageIndex,
                                    thisDriveItem.SelectedImageIndex);
                                subTreeNode.Tag = thisDriveItem;
                                subTreeNode.Name = subTreeNode.Text;
                                thisTreeNode.Nodes.Add(subTreeNode);
                            }
                        }
                    }
                }
                else
                {
                    if (thisItem.HasSubfolder)
                    {
                        // An empty placeholder child makes the tree show an expand marker without
                        // loading that folder's contents.
                        thisTreeNode.Nodes.Add(String.Empty);
                    }
                }

                // The computer node is attached here as well, so the desktop node holds every
                // desktop child.
                m_TreeNodeDesktop.Nodes.Add(thisTreeNode);
            }

        }
    }
}
