using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Management;
using System.ComponentModel;
using System.Security.Principal;
using System.Diagnostics;
using System.Threading;

namespace secRMMSafeCopy
{
    /// <summary>
    /// Perform the requested copy action.
    /// </summary>
    public class ActionCopy : ActionBase
    {
        /// <summary>
        /// Once cleared by "do this for all", it stays false for this object's later copies.
        /// </summary>
        private bool m_boolPromptUserOnFileReplace = true;

        private bool m_boolPracticeMode;
        private bool m_boolShowDetailsDialog;

        /// <summary>
        /// we are copying to RM, if not copying from RM
        /// </summary>
        private bool m_boolWritingToRemovableMedia = true;

        /// <summary>
        /// Dictionary of devices written to, and the count of objects written
        /// to each device for the current copy operation.
        /// </summary>
        public Dictionary<string, int> m_DictionaryOfDevicesWrittenTo = new Dictionary<string, int>();

        private bool m_boolShowTraceData;

        /// <summary>
        /// Set when a file in a local directory copy could not be copied.
        /// </summary>
        private bool m_boolLocalDirectoryFileFailed;


        private bool m_boolUserHitCancelButton;

        public static string m_stringCompletedCopyOperationText = "completed";

        private int m_intDirectoryCopySuccesses;
        private int m_intDirectoryCopyFailures;
        private int m_intFileCopySuccesses;
        private int m_intFileCopyFailures;

        /// <summary>
        /// The manufacturer of the target device
        /// </summary>
        public DeviceTypes.enumSupportedDeviceManufacturers m_TargetDeviceManufacturer;

        // ---
        // Object references used throughout to suppress
        // the parameter lists.
        // -------------
        FormCopyOperation m_FormCopyOperation;
        public ActionCopyBackgroundworker m_ActionCopyBackgroundworker;
        DoWorkEventArgs m_DoWorkEventArgs;

        /// <summary>
        /// Event UI thread can use to block background thread while
        /// it processes data.
        /// </summary>
        public AutoResetEvent m_AutoResetEventUIProcessed = new AutoResetEvent(false);

        /// <summary>
        /// The approval form of the last ProcessPreApproval (null when none was asked).
        /// </summary>
        public FormPreApproval m_FormPreApproval;


        // ------------------
        // Current action performed...update UI via this object
        // --------------
        public string m_stringCurrentSource;
        public string m_stringCurrentType;
        public string m_stringCurrentTarget;
        public string m_stringCurrentStatus;
        public string m_stringSourceCodeTrace;

        public ActionCopy(int intEstimatedSize_in, Form1 Form1_in)
            : base(intEstimatedSize_in, Form1_in)
        {
        }

        private void UpdateUserInterface(string stringSource_in,
            string stringSourceType_in,
            string stringTargetType_in,
            string stringStatus_in,
            string stringSourceCodeTrace_in)
        {
            m_stringCurrentSource = stringSource_in;
            m_stringCurrentType = stringSourceType_in;
            m_stringCurrentTarget = stringTargetType_in;
            m_stringCurrentStatus = stringStatus_in;
            m_stringSourceCodeTrace = stringSourceCodeTrace_in;

            // Progress percentage 0 is only a wake-up signal; the UI reads the five fields set
            // above rather than a percentage.
            m_ActionCopyBackgroundworker.ReportProgress(0);

            // Wait until UI thread processes message,
            // so as to prevent any "lost" updates.
            m_AutoResetEventUIProcessed.WaitOne();
        }


        /// <summary>
        /// Perform copy action on top level items in copy tree.
        /// This is a 2 step process (not including initial pre-enumeration done
        /// for UI display):
        ///     1)  Simulated "practice" run, where all actions including directory traversals
        ///         are enumerated, but no actual file copies are done.  Errors can occur
        ///         at this phase, preventing the actual copy from being done.
        ///     2)  Actual "production" run - directories/files are copied to/from target
        /// </summary>
        /// <param name="stringTarget_in"></param>
        /// <returns>bool success</returns>
        public bool PerformCopy(string stringTarget_in,
            bool boolWritingToRemovableMedia_in,
            FormCopyOperation FormCopyOperation_in,
            ref ActionCopyBackgroundworker ActionCopyBackgroundworker_in,
            ref DoWorkEventArgs e_in,
            bool boolPracticeRun_in,
            bool boolShowDetailsDialog_in,
            bool boolShowTraceData_in)
        {
            bool boolReturn = false;

            // These are kept in fields so the nested copy methods can report progress without
            // passing them along.
            this.m_FormCopyOperation = FormCopyOperation_in;
            this.m_ActionCopyBackgroundworker = ActionCopyBackgroundworker_in;
            this.m_DoWorkEventArgs = e_in;

            this.m_boolPracticeMode = boolPracticeRun_in;
            this.m_boolShowDetailsDialog = boolShowDetailsDialog_in;
            this.m_boolShowTraceData = boolShowTraceData_in;
            this.m_boolWritingToRemovableMedia = boolWritingToRemovableMedia_in;

            // Reset for next operation
            m_boolUserHitCancelButton = false;

            // Reset count
            m_intDirectoryCopySuccesses = 0;
            m_intDirectoryCopyFailures = 0;
            m_intFileCopySuccesses = 0;
            m_intFileCopyFailures = 0;


            // Phases run in the declaration order of m_enumCopyPhase. VALIDATION always runs.
            // SECURITYCHECK runs only when writing to removable media. PROCESS runs only outside
            // practice mode. boolReturn holds only the result of the last phase that ran, so an
            // earlier phase's false is overwritten by a later phase.
            foreach (m_enumCopyPhase enumCopyPhase in Enum.GetValues(typeof(m_enumCopyPhase)))
            {
                SetPhase(enumCopyPhase);
                if ((enumCopyPhase == m_enumCopyPhase.VALIDATION) ||
                    (enumCopyPhase == m_enumCopyPhase.SECURITYCHECK && m_boolWritingToRemovableMedia) ||
                    (enumCopyPhase == m_enumCopyPhase.PROCESS && m_boolPracticeMode == false))
                {
                    boolReturn = PerformCopyInternal(stringTarget_in, boolWritingToRemovableMedia_in);
                }
            }
            // This final report is not followed by WaitOne, so the UI may process it after this
            // method has returned.
            m_ActionCopyBackgroundworker.ReportProgress(100);

            return boolReturn;
        }

        private bool PerformCopyInternal(
            string stringTarget_in,
            bool boolWritingToRemovableMedia_in)
        {
            bool boolReturn = false;
            if (boolWritingToRemovableMedia_in)
            {
                // Performing copy to removable media.
                boolReturn = PerformCopyToRemovableMedia(stringTarget_in);
            }
            else
            {
                // Performing copy from removable media.
                boolReturn = PerformCopyFromRemovableMedia(stringTarget_in);
            }
            return boolReturn;
        }

        public bool PerformCopyToRemovableMedia(string stringTarget_in)
        {
            bool boolReturn = false;
            string stringTargetDirectory = stringTarget_in;

            // Boolean to distinguish between normal
            // file path, and WPD path
            bool boolTargetIsWPD = true;
            if (string.IsNullOrEmpty(stringTarget_in) == false)
            {
                // A second character of ':' marks a drive-letter path such as "E:\docs". Anything
                // else is treated as a WPD path, including a null or empty target. A one-character
                // non-empty target makes this index throw.
                if (stringTarget_in[1] == ':')
                {
                    boolTargetIsWPD = false;
                }
            }

            bool boolProceed = true;
            if (m_CopyPhase == m_enumCopyPhase.PROCESS)
            {
                // Approval is asked for only once, just before the real copy. Refusal skips the
                // loop and leaves boolReturn false.
                boolProceed = ProcessPreApproval(true);
            }
            if (boolProceed)
            {

                for (int intIndex = 0; intIndex < this.ArrayListOfActionObjects.Count; intIndex++)
                {
                    ActionObject CopyObject = (ActionObject)this.ArrayListOfActionObjects[intIndex];
                    if (CopyObject.boolValidObject)
                    {
                        if (CopyObject.boolIsAFile)
                        {
                            // Only objects still marked valid are processed. The WPD-to-WPD path
                            // clears boolValidObject, so such items are skipped in later phases.
                            if (PerformCopyOfFile(ref CopyObject, stringTargetDirectory, boolTargetIsWPD))
                            {
                                if (m_CopyPhase == ActionBase.m_enumCopyPhase.PROCESS)
                                {
                                    m_intFileCopySuccesses++;
                                }
                            }
                            else
                            {
                                // File failures are counted during SECURITYCHECK as well as
                                // PROCESS, but successes only during PROCESS. A security-check
                                // failure therefore stays in the failure count for the real copy.
                                if (m_CopyPhase == ActionBase.m_enumCopyPhase.PROCESS ||
                                    m_CopyPhase == ActionBase.m_enumCopyPhase.SECURITYCHECK)
                                {
                                    m_intFileCopyFailures++;
                                }
                            }
                        }
                        else
                        {
                            if (PerformCopyOfDirectory(ref CopyObject, stringTargetDirectory, boolTargetIsWPD))
                            {
                                if (m_CopyPhase == ActionBase.m_enumCopyPhase.PROCESS)
                                {
                                    m_intDirectoryCopySuccesses++;
                                }
                            }
                            else
                            {
                                if (m_CopyPhase == ActionBase.m_enumCopyPhase.PROCESS)
                                {
                                    m_intDirectoryCopyFailures++;
                                }
                            }
                        }
                        // The object was passed by ref and may have been changed (target name,
                        // results, directory array), so it is stored back into the list. Later
                        // phases then see the updated state.
                        this.ArrayListOfActionObjects[intIndex] = CopyObject;
                    }

                    if (UserClickedCancel())
                    {
                        break;
                    }
                }
                if (m_CopyPhase == ActionBase.m_enumCopyPhase.PROCESS)
                {
                    // Only perform last b'ground worker update if we are processing
                    // the actual copy operation (not in the practice phase)
                    if (m_intFileCopySuccesses + m_intDirectoryCopySuccesses == this.ArrayListOfActionObjects.Count)
                    {
                        boolReturn = true;
                    }
                }
                else
                {
                    boolReturn = true;
                }
            }

            return boolReturn;
        }

