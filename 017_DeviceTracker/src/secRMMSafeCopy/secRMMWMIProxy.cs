/*
 * Sends requests to the secRMMSafeCopyWMIProvider WMI class in root\CIMV2 through its single
 * SafeCopy method and returns the provider's string replies. Each public request method first
 * calls ConnectToSecRMMWMINamespace, which connects once and then reuses the scope, class object
 * and cryptography wrapper kept in the fields. A request is a verb followed by fields joined with
 * '~'. SetWMIInputParameterValue encrypts it, it is stored in the strData_in parameter, and
 * CallWMI sends it, retrying failed invocations and showing the collected errors in a message box.
 * Errors while building parameters are also shown in message boxes rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

using System.Diagnostics;

namespace secRMMSafeCopy
{
    public class secRMMWMIProxy
    {
        /// <summary>
        /// Set once a Connect succeeds and never cleared in the shown code, so later
        /// ConnectToSecRMMWMINamespace calls return true without reconnecting.
        /// </summary>
        private bool m_boolConnectedToWMI;
        private ConnectionOptions m_ConnectionOptions;
        private ManagementScope m_ManagementScope;
        private ManagementPath m_ManagementPath;
        private ObjectGetOptions m_ObjectGetOptions;
        private ManagementClass m_ManagementClass;

        /// <summary>
        /// Null or empty selects the local machine ("."). Otherwise it names the host whose
        /// root\CIMV2 namespace is used.
        /// </summary>
        private string m_stringMachineName;
        /// <summary>
        /// Holds the message of the last failed Connect. PerformSecurityCheckUsingWMI and
        /// CallCdRequest return it as their error when connecting fails.
        /// </summary>
        private string m_stringWMIConnectErrorMessage;

        private System.Windows.Forms.Form m_Form1;

        /// <summary>
        /// Created only after a successful Connect. Until then SetWMIInputParameterValue returns
        /// null instead of encrypted data.
        /// </summary>
        private CryptographyDll.CryptographyDllWrapper m_CryptographyDllWrapper;

        public secRMMWMIProxy(System.Windows.Forms.Form Form1_in)
        {
            m_Form1 = Form1_in;
        }

        /// <summary>
        /// Reports whether the local root\CIMV2 namespace defines the secRMMSafeCopyWMIProvider
        /// class by querying Meta_Class for that class name; the first result is enough to return
        /// true. Any exception, such as a failed connect, leaves the result false.
        /// </summary>
        public static bool secRMMWMIProxyNamespaceExists()
        {
            bool boolResult = false;
            string stringNameSpace = @"\\.\root\CIMV2";

            try
            {
                ManagementScope NamespaceManagementScope = new ManagementScope(stringNameSpace);
                SelectQuery NamespaceSelectQuery = new SelectQuery("Select * From Meta_Class Where __Class = 'secRMMSafeCopyWMIProvider'");
                NamespaceManagementScope.Connect();
                ManagementObjectSearcher NamespaceManagementObjectSearcher = new ManagementObjectSearcher(NamespaceSelectQuery);
                foreach (ManagementObject ManagementObjectResult in NamespaceManagementObjectSearcher.Get())
                {
                    boolResult = true;
                    break;
                }
                NamespaceManagementObjectSearcher.Dispose();
            }
            catch (Exception exception)
            {
            }

            return boolResult;
        }

        /// <summary>
        /// When already connected, returns true at once. On the first call it builds the namespace
        /// path (for example \\.\root\CIMV2 for the local machine), connects, creates the
        /// cryptography wrapper and binds m_ManagementClass to the provider class. A failed Connect
        /// records its message in m_stringWMIConnectErrorMessage and returns false; other
        /// exceptions are shown in a message box and also return false.
        /// </summary>
        public bool ConnectToSecRMMWMINamespace()
        {
            bool boolResult = false;

            if (!m_boolConnectedToWMI)
            {
                try
                {
                    m_ConnectionOptions = new ConnectionOptions();

                    string stringNameSpace = @"\\";

                    if (m_stringMachineName == string.Empty || m_stringMachineName == null)
                    {
                        stringNameSpace += ".";
                    }
                    else
                    {
                        stringNameSpace += m_stringMachineName;
                    }

                    stringNameSpace += @"\root\CIMV2";

                    // The loop makes a single connection attempt: it breaks after a success and
                    // also after a failure. A failed call leaves m_boolConnectedToWMI false, so
                    // the next call tries again.
                    while (!m_boolConnectedToWMI)
                    {                        
                        m_ManagementScope = new ManagementScope(stringNameSpace, m_ConnectionOptions);

                        try
                        {
                            m_ManagementScope.Connect();
                            m_boolConnectedToWMI = true;

                            m_CryptographyDllWrapper = new CryptographyDll.CryptographyDllWrapper();

                            break;
                        }
                        catch (Exception ee)
                        {
                            m_stringWMIConnectErrorMessage = ee.Message;                            
                        }
                        if (!m_boolConnectedToWMI)
                        {
                            break;
                        }
                    }

                    // The class object is built only after a successful Connect, so
                    // m_ManagementClass is non-null whenever this method returns true.
                    if (m_boolConnectedToWMI)
                    {
                        m_ManagementPath = new ManagementPath("secRMMSafeCopyWMIProvider");

                        m_ObjectGetOptions = new ObjectGetOptions();

                        m_ManagementClass = new ManagementClass(m_ManagementScope, m_ManagementPath, m_ObjectGetOptions);

                        boolResult = true;
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
            else
            {
                boolResult = true;
            }

            return boolResult;
        }

        /// <summary>
        /// Encrypts the outgoing request string with the cryptography wrapper. Returns null when
        /// the wrapper does not exist, which is the case before a successful connect.
        /// </summary>
        private string SetWMIInputParameterValue(string stringData_in)
        {
            string stringParameterToWMIMethod = null;

            if (m_CryptographyDllWrapper != null)
            {
                stringParameterToWMIMethod = m_CryptographyDllWrapper.Encrypt(stringData_in);
            }
            return stringParameterToWMIMethod;
        }

        /// <summary>
        /// Passes the provider's reply through unchanged; replies are not decrypted here.
        /// </summary>
        private string GetWMIOutputParameterValue(string stringData_in)
        {
            return stringData_in;
        }

        /// <summary>
        /// Numeric ids passed as uint32MessageId by WriteToSecRMMEventLog, ranging from 800 to 813.
        /// </summary>
        public enum SafeCopyMessageIds : int
        {
            SafeCopyStarted = 800,
            SafeCopyApprovalRequested = 801,
            SafeCopyApprovalApproved = 802,
            SafeCopyApprovalRejected = 803,
            SafeCopyApprovalCancelled = 804,
            SafeCopyCopy = 805,
            SafeCopyDelete = 806,
            SafeCopyNewFolder = 807,
            SafeCopyNetworkDriveMapped = 808,
            SafeCopyShutdown = 809,
            SafeCopyCopyCancelledByUser = 810,
            SafeCopyAuthorizationFailed = 811,
            SafeCopyAlreadyRunning = 812,
            SafeCopySecRMMNotInstalled = 813,
        }

        /// <summary>
        /// Clears the error output and delegates to PerformSecurityCheckUsingWMI, which sets both
        /// the result and the error itself.
        /// </summary>
        public bool PerformSecurityCheck(string stringSourceFile_in, string stringTargetFile_in, string stringDiskId_in, string stringDeviceId_in, string stringUserId_in, long longPid_in, out string stringError_out)
        {
            stringError_out = null;
            return PerformSecurityCheckUsingWMI(stringSourceFile_in, stringTargetFile_in, stringDiskId_in, stringDeviceId_in, stringUserId_in, longPid_in, out stringError_out);            
        }
                
        /// <summary>
        /// Asks the provider whether a copy may proceed and returns true only for the reply "1".
        /// Any other non-empty reply is passed back in stringError_out. An empty or null reply,
        /// including CallWMI giving up, returns false with a null error. If connecting fails, the
        /// stored connect error is returned instead.
        /// </summary>
        public bool PerformSecurityCheckUsingWMI(string stringSourceFile_in, string stringTargetFile_in, string stringDiskId_in, string stringDeviceId_in, string stringUserId_in, long longPid_in, out string stringError_out)
        {
            bool boolResult = false;
            stringError_out = null;

            if (ConnectToSecRMMWMINamespace())
            {
                string stringMethodName = "SafeCopy";

                ManagementBaseObject ManagementBaseObjectInParams = null;
                try
                {
                    //Get an input parameter
                    
                    string stringInParamValue = "SecurityCheck";
                    // Each null or empty field becomes a single space, so every field keeps its
                    // position. For example, source "a.txt", null target, disk "D1", device "V1",
                    // user "U1" and pid 42 give "SecurityCheck~a.txt~ ~D1~V1~U1~42".
                    stringInParamValue += "~";
                    stringInParamValue += !string.IsNullOrEmpty(stringSourceFile_in) ? stringSourceFile_in : " ";
                    stringInParamValue += "~";
                    stringInParamValue += !string.IsNullOrEmpty(stringTargetFile_in) ? stringTargetFile_in : " ";
                    stringInParamValue += "~";
                    stringInParamValue += !string.IsNullOrEmpty(stringDiskId_in) ? stringDiskId_in : " ";
                    stringInParamValue += "~";
                    stringInParamValue += !string.IsNullOrEmpty(stringDeviceId_in) ? stringDeviceId_in : " ";
                    stringInParamValue += "~";
                    stringInParamValue += !string.IsNullOrEmpty(stringUserId_in) ? stringUserId_in : " ";
                    stringInParamValue += "~";
                    stringInParamValue += longPid_in.ToString();

                    string stringDataEncrypted = SetWMIInputParameterValue(stringInParamValue);

                    // A fresh parameter block for SafeCopy is fetched on every call and disposed
                    // after CallWMI returns.
                    ManagementBaseObjectInParams = m_ManagementClass.GetMethodParameters(stringMethodName);
                    ManagementBaseObjectInParams.Properties["strData_in"].Value = stringDataEncrypted;
                }
                catch(Exception e)
                {
                    if (e.Message != null && e.Message.Length != 0)
                    {
                        MessageBox.Show(e.Message);
                    }
                }
                
                string stringReturnValue = CallWMI(ref ManagementBaseObjectInParams, stringMethodName, "PerformSecurityCheckUsingWMI");
                if (!string.IsNullOrEmpty(stringReturnValue))
                {
                    if (stringReturnValue == "1") //Success
                    {
                        boolResult = true;
                    }
                    else
                    {
                        stringError_out = stringReturnValue;
                    }
                }

                if (ManagementBaseObjectInParams != null)
                {
                    ManagementBaseObjectInParams.Dispose();
                }
            }
            else
            {
                stringError_out = m_stringWMIConnectErrorMessage;
            }

            return boolResult;
        }


        /// <summary>
        /// Requests the removable media device list for the current user as
        /// "GetRemovableMediaDevices~&lt;SID&gt;". If the SID lookup fails, GetCurrentUserSIDString
        /// yields "" and the request ends with a bare '~'. Returns the provider's reply, or null
        /// when not connected or when CallWMI gives up.
        /// </summary>
        public string GetRemovableMediaDevices()
        {
            string stringReturnValue = null;

            if (ConnectToSecRMMWMINamespace())
            {
                string stringMethodName = "SafeCopy";

                ManagementBaseObject ManagementBaseObjectInParams = null;
                try
                {
                    //Get an input parameter

                    string stringInParamValue = "GetRemovableMediaDevices";
                    stringInParamValue += "~";
                    stringInParamValue += GetCurrentUserSIDString();
                                        
                    string stringDataEncrypted = SetWMIInputParameterValue(stringInParamValue);

                    ManagementBaseObjectInParams = m_ManagementClass.GetMethodParameters(stringMethodName);
                    ManagementBaseObjectInParams.Properties["strData_in"].Value = stringDataEncrypted;
                }
                catch (Exception e)
                {
                    if (e.Message != null && e.Message.Length != 0)
                    {
                        MessageBox.Show(e.Message);
                    }
                }
                stringReturnValue = CallWMI(ref ManagementBaseObjectInParams, stringMethodName, "GetRemovableMediaDevices");
                // Disposed only when GetMethodParameters succeeded above.
                if (ManagementBaseObjectInParams != null)
                {
                    ManagementBaseObjectInParams.Dispose();
                }
            }

            return stringReturnValue;
        }


        /// <summary>
        /// Sends text to the provider's event log method tagged with SafeCopyMessageIds_in. The
        /// text holds the function name, the caller's message, the Windows user name, and the
        /// executable path with the process id, each part on its own line. Returns the provider's
        /// reply, or null when not connected or when CallWMI gives up.
        /// </summary>
        public string WriteToSecRMMEventLog(SafeCopyMessageIds SafeCopyMessageIds_in, string stringMessage_in)
        {
            string stringReturnValue = null;

            if (ConnectToSecRMMWMINamespace())
            {
                string stringMethodName = "SafeCopy";
                string stringFunctionName = "WriteToSecRMMEventLog";

                ManagementBaseObject ManagementBaseObjectInParams = null;
                try
                {
                    string stringMessageWithUserId = string.Format("{0}{1}{2}{3}User: {4}{5}Program: {6}, PID: {7}",
                        stringFunctionName, System.Environment.NewLine, stringMessage_in, Environment.NewLine, WindowsIdentity.GetCurrent().Name,
                        System.Environment.NewLine, System.Windows.Forms.Application.ExecutablePath, (Process.GetCurrentProcess().Id).ToString());

                    //Get an input parameter
                    string stringDataEncrypted = SetWMIInputParameterValue(stringMessageWithUserId);                    

                    ManagementBaseObjectInParams = m_ManagementClass.GetMethodParameters(stringMethodName);
                    ManagementBaseObjectInParams.Properties["uint32MessageId"].Value = SafeCopyMessageIds_in;
                    ManagementBaseObjectInParams.Properties["strData_in"].Value = stringDataEncrypted;
                }
                catch (Exception e)
                {
                    MessageBox.Show("Proxy Error 1" + e.Message);
                }

                stringReturnValue = CallWMI(ref ManagementBaseObjectInParams, stringMethodName, "WriteToSecRMMEventLog");
                if (ManagementBaseObjectInParams != null)
                {
                    ManagementBaseObjectInParams.Dispose();
                }
            }

            return stringReturnValue;
        }

        
        /// <summary>
        /// Asks permission to start by sending "GetApprovalToLaunchSafeCopy~user~exe path~pid~SID",
        /// where user is the current Windows account name. The reply is returned unchanged for the
        /// caller to interpret; it is null when not connected or when CallWMI gives up.
        /// </summary>
        public string GetApprovalToLaunchSafeCopy()
        {
            string stringReturnValue = null;

            if (ConnectToSecRMMWMINamespace())
            {
                string stringMethodName = "SafeCopy";

                ManagementBaseObject ManagementBaseObjectInParams = null;
                try
                {
                    string stringSeparator = "~";

                    string stringParameterToWMIMethod = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}", "GetApprovalToLaunchSafeCopy", stringSeparator,
                        WindowsIdentity.GetCurrent().Name, stringSeparator,
                        System.Windows.Forms.Application.ExecutablePath, stringSeparator,
                        (Process.GetCurrentProcess().Id).ToString(), stringSeparator, GetCurrentUserSIDString());


                    string stringDataEncrypted = SetWMIInputParameterValue(stringParameterToWMIMethod);

                    ManagementBaseObjectInParams = m_ManagementClass.GetMethodParameters(stringMethodName);
                    ManagementBaseObjectInParams.Properties["strData_in"].Value = stringDataEncrypted;
                }
                catch (Exception e)
                {
                    MessageBox.Show("Proxy Error 3" + e.Message);
                }

                stringReturnValue = CallWMI(ref ManagementBaseObjectInParams, stringMethodName, "GetApprovalToLaunchSafeCopy");
                if (ManagementBaseObjectInParams != null)
                {
                    ManagementBaseObjectInParams.Dispose();
                }
            }

            return stringReturnValue;
        }
        
        /// <summary>
        /// Sends the same fields as GetApprovalToLaunchSafeCopy under the verb
        /// GetApprovalToPerformCopy, then appends stringCopies_in.
        /// </summary>
        public string GetApprovalToPerformCopy(string stringCopies_in)
        {
            string stringReturnValue = null;

            if (ConnectToSecRMMWMINamespace())
            {
                string stringMethodName = "SafeCopy";

                ManagementBaseObject ManagementBaseObjectInParams = null;
                try
                {
                    string stringSeparator = "~";

                    // {9} follows the SID with no separator, so a '~' appears between them only if
                    // stringCopies_in begins with one.
                    string stringParameterToWMIMethod = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}", "GetApprovalToPerformCopy", stringSeparator, 
                        WindowsIdentity.GetCurrent().Name, stringSeparator,
                        System.Windows.Forms.Application.ExecutablePath, stringSeparator,
                        (Process.GetCurrentProcess().Id).ToString(), stringSeparator, GetCurrentUserSIDString(), stringCopies_in);

                    //Get an input parameter
                    string stringInParamValue = stringParameterToWMIMethod;
                    
                    string stringDataEncrypted = SetWMIInputParameterValue(stringInParamValue);

                    ManagementBaseObjectInParams = m_ManagementClass.GetMethodParameters(stringMethodName);
                    ManagementBaseObjectInParams.Properties["strData_in"].Value = stringDataEncrypted;
                }
                catch (Exception e)
                {
                    MessageBox.Show("Proxy Error 3" + e.Message);
                }

                stringReturnValue = CallWMI(ref ManagementBaseObjectInParams, stringMethodName, "GetApprovalToPerformCopy");
                if (ManagementBaseObjectInParams != null)
                {
                    ManagementBaseObjectInParams.Dispose();
                }
            }

            return stringReturnValue;
        }
        
        /// <summary>
        /// Sends stringDeviceTrackerData_in as the whole request with no verb added, so the caller
        /// supplies any verb and '~' separators. Returns the reply, or null when not connected or
        /// when CallWMI gives up.
        /// </summary>
        public string WriteDeviceTrackerFile(string stringDeviceTrackerData_in)
        {
            string stringReturnValue = null;

            if (ConnectToSecRMMWMINamespace())
            {
                string stringMethodName = "SafeCopy";

                ManagementBaseObject ManagementBaseObjectInParams = null;
                try
                {
                    //Get an input parameter
                    string stringInParamValue = stringDeviceTrackerData_in;

                    string stringDataEncrypted = SetWMIInputParameterValue(stringInParamValue);

                    ManagementBaseObjectInParams = m_ManagementClass.GetMethodParameters(stringMethodName);
                    ManagementBaseObjectInParams.Properties["strData_in"].Value = stringDataEncrypted;
                }
                catch (System.Exception e)
                {
                    MessageBox.Show("Proxy Error 5" + e.Message);
                }

                stringReturnValue = CallWMI(ref ManagementBaseObjectInParams, stringMethodName, "WriteDeviceTrackerFile");
                if (ManagementBaseObjectInParams != null)
                {
                    ManagementBaseObjectInParams.Dispose();
                }
            }

            return stringReturnValue;
        }

        /// <summary>
        /// The CD requests: "Verb~field~..." with the fields in the order of the parameters. Returns ""
        /// on success, else the provider's error (or why it could not be asked).
        /// </summary>
        private string CallCdRequest(string stringVerb_in, params object[] arrayOfFields_in)
        {
            // Starts as the last connect error, so a failed connect returns that message. When
            // that is null too, the final ?? returns "<verb>: not connected." instead.
            string stringReturnValue = m_stringWMIConnectErrorMessage;

            if (ConnectToSecRMMWMINamespace())
            {
                string stringMethodName = "SafeCopy";

                ManagementBaseObject ManagementBaseObjectInParams = null;
                try
                {
                    // string.Join renders each field with ToString, so int arguments appear as
                    // digits. For example, GetCdInfo("E:", "U1", "T", 1) sends
                    // "GetCdInfo~E:~U1~T~1" before encryption.
                    string stringDataEncrypted = SetWMIInputParameterValue(stringVerb_in + "~" + string.Join("~", arrayOfFields_in));

                    ManagementBaseObjectInParams = m_ManagementClass.GetMethodParameters(stringMethodName);
                    ManagementBaseObjectInParams.Properties["strData_in"].Value = stringDataEncrypted;
                }
                catch (Exception e)
                {
                    MessageBox.Show("Proxy Error 6" + e.Message);
                }

                // CallWMI returns null when every attempt fails, which becomes "<verb> failed.",
                // so a failed call is never mistaken for the "" success reply.
                stringReturnValue = CallWMI(ref ManagementBaseObjectInParams, stringMethodName, stringVerb_in) ?? (stringVerb_in + " failed.");
                if (ManagementBaseObjectInParams != null)
                {
                    ManagementBaseObjectInParams.Dispose();
                }
            }

            return stringReturnValue ?? (stringVerb_in + ": not connected.");
        }

        /// <summary>
        /// Each CD wrapper passes its arguments to CallCdRequest in declaration order, so
        /// reordering parameters changes the field order in the request.
        /// </summary>
        public string CreateCd(string stringCdDriveLetter_in, string stringPassword_in, string stringFolderWithFiles_in, string stringFinalizeCd_in,
            string stringOverwriteExistingOnCd_in, string stringUserId_in, string stringOutputErrorDebugFilesFolder_in, string stringLoggedOnUsersTempDirectory_in, int intDebug_in)
        {
            return CallCdRequest("CreateCd", stringCdDriveLetter_in, stringPassword_in, stringFolderWithFiles_in, stringFinalizeCd_in,
                stringOverwriteExistingOnCd_in, stringUserId_in, stringOutputErrorDebugFilesFolder_in, stringLoggedOnUsersTempDirectory_in, intDebug_in);
        }

        public string UnlockEncryptedCd(string stringPassword_in, string stringEncryptedDataFileCompletePath_in, string stringDriveLetter_in, string stringFolder_in,
            string stringUserId_in, string stringOutputErrorDebugFilesFolder_in, string stringLoggedOnUsersTempDirectory_in, int intDebug_in)
        {
            return CallCdRequest("UnlockEncryptedCd", stringPassword_in, stringEncryptedDataFileCompletePath_in, stringDriveLetter_in, stringFolder_in,
                stringUserId_in, stringOutputErrorDebugFilesFolder_in, stringLoggedOnUsersTempDirectory_in, intDebug_in);
        }

        /// <summary>
        /// The two int flags are sent as their decimal text, such as "0" or "1".
        /// </summary>
        public string UnmountCd(string stringCdDriveLetter_in, string stringMountOrAccessPoint_in, int intSaveMountOrAccessPointBackToCd_in, int intFinalizeCd_in,
            string stringUserId_in, string stringOutputErrorDebugFilesFolder_in, int intDebug_in)
        {
            return CallCdRequest("UnmountCd", stringCdDriveLetter_in, stringMountOrAccessPoint_in, intSaveMountOrAccessPointBackToCd_in, intFinalizeCd_in,
                stringUserId_in, stringOutputErrorDebugFilesFolder_in, intDebug_in);
        }

        public string GetCdInfo(string stringCdDriveLetter_in, string stringUserId_in, string stringOutputErrorDebugFilesFolder_in, int intDebug_in)
        {
            return CallCdRequest("GetCdInfo", stringCdDriveLetter_in, stringUserId_in, stringOutputErrorDebugFilesFolder_in, intDebug_in);
        }

        /// <summary>
        /// Invokes stringWMIMethodName_in on the provider class and returns its ReturnValue string.
        /// A failed invocation records its message, waits 2 seconds and tries again. intRetries
        /// starts at 5 and is tested before it is decremented, so the call runs at most 6 times
        /// with about 12 seconds of waiting. If every attempt fails, one message box starting with
        /// stringCallingMethodName_in lists the errors and null is returned.
        /// </summary>
        private string CallWMI(ref ManagementBaseObject ManagementBaseObjectInParams_in, string stringWMIMethodName_in, string stringCallingMethodName_in)
        {
            string stringReturnValue = null;
            
            bool boolSucceed = false;

            int intRetries = 5;
            List<string> stringErrorMessageList = new List<string>(intRetries);

            for(;;)
            {
                InvokeMethodOptions InvokeMethodOptions1 = new InvokeMethodOptions();
                ManagementBaseObject ManagementBaseObjectOutParams = null;
                
                try
                {
                    ManagementBaseObjectOutParams = m_ManagementClass.InvokeMethod(stringWMIMethodName_in, ManagementBaseObjectInParams_in, InvokeMethodOptions1);

                    //Get an output parameter
                    stringReturnValue = GetWMIOutputParameterValue((string)ManagementBaseObjectOutParams.Properties["ReturnValue"].Value);

                    boolSucceed = true;

                    ManagementBaseObjectOutParams.Dispose();
                }
                catch (System.Exception emethod)
                {
                    // Empty messages are skipped, so the combined text holds only messages that
                    // have content.
                    if (!string.IsNullOrEmpty(emethod.Message))
                    {
                        stringErrorMessageList.Add(emethod.Message);
                    }

                    if (ManagementBaseObjectOutParams != null)
                    {
                        ManagementBaseObjectOutParams.Dispose();
                    }

                    //Wait 2 seconds and retry
                    System.Threading.Thread.Sleep(2000);
                }

                if (boolSucceed)
                {
                    break;
                }

                if (intRetries-- <= 0)
                {
                    break;
                }
            }

            if (!boolSucceed)
            {
                string stringCombinedMessage = stringCallingMethodName_in;

                for (int i = 0; i < stringErrorMessageList.Count; i++)
                {
                    // An error is appended only if its text is not already in the combined
                    // message, so six identical failures produce one line.
                    if(stringCombinedMessage.IndexOf(stringErrorMessageList[i]) == -1)
                    {
                        stringCombinedMessage += "\n";
                        stringCombinedMessage += stringErrorMessageList[i];
                    }                    
                }

                System.Windows.Forms.MessageBox.Show(stringCombinedMessage, "secRMM DeviceTracker");
            }
            return stringReturnValue;
        }

        /// <summary>
        /// Translates the current Windows account name to its SID string. Any failure in the lookup
        /// returns "" instead of throwing.
        /// </summary>
        private string GetCurrentUserSIDString()
        {
            string stringResult = "";
            try
            {
                stringResult = new NTAccount(WindowsIdentity.GetCurrent().Name).Translate(typeof(SecurityIdentifier)).ToString();                
            }
            catch(Exception exception)
            {
            }
            return stringResult;
        }

    }
}
