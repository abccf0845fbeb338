using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;
using System.IO;

namespace secRMMSafeCopy
{
    public class secRMMWPD
    {
        #region Global Variables

        //Define the class that allows to call the secRMMWPDApiCOM class to interact with Windows Portable Device
        #region Class definition
        private secRMMWPDApiCOMLib.Interop.secRMMWPDApiCOM2Class m_secRMMWPDApiCOM2Class = new secRMMWPDApiCOMLib.Interop.secRMMWPDApiCOM2Class();
        #endregion Class definition

        private string m_secRMMWPDApiWriteToken;  //Used to store the WriteToken used by secRMMWPDApi to Write to a WPD Device.
        private Form1 m_Form1;

        private Dictionary<string, DeviceTypes.enumSupportedDeviceManufacturers> m_DictionaryDeviceIdToManufacturer = new Dictionary<string,DeviceTypes.enumSupportedDeviceManufacturers>();
        #endregion Global Variables
        public secRMMWPD(Form1 Form1_in)
        {
            m_Form1 = Form1_in;
        }

        #region WPD Helper Functions
        #region WPD Win32 Source Code
        //Definition of some Win32 APIs required to call secRMMWPDApi in order to validate whether the file open is already opened or not, if the file is already open false data will return by the API, so
        //we need to open/close the file.
        public const short FILE_ATTRIBUTE_NORMAL = 0x80;
        public const short INVALID_HANDLE_VALUE = -1;
        public const uint GENERIC_READ = 0x80000000;
        public const uint OPEN_EXISTING = 3;
        public const uint FILE_SHARE_READ = 0x00000001;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern SafeFileHandle CreateFile(string lpFileName,
            [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
            [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
            [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes,
            IntPtr hTemplateFile);
        #endregion WPD Win32 Source Code
        #region Get DeviceId and StoragePath from stringWPDPath_in, that is the complete WPD path.
        public bool GetDeviceIdAndStoragePath(string stringWPDPath_in, out string stringDeviceId_out, out string stringStoragePath_out)
        {
            bool boolReturn = false;
            stringDeviceId_out = null;
            stringStoragePath_out = null;
            // Segment 0 is the device id and the rest is rejoined with backslashes, so
            // "Phone\Internal Storage\DCIM" gives "Phone" and "Internal Storage\DCIM". A path with
            // no backslash returns false, and both outputs stay null.
            string[] stringSplitWPD = stringWPDPath_in.Split('\\');
            if (stringSplitWPD.Length >= 2)
            {
                string stringDeviceId = stringSplitWPD[0];
                string stringStoragePath = stringSplitWPD[1];
                for (int intParts = 2; intParts < stringSplitWPD.Length; intParts++)
                {
                    stringStoragePath += @"\";
                    stringStoragePath += stringSplitWPD[intParts];
                }
                stringDeviceId_out = stringDeviceId;
                stringStoragePath_out = stringStoragePath;
                boolReturn = true;
            }
            return boolReturn;
        }
        #endregion Get DeviceId and StoragePath from stringWPDPath_in, that is the complete WPD path.
        #region Get Device Manufacturer from DeviceId
        private DeviceTypes.enumSupportedDeviceManufacturers GetDeviceManufacturer(string stringDeviceId_in) 
        {
            DeviceTypes.enumSupportedDeviceManufacturers enumSupportedDeviceManufacturers = DeviceTypes.enumSupportedDeviceManufacturers.UNKNOWN;
            // Only manufacturers that WMI actually named are cached. A device that resolves to
            // UNKNOWN is queried through WMI again on every call.
            if(m_DictionaryDeviceIdToManufacturer.ContainsKey(stringDeviceId_in))
            {
                enumSupportedDeviceManufacturers = m_DictionaryDeviceIdToManufacturer[stringDeviceId_in];
            }
            else
            {
                enumSupportedDeviceManufacturers = GetDeviceManufacturerViaWMI(stringDeviceId_in);
            }
            return enumSupportedDeviceManufacturers;
        }
        private DeviceTypes.enumSupportedDeviceManufacturers GetDeviceManufacturerViaWMI(string stringDeviceId_in)
        {
            string stringManufacturer = null;;
            string stringPropertyName = "strManufacturer";
            // Backslashes and single quotes are escaped so the id can sit inside the quoted WQL
            // string literal.
            string stringEscapedDeviceId = (stringDeviceId_in ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            // The WMI class is filtered on strFriendlyName because the device id used throughout
            // this class is the friendly name.
            string stringWMIQuery = ("select " + stringPropertyName + " from win32ext_WPD where strFriendlyName='" + stringEscapedDeviceId + "'");
            DeviceTypes.enumSupportedDeviceManufacturers enumSupportedDeviceManufacturers = DeviceTypes.enumSupportedDeviceManufacturers.UNKNOWN;

            try
            {
                System.Management.ManagementObjectSearcher ManagementObjectSearcher = new System.Management.ManagementObjectSearcher(new System.Management.WqlObjectQuery(stringWMIQuery));
                foreach (System.Management.ManagementObject ManagementObject in ManagementObjectSearcher.Get())
                {
                    stringManufacturer = ManagementObject[stringPropertyName].ToString();
                    ManagementObject.Dispose();
                    break; //current assumption, only the 1 result is returned for a particular DeviceId, therefore I need to break out of foreach looop after the 1st iteration.
                }
                ManagementObjectSearcher.Dispose();
            }
            catch (Exception)
            { }
            if (!string.IsNullOrEmpty(stringManufacturer))
            {
                enumSupportedDeviceManufacturers = DeviceTypes.GetDeviceTypeFromManufacturerString(stringManufacturer);
                // This method is reached only after the ContainsKey check has missed, so Add does
                // not meet a key that is already present.
                m_DictionaryDeviceIdToManufacturer.Add(stringDeviceId_in, enumSupportedDeviceManufacturers);
            }
            return enumSupportedDeviceManufacturers;
        }
        #endregion Get Device Manufacturer from DeviceId
        #region Get WPD Device Properties
        public string GetWPDProperty(string stringDeviceId_in, string stringStoragePath_in, string stringPropertyName_in)
        {
            string stringProperty = null;

            // An empty storage path returns null without calling the COM component.
            if (!string.IsNullOrEmpty(stringStoragePath_in))
            {
                stringProperty = GetWPDPropertyUsingSDK(stringDeviceId_in, stringStoragePath_in, stringPropertyName_in);         
            }
            return stringProperty;
        }
        //Pass the DeviceId and StoragePath to secRMMWPDApiCOM to retrieve all the requested properties
        //DeviceId is equal to the FriendlyName of the WPD device, StoragePath is the starting WPD folder path to retrieve List the folders/files from
        //strPropertyName_in is equal to "DeviceId", "ObjectId", "ObjectPersistentUniqueId", "ParentID", "Name", "DataType", "Type", "Format", "Size"
        private string GetWPDPropertyUsingSDK(string stringDeviceId_in, string stringStoragePath_in, string stringPropertyName_in)
        {
            string stringProperty = null;
            // The call is tried at most twice. A COMException is shown only on the second attempt,
            // while any other exception is shown on each attempt. If both attempts fail, null is
            // returned.
            for (int intAttempts = 0; intAttempts < 2; intAttempts++)
            {
                try
                {
                    stringProperty = (string)m_secRMMWPDApiCOM2Class.GetProperty(stringDeviceId_in, stringStoragePath_in, stringPropertyName_in);
                }
                catch (COMException CE)
                {
                    if (intAttempts != 0)
                    {
                        MessageBox.Show(CE.Message, CE.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    continue;
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, e.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    continue;
                }
                break;
            };

            return stringProperty;
        }
        #endregion Get WPD Device Properties
        #region Enumerate Device Path
        public enum enumWPDDeviceObjectType 
        { 
            BothFolderAndFile = 0,
            Folder = 1,
            File = 2
        }
        public string[] EnumerateDevicePath(string stringDeviceId_in, string stringStoragePath_in, enumWPDDeviceObjectType uintContentType_in)
        {
            string[] stringSubDevicePath = null;
            // The first pass passes true so that a COMException is not shown to the user. Only the
            // second pass reports it.
            bool boolRetry = true;
            string stringError = null;
            stringSubDevicePath = EnumerateDevicePathUsingSDK(stringDeviceId_in, stringStoragePath_in, uintContentType_in, boolRetry, out stringError);
            bool boolRetryNeeded = false;
            if (stringError != null)
            {
                boolRetryNeeded = true;//force a retry as error is returned!
            }
            else
            {
                boolRetryNeeded = ValidateEnumerateDevicePathData(stringDeviceId_in, stringStoragePath_in, uintContentType_in, stringSubDevicePath);
            }
            // The second pass runs after an error or when the Apple layout check asks for it. Its
            // result is returned as is, without being validated again.
            if (boolRetryNeeded)
            {
                //If bad result set returned, try again
                stringSubDevicePath = null;
                boolRetry = false;
                stringError = null;
                stringSubDevicePath = EnumerateDevicePathUsingSDK(stringDeviceId_in, stringStoragePath_in, uintContentType_in, boolRetry, out stringError);
            }
            return stringSubDevicePath;
        }
        private string[] EnumerateDevicePathUsingSDK(string stringDeviceId_in, string stringStoragePath_in, enumWPDDeviceObjectType uintContentType_in, bool boolRetry_in, out string stringError_out)
        {
            string[] stringSubDevicePath = null;
            stringError_out = null;
            try
            {
                string stringEnumerateDevices = (string)m_secRMMWPDApiCOM2Class.EnumerateDevicePath(stringDeviceId_in, stringStoragePath_in, uintContentType_in);
                // The component returns entries separated by '~'. A null or empty string leaves
                // the result null rather than an empty array.
                if (!string.IsNullOrEmpty(stringEnumerateDevices))
                {
                    stringSubDevicePath = stringEnumerateDevices.Split('~');
                    // The sort uses the current culture's string comparison.
                    Array.Sort(stringSubDevicePath);
                }
            }
            catch (COMException CE)
            {
                if (!boolRetry_in)
                {
                    ShowCOMException(CE, stringStoragePath_in);
                }
                stringError_out = CE.Message;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, e.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                stringError_out = e.Message;
            }
            return stringSubDevicePath;
        }
        //For certain WPD devices we can validate the correctness of the expected path, for example for the Apple IPhone Internal Storage DCIM folder
        public bool ValidateEnumerateDevicePathData(string stringDeviceId_in, string stringStoragePath_in, enumWPDDeviceObjectType uintContentType_in, string[] stringArray_in)
        {
            //By default we assume everything is okay! We assume the caller doesn't asks to return IPhone File types from the root folder or doesn't pass Folders for the following paths:  "Internal Storage\_Apps" or "Internal Storage\_Apps\<appname>\Documents"
            //We're assuming the caller implements the enumerate path calls correctly!
            bool boolNotValidated = false;
            // A null result is treated the same as an empty listing.
            if (stringArray_in == null)
            {
                stringArray_in = new string[0];
            }
            //Are we dealing with an Apple device?
            if (GetDeviceManufacturer(stringDeviceId_in) == DeviceTypes.enumSupportedDeviceManufacturers.APPLE)
            {
                //Next check if we have the Internal Storage
                if (stringStoragePath_in == "Internal Storage")
                {
                    //Just check for DCIM except for File returns
                    if (uintContentType_in != enumWPDDeviceObjectType.File)
                    {
                        // At the Apple storage root, a listing that includes folders must contain
                        // an entry starting with "DCIM". Otherwise it is treated as a stale
                        // result.
                        bool boolDcimFound = false;
                        for (int intCnt = 0; intCnt < stringArray_in.Length; intCnt++)
                        {
                            if (stringArray_in[intCnt].StartsWith("DCIM"))
                            {
                                boolDcimFound = true;
                            }
                        }
                        if (!boolDcimFound)
                        {
                            boolNotValidated = true;
                        }
                    }
                }
                else
                {
                    if (stringStoragePath_in == @"Internal Storage\_Apps")
                    {
                        //Not possible to validate this, it could be empty, we're expecting caller to know the IPhone storage layout.
                    }
                    else
                    {
                        if (!stringStoragePath_in.StartsWith(@"Internal Storage\_Apps")){}
                        else
                        {
                            // Both separators are accepted here. Three segments means "Internal
                            // Storage\_Apps\<app>" (for example "Internal Storage\_Apps\Notes").
                            string[] stringArrayNodes = stringStoragePath_in.Split('/', '\\');
                            if (stringArrayNodes.Length == 3)
                            {
                                //ok, we're perhaps dealing with "Internal Storage\_Apps\<some_root_folder_for_the_app>" or "Internal Storage\_Apps\Documents" path, the root returns no sub folders, let's flag as not validated.
                                if (stringArray_in.Length == 0)
                                {
                                    boolNotValidated = true;
                                     // here is more detail information, for this specific protocol/driver with this type of device, reenumerating that path, returns the correct list of results.
                                    //// Scenario #1: Reconnect the original device to the PC, then disconnect, wait a few seconds, the issue no longer exists, negate the fact the device got re-detected by WPD, asssuming the WPD change stops new changes on the same SAME device.s 
                                    //// Scenario #2: Install an APplication such as Pintrest, Skype or some other APplication with the new Storage Folder option under _Apps, when you re-plugin the device back to the PC, on an attempt to Copy to this folder, you will end up with an empty folder.
                                    //// Work around stop the app, re-enumerate in _Apps turn of refresh, refresh, now re-enumerate in the sub-folder Documents, refres, and voila! Data is now refreshed in that sub-folder, in _Apps and Documents.
                                    //// This type of scenario will end up with an empty sub-folder under _Apps\<app_name>\Documents\" folder
                                }
                            }
                            else
                            {
                                //Not handling everything, let's just handle _Apps\<app_name>
                            }
                        }
                    }
                }
            }
            return boolNotValidated;
        }
        #endregion Enumerate Device Path

        #region Delete file, doesn't work for FOlder under WPD!
        public bool DeleteIfExists(string stringTarget_in)
        {
            // If the path cannot be split or no object exists at it, this returns true: nothing to
            // delete counts as success.
            bool boolDeleted = true;
            string stringDeviceId = null;
            string stringRestOfPath = null;
            m_Form1.m_secRMMWPD.GetDeviceIdAndStoragePath(stringTarget_in, out stringDeviceId, out stringRestOfPath);
            if (!string.IsNullOrEmpty(stringDeviceId) && !string.IsNullOrEmpty(stringRestOfPath))
            {
                //Check if target exists
                string stringWPDObjectId = GetWPDProperty(stringDeviceId, stringRestOfPath, "ObjectId");
				if (!string.IsNullOrEmpty(stringWPDObjectId))
				{
					boolDeleted = m_Form1.m_secRMMWPD.DeleteFileFromDevice(stringDeviceId, stringRestOfPath);
				}
            }
            return boolDeleted;
        }
        public bool DeleteFileFromDevice(string stringDeviceId_in, string stringStoragePath_in)
        {
            return DeleteFileFromDeviceUsingSDK(stringDeviceId_in, stringStoragePath_in);
        }
        public bool DeleteFileFromDeviceUsingSDK(string stringDeviceId_in, string stringStoragePath_in)
        {
            bool boolDeleteStatus = false; ;
            // At most two attempts are made, and only "1" means deleted. Any other status triggers
            // the second attempt without a message. A COMException is shown only on the second
            // attempt.
            for (int intAttempts = 0; intAttempts < 2; intAttempts++)
            {
                try
                {
                    string stringDeleteStatus = (string)m_secRMMWPDApiCOM2Class.DeleteFileFromDevice(stringDeviceId_in, stringStoragePath_in);
                    if (stringDeleteStatus == "1")
                    {
                        boolDeleteStatus = true;
                        break;
                    }
                }
                catch (COMException CE)
                {
                    if (intAttempts != 0)
                    {
                        MessageBox.Show(CE.Message, CE.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, e.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            return boolDeleteStatus;
        }
        #endregion Delete file, doesn't work for FOlder under WPD!

        #region Create Folder on WPD Device

        public bool CreateFolderOnDevice(string stringDeviceId_in, string stringStoragePath_in, string stringNewFolderName_in, TreeNode TreeNodeParent_in)
        {
            return CreateFolderOnDeviceUsingSDK(stringDeviceId_in, stringStoragePath_in, stringNewFolderName_in, TreeNodeParent_in);
        }
        public bool CreateFolderOnDeviceUsingSDK(string stringDeviceId_in, string stringStoragePath_in, string stringNewFolderName_in, TreeNode TreeNodeParent_in)
        {
            bool boolCreateFolderStatus = false; ;
            // A single attempt is made, with no retry.
            try
            {
                string stringCreateFolderStatus = (string)m_secRMMWPDApiCOM2Class.CreateFolderOnDevice(stringDeviceId_in, stringStoragePath_in, stringNewFolderName_in);
                if (stringCreateFolderStatus == "1")
                {
                    boolCreateFolderStatus = true;
                }
            }
            catch (COMException CE)
            {
                ShowCOMException(CE, stringStoragePath_in + "\\" + stringNewFolderName_in);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, e.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return boolCreateFolderStatus;
        }
        #endregion Create Folder on WPD Device
        #region Copy File To Device
        //Finds the first FOLDER in the Tree that is part of the file path name and attempts to see if we know who the manufacturer is based on the Tree entries displayed to the user!
        private DeviceTypes.enumSupportedDeviceManufacturers GetWPDDeviceManufacturerFromDirectoryName(string stringTargetDirectory_in)
        {
            DeviceTypes.enumSupportedDeviceManufacturers DeviceManufacturer = DeviceTypes.enumSupportedDeviceManufacturers.UNKNOWN;
            string stringDirectory = stringTargetDirectory_in;
            // Trailing segments are removed one at a time until a tree node matches. For example,
            // "Phone\Internal Storage\DCIM\a.jpg" is tried as is, then "Phone\Internal
            // Storage\DCIM", then "Phone\Internal Storage", then "Phone". The loop stops when no
            // backslash remains.
            TreeNode TreeNodeFound = m_Form1.GetTargetTreeNodeFromFullPath(stringDirectory, m_Form1.treeView2);
            while (TreeNodeFound == null && stringDirectory.IndexOf('\\') != -1)
            {
                //traverse all the way to start of the full path - broken path, to find tree node for root device.
                int intLastDelimiter = stringDirectory.LastIndexOf('\\');
                stringDirectory = stringDirectory.Substring(0, intLastDelimiter);
                TreeNodeFound = m_Form1.GetTargetTreeNodeFromFullPath(stringDirectory, m_Form1.treeView2);
            }
            if (TreeNodeFound != null)
            {
                //if found return manufacturer.
                DeviceManufacturer = DeviceTypes.GetDeviceTypeFromTreeNode(TreeNodeFound);
            }
            return DeviceManufacturer; //if not found a UNKNOWN will be returned
        }
        public bool CopyFileToDevice(string stringUniqueDeviceId_in, string stringDeviceId_in, string stringStoragePath_in, string stringWPDObjectId_in, string stringFileToCopy_in, string stringTargetDirectory_in, DeviceTypes.enumSupportedDeviceManufacturers SupportedDeviceManufacturer_in, bool boolSecurityCheckPassed_in, out string stringError_out)
        {
            stringError_out = null;
            DeviceTypes.enumSupportedDeviceManufacturers DeviceManufacturer = SupportedDeviceManufacturer_in;
            // A caller that passes UNKNOWN gets the manufacturer resolved from the target path in
            // treeView2.
            if (DeviceManufacturer == DeviceTypes.enumSupportedDeviceManufacturers.UNKNOWN)
            {
                DeviceManufacturer = GetWPDDeviceManufacturerFromDirectoryName(stringTargetDirectory_in);
            }
            // For BlackBerry targets, the source file is opened and closed first. This follows the
            // Win32 note above: if the file is already open, the component returns false data.
            if (DeviceManufacturer == DeviceTypes.enumSupportedDeviceManufacturers.BLACKBERRY)
            {
                OpenAndCloseFileToCopy(stringFileToCopy_in);
            }
			return CopyFileToDeviceUsingSDKWithRetry(stringUniqueDeviceId_in, stringDeviceId_in, stringStoragePath_in, stringWPDObjectId_in, stringFileToCopy_in, 
                stringTargetDirectory_in, SupportedDeviceManufacturer_in, boolSecurityCheckPassed_in, out stringError_out);
        }
        public bool OpenAndCloseFileToCopy(string stringFileToCopy_in)
        {
            bool boolCanOpenFile = false;
            // The file is opened for read with no sharing and the handle is closed at once. A
            // failed open is not reported, and any exception on close is swallowed.
            var hFile = CreateFile(stringFileToCopy_in, FileAccess.Read, FileShare.None, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);
            try
            {
                hFile.Close();
            }
            catch
            {
            }
            return boolCanOpenFile;
        }
		public bool CopyFileToDeviceInternal(string stringUniqueDeviceId_in, string stringDeviceId_in, string stringStoragePath_in, string stringWPDObjectId_in, string stringFileToCopy_in, out string stringError_out) 
		{
			bool boolSuccess = false;
			stringError_out = null;
			// This path transfers directly through PortableDevice by its unique id. It requests no
			// write token and runs no security check.
			OpenAndCloseFileToCopy(stringFileToCopy_in);
            try
            {
                PortableDevice Device = new PortableDevice(stringUniqueDeviceId_in);
                Device.Connect();
                Device.TransferContentToDevice(stringFileToCopy_in, stringWPDObjectId_in);
                Device.Disconnect();
                boolSuccess = true;
            }
            catch (Exception e)
            {
                // On failure, the exception message is returned instead of being shown.
                stringError_out = e.Message;
            }
			return boolSuccess;
        }
		public bool CopyFileToDeviceUsingSDKWithRetry(string stringUniqueDeviceId_in, string stringDeviceId_in, string stringStoragePath_in, string stringWPDObjectId_in, string stringFileToCopy_in, 
		string stringTargetDirectory_in, DeviceTypes.enumSupportedDeviceManufacturers SupportedDeviceManufacturer_in, bool boolSecurityCheckPassed_in, out string stringError_out) 
		{
			bool boolRetry = true;
			// The first attempt passes true so that a COMException is not shown. The retry passes
			// false so the user sees it.
			bool boolSuccess = CopyFileToDeviceUsingSDK(stringUniqueDeviceId_in, stringDeviceId_in, stringStoragePath_in, stringWPDObjectId_in, stringFileToCopy_in, boolRetry, boolSecurityCheckPassed_in, out stringError_out);
			//retry only 1 time if Windows Portable Device shows error "Write token not found:"
			if(!boolSuccess)
			{
				// The retry happens only once, only when the security check passed, and only for
				// the "Write token not found:" error text.
				if ((boolSecurityCheckPassed_in) && (stringError_out != null))
				{
					if (stringError_out.StartsWith("Write token not found:"))
					{
						//Clear the write token so we can get a new one!
						m_secRMMWPDApiWriteToken = null;
						boolRetry = false;
						stringError_out = null;
						boolSuccess = CopyFileToDeviceUsingSDK(stringUniqueDeviceId_in, stringDeviceId_in, stringStoragePath_in, stringWPDObjectId_in, stringFileToCopy_in, boolRetry, boolSecurityCheckPassed_in, out stringError_out);
					}
				}
			}
			return boolSuccess;
		}
		public bool CopyFileToDeviceUsingSDK(string stringUniqueDeviceId_in, string stringDeviceId_in, string stringStoragePath_in, string stringWPDObjectId_in, string stringFileToCopy_in, 
            bool boolRetry_in, bool boolSecurityCheckPassed_in, out string stringError_out)
        {
            bool boolSuccess = false;
            stringError_out = null;

            // The write token is cached in the field and reused across copies. It is requested
            // only while the field is null or empty.
            if (string.IsNullOrEmpty(m_secRMMWPDApiWriteToken))
            {
                try
                {
                    //Request new one only 1 time
                    m_secRMMWPDApiWriteToken = (string)m_secRMMWPDApiCOM2Class.RequestWriteToken();
                }
                catch (COMException CE)
                {
                    // A COMException here leaves stringError_out null. The copy is then skipped
                    // because there is still no token.
                    ShowCOMException(CE, "RequestWriteToken");
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, e.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    stringError_out = e.Message;
                }
            }
            // Without a token, or when the security check did not pass, no copy is attempted and the result is false.
            if (boolSecurityCheckPassed_in && !string.IsNullOrEmpty(m_secRMMWPDApiWriteToken))
            {
                try
                {
                    string stringCopyFileResult = (string)m_secRMMWPDApiCOM2Class.CopyFileToDevice(stringUniqueDeviceId_in, stringStoragePath_in, stringFileToCopy_in, m_secRMMWPDApiWriteToken);
                    if (!string.IsNullOrEmpty(stringCopyFileResult))
                    {
                        if (stringCopyFileResult == "1")
                        {
                            boolSuccess = true;
                        }
                    }
                }
                catch (COMException CE)
                {
                    // A COMException is shown only when no retry will follow. The message is
                    // always returned so the retry logic can inspect it.
                    if (!boolRetry_in)
                    {
                        string stringTargetAndSourceFiles = "Target: " + stringStoragePath_in + "\n" + "Source: " + stringFileToCopy_in;
                        ShowCOMException(CE, stringTargetAndSourceFiles);
                    }
                    stringError_out = CE.Message;
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, e.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    stringError_out = e.Message;
                }
            }
            return boolSuccess;
        }
        #endregion Copy File To Device
        #region Copy File From Device

        public bool CopyFileFromDevice(string stringWPDFileName_in, string stringLocalFileName_in)
        {
            bool boolSuccess = false;
            DeviceTypes.enumSupportedDeviceManufacturers DeviceManufacturer = GetWPDDeviceManufacturerFromDirectoryName(stringWPDFileName_in);
            //continue to call secRMMWPDApiCOM .dll API to copy the file from the WPD device
            boolSuccess = CopyFileFromDeviceUsingSDK(stringWPDFileName_in, stringLocalFileName_in);
            return boolSuccess;
        }
        //Pass stringWPDFilePath_in to secRMMWPDApiCOM to copy the file from the device to local destination stringLocalFilePath_in
        private bool CopyFileFromDeviceUsingSDK(string stringWPDFileName_in, string stringLocalFileName_in)
        {
            bool boolSuccess = false;
            string stringDeviceId = null;
            string stringRestOfPath = null;
            if (GetDeviceIdAndStoragePath(stringWPDFileName_in, out stringDeviceId, out stringRestOfPath))
            {
                // At most two attempts are made, and only "1" means copied. A COMException is
                // shown only on the second attempt.
                for (int intAttempts = 0; intAttempts < 2; intAttempts++)
                {
                    try
                    {
                        string stringDeleteStatus = (string)m_secRMMWPDApiCOM2Class.CopyFileFromDevice(stringDeviceId, stringRestOfPath, stringLocalFileName_in);
						if(!string.IsNullOrEmpty(stringDeleteStatus))
						{
							if(stringDeleteStatus == "1")
							{
								boolSuccess = true;
								break;
							}
						}
                    }
                    catch (COMException CE)
                    {
                        if (intAttempts == 1)
                        {
                            ShowCOMException(CE, stringRestOfPath);
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message, e.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                };
            }
            // Every failure, including a path that cannot be split, ends with the generic "Copy
            // failed" message box.
            if (!boolSuccess)
            {
                MessageBox.Show("Copy failed for " + stringWPDFileName_in + " ==> " + stringLocalFileName_in);
            }
            return boolSuccess;
        }
        #endregion Copy File From Device
        #region Perform Security Check
        /// <summary>
        /// A result of "1" means the check passed. Any other returned string becomes the error
        /// text. An exception leaves the error null and the result false.
        /// </summary>
        public bool SecurityCheckUsingSDK(string stringSourceFile_in, string stringTargetFile_in, string stringDiskId_in, string stringDeviceId_in, out string stringError_out)
        {
            bool boolSuccess = false;
            stringError_out = null;
            try
            {
                string stringSecurityCheckResult = (string)m_secRMMWPDApiCOM2Class.SecurityCheck(stringSourceFile_in, stringTargetFile_in, stringDiskId_in, stringDeviceId_in);
                if (stringSecurityCheckResult == "1")
                {
                    boolSuccess = true;
                }
                else
                {
                    stringError_out = stringSecurityCheckResult;
                }
            }
            catch (COMException CE)
            {
                ShowCOMException(CE, (stringSourceFile_in + '\n' + stringTargetFile_in));
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, e.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return boolSuccess;
        }
        #endregion Perform Security Check
        #region Show COM Exception MessageBox
        #region ShowComException
        private void ShowCOMException(COMException CE_in, string stringAdditionalInfo_in)
        {
            // A null extra-info string yields a blank line between the message and the source.
            MessageBox.Show(
                CE_in.Message + "\n" + (stringAdditionalInfo_in == null ? "\n" : (stringAdditionalInfo_in + "\n\n")) + CE_in.Source, "secRMM SafeCopy", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        #endregion ShowComException
        #endregion Show COM Exception MessageBox

        #region BlackBerry Specific Logic
        #region Check if we're dealing with a BlackBerry device and if so we must ignore the first element in the returned path from the WPD API.
        /// <summary>
        /// The storage path is tried alone first, then prefixed with the device id. The combined
        /// path is returned only for BlackBerry devices. Any other manufacturer gives null.
        /// </summary>
        private string IfBlackBerryGetProperPath(string stringDeviceId_in, string stringStoragePath_in)
        {
            string stringPath = null;
            DeviceTypes.enumSupportedDeviceManufacturers DeviceManufacturer = GetWPDDeviceManufacturerFromDirectoryName(stringStoragePath_in);
            if (DeviceManufacturer == DeviceTypes.enumSupportedDeviceManufacturers.UNKNOWN)
            {
                DeviceManufacturer = GetWPDDeviceManufacturerFromDirectoryName(stringDeviceId_in + @"\" + stringStoragePath_in);
            }
            if (DeviceManufacturer == DeviceTypes.enumSupportedDeviceManufacturers.BLACKBERRY)
            {
                stringPath = stringDeviceId_in + @"\" + stringStoragePath_in;
            }
            return stringPath;
        }
        #endregion Check if we're dealing with a BlackBerry device and if so we must ignore the first element in the returned path from the WPD API.
        #endregion BlackBerry Specific Logic
        #endregion WPD Helper Functions
    }
}