        public bool PerformCopyFromRemovableMedia(string stringTarget_in)
        {
            bool boolReturn = false;

            string stringTargetDirectory = stringTarget_in;

            // Boolean to distinguish between normal
            // file path, and WPD path
            bool boolTargetIsWPD = true;
            if (string.IsNullOrEmpty(stringTarget_in) == false)
            {
                if (stringTarget_in[1] == ':' || stringTarget_in[0] == '/')
                {
                    boolTargetIsWPD = false;
                }
            }

            for (int intIndex = 0; intIndex < this.ArrayListOfActionObjects.Count; intIndex++)
            {
                ActionObject CopyObject = (ActionObject)this.ArrayListOfActionObjects[intIndex];
                if (CopyObject.boolIsAFile)
                {
                    if (PerformCopyOfFile(ref CopyObject, stringTargetDirectory, boolTargetIsWPD))
                    {
                        if (m_CopyPhase == ActionBase.m_enumCopyPhase.PROCESS)
                        {
                            m_intFileCopySuccesses++;
                        }
                    }
                    else
                    {
                        if (m_CopyPhase == ActionBase.m_enumCopyPhase.PROCESS)
                        {
                            m_intFileCopyFailures++;
                        }
                    }
                }
                else
                {
                    if (PerformCopyOfDirectory(ref CopyObject, stringTargetDirectory, boolTargetIsWPD))
                    {
                        if (m_CopyPhase == ActionBase.m_enumCopyPhase.PROCESS)
                        {
                            m_intDirectoryCopySuccesses++;
                        }
                    }
                    else
                    {
                        if (m_CopyPhase == ActionBase.m_enumCopyPhase.PROCESS)
                        {
                            m_intDirectoryCopyFailures++;
                        }
                    }
                }
                this.ArrayListOfActionObjects[intIndex] = CopyObject;

                if (UserClickedCancel())
                {
                    break;
                }
            }
            if (m_CopyPhase == ActionBase.m_enumCopyPhase.PROCESS)
            {
                // Only perform last b'ground worker update if we are processing
                // the actual copy operation (not in the practice phase)
                if (m_intFileCopySuccesses + m_intDirectoryCopySuccesses == this.ArrayListOfActionObjects.Count)
                {
                    boolReturn = true;
                }
            }
            else
            {
                boolReturn = true;
            }

            return boolReturn;
        }

        /// <summary>
        /// Check whether the user has cancelled the copy operation.
        /// </summary>
        /// <returns></returns>
        private bool UserClickedCancel()
        {
            bool boolReturn = false;
            if (Form1.m_boolUserClickedCancel)
            {
                UpdateUserInterface(null, null, null, "Copy operation cancelled by user.", System.Reflection.MethodBase.GetCurrentMethod().Name);

                // Set our return value
                boolReturn = true;

                // Flag whether user has clicked cancel or ok
                m_boolUserHitCancelButton = true;

            }
            return boolReturn;
        }


        /// <summary>
        /// Get approval for copy operation if required
        /// </summary>
        /// <returns></returns>
        /// <summary>
        /// boolOnWorkerThread_in: called from the copy thread, so the form is shown on the UI thread.
        /// </summary>
        public bool ProcessPreApproval(bool boolOnWorkerThread_in)
        {
            bool boolReturn = true;
            // Approval is needed only when the setting is exactly the string "1".
            if (FormPreApproval.stringRequireApprovalForCopyOperations == "1")
            {

                string copies = "";
                foreach (ActionObject copy in ArrayListOfActionObjects)
                {
                    // Each entry is prefixed with '~', e.g. "~file C:\a.txt~directory C:\d", so
                    // the approval form receives one delimited string.
                    copies += "~";
                    if (copy.boolIsAFile)
                    {
                        copies += "file ";
                    }
                    else
                    {
                        copies += "directory ";
                    }
                    copies += copy.stringObjectName;
                }
                // This defaults to OK, so the copy is approved unless the dialog returns Cancel.
                // Any other result counts as approval.
                DialogResult result = DialogResult.OK;

                // The form is created and shown on the UI thread because this method runs on the
                // background worker. The result is passed out through the captured local.
                MethodInvoker ask = new MethodInvoker(delegate()
                {
                    m_FormPreApproval = new FormPreApproval("GetApprovalToPerformCopy", copies, m_Form1);
                    result = m_FormPreApproval.ShowDialog();
                    m_FormPreApproval.Dispose();
                });
                if (boolOnWorkerThread_in)
                {
                    m_Form1.DoWorkOnUIThread(ask);
                }
                else
                {
                    ask();
                }
                if (result == DialogResult.Cancel)
                {
                    // Pre-approval failed.
                    boolReturn = false;
                }
            }
            return boolReturn;
        }

        /// <summary>
        /// method to copy files.
        /// After both a security-check and access check the file is copied if true.
        /// </summary>
        /// <param name="CopyObject_in"></param>
        /// <param name="stringTargetDirectory_in"></param>
        /// <returns></returns>
        private bool PerformCopyOfFile(ref ActionObject CopyObject_in, string stringTargetDirectory_in,

            bool boolTargetIsWPD_in)
        {
            // This function controls the copying and the checking process.

            // Make sure we use the full path as target name
            // Get the full path for target

            bool boolSourceIsWPD = false;
            if (CopyObject_in.m_TreeNode != null)
            {
                if (CopyObject_in.m_TreeNode.Tag != null)
                {
                    if (CopyObject_in.m_TreeNode.Tag is structTreeNodeTag)
                    {
                        if (((structTreeNodeTag)CopyObject_in.m_TreeNode.Tag).m_boolIsWPD == true)
                        {
                            boolSourceIsWPD = true;
                        }
                    }
                }
            }

            // save the/full/directory/ of the targetFilePath
            string stringTargetDirectory = null;
            if (boolTargetIsWPD_in == false)
            {
                try
                {
                    // If the target names an existing file rather than a directory, that file's
                    // containing directory is used. If the path does not exist, GetAttributes
                    // throws, a message is shown, and stringTargetDirectory stays null.
                    if ((File.GetAttributes(stringTargetDirectory_in) & FileAttributes.Directory)
                         == FileAttributes.Directory)
                    {
                        stringTargetDirectory = stringTargetDirectory_in;
                    }
                    else
                    {
                        FileInfo info = new FileInfo(stringTargetDirectory_in);
                        stringTargetDirectory = info.DirectoryName;
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "secRMM SafeCopy" );
                }
            }
            else
            {
                stringTargetDirectory = stringTargetDirectory_in;
            }
            // A trailing backslash is ensured before the source name is appended: "E:\dir" plus
            // "a.txt" gives "E:\dir\a.txt".
            if ((stringTargetDirectory.EndsWith("\\") == false))
            {
                stringTargetDirectory += "\\";
            }

            // combine the/full/directory/ with the source filename.txt
            FileInfo SourceFile = new FileInfo(CopyObject_in.stringObjectName);
            stringTargetDirectory += SourceFile.Name;

            // this is the complete target filename.
            if (m_CopyPhase == m_enumCopyPhase.VALIDATION)
            {
                // The full target name is fixed only in VALIDATION. SECURITYCHECK and PROCESS
                // reuse the value stored on the object, so VALIDATION must run first.
                CopyObject_in.stringTargetObjectName = stringTargetDirectory;
            }

            // Perform the actual security-check and copy
            bool boolReturn = false;
            // The choice between device and file-system source comes from the tree node tag;
            // objects without a structTreeNodeTag are treated as file-system sources.
            if (boolSourceIsWPD == true)
            {
                boolReturn = PerformCopyOfWPDFile(
                    ref CopyObject_in,
                    stringTargetDirectory_in,
                    stringTargetDirectory,
                    boolTargetIsWPD_in);
            }
            else
            {
                boolReturn = PerformCopyOfNonWPDFile(
                    ref CopyObject_in,
                    stringTargetDirectory_in,
                    stringTargetDirectory,
                    boolTargetIsWPD_in);
            }
            return boolReturn;
        }

