/*
 * Wraps the Win32ext_WPD WMI class to work with portable devices: listing a device path's folders
 * and files, reading a property, and copying a file to a local path. Paths arrive as
 * "deviceId\storage path", and GetDeviceIdAndStoragePath splits them into the two values the
 * provider methods take. ConnectToWMINamespace connects once and keeps the scope and class object
 * in fields that each provider call reuses; replies come back as strings in ReturnValue. Device
 * manufacturers are looked up with a WQL query and cached per device id.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace secRMMSafeCopy
{
    public class secRMMWPD
    {
        public enum enumWPDDeviceObjectType : int
        {
            BothFolderAndFile = 0,
            Folder = 1,
            File = 2,
        }

        /// <summary>
        /// Becomes true after the first successful Connect and stays true, so ConnectToWMINamespace
        /// skips reconnecting on later calls.
        /// </summary>
        private bool m_boolConnectedToWMI;
        private ConnectionOptions m_ConnectionOptions;
        private ManagementScope m_ManagementScope;
        private ManagementPath m_ManagementPath;
        private ObjectGetOptions m_ObjectGetOptions;
        private ManagementClass m_ManagementClass;

        private string m_stringMachineName;
        private string m_stringWMIConnectErrorMessage;

        private DeviceTracker.Form1 m_Form1;

        public const short FILE_ATTRIBUTE_NORMAL = 0x80;
        public const short INVALID_HANDLE_VALUE = -1;
        public const uint GENERIC_READ = 0x80000000;

        public const uint OPEN_EXISTING = 3;
        public const uint FILE_SHARE_READ = 0x00000001;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string lpFileName,
           [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
           [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode,
           IntPtr lpSecurityAttributes,
           [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
           [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes,
           IntPtr hTemplateFile);
        
        public secRMMWPD(DeviceTracker.Form1 Form1_in)
        {
            m_Form1 = Form1_in;
        }

        /// <summary>
        /// Connects to root\CIMV2, using the local machine when m_stringMachineName is null or
        /// empty and that host otherwise, then binds m_ManagementClass to Win32ext_WPD. Returns
        /// true at once when already connected. The inner loop makes one attempt and breaks after
        /// either outcome. A failure stores its message in m_stringWMIConnectErrorMessage and
        /// returns false, so the next call tries again.
        /// </summary>
        public bool ConnectToWMINamespace()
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

                    while (!m_boolConnectedToWMI)
                    {
                        m_ManagementScope = new ManagementScope(stringNameSpace, m_ConnectionOptions);

                        try
                        {
                            m_ManagementScope.Connect();
                            m_boolConnectedToWMI = true;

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

                    if (m_boolConnectedToWMI)
                    {
                        m_ManagementPath = new ManagementPath("Win32ext_WPD");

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
        /// Splits on '\', takes the first token as the device id, and rejoins the rest with '\' as
        /// the storage path. For example, "DEV1\Internal\DCIM\a.jpg" gives "DEV1" and
        /// "Internal\DCIM\a.jpg". A path with no backslash yields one token and returns false with
        /// both outputs null. The path must not be null, since Split is called on it directly.
        /// </summary>
        public bool GetDeviceIdAndStoragePath(string stringWPDPath_in, out string stringDeviceId_out, out string stringStoragePath_out)
        {
            bool boolResult = false;

            stringDeviceId_out = null;
            stringStoragePath_out = null;

            string[] stringToken = stringWPDPath_in.Split('\\');
                                    
            if (stringToken.Length >= 2)
            {                
                string stringDeviceId = stringToken[0];
                string stringStoragePath = stringToken[1];

                for (int i = 2; i < stringToken.Length; i++)
                {
                    stringStoragePath += @"\";
                    stringStoragePath += stringToken[i];
                }

                stringDeviceId_out = stringDeviceId;
                stringStoragePath_out = stringStoragePath;

                boolResult = true;
            }
            
            return boolResult;
        }

        /// <summary>
        /// Caches manufacturers by device id. Entries are added only by
        /// GetDeviceManufacturerViaWMI, and only when the query returned a non-empty manufacturer
        /// string.
        /// </summary>
        Dictionary<string, DeviceTypes.enumSupportedDeviceManufacturers> m_DictionaryDeviceIdToManufacturer = new Dictionary<string, DeviceTypes.enumSupportedDeviceManufacturers>();

        /// <summary>
        /// Returns the cached manufacturer when present and otherwise queries WMI. A device whose
        /// query returns no manufacturer is not cached, so each call for it queries again, while an
        /// unrecognized manufacturer string is cached as UNKNOWN.
        /// </summary>
        DeviceTypes.enumSupportedDeviceManufacturers GetDeviceManufacturer(string stringDeviceId_in)
        {
            DeviceTypes.enumSupportedDeviceManufacturers enumResult = DeviceTypes.enumSupportedDeviceManufacturers.UNKNOWN;

            if (m_DictionaryDeviceIdToManufacturer.ContainsKey(stringDeviceId_in))
            {
                enumResult = m_DictionaryDeviceIdToManufacturer[stringDeviceId_in];
            }
            else
            {
                enumResult = GetDeviceManufacturerViaWMI(stringDeviceId_in);
            }
            return enumResult;
        }

        DeviceTypes.enumSupportedDeviceManufacturers GetDeviceManufacturerViaWMI(string stringDeviceId_in)
        {
            string stringManufacturer = null;            

            string stringColumn = "strManufacturer";

            // Escapes backslashes first, then single quotes, for the WQL string literal; this
            // order keeps the backslash added before a quote from being doubled again. For
            // example, a\b'c becomes a\\b\'c.
            string stringDeviceIdEscaped = (stringDeviceId_in ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            
            // The device id is matched against strFriendlyName, and only the first row's
            // strManufacturer is read.
            string stringSqlQueryString = "select " + stringColumn + " from win32ext_WPD where strFriendlyName='" + stringDeviceIdEscaped + "'";
            
            DeviceTypes.enumSupportedDeviceManufacturers enumResult = DeviceTypes.enumSupportedDeviceManufacturers.UNKNOWN;
            
            try
            {
                // Runs its own searcher instead of using m_ManagementClass, so it does not depend
                // on ConnectToWMINamespace. Any query error is swallowed and leaves the result
                // UNKNOWN.
                ManagementObjectSearcher ManagementObjectSearcher1 = new ManagementObjectSearcher(new WqlObjectQuery(stringSqlQueryString));
                foreach (ManagementObject ManagementObject1 in ManagementObjectSearcher1.Get())
                {
                    stringManufacturer = (ManagementObject1[stringColumn]).ToString();
                    break;
                }
            }
            catch (Exception e)
            {
                
            }

            if (!string.IsNullOrEmpty(stringManufacturer))
            {
                enumResult = DeviceTypes.GetDeviceTypeFromManufacturerString(stringManufacturer);

                // Add throws on an existing key. The shown caller reaches here only after
                // ContainsKey returned false for this id.
                m_DictionaryDeviceIdToManufacturer.Add(stringDeviceId_in, enumResult);
            }

            return enumResult;
        }

        /// <summary>
        /// Calls the provider's GetProperty with the device id, storage path and property name, and
        /// returns its ReturnValue string. Returns null when not connected or when InvokeMethod
        /// throws; errors are shown in message boxes.
        /// </summary>
        public string GetWPDProperty(string stringDeviceId_in, string stringStoragePath_in, string stringPropertyName_in)
        {
            string stringReturnValue = null;                        
            
            if (ConnectToWMINamespace())
            {
                string stringMethodName = "GetProperty";

                ManagementBaseObject ManagementBaseObjectInParams = null;
                try
                {
                    ManagementBaseObjectInParams = m_ManagementClass.GetMethodParameters(stringMethodName);
                    ManagementBaseObjectInParams.Properties["strObjectDeviceId"].Value = stringDeviceId_in;
                    ManagementBaseObjectInParams.Properties["strObjectStoragePath"].Value = stringStoragePath_in;
                    ManagementBaseObjectInParams.Properties["strPropertyName"].Value = stringPropertyName_in;
                }
                catch(Exception e)
                {
                    if (e.Message != null && e.Message.Length != 0)
                    {
                        MessageBox.Show(e.Message);
                    }
                }

                InvokeMethodOptions InvokeMethodOptions1 = new InvokeMethodOptions();
                ManagementBaseObject ManagementBaseObjectOutParams = null;
                try
                {
                    ManagementBaseObjectOutParams = m_ManagementClass.InvokeMethod(stringMethodName, ManagementBaseObjectInParams, InvokeMethodOptions1);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
                if(ManagementBaseObjectOutParams != null)
                {                    
                    //Get an output parameter
                    stringReturnValue = (string)ManagementBaseObjectOutParams.Properties["ReturnValue"].Value;
                }
            }

            return stringReturnValue;
        }
        
        /// <summary>
        /// Calls EnumerateDevicePath for the given path and content type and returns the
        /// '~'-separated reply as a sorted array. Returns null when not connected, when the call
        /// fails, or when the reply is empty, so callers cannot tell an empty reply from a failure.
        /// </summary>
        public string[] GetDeviceObjects(string stringDeviceId_in, string stringStoragePath_in, enumWPDDeviceObjectType uintContentType_in)
        {
            string[] stringObjects = null;

            if (ConnectToWMINamespace())
            {
                string stringMethodName = "EnumerateDevicePath";

                ManagementBaseObject ManagementBaseObjectInParams = null;                
                try
                {
                    ManagementBaseObjectInParams = m_ManagementClass.GetMethodParameters(stringMethodName);
                    ManagementBaseObjectInParams.Properties["strObjectDeviceId"].Value = stringDeviceId_in;
                    ManagementBaseObjectInParams.Properties["strObjectStoragePath"].Value = stringStoragePath_in;
                    // The enum goes in as the content type: 0 for both, 1 for folders, 2 for
                    // files.
                    ManagementBaseObjectInParams.Properties["uint32ContentType"].Value = uintContentType_in;
                    
                }
                catch(Exception e)
                {
                    if (e.Message != null && e.Message.Length != 0)
                    {
                        MessageBox.Show(e.Message);
                    }
                }

                InvokeMethodOptions InvokeMethodOptions1 = new InvokeMethodOptions();
                ManagementBaseObject ManagementBaseObjectOutParams = null;
                try
                {
                    ManagementBaseObjectOutParams = m_ManagementClass.InvokeMethod(stringMethodName, ManagementBaseObjectInParams, InvokeMethodOptions1);
                }
                catch (COMException CE)
                {
                    MessageBox.Show(CE.Message);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }

                if(ManagementBaseObjectOutParams != null)
                {
                    string stringSeparator = "~";

                    string stringReturnValue = (string)ManagementBaseObjectOutParams.Properties["ReturnValue"].Value;
                    if (!string.IsNullOrEmpty(stringReturnValue))
                    {
                        // Only the first character of stringSeparator is used as the split
                        // character.
                        stringObjects = stringReturnValue.Split(stringSeparator[0]);

                        // Array.Sort with no comparer uses the default culture-sensitive string
                        // comparison, so the order follows the current culture rather than
                        // character codes.
                        Array.Sort(stringObjects);
                    }
                }

            }            

            return stringObjects;
        }
        
        /// <summary>
        /// Splits stringWPDFileName_in into device id and storage path and asks the provider to
        /// copy that object to stringLocalTempFileName_in.
        /// </summary>
        public bool CopyFileFromDevice(string stringWPDFileName_in, string stringLocalTempFileName_in)
        {
            bool boolResult = false;
            
            string stringDeviceId = null;
            string stringStoragePath = null;

            // The path must contain a device id and storage path before any WMI call. Only a
            // reply of "1" sets the result.
            if (GetDeviceIdAndStoragePath(stringWPDFileName_in, out stringDeviceId, out stringStoragePath) && ConnectToWMINamespace())
            {
                string stringMethodName = "CopyFileFromDevice";

                ManagementBaseObject ManagementBaseObjectInParams = null;
                try
                {
                    ManagementBaseObjectInParams = m_ManagementClass.GetMethodParameters(stringMethodName);
                    ManagementBaseObjectInParams.Properties["strObjectDeviceId"].Value = stringDeviceId;
                    ManagementBaseObjectInParams.Properties["strObjectStoragePath"].Value = stringStoragePath;
                    ManagementBaseObjectInParams.Properties["strLocalFileName"].Value = stringLocalTempFileName_in;
                }
                catch(Exception e)
                {
                    if (e.Message != null && e.Message.Length != 0)
                    {
                        MessageBox.Show(e.Message);
                    }
                }

                InvokeMethodOptions InvokeMethodOptions1 = new InvokeMethodOptions();
                ManagementBaseObject ManagementBaseObjectOutParams = null;
                try
                {
                    ManagementBaseObjectOutParams = m_ManagementClass.InvokeMethod(stringMethodName, ManagementBaseObjectInParams, InvokeMethodOptions1);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
                
                if(ManagementBaseObjectOutParams != null)
                {
                    //Get an output parameter
                    string stringReturnValue = (string)ManagementBaseObjectOutParams.Properties["ReturnValue"].Value;

                    if (!string.IsNullOrEmpty(stringReturnValue))
                    {
                        if (stringReturnValue == "1")
                        {
                            boolResult = true;
                        }
                    }
                }
            }

            return boolResult;
        }

        /// <summary>
        /// Shows a COM error's message and source in an error-styled message box titled secRMM
        /// DeviceTracker.
        /// </summary>
        private void ShowCOMException(COMException CE_in)
        {
            MessageBox.Show(CE_in.Message + "\n\n" + CE_in.Source, "secRMM DeviceTracker", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }



    } //end class
}
