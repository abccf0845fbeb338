using System;
using System.Windows.Forms;

using System.IO;
using System.Security.Cryptography;

using Microsoft.VisualBasic.FileIO;

namespace secRMMSafeCopy
{
    /// <summary>
    /// Deletes the selected files and folders. Local disk items go to the Recycle Bin, and
    /// portable-device items are deleted folder by folder after a confirmation prompt.
    /// </summary>
    class ActionDelete : ActionBase
    {
        /// <summary>
        /// Filled by PreProcessWPDObjectsForPrompting and only compared against zero to choose the
        /// prompt.
        /// </summary>
        private int m_intCountOfWPDFiles;
        private int m_intCountOfWPDDirectories;
        private int m_intCountOfLogicalDiskFiles;
        private int m_intCountOfLogicalDiskDirectories;

        public ActionDelete(int intEstimatedSize_in, Form1 Form1_in) : base(intEstimatedSize_in, Form1_in)
        {
        }

        //  This function is intended to determine whether destructive operations against WPD devices
        //  should be permitted after prompting the user.
        //  If only logical disk objects are targeted, no prompt is presented.
        //  If WPD objects alone, or WPD objects mixed with non-WPD objects, are targeted,
        //  a prompt is presented to the user to confirm the intent to proceed with the operations.
        private bool PreProcessWPDObjectsForPrompting()
        {
            bool boolWantToProceedWithDelete = true;

            //  Determine what sort of objects we have to deal with
            foreach (ActionObject Action in ArrayListOfActionObjects)
            {
                if (Action.boolIsAFile)
                {
                    if (Action.boolIsWPD)
                        m_intCountOfWPDFiles++;
                    else
                        m_intCountOfLogicalDiskFiles++;
                }
                else
                {
                    //  Directory object
                    //  Are we dealing with a WPD object?  Or a logical disk object?
                    if (Action.boolIsWPD)
                        m_intCountOfWPDDirectories++;
                    else
                        m_intCountOfLogicalDiskDirectories++;
                }
            }

            // Stays empty unless a prompt is needed.
            string stringPromptText = "";

            //  if we have some non-wpd files or directories mixed in, it's messier
            if (m_intCountOfLogicalDiskFiles != 0 || m_intCountOfLogicalDiskDirectories != 0)
            {
                //  it's messy.
                if (m_intCountOfWPDFiles != 0 || m_intCountOfWPDDirectories != 0)
                {
                    //  it's real messy.
                    stringPromptText = "You are deleting from multiple\nremovable media devices.\n\nAre you sure you wish to continue\nwith this delete operation?";
                }
            }
            // WPD-only selections get the shorter prompt; mixed selections were given the
            // multiple-devices text above.
            if (m_intCountOfLogicalDiskFiles == 0 && m_intCountOfLogicalDiskDirectories == 0)
            {
                //  are there multiple WPD files or directories?
                if (m_intCountOfWPDFiles != 0 || m_intCountOfWPDDirectories != 0)
                {
                    //  we're deleting wpd-only files and perhaps directories
                    stringPromptText = "Are you sure you wish to continue\nwith this delete operation?";
                }
            }

            // An empty prompt means the selection is local disk only, so the delete proceeds
            // without asking. The shell dialogs from UIOption.AllDialogs still appear per item.
            if (!String.IsNullOrEmpty(stringPromptText))
            {
                if (MessageBox.Show(stringPromptText, "secRMM SafeCopy", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    //  go ahead.
                }
                else
                {
                    // Any answer other than Yes cancels the whole batch; nothing has been deleted
                    // at this point.
                    boolWantToProceedWithDelete = false;
                }
            }
            return boolWantToProceedWithDelete;
        }

        /// <summary>
        /// Deletes every selected object in list order. Returns false on an empty list, a declined
        /// prompt, or if any single object fails. Returns true only when all of them succeed.
        /// </summary>
        public bool PerformDelete()
        {
            bool boolResult = false;
            int intCountOfDirectoriesDeletedSuccessfully = 0;
            int intCountOfDirectoriesDeletedWithFailure = 0;
            int intCountOfFilesDeletedSuccessfully = 0;
            int intCountOfFilesDeletedWithFailure = 0;

            // An empty selection returns false without prompting.
            if (ArrayListOfActionObjects.Count == 0)
            {
                //  nothing to do.
                return boolResult;
            }

            //  Ascertain whether destructive operations against WPD devices will be permitted:
            //  prompt when deleting from a WPD device,
            //  and permit destructive actions against WPD only if user responds to the prompt with Yes.
            if (PreProcessWPDObjectsForPrompting() == false)
            {
                return boolResult;
            }

            int intCountOfObjectsTargetedForDelete = ArrayListOfActionObjects.Count;
            TreeNode ScrollToTreeNode = null;
            foreach (ActionObject DeleteObject in ArrayListOfActionObjects)
            {
                TreeNode DeleteTreeNode = DeleteObject.m_TreeNode;
                if (DeleteTreeNode != null)
                {
                    // The scroll target is chosen in this order: previous sibling, then next
                    // sibling, then parent. Each iteration overwrites it, so the last object with
                    // a tree node wins. A node with no siblings and no parent keeps the earlier
                    // choice.
                    if (DeleteTreeNode.PrevNode != null)
                    {
                        //  if there's a previous node, scroll to it after the delete operation
                        ScrollToTreeNode = DeleteTreeNode.PrevNode;
                    }
                    else if (DeleteTreeNode.NextNode != null)
                    {
                        //  if there's a next node, scroll to it
                        ScrollToTreeNode = DeleteTreeNode.NextNode;
                    }
                    else if (DeleteTreeNode.Parent != null)
                    {
                        //  scroll to the parent node
                        ScrollToTreeNode = DeleteTreeNode.Parent;
                    }
                }
                if (DeleteObject.boolIsAFile)
                {
                    m_Form1.SetToolStripStatusLabel3Text("Deleting file " + DeleteObject.stringObjectName);
                    m_Form1.toolStripStatusLabel3.Invalidate();

                    if (PerformDeleteOfFile(DeleteObject))
                    {
                        intCountOfFilesDeletedSuccessfully++;
                    }
                    else
                    {
                        intCountOfFilesDeletedWithFailure++;
                    }
                }
                else
                {
                    m_Form1.SetToolStripStatusLabel3Text("Deleting directory " + DeleteObject.stringObjectName);
                    m_Form1.toolStripStatusLabel3.Invalidate();

                    if (PerformDeleteOfDirectory(DeleteObject))
                    {
                        intCountOfDirectoriesDeletedSuccessfully++;
                    }
                    else
                    {
                        intCountOfDirectoriesDeletedWithFailure++;
                    }
                }
            }
            // The failure counters are not consulted; success is judged by comparing successes
            // with the list size.
            if (intCountOfFilesDeletedSuccessfully + intCountOfDirectoriesDeletedSuccessfully == ArrayListOfActionObjects.Count)
            {
                boolResult = true;
            }
            //  scroll to this object in the treeview
            if (ScrollToTreeNode != null)
            {
                // Selecting the node moves the tree view near the deleted items.
                m_Form1.treeView2.SelectedNode = ScrollToTreeNode;
            }
            return boolResult;
        }   //  end Function

        #region DELETE FILES SECTION
        private bool PerformDeleteOfFile(ActionObject DeleteObject_in)
        {
            bool boolResult = false;

            if (DeleteObject_in.boolIsWPD == false)
            {
                boolResult = PerformDeleteOfFileLogicalDisk(DeleteObject_in);
            }
            else
            {
                //  WPD file
                boolResult = PerformDeleteOfFileWPD(DeleteObject_in);
            }

            return boolResult;
        }
        private bool PerformDeleteOfFileLogicalDisk(ActionObject DeleteObject_in)
        {
            bool boolResult = false;

            // A path that no longer exists returns false with no message and no log entry.
            if (File.Exists(DeleteObject_in.stringObjectName))
            {
                // UICancelOption.ThrowException makes a cancelled shell dialog raise
                // OperationCanceledException. That is caught silently and counted as a failure.
                try
                {
                    // Delete file to Recycle Bin
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(DeleteObject_in.stringObjectName, UIOption.AllDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
                    // Logged only after the delete call returns, so cancelled or failed deletes
                    // leave no audit entry.
                    LogDeleteOperationToEventLog(DeleteObject_in);
                    boolResult = true;
                }
                catch (OperationCanceledException)
                {   //  user elected not to send file to recycle bin
                }
                catch (Exception Ex)
                {
                    MessageBox.Show(Ex.Message, "SafeCopy");
                }
            }
            return boolResult;
        }
        private bool PerformDeleteOfFileWPD(ActionObject DeleteObject_in)
        {
            return PerformDeleteOfWPDObject(DeleteObject_in);
        }
        #endregion

        #region DELETE DIRECTORIES SECTION
        private bool PerformDeleteOfDirectory(ActionObject DeleteObject_in)
        {
            bool boolResult = false;

            // Local folders go to the Recycle Bin. WPD folders at tree level 2 or shallower are
            // refused with a message and counted as failures. Only deeper levels are deleted.
            if (DeleteObject_in.boolIsWPD == false)
            {
                boolResult = PerformDeleteOfDirectoryLogicalDisk(DeleteObject_in);
            }
            else
            {
                //  WPD directory
                if (DeleteObject_in.intTreeLevel > 2)
                {
                    boolResult = PerformDeleteOfWPDDirectory(DeleteObject_in);
                }
                else
                {
                    MessageBox.Show("Deletion of " + DeleteObject_in.stringObjectName + " not permitted.", "secRMM SafeCopy");
                }
            }

            return boolResult;
        }
        private bool PerformDeleteOfDirectoryLogicalDisk(ActionObject DeleteObject_in)
        {
            bool boolResult = false;

            if (System.IO.Directory.Exists(DeleteObject_in.stringObjectName))
            {
                try
                {
                    DirectoryInfo Directory_in = new DirectoryInfo(DeleteObject_in.stringObjectName);
                    // Delete directory to Recycle Bin
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(DeleteObject_in.stringObjectName, UIOption.AllDialogs, RecycleOption.SendToRecycleBin);
                    LogDeleteOperationToEventLog(DeleteObject_in);
                    boolResult = true;
                }
                catch (OperationCanceledException)
                {   //  user elected not to send file to recycle bin
                }
                catch (Exception Ex)
                {
                    MessageBox.Show(Ex.Message, "SafeCopy");
                }
            }
            return boolResult;
        }
        
        /// <summary>
        /// Children are deleted before the folder itself, one by one. The folder delete is still
        /// attempted if the device lookup fails, if enumeration returns null, or if a child throws.
        /// Results for the children are ignored; only the final folder delete decides the return
        /// value.
        /// </summary>
        private bool PerformDeleteOfWPDDirectory(ActionObject DeleteObject_in)
        {
            string stringDeviceID = null;
            string stringStoragePath = null;
            if (m_Form1.m_secRMMWPD.GetDeviceIdAndStoragePath(DeleteObject_in.stringObjectName, out stringDeviceID, out stringStoragePath))
            {
                //  recurse into each and every child object, performing delete on both files and dirs
                //  due to the picayune limitations on the Portable Device API interfaces, we need to enumerate the directory
                //  delete each object in there, and then when we're done with the directory contents, we can delete it as well.
                //  enumerate the Device Path
                string[] arrayStringsDeviceObjects = m_Form1.m_secRMMWPD.EnumerateDevicePath(stringDeviceID, stringStoragePath, secRMMWPD.enumWPDDeviceObjectType.BothFolderAndFile);
                if (arrayStringsDeviceObjects != null)
                {
                    //  Two Steps:
                    //  (1) Recursively delete all of the child A@B@C objects
                    //  (2) Delete THIS directory.
                    try
                    {
                        for (int intCounter = 0; intCounter < arrayStringsDeviceObjects.Length; ++intCounter)
                        {
                            if (arrayStringsDeviceObjects[intCounter] != null)
                            {
                                String stringObject = arrayStringsDeviceObjects[intCounter].Trim();
                                if (stringObject.Length != 0)
                                {
                                    // Each entry is split on '@' into name, identifier and type.
                                    // An entry with fewer than three fields throws here, and the
                                    // catch below then ends the loop for the rest of this folder's
                                    // children.
                                    String[] arrayStringOfOneObject = stringObject.Split('@');
                                    //  #@#28@[Untitled]@38174208
                                    String objectName = arrayStringOfOneObject[0];
                                    String objectUUID = arrayStringOfOneObject[1];
                                    String objectType = arrayStringOfOneObject[2];

                                    // Entries with an empty type are skipped rather than guessed
                                    // at.
                                    if (String.IsNullOrEmpty(objectType) == false)
                                    {
                                        //  We have to recurse.
                                        ActionDelete DeleteDirectory = new ActionDelete(1, m_Form1);
                                        // The child path is the parent name, a backslash, and the
                                        // child name as returned by enumeration.
                                        String childDirectory = DeleteObject_in.stringObjectName + "\\" + objectName;

                                        // Only "DIR" is treated as a folder; any other non-empty
                                        // type is deleted as a file.
                                        if (objectType == "DIR")
                                        {
                                            //  Recurse
                                            DeleteDirectory.AddDirectory(childDirectory, false, DeleteObject_in.intTreeLevel + 1, true, null);
                                            // A throwaway ActionDelete holds the single child at
                                            // index 0, one tree level deeper and with no tree
                                            // node. The child folder is deleted recursively
                                            // without the level check or a second prompt.
                                            PerformDeleteOfWPDDirectory((ActionObject)DeleteDirectory.ArrayListOfActionObjects[0]);
                                        }
                                        else
                                        {   //  delete WPD file
                                            DeleteDirectory.AddFile(childDirectory, DeleteObject_in.intTreeLevel + 1, true, null);
                                            PerformDeleteOfFileWPD((ActionObject)DeleteDirectory.ArrayListOfActionObjects[0]);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    //  end recursion loop
                }
                
            }
            //  Delete wpd directory, now that it should be empty or at least we tried our best.
            return PerformDeleteOfWPDObject(DeleteObject_in);

        }   //  End function PerformDeleteOfWPDDirectory
        #endregion

        #region CORE GENERIC DELETION FUNCTIONS: Used by File and Directory WPD delete operations
        private bool PerformDeleteOfWPDObject(ActionObject DeleteObject_in)
        {
            bool boolResult = false;

            string stringDeviceID = null;
            string stringStoragePath = null;
            boolResult = m_Form1.m_secRMMWPD.GetDeviceIdAndStoragePath(DeleteObject_in.stringObjectName, out stringDeviceID, out stringStoragePath);
            if (boolResult)
            {
                // The tracking folder is refused only when the path splits into exactly two
                // elements and the second one equals the tracker name. For example,
                // "<first>\<tracker name>" gives two elements, and the second one matches.
                string [] arrayOfStringsStoragePathElement = stringStoragePath.Split('\\');
                //  first element will always be blank, hence * 2, meaning 2 "elements"
                //  arrayOfStringsStoragePathElement 1st element = storageobjectID
                //  arrayOfStringsStoragePathElement 2nd element = root folder name
                //  if(root folder name == secRMMDeviceTracker)
                //      don't delete.

                if (arrayOfStringsStoragePathElement.Length != 2 || arrayOfStringsStoragePathElement[1] != Form1.g_stringSecRMMDeviceTracker)
                {
                    // The same device call removes both files and folders.
                    boolResult = m_Form1.m_secRMMWPD.DeleteFileFromDevice(stringDeviceID, stringStoragePath);
                    if (boolResult)
                    {
                        // Logged only when the device reports success.
                        LogDeleteOperationToEventLog(DeleteObject_in);
                    }
                }
            }
            return boolResult;
        }
        private void LogDeleteOperationToEventLog(ActionObject DeleteObject_in)
        {
            string stringMessageToLog = String.Format("Removable Media {0} {1} deleted", (DeleteObject_in.boolIsAFile ? "File " : "Directory ") , DeleteObject_in.stringObjectName);
            m_Form1.m_secRMMWMIProxy.WriteToSecRMMEventLog(secRMMWMIProxy.SafeCopyMessageIds.SafeCopyDelete, stringMessageToLog);
        }
        #endregion
    }   //  end class
}   //  end namespace