        private bool PerformCopyOfWPDFile(
            ref ActionObject CopyObject_in,
            string stringTargetDirectory_in,
            string stringCompleteTargetFileName_in,
            bool boolTargetIsWPD_in)
        {
            bool boolReturn = true;
            if (boolTargetIsWPD_in == false)
            {
                // detected as wpd file on wpd disc
                // is going to be copied to "normal" disc...
                if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                {
                    bool boolFileExists = true;
                    if (File.Exists(stringCompleteTargetFileName_in) &&
                        m_boolPromptUserOnFileReplace &&
                        m_boolUserHitCancelButton == false)
                    {
                        boolFileExists = OverwriteExistingFile(stringCompleteTargetFileName_in);
                    }
                    if (boolFileExists && m_boolUserHitCancelButton == false)
                    {
                        boolReturn = m_Form1.m_secRMMWPD.CopyFileFromDevice(
                            CopyObject_in.stringObjectName,
                            stringCompleteTargetFileName_in);
                        CopyObject_in.SetActionResult(boolReturn);
                    }
                }

                if (((m_CopyPhase == m_enumCopyPhase.VALIDATION) && m_boolPracticeMode)
                    || m_CopyPhase == m_enumCopyPhase.PROCESS)
                {
                    string stringStatus = null;
                    if (!boolReturn)
                    {
                        stringStatus = "failed";
                    }
                    else
                    {
                        stringStatus = ActionCopy.m_stringCompletedCopyOperationText;
                    }
                    UpdateUserInterface(
                        CopyObject_in.stringObjectName,
                        "file",
                        CopyObject_in.stringTargetObjectName,
                        stringStatus,
                        System.Reflection.MethodBase.GetCurrentMethod().Name);
                }
            }
            else
            {
                // write to wpd-file...not supported at the moment
                MessageBox.Show("Attempt to copy from device to device is currently not supported.\nActionCopy.cs:PerformCopyOfWPDFile");
                CopyObject_in.boolValidObject = false;

                UpdateUserInterface(
                    CopyObject_in.stringObjectName,
                    "file",
                    stringCompleteTargetFileName_in,
                    "Attempt to copy from device to device is currently not supported.",
                    System.Reflection.MethodBase.GetCurrentMethod().Name);
                boolReturn = false;
            }

            return boolReturn;
        }

        private bool PerformCopyOfNonWPDFile(
            ref ActionObject CopyObject_in,

            string stringTargetDirectory_in,
            string stringCompleteTargetFileName_in,

            bool boolTargetIsWPD_in)
        {
            bool boolReturn = true;

            try
            {
                if ((m_CopyPhase == m_enumCopyPhase.SECURITYCHECK) && m_boolWritingToRemovableMedia)
                {
                    // In the security-check phase only the check runs; no copy branch is taken.
                    // The result is stored on the object, and the copy in PROCESS (to a device or a
                    // drive) refuses to proceed unless boolSecurityCheckPassed is true.
                    boolReturn = CopyObject_in.boolSecurityCheckPassed =
                        SecurityCheck(CopyObject_in.stringObjectName,
                        CopyObject_in.stringTargetObjectName, out CopyObject_in.stringSecurityCheckError);
                }
                else
                {


                    if (boolTargetIsWPD_in == false)
                    {
                        boolReturn = PerformCopyOfNonWPDFileToNonWPDFile(ref CopyObject_in,
                            stringTargetDirectory_in, stringCompleteTargetFileName_in);
                    }
                    else
                    {
                        boolReturn = PerformCopyOfNonWPDFileToWPDFile(CopyObject_in.stringObjectName,
                            stringTargetDirectory_in, stringCompleteTargetFileName_in, ref CopyObject_in);
                    }
                    // log copy-operation only on successful copy-operation (boolReturn==true)
                    if (boolReturn && m_CopyPhase == m_enumCopyPhase.PROCESS)
                    {
                        LogCopyOperationToEventLog(CopyObject_in.stringObjectName, stringCompleteTargetFileName_in);
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                boolReturn = false;

                //Log copy canceled by user
                if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                {
                    LogCopyCancelOperationToEventLog(CopyObject_in.stringObjectName, stringCompleteTargetFileName_in);
                    MessageBox.Show(ex.Message, "secRMM SafeCopy");
                }
            }

            return boolReturn;
        }

        /// <summary>
        /// Perform the security checks.
        /// If any checks fail, the copy operation is cancelled, and the reason is
        /// displayed to the user.
        /// </summary>
        /// <param name="stringSourceFile_in"></param>
        /// <param name="stringTargetFile_in"></param>
        /// <returns>bool boolSecurityCheckPassed</returns>
        private bool SecurityCheck(string stringSourceFile_in, string stringTargetFile_in,
            out string stringError_out)
        {

            stringError_out = null;

            bool boolSecurityCheckPassed = PerformSecurityCheckUsingSDK(stringSourceFile_in,
                stringTargetFile_in,
                m_Form1.m_stringDiskIdThatIsTheTargetOfTheCopyAction,
                m_Form1.m_stringDeviceIdThatIsTheTargetOfTheCopyAction,
                WindowsIdentity.GetCurrent().Name,
                Process.GetCurrentProcess().Id,
                out stringError_out);

            if (boolSecurityCheckPassed == false)
            {
                UpdateUserInterface(
                    stringSourceFile_in,
                    "file",
                    stringTargetFile_in,
                    stringError_out != null ? stringError_out : "failed (unspecified error)",
                    System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return boolSecurityCheckPassed;

        }

        /// <summary>
        /// Perform a security check using the SDK.
        /// </summary>
        /// <param name="stringSourceFile_in"></param>
        /// <param name="stringTargetFile_in"></param>
        /// <param name="stringDiskId_in"></param>
        /// <param name="stringDeviceId_in"></param>
        /// <param name="stringUserId_in"></param>
        /// <param name="longPid_in"></param>
        /// <param name="stringError_out"></param>
        /// <returns></returns>
        public bool PerformSecurityCheckUsingSDK(string stringSourceFile_in,
                string stringTargetFile_in,
                string stringDiskId_in,
                string stringDeviceId_in,
                string stringUserId_in,
                long longPid_in,
                out string stringError_out)
        {
            // The out parameter must be assigned before the call. The user name and process id are
            // accepted but not passed to the SDK call.
            stringError_out = null;
            return m_Form1.m_secRMMWPD.SecurityCheckUsingSDK(stringSourceFile_in, stringTargetFile_in,
                stringDiskId_in, stringDeviceId_in, out stringError_out);
        }

        /// <summary>
        /// Perform a security check using WMI.
        /// </summary>
        /// <param name="stringSourceFile_in"></param>
        /// <param name="stringTargetFile_in"></param>
        /// <param name="stringDiskId_in"></param>
        /// <param name="stringDeviceId_in"></param>
        /// <param name="stringUserId_in"></param>
        /// <param name="longPid_in"></param>
        /// <returns></returns>
        public bool PerformSecurityCheckUsingWMI(string stringSourceFile_in,
            string stringTargetFile_in, string stringDiskId_in, string stringDeviceId_in,
            string stringUserId_in, long longPid_in, out string stringError_out)
        {
            // Set a valid return value
            stringError_out = null;
            // The WMI variant, unlike the SDK one, forwards the user name and process id.
            return m_Form1.m_secRMMWMIProxy.PerformSecurityCheck(
                stringSourceFile_in, stringTargetFile_in, stringDiskId_in, stringDeviceId_in,
            stringUserId_in, longPid_in, out stringError_out);

        }

        /// <summary>
        /// Copy from non-WPD source file to non-WPD location.
        /// </summary>
        /// <param name="stringTargetDirectory_in"></param>
        /// <returns></returns>
        private bool PerformCopyOfNonWPDFileToNonWPDFile(
            ref ActionObject CopyObject_in,
            string stringTargetDirectory_in,
            string stringCompleteTargetFileName_in)
        {
            bool boolReturn = true;

            try
            {
                bool boolActuallyOkayToOverwriteFile = true;
                // It would be nice to update listview with progressbar containing status...

                if (m_CopyPhase == m_enumCopyPhase.PROCESS &&
                    File.Exists(CopyObject_in.stringTargetObjectName) &&
                    m_boolPromptUserOnFileReplace &&
                    m_boolUserHitCancelButton == false &&
                    CopyObject_in.boolSecurityCheckPassed)
                {
                    boolActuallyOkayToOverwriteFile = OverwriteExistingFile(CopyObject_in.stringTargetObjectName);
                }
                // A file that failed the security check (drive-letter removable media) is not copied.
                if (boolActuallyOkayToOverwriteFile && m_boolUserHitCancelButton == false && CopyObject_in.boolSecurityCheckPassed)
                {
                    if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                    {
                        // The overwrite flag is true because the user has either confirmed the
                        // replacement or disabled prompting.
                        File.Copy(CopyObject_in.stringObjectName, CopyObject_in.stringTargetObjectName, true);
                    }
                    // display if practice run, or when a file is completed as opposed to processing phase.
                    if (((m_CopyPhase == m_enumCopyPhase.VALIDATION) && m_boolPracticeMode)
                        || (m_CopyPhase == m_enumCopyPhase.PROCESS))
                    {
                        UpdateUserInterface(
                            CopyObject_in.stringObjectName,
                            "file",
                            CopyObject_in.stringTargetObjectName,
                            ActionCopy.m_stringCompletedCopyOperationText,
                            System.Reflection.MethodBase.GetCurrentMethod().Name);
                    }
                }
                else
                {
                    boolReturn = false;
                }
            }
            catch (Exception e)
            {
                boolReturn = false;
                UpdateUserInterface(
                    CopyObject_in.stringObjectName,
                    "file",
                    CopyObject_in.stringTargetObjectName,
                    e.Message,
                    System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            // Record the success...since we have the CopyObject_in variable, record it here.
            if (m_CopyPhase == m_enumCopyPhase.PROCESS)
            {
                // The result is recorded only for the real copy, so the practice phases leave the
                // action result untouched.
                CopyObject_in.SetActionResult(boolReturn);
            }
            return boolReturn;
        }

        /// <summary>
        /// Perform the ritual copy dance on a directory
        /// </summary>
        /// <param name="CopyObject_in"></param>
        /// <param name="stringTarget_in"></param>
        /// <returns></returns>
        private bool PerformCopyOfDirectory(ref ActionObject CopyObject_in, string stringTarget_in,
            bool boolTargetIsWPD_in)
        {
            bool boolReturn = false;
            if (m_CopyPhase == m_enumCopyPhase.VALIDATION)
            {
                // The object's target starts as the parent directory; the directory-copy methods
                // below append the source directory's own name.
                CopyObject_in.stringTargetObjectName = stringTarget_in;
            }
            if (boolTargetIsWPD_in == false)
            {
                if (CopyObject_in.boolIsWPD == false)
                {
                    boolReturn = PerformCopyOfLogicalDiskDirectoryToLogicalDisk(ref CopyObject_in);
                }
                else
                {
                    boolReturn = PerformCopyOfWPDDirectoryToLogicalDisk(ref CopyObject_in, stringTarget_in);
                }
            }
            else
            {
                boolReturn = PerformCopyToWPDTargetDirectory(ref CopyObject_in, stringTarget_in);
            }
            return boolReturn;
        }

        /// <summary>
        /// Copy from a WPD directory to a logical (i.e. non-WPD) disk.
        /// </summary>
        /// <param name="CopyObject_in"></param>
        /// <param name="stringTarget_in"></param>
        /// <returns></returns>
        private bool PerformCopyOfWPDDirectoryToLogicalDisk(ref ActionObject CopyObject_in, string stringTarget_in)
        {
            bool boolReturn = true;

            string stringNewLocalDirName = stringTarget_in;
            // The separator is taken from the source path so the appended name matches its style.
            string stringPathSeparator = GetPathSeparatorFromCompletePath(CopyObject_in.stringObjectName);


            // Get the last directory name from the string
            string stringLastDirName = GetLastDirectoryNameFromCompletePath(CopyObject_in.stringObjectName);

            // Combine the path/directory name for the next level of recursion for
            // IF or ELSE logical disk or WPD branch
            if (stringNewLocalDirName.EndsWith(stringPathSeparator) == false)
            {
                stringNewLocalDirName += stringPathSeparator;
            }
            stringNewLocalDirName += stringLastDirName;
            if (m_CopyPhase == m_enumCopyPhase.VALIDATION)
            {
                CopyObject_in.stringTargetObjectName = stringNewLocalDirName;
            }
            try
            {
                if (m_CopyPhase == m_enumCopyPhase.VALIDATION)
                {
                    // The device directory is enumerated once, in VALIDATION. PROCESS walks the
                    // same stored array and does not query the device again.
                    CopyObject_in.m_stringArrayOfDirectoryObjects =
                        GetObjectsInWPDDirectory(
                        CopyObject_in.stringObjectName,
                        secRMMWPD.enumWPDDeviceObjectType.BothFolderAndFile);
                    if (m_boolPracticeMode)
                    {
                        UpdateUserInterface(
                            CopyObject_in.stringObjectName,
                            "directory",
                            CopyObject_in.stringTargetObjectName,
                            null,
                            System.Reflection.MethodBase.GetCurrentMethod().Name);
                    }
                }
                else if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                {
                    if (Directory.Exists(stringNewLocalDirName) == false)
                    {
                        Directory.CreateDirectory(stringNewLocalDirName);
                    }
                    UpdateUserInterface(
                        CopyObject_in.stringObjectName,
                        "directory",
                        CopyObject_in.stringTargetObjectName,
                        ActionCopy.m_stringCompletedCopyOperationText,
                        System.Reflection.MethodBase.GetCurrentMethod().Name);
                }

                // A null array means the enumeration returned nothing. That directory is treated
                // as a leaf, counted as success and not created.
                if (CopyObject_in.m_stringArrayOfDirectoryObjects != null)
                {
                    // If not leaf directory with no sub-directories or files...
                    // Leaf nodes will not have been created when enumerated (which is as it should be).
                    bool boolFolderExists = true;
                    if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                    {
                        // In PROCESS the recursion is entered only if the local directory really
                        // exists after CreateDirectory.
                        boolFolderExists = Directory.Exists(stringNewLocalDirName);
                    }
                    if (boolFolderExists)
                    {
                        boolReturn = PerformCopyOfWPDDirectoryToLogicalDiskRecursive(ref CopyObject_in, 0);
                        // The walk index is reset so the next phase starts again from the first
                        // entry of the (already expanded) array.
                        CopyObject_in.m_intArrayOfDirectoryObjectsIndex = 0;

                        // Log if not practice run (in other words, only the second time through when data is
                        // actually copied.
                        if (boolReturn && m_CopyPhase == m_enumCopyPhase.PROCESS)
                        {
                            LogCopyOperationToEventLog(CopyObject_in.stringObjectName, stringNewLocalDirName);
                        }
                    }
                }
                else
                {
                    // Record the success of the copy operation of this leaf node - we do
                    // not actually create it, but record it so as to give a count of nodes
                    // that were leaf nodes.
                    boolReturn = true;
                }
            }
            catch (Exception e)
            {
                // Exceptions are reported only during the real copy, but boolReturn keeps its
                // value from before the throw.
                if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                {
                    MessageBox.Show(e.Message, "secRMM SafeCopy");
                }
            }
            // Check error on child objects if performing copy
            if (!boolReturn && m_CopyPhase == m_enumCopyPhase.PROCESS)
            {
                MessageBox.Show("Copy failed for " + CopyObject_in.stringObjectName + " ==> " + stringTarget_in);
            }

            // Record the success...since we have the CopyObject_in variable, record it here.
            CopyObject_in.SetActionResult(boolReturn);

            return boolReturn;
        }

        /// <summary>
        /// Perform the copy operation for wpd directories.
        /// </summary>
        /// <param name="CopyObject_in"></param>
        /// <param name="intLevel_in"></param>
        private bool PerformCopyOfWPDDirectoryToLogicalDiskRecursive(ref ActionObject CopyObject_in, int intLevel_in)
        {
            bool boolReturn = true;
            if (UserClickedCancel() == false)
            {
                if (CopyObject_in.m_stringArrayOfDirectoryObjects != null)
                {
                    try
                    {
                        // The walk resumes at the stored index. The loop bound is the array length
                        // at entry, so entries appended by a nested enumeration are handled by the
                        // recursive call instead. For example, with 5 entries, a directory at
                        // position 2 that adds 3 children grows the array to 8, and the recursive
                        // call starts at 5.
                        // for each object in the copy-array: check if its a folder or a file
                        for (int intCurrentEntry = CopyObject_in.m_stringArrayOfDirectoryObjects.Length, intIndex = CopyObject_in.m_intArrayOfDirectoryObjectsIndex;
                            intIndex < intCurrentEntry;
                            intIndex++)
                        {
                            if (string.IsNullOrEmpty(CopyObject_in.m_stringArrayOfDirectoryObjects[intIndex]) == false)
                            {
                                // If path ends in a directory, do not trim, as string is well-qualified.
                                // If last character is \ or /, we have to trim or LastIndexOf() calls w/ paths
                                // will return the last (null) field of the split.
                                string stringTemp = CopyObject_in.m_stringArrayOfDirectoryObjects[intIndex].Trim();
                                if (stringTemp.Length != 0)
                                {
                                    // Each entry is "relativePath@objectId@type". Fewer than three
                                    // fields throws IndexOutOfRangeException, which the outer
                                    // catch turns into a failure, ending the walk for this object.
                                    string[] arrayOfDirectoryObjects = stringTemp.Split('@');
                                    string fullPathDirectory = arrayOfDirectoryObjects[0];
                                    string stringObjectID = arrayOfDirectoryObjects[1];
                                    string stringTypeOfWPDDeviceObject = arrayOfDirectoryObjects[2];

                                    // If leaf is blank (can this happen), does not take target to next level.
                                    if (!string.IsNullOrEmpty(stringTypeOfWPDDeviceObject))
                                    {
                                        string stringNewTarget = CopyObject_in.stringTargetObjectName;
                                        stringNewTarget += '\\';

                                        // Append the relative path onto the target...thereby reconstructing the hierarchy.
                                        stringNewTarget += fullPathDirectory;

                                        string stringFullNewSource = CopyObject_in.stringObjectName;
                                        stringFullNewSource += '\\';
                                        stringFullNewSource += fullPathDirectory;

                                        // The reconstructed target must stay below the target directory.
                                        if (IsPathInsideDirectory(stringNewTarget, CopyObject_in.stringTargetObjectName) == false)
                                        {
                                            boolReturn = false;
                                            UpdateUserInterface(
                                                stringFullNewSource,
                                                stringTypeOfWPDDeviceObject == "DIR" ? "directory" : "file",
                                                stringNewTarget,
                                                "failed (target path is outside the target directory)",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name);
                                            continue;
                                        }

                                        if (stringTypeOfWPDDeviceObject == "DIR")
                                        {
                                            // Create and/or enumerate directory
                                            bool boolDirectoryEnumerationSuccess = true;
                                            if (m_CopyPhase == m_enumCopyPhase.VALIDATION)
                                            {
                                                string[] arrayOfFilesAndDirectories =
                                                    GetObjectsInWPDDirectory(
                                                    stringFullNewSource,
                                                    secRMMWPD.enumWPDDeviceObjectType.BothFolderAndFile);
                                                if (arrayOfFilesAndDirectories != null)
                                                {
                                                    // Make directories just the way the enumeration function does...
                                                    for (int intIndex2 = 0; intIndex2 < arrayOfFilesAndDirectories.Length; intIndex2++)
                                                    {
                                                        if (string.IsNullOrEmpty(arrayOfFilesAndDirectories[intIndex2]) == false)
                                                        {
                                                            // prepend the fullPathDirectoy
                                                            arrayOfFilesAndDirectories[intIndex2] = fullPathDirectory + "\\" + arrayOfFilesAndDirectories[intIndex2];
                                                        }
                                                    }

                                                    // The children are appended to the end of the shared
                                                    // array, and the index is moved to where they start,
                                                    // so the recursive call processes only the new
                                                    // entries.
                                                    int m_intCurrentLen = CopyObject_in.m_stringArrayOfDirectoryObjects.Length;
                                                    string[] stringArray = new string[m_intCurrentLen + arrayOfFilesAndDirectories.Length];
                                                    CopyObject_in.m_stringArrayOfDirectoryObjects.CopyTo(stringArray, 0);
                                                    arrayOfFilesAndDirectories.CopyTo(stringArray, m_intCurrentLen);
                                                    CopyObject_in.m_stringArrayOfDirectoryObjects = stringArray;
                                                    CopyObject_in.m_intArrayOfDirectoryObjectsIndex = m_intCurrentLen;
                                                }
                                                else
                                                {
                                                    // Null array of objects, nothing to descend into
                                                    boolDirectoryEnumerationSuccess = false;
                                                }
                                                if (m_boolPracticeMode)
                                                {
                                                    UpdateUserInterface(
                                                        stringFullNewSource,
                                                        "directory",
                                                        stringNewTarget,
                                                        null,
                                                        System.Reflection.MethodBase.GetCurrentMethod().Name);
                                                }
                                            }
                                            else if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                                            {
                                                if (Directory.Exists(stringNewTarget) == false)
                                                {
                                                    try
                                                    {
                                                        // A failed directory creation also fails the whole
                                                        // object, but the loop goes on with the next entry.
                                                        Directory.CreateDirectory(stringNewTarget);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        boolDirectoryEnumerationSuccess = false;

                                                        // Let the external method know as well
                                                        boolReturn = false;
                                                    }
                                                }
                                            }

                                            if (boolDirectoryEnumerationSuccess)
                                            {
                                                // go one recursive level deeper...with the new directory
                                                if (m_CopyPhase == m_enumCopyPhase.VALIDATION)
                                                {
                                                    // Recursion happens only in VALIDATION, where the
                                                    // array grows. In PROCESS the array is already flat,
                                                    // so every descendant is reached by this loop alone.
                                                    boolReturn = PerformCopyOfWPDDirectoryToLogicalDiskRecursive(ref CopyObject_in, intLevel_in++);
                                                }
                                                else if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                                                {
                                                    UpdateUserInterface(
                                                        stringFullNewSource,
                                                        "directory",
                                                        stringNewTarget,
                                                        ActionCopy.m_stringCompletedCopyOperationText,
                                                        System.Reflection.MethodBase.GetCurrentMethod().Name);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (m_CopyPhase == m_enumCopyPhase.VALIDATION && m_boolPracticeMode)
                                            {
                                                UpdateUserInterface(
                                                    stringFullNewSource,
                                                    "file",
                                                    stringNewTarget,
                                                    null,
                                                    System.Reflection.MethodBase.GetCurrentMethod().Name);
                                            }
                                            // copy this object in to disk...process and give feedback
                                            // in the listview
                                            else if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                                            {
                                                // Each device file is copied straight to its
                                                // reconstructed target. Any failed file fails the
                                                // whole object.
                                                bool boolFileCopied = m_Form1.m_secRMMWPD.CopyFileFromDevice(
                                                    stringFullNewSource,
                                                    stringNewTarget);
                                                if (boolFileCopied == false)
                                                {
                                                    boolReturn = false;
                                                }
                                                if (boolFileCopied)
                                                {
                                                    UpdateUserInterface(
                                                        stringFullNewSource,
                                                        "file",
                                                        stringNewTarget,
                                                        ActionCopy.m_stringCompletedCopyOperationText,
                                                        System.Reflection.MethodBase.GetCurrentMethod().Name);
                                                }
                                                else
                                                {
                                                    UpdateUserInterface(
                                                        stringFullNewSource,
                                                        "file",
                                                        stringNewTarget,
                                                        "failed",
                                                        System.Reflection.MethodBase.GetCurrentMethod().Name);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        boolReturn = false;
                    }
                }
                // Record the success...since we have the CopyObject_in variable, record it here.
                CopyObject_in.SetActionResult(boolReturn);

                if (boolReturn == false && m_CopyPhase == m_enumCopyPhase.PROCESS)
                {
                    MessageBox.Show("Directory copy failed for " + CopyObject_in.stringObjectName + " ==> " + CopyObject_in.stringTargetObjectName);
                }
            }
            else
            {
                // A cancel makes this level return false, which the caller records as a failure.
                boolReturn = false;
            }
            return boolReturn;
        }

        /// <summary>
        /// Determine whether a path resolves to a location below the specified directory.
        /// </summary>
        /// <param name="stringPath_in"></param>
        /// <param name="stringDirectory_in"></param>
        /// <returns></returns>
        private static bool IsPathInsideDirectory(string stringPath_in, string stringDirectory_in)
        {
            // A separator is added to the base so a sibling sharing a prefix does not match. For
            // example, "C:\out2\x" must not count as inside "C:\out": the base becomes "C:\out\",
            // and "C:\out2\x" does not start with it. Both paths are normalized by GetFullPath
            // first, so ".." segments are resolved before the comparison.
            string stringBase = Path.GetFullPath(stringDirectory_in).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string stringFull = Path.GetFullPath(stringPath_in);
            // The comparison ignores case because Windows paths are case-insensitive.
            return stringFull.StartsWith(stringBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Perform copy from src directory to non-WPD target directory.
        /// </summary>
        /// <param name="CopyObject_in"></param>
        /// <returns></returns>
        private bool PerformCopyOfLogicalDiskDirectoryToLogicalDisk(ref ActionObject CopyObject_in)
        {
            bool boolReturn = true;

            string stringNewTarget = CopyObject_in.stringTargetObjectName;
            // The target is a logical disk path: joined with the system's separator ('\' on Windows).
            string stringPathSeparator = Path.DirectorySeparatorChar.ToString();

            // Get the last directory name from the string
            string stringLastDirName = GetLastDirectoryNameFromCompletePath(CopyObject_in.stringObjectName);

            // Combine the path/directory name for the next level of recursion for
            // IF or ELSE logical disk or WPD branch
            if (stringNewTarget.EndsWith(stringPathSeparator) == false)
            {
                stringNewTarget += stringPathSeparator;
            }
            stringNewTarget += stringLastDirName;
            // Creation happens only in PROCESS; earlier phases just compute the target path.
            if (Directory.Exists(stringNewTarget) == false && m_CopyPhase == m_enumCopyPhase.PROCESS)
            {
                try
                {
                    Directory.CreateDirectory(stringNewTarget);
                }
                catch (Exception)
                {
                    MessageBox.Show("Could not create directory " + stringNewTarget);
                    boolReturn = false;
                }
            }
            // A missing source directory makes the item fail without any exception.
            if (Directory.Exists(CopyObject_in.stringObjectName))
            {
                // Log only if actually copying
                if (Directory.Exists(stringNewTarget) && m_CopyPhase == m_enumCopyPhase.PROCESS)
                {
                    LogCopyOperationToEventLog(CopyObject_in.stringObjectName, stringNewTarget);
                }

                // The recursive copy reports per-file errors through the UI and flags them in a
                // field. A flagged file or an exception such as a vanished subdirectory turns this
                // item into a failure.
                try
                {
                    m_boolLocalDirectoryFileFailed = false;
                    PerformCopyOfLogicalDiskDirectoryToLogicalDiskRecursive(CopyObject_in.stringObjectName,
                        stringNewTarget, true);
                    if (m_boolLocalDirectoryFileFailed)
                    {
                        boolReturn = false;
                    }
                }
                catch (Exception)
                {
                    boolReturn = false;
                }
            }
            else
            {
                boolReturn = false;
            }

            // Record the success...since we have the CopyObject_in variable, record it here.
            if (m_CopyPhase == m_enumCopyPhase.PROCESS)
            {
                CopyObject_in.SetActionResult(boolReturn);
            }
            return boolReturn;
        }

        /// <summary>
        /// Perform copies from non-WPD directories to non-WPD target directories.
        /// </summary>
        /// <param name="sourceDirName"></param>
        /// <param name="destDirName"></param>
        /// <param name="copySubDirs"></param>
        private void PerformCopyOfLogicalDiskDirectoryToLogicalDiskRecursive(
            string sourceDirName, string destDirName, bool copySubDirs)
        {
            if (UserClickedCancel() == false)
            {
                // Get the subdirectories for the specified directory.
                DirectoryInfo dir = new DirectoryInfo(sourceDirName);
                // This throw is caught by the caller, which marks the whole directory item as
                // failed.
                if (!dir.Exists)
                {
                    throw new DirectoryNotFoundException(
                        "Source directory does not exist or could not be found: "
                        + sourceDirName);
                }

                // Subdirectories are listed before any files are copied, so the recursion follows
                // the tree as it was at this moment.
                DirectoryInfo[] dirs = dir.GetDirectories();
                // If the destination directory doesn't exist, create it.
                if (m_CopyPhase == m_enumCopyPhase.PROCESS && !Directory.Exists(destDirName))
                {
                    Directory.CreateDirectory(destDirName);
                }
                if (((m_CopyPhase == m_enumCopyPhase.VALIDATION) && m_boolPracticeMode)
                    || m_CopyPhase == m_enumCopyPhase.PROCESS)
                {
                    string stringStatus = "";
                    if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                    {
                        stringStatus = ActionCopy.m_stringCompletedCopyOperationText;
                    }
                    UpdateUserInterface(
                        sourceDirName,
                        "directory",
                        destDirName,
                        stringStatus,
                        System.Reflection.MethodBase.GetCurrentMethod().Name);
                }

                // Get the files in the directory and copy them to the new location.
                FileInfo[] files = dir.GetFiles();
                foreach (FileInfo file in files)
                {
                    // The target keeps the source file name inside the matching target directory,
                    // e.g. "D:\out\d" plus "a.txt" gives "D:\out\d\a.txt".
                    string temppath = Path.Combine(destDirName, file.Name);

                    string stringReturn = null;
                    if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                    {
                        bool boolActuallyOkayToOverwriteFile = true;
                        // After a cancel no further prompts appear and no more files are copied in
                        // this walk.
                        if (File.Exists(temppath) && m_boolUserHitCancelButton == false &&
                            m_boolPromptUserOnFileReplace)
                        {
                            boolActuallyOkayToOverwriteFile = OverwriteExistingFile(temppath);
                        }
                        if (boolActuallyOkayToOverwriteFile && m_boolUserHitCancelButton == false)
                        {
                            try
                            {
                                // Overwrite is allowed because the prompt above has already
                                // handled existing files. A failure is turned into the status text
                                // rather than stopping the remaining files.
                                file.CopyTo(temppath, true);
                            }
                            catch (Exception e)
                            {
                                stringReturn = e.Message;
                            }
                        }
                        else
                        {
                            stringReturn = "failed";
                        }
                        if (stringReturn != null)
                        {
                            m_boolLocalDirectoryFileFailed = true;
                        }
                    }
                    if (((m_CopyPhase == m_enumCopyPhase.VALIDATION) && m_boolPracticeMode)
                        || m_CopyPhase == m_enumCopyPhase.PROCESS)
                    {
                        string stringStatus = "";
                        if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                        {
                            // A null message means the copy succeeded.
                            if (stringReturn == null)
                            {
                                stringStatus = ActionCopy.m_stringCompletedCopyOperationText;
                            }
                            else
                            {
                                stringStatus = stringReturn;
                            }

                        }
                        UpdateUserInterface(
                            file.FullName,
                            "file",
                            temppath,
                            stringStatus,
                            System.Reflection.MethodBase.GetCurrentMethod().Name);
                    }
                }


                // If copying subdirectories, copy them and their contents to new location.
                if (copySubDirs)
                {
                    // Each subdirectory is handled by a full recursive call, which checks for
                    // cancel before doing anything.
                    foreach (DirectoryInfo subdir in dirs)
                    {
                        string temppath = Path.Combine(destDirName, subdir.Name);
                        PerformCopyOfLogicalDiskDirectoryToLogicalDiskRecursive(subdir.FullName, temppath, copySubDirs);
                    }
                }
            }
        }

        /// <summary>
        /// Perform copy to the specified WPD disk target directory, copying the contents
        /// of the source target.
        /// </summary>
        /// <param name="CopyObject_in"></param>
        /// <param name="stringTarget_in"></param>
        /// <returns></returns>
        private bool PerformCopyToWPDTargetDirectory(ref ActionObject CopyObject_in, string stringTarget_in)
        {
            bool boolReturn = true;

            string stringPathSeparator = "\\";

            string stringNewTarget = stringTarget_in;
            // If the source ends with a backslash (a root such as "E:\"), no directory is created,
            // nothing is copied and the method returns true.
            int intIndexOfLastPathSeparator = CopyObject_in.stringObjectName.LastIndexOf(stringPathSeparator[0]);
            // We have a non-root directory as a source
            if (intIndexOfLastPathSeparator != CopyObject_in.stringObjectName.Length - 1)
            {
                string stringLastSubDirectoryOfSource = CopyObject_in.stringObjectName.Substring(
                    intIndexOfLastPathSeparator + 1);

                string stringTargetParentPath = stringNewTarget;

                if (!stringNewTarget.EndsWith(stringPathSeparator))
                {
                    stringNewTarget += stringPathSeparator;
                }
                else
                {
                    // The parent path is passed without a trailing backslash when looking up and
                    // creating the child folder on the device.
                    stringTargetParentPath = stringTargetParentPath.TrimEnd(new char[] { '\\' });
                }
                // Create the source directory as a child of the target
                stringNewTarget += stringLastSubDirectoryOfSource;

                bool boolTargetLookingForChildDirectoryExists = true;
                if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                {
                    boolTargetLookingForChildDirectoryExists =
                        CreateWPDDirectoryIfNotExists(
                        stringTargetParentPath, stringLastSubDirectoryOfSource, ref CopyObject_in);
                }
                // If the directory exists already, or has been created.
                if (Directory.Exists(CopyObject_in.stringObjectName) & boolTargetLookingForChildDirectoryExists)
                {
                    // Log only if actually copying
                    if (m_CopyPhase == m_enumCopyPhase.PROCESS)
                    {
                        LogCopyOperationToEventLog(CopyObject_in.stringObjectName, stringNewTarget);
                    }
                    if (((m_CopyPhase == m_enumCopyPhase.VALIDATION) && m_boolPracticeMode) ||
                        (m_CopyPhase == m_enumCopyPhase.PROCESS))
                    {
                        UpdateUserInterface(
                            CopyObject_in.stringObjectName,
                            "directory",
                            stringNewTarget,
                            ActionCopy.m_stringCompletedCopyOperationText,
                            System.Reflection.MethodBase.GetCurrentMethod().Name);
                    }
                    // Files and subfolders are copied into the newly named device folder, not into
                    // the original target.
                    boolReturn = PerformCopyToWPDTargetDirectory2(ref CopyObject_in, stringNewTarget);
                }
                else
                {
                    boolReturn = false;
                }

                // Record the success...since we have the CopyObject_in variable, record it here.
                // Essentially, fall-thru Directory.Exist() creation on *INITIAL* copy operation,
                // otherwise, this will not get set to record success of creating the directory.
                CopyObject_in.SetActionResult(boolReturn);

            }

            return boolReturn;
        }

        /// <summary>
        /// Continued level 2 processing of PerformCopyToWPDTargetDirectory(), continuing the copy operation.
        /// Source directory of copy is not an actually target directory on the
        /// destination WPD disk, which is the distinction between this method and the
        /// calling method PerformCopyToWPDTargetDirectory().
        /// </summary>
        /// <param name="CopyObject_in"></param>
        /// <param name="stringTargetDirectory_in"></param>
        /// <returns></returns>
        private bool PerformCopyToWPDTargetDirectory2(ref ActionObject CopyObject_in, string stringTargetDirectory_in)
        {
            bool boolReturn = true;

            int iNumOfFilesCopied = 0;
            string[] files = Directory.GetFiles(CopyObject_in.stringObjectName);
            if (files.Length > 0)
            {
                string stringPath = "\\";
                bool boolAddPath = !(stringTargetDirectory_in.EndsWith(stringPath));
                // At this level, we have to add files...
                foreach (string file in files)
                {
                    // Determine whether the file exists in the directory.
                    string stringTargetFile = stringTargetDirectory_in + (boolAddPath ? stringPath : "") + Path.GetFileName(file);

                    // The check result is stored in boolSecurityCheckPassed on the object, which
                    // decides whether the device copy is allowed.
                    CopyObject_in.boolSecurityCheckPassed =
                        SecurityCheck(file, stringTargetFile, out CopyObject_in.stringSecurityCheckError);

                    boolReturn = PerformCopyOfNonWPDFileToWPDFile(file, stringTargetDirectory_in,
                        stringTargetFile, ref CopyObject_in);

                    // The first failed file or a cancel stops the whole directory, and its
                    // subdirectories are then skipped.
                    if (boolReturn == false || UserClickedCancel() == true)
                    {
                        break;
                    }

                    iNumOfFilesCopied++;
                }
            }

            if (boolReturn)
            {
                // If we have (successfully, as we've copied files, etc.) reached
                // this point, begin iteration through the directory copying
                // directories.
                foreach (string stringSubDirectory in Directory.GetDirectories(CopyObject_in.stringObjectName))
                {
                    // A throwaway ActionCopy builds a single ActionObject for the subdirectory one
                    // tree level deeper, so the same directory-copy path can be reused.
                    ActionCopy ActionCopyTemp = new ActionCopy(1, this.m_Form1);
                    ActionCopyTemp.AddDirectory(stringSubDirectory, false, CopyObject_in.intTreeLevel + 1, true, null);
                    ActionObject CopyObjectTemp = (ActionObject)ActionCopyTemp.ArrayListOfActionObjects[0];
                    // The parent device folder is passed as the target; the called method appends
                    // the subdirectory's own name.
                    boolReturn = PerformCopyToWPDTargetDirectory(ref CopyObjectTemp, stringTargetDirectory_in);
                    ActionCopyTemp.ArrayListOfActionObjects[0] = CopyObjectTemp;

                    // If one fails, stop
                    if (boolReturn == false)
                    {
                        break;
                    }
                    iNumOfFilesCopied++;
                }
            }
            return boolReturn;
        }

        /// <summary>
        /// Copy file from non-WPD source copy to WPD target.
        /// </summary>
        /// <param name="stringFullPathSourceFileName_in"></param>
        /// <param name="stringTargetDirectory_in"></param>
        /// <param name="stringFullPathTargetFileName_in"></param>
        private bool PerformCopyOfNonWPDFileToWPDFile(string stringFullPathSourceFileName_in, string stringTargetDirectory_in, string stringFullPathTargetFileName_in, ref ActionObject CopyObject_in)
        {
            bool boolReturn = true;

            // Get the device ID of the target
            string stringDeviceId = null;
            string stringStoragePath = null;
            // Without a device id and storage path for the target there is nothing to copy to, so
            // the file fails.
            if (m_Form1.m_secRMMWPD.GetDeviceIdAndStoragePath(stringTargetDirectory_in, out stringDeviceId, out stringStoragePath))
            {
                boolReturn = PerformCopyOfNonWPDFileToWPDFile1(stringFullPathSourceFileName_in,
                    stringTargetDirectory_in, stringFullPathTargetFileName_in, stringDeviceId, stringStoragePath,
                    ref CopyObject_in);
            }
            else
            {
                boolReturn = false;
            }

            return boolReturn;
        }

        /// <summary>
        /// Copy file from non-WPD source copy to WPD target.
        /// </summary>
        /// <param name="stringFullPathSourceFileName_in"></param>
        /// <param name="stringTargetDirectory_in"></param>
        /// <param name="stringFullPathTargetFileName_in"></param>
        /// <param name="stringDeviceId_in"></param>
        /// <param name="stringStoragePath_in"></param>
        private bool PerformCopyOfNonWPDFileToWPDFile1(string stringFullPathSourceFileName_in, string stringTargetDirectory_in, string stringFullPathTargetFileName_in,
            string stringDeviceId_in, string stringStoragePath_in, ref ActionObject CopyObject_in)
        {
            bool boolReturn = true;
            // A practice VALIDATION only lists the file; SECURITYCHECK falls through both branches
            // and reports success.
            if (m_CopyPhase == m_enumCopyPhase.VALIDATION && m_boolPracticeMode)
            {
                UpdateUserInterface(
                    stringFullPathSourceFileName_in,
                    "file",
                    stringFullPathTargetFileName_in,
                    null,
                    System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            else if (m_CopyPhase == m_enumCopyPhase.PROCESS)
            {
                // security check...has to be here, because we use the method in a loop for directory-copy
                if (CopyObject_in.boolSecurityCheckPassed)
                {
                    bool boolActuallyOkayToOverwriteFile = true;
                    // snag overwrite authorization from user
                    if (!string.IsNullOrEmpty(GetWPDObjectProperty(stringFullPathTargetFileName_in, "ObjectId")) && m_boolPromptUserOnFileReplace)
                    {
                        // The prompt is given the source name, not the device target name.
                        boolActuallyOkayToOverwriteFile = OverwriteExistingFile(stringFullPathSourceFileName_in);
                    }
                    if (boolActuallyOkayToOverwriteFile && m_boolUserHitCancelButton == false)
                    {
                        // resolve dups
                        string strTargetID = null;
                        // resolve dups
                        m_Form1.m_secRMMWPD.DeleteIfExists(stringFullPathTargetFileName_in);

                        string stringTargetDirectoryDeviceId = GetWPDObjectProperty(stringTargetDirectory_in, "strObjectDeviceId");
                        if (string.IsNullOrEmpty(stringTargetDirectoryDeviceId) == false)
                        {
                            string strTargetDirectoryObjectId = GetWPDObjectProperty(stringTargetDirectory_in, "ObjectId");
                            if (string.IsNullOrEmpty(strTargetDirectoryObjectId) == false)
                            {
                                boolReturn = m_Form1.m_secRMMWPD.CopyFileToDevice(
                                    stringTargetDirectoryDeviceId,
                                    stringDeviceId_in,
                                    stringStoragePath_in,
                                    strTargetDirectoryObjectId,
                                    stringFullPathSourceFileName_in,
                                    stringTargetDirectory_in,
                                    m_TargetDeviceManufacturer,
                                    CopyObject_in.boolSecurityCheckPassed,
                                    out strTargetID);
                                if (boolReturn)
                                {
                                    UpdateUserInterface(stringFullPathSourceFileName_in,
                                        "file",
                                        stringFullPathTargetFileName_in,
                                        ActionCopy.m_stringCompletedCopyOperationText,
                                        System.Reflection.MethodBase.GetCurrentMethod().Name);
                                }
                                else
                                {
                                    // Did not get a specific error
                                    if (string.IsNullOrEmpty(strTargetID))
                                    {
                                        // On failure the out value carries error text rather than
                                        // an id; the security-check message is used when none was
                                        // given.
                                        strTargetID = CopyObject_in.stringSecurityCheckError;
                                    }
                                    UpdateUserInterface(
                                        stringFullPathSourceFileName_in,
                                        "file",
                                        stringTargetDirectory_in,
                                        strTargetID,
                                        System.Reflection.MethodBase.GetCurrentMethod().Name);
                                    MessageBox.Show("Copy of file:\n" +
                                        stringFullPathSourceFileName_in +
                                        "\nfailed:\n" +
                                        strTargetID,
                                        "secRMM SafeCopy");
                                }
                            }
                            else
                            {
                                boolReturn = false;
                                UpdateUserInterface(stringFullPathSourceFileName_in,
                                    "file",
                                    stringTargetDirectory_in,
                                    "Could not get Object Id for target directory.",
                                    System.Reflection.MethodBase.GetCurrentMethod().Name);
                                MessageBox.Show("Copy of file:\n" +
                                    stringFullPathSourceFileName_in +
                                    "\nfailed:\nCould not get Object Id for target directory",
                                    "secRMM SafeCopy");
                            }
                        }
                        else
                        {
                            boolReturn = false;
                            UpdateUserInterface(stringFullPathSourceFileName_in,
                                "file",
                                stringTargetDirectory_in,
                                "Could not get Device Id.",
                                System.Reflection.MethodBase.GetCurrentMethod().Name);
                            MessageBox.Show("Copy of file:\n" +
                                stringFullPathSourceFileName_in +
                                "\nfailed:\nCould not get Device Id",
                                "secRMM SafeCopy");
                        }
                    }
                    else
                    {
                        boolReturn = false;
                    }
                }
                else
                {
                    boolReturn = false;
                }
            }
            return boolReturn;
        }

        /// <summary>
        /// Create a directory on a WPD target, and test to ensure creation succeeded.
        /// </summary>
        /// <param name="stringTarget_in"></param>
        /// <param name="stringLookingForChildDirectory_in"></param>
        /// <returns></returns>
        private bool CreateWPDDirectoryIfNotExists(
            string stringTarget_in,
            string stringLookingForChildDirectory_in,
            ref ActionObject CopyObject_in)
        {
            bool boolReturn = false;
            string stringDeviceId = null;
            string stringStoragePath = null;
            if (m_Form1.m_secRMMWPD.GetDeviceIdAndStoragePath(stringTarget_in, out stringDeviceId, out stringStoragePath))
            {
                bool boolTargetLookingForChildDirectoryExists = true;
                string[] arrayChildren = m_Form1.m_secRMMWPD.EnumerateDevicePath(
                    stringDeviceId, stringStoragePath, secRMMWPD.enumWPDDeviceObjectType.Folder);
                if (arrayChildren != null)
                {
                    try
                    {
                        for (int intIndex = 0; intIndex < arrayChildren.Length; intIndex++)
                        {
                            if (string.IsNullOrEmpty(arrayChildren[intIndex]) == false)
                            {
                                string stringTemp = arrayChildren[intIndex].Trim();
                                if (stringTemp.Length != 0)
                                {
                                    // The first '@' field is the folder name, compared with the
                                    // wanted child name ignoring case.
                                    string stringFullNewSource = stringTemp.Split('@')[0];
                                    if (stringFullNewSource.Equals(stringLookingForChildDirectory_in, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        // The flag means "still needs creating". A match clears it
                                        // and reports success without creating anything.
                                        boolTargetLookingForChildDirectoryExists = false;
                                        boolReturn = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Creation is also attempted if enumeration returned null or threw partway
                // through.
                if (boolTargetLookingForChildDirectoryExists)
                {
                    TreeNode parentRootNode = m_Form1.GetTargetTreeNodeFromFullPath(stringStoragePath, m_Form1.treeView2);

                    boolReturn = m_Form1.m_secRMMWPD.CreateFolderOnDevice(stringDeviceId,
                        stringStoragePath, stringLookingForChildDirectory_in, parentRootNode);
                }
            }
            return boolReturn;
        }

        /// <summary>
        /// Prompt user for overwrite of existing file, and react to response.
        /// </summary>
        /// <param name="stringFile_in"></param>
        /// <returns></returns>
        private bool OverwriteExistingFile(string stringFile_in)
        {
            bool bOverwrite = true;
            // Each prompt clears the cancel flag first, so only this answer decides whether
            // copying continues.
            m_boolUserHitCancelButton = false;
            FormOverwriteExistingFilePrompt formOverwriteExistingFilePrompt =
                new FormOverwriteExistingFilePrompt(stringFile_in,
                m_FormCopyOperation,
                m_boolShowDetailsDialog);
            if (formOverwriteExistingFilePrompt.ShowDialog() == DialogResult.Cancel)
            {
                bOverwrite = false;
                m_boolUserHitCancelButton = true;
            }
            else
            {
                // "Do this for all" turns off later prompts, and this setting is not reset by
                // PerformCopy, so it carries over to later copies with this object.
                m_boolPromptUserOnFileReplace = !formOverwriteExistingFilePrompt.checkBoxDoThisForAllConflicts.Checked;
            }
            formOverwriteExistingFilePrompt.Dispose();

            return bOverwrite;
        }

        /// <summary>
        /// Enumerate WPD objects in specified directory.
        /// </summary>
        /// <param name="stringTarget_in"></param>
        /// <returns></returns>
        private string[] GetObjectsInWPDDirectory(
            string stringTarget_in,
            secRMMWPD.enumWPDDeviceObjectType enumWPDDeviceObjectType_in)
        {
            string[] stringsReturn = null;
            string stringDeviceId = null;
            string stringStoragePath = null;
            if (m_Form1.m_secRMMWPD.GetDeviceIdAndStoragePath(stringTarget_in, out stringDeviceId, out stringStoragePath))
            {
                // Get the children of the directory
                stringsReturn = m_Form1.m_secRMMWPD.EnumerateDevicePath(
                    stringDeviceId, stringStoragePath, enumWPDDeviceObjectType_in);
            }
            return stringsReturn;
        }

        /// <summary>
        /// With a string containing this,
        /// /your/complete/path/joe
        /// This method returns "joe".
        /// </summary>
        /// <param name="stringCompletePath_in"></param>
        /// <returns></returns>
        private string GetLastDirectoryNameFromCompletePath(string stringCompletePath_in)
        {
            string stringReturn = null;
            string[] stringArrayPathSeparators = { @"\", "/" };

            string stringWorkingPath = stringCompletePath_in;
            // At most two passes are made, so one trailing separator is stripped: "C:\a\b\" gives
            // "b". Two trailing separators give null. A path with no separator is returned whole.
            for (int intIndex = 0; intIndex < 2; intIndex++)
            {
                if (stringReturn == null)
                {
                    // Backslash is searched first; '/' is used only when the path has no backslash
                    // at all.
                    int intLastIndexOfPathSeparator = stringWorkingPath.LastIndexOf(stringArrayPathSeparators[0]);
                    if (intLastIndexOfPathSeparator == -1)
                    {
                        intLastIndexOfPathSeparator = stringWorkingPath.LastIndexOf(stringArrayPathSeparators[1]);
                    }

                    if (intLastIndexOfPathSeparator != stringWorkingPath.Length - 1)
                    {
                        stringReturn = stringWorkingPath.Substring(intLastIndexOfPathSeparator + 1);
                        break;
                    }
                    else
                    {
                        stringWorkingPath = stringWorkingPath.Substring(0, stringWorkingPath.Length - 1);
                    }
                }
            }
            return stringReturn;
        }

        /// <summary>
        /// Determine which path-separator was used.
        /// </summary>
        /// <param name="stringCompletePath_in"></param>
        /// <returns></returns>
        private string GetPathSeparatorFromCompletePath(string stringCompletePath_in)
        {
            string stringReturn = @"\";
            // Backslash wins whenever the path contains one, even if it also contains '/'.
            if (stringCompletePath_in.IndexOf(stringReturn) == -1)
            {
                stringReturn = "/";
            }
            return stringReturn;
        }

        /// <summary>
        /// Get the structTreeNodeTag content for the specified tree node content
        /// tag/value pair.
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <returns></returns>
        private structTreeNodeTag GetstructTreeNodeTag(TreeNode TreeNode_in)
        {
            structTreeNodeTag struct_TreeNodeTag = null;
            if (TreeNode_in != null)
            {
                if (TreeNode_in.Tag != null)
                {
                    if (TreeNode_in.Tag is structTreeNodeTag)
                    {
                        struct_TreeNodeTag = (structTreeNodeTag)TreeNode_in.Tag;
                    }
                }
            }
            return struct_TreeNodeTag;
        }

        /// <summary>
        /// Hook for logging a completed copy action; currently records nothing.
        /// </summary>
        /// <param name="stringSource_in"></param>
        /// <param name="stringTarget_in"></param>
        private void LogCopyOperationToEventLog(string stringSource_in, string stringTarget_in)
        {

        }

        /// <summary>
        /// Log copy-cancel action in the SafeCopy Eventlog section
        /// </summary>
        /// <param name="stringSource_in"></param>
        /// <param name="stringTarget_in"></param>
        private void LogCopyCancelOperationToEventLog(string stringSource_in, string stringTarget_in)
        {
            string stringMessage = string.Format("User canceled copying {0} to {1}", stringSource_in, stringTarget_in);
            // The cancel is written to the event log through the WMI proxy with its own message
            // id, so it can be told apart from other entries.
            m_Form1.m_secRMMWMIProxy.WriteToSecRMMEventLog(secRMMWMIProxy.SafeCopyMessageIds.SafeCopyCopyCancelledByUser, stringMessage);
        }
    }
}
