/*
 * Lists removable drives and portable devices in a drop-down list, and shows the decrypted
 * tracking record stored on the chosen device as property/value rows in the grid. On load and on
 * Refresh, LoadDeviceComboBox gets a semicolon-separated device list from a WMI proxy. It resolves
 * each entry first through Win32_LogicalDisk, and if that yields nothing, through the Win32ext_WPD
 * WMI class, then stores a DeviceItem that pairs a lookup key with display text. Track reads the
 * tracker file named by that key, either directly or through a temporary copy. It decrypts the
 * text and writes one grid row per line, using the line order defined by
 * m_stringDeviceTrackerDataName.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace DeviceTracker
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Row labels indexed by line number in the decrypted tracker data. Parsing starts at index
        /// 1, so "Verb" is never shown. "XML" marks the line that is expanded into one row per
        /// child element, so this order must match the line order of the data.
        /// </summary>
        private static string[] m_stringDeviceTrackerDataName =
        {
           "Verb", "Drive", "Description", "Serial Number", "User", "Computer", "Approver", "Approval", "Date/Time", "XML"
        };

        /// <summary>
        /// Combo box message sent through SendMessage with wParam 1, which opens the drop-down list
        /// of comboBoxDevice.
        /// </summary>
        const uint CB_SHOWDROPDOWN = 0x14F;

        /// <summary>
        /// Native SendMessage, used only to open the device drop-down list once a second device is
        /// listed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Name of the tracker file, looked for directly under the selected device key, e.g. "E:\"
        /// plus this name.
        /// </summary>
        private const string m_stringDeviceTrackerFileName = "secRMMDeviceTracker.bin";

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Used to build the caption of the message shown when no devices are found.
        /// </summary>
        public const string m_stringProductName = "secRMM";
        public const string m_stringProductName2 = "DeviceTracker";

        /// <summary>
        /// Created in Form1_Load; ProcessDeviceTrackerFileWPD builds its own separate instance for
        /// each copy.
        /// </summary>
        public secRMMSafeCopy.secRMMWPD m_secRMMWPD;

        private void Form1_Load(object sender, EventArgs e)
        {
            // Runs before the list is filled, so the portable-device helper exists before any
            // device lookup on load.
            m_secRMMWPD = new secRMMSafeCopy.secRMMWPD(this);

            LoadDeviceComboBox();
        }

        /// <summary>
        /// Fills comboBoxDevice without clearing it first. buttonRefresh_Click clears it, while the
        /// call from Form1_Load relies on the list starting empty.
        /// </summary>
        private void LoadDeviceComboBox()
        {
            secRMMSafeCopy.secRMMWMIProxy secRMMWMIProxy = new secRMMSafeCopy.secRMMWMIProxy(this);
            string stringRemovableMediaDevicesXml = secRMMWMIProxy.GetRemovableMediaDevices();
            // A null or empty reply skips all parsing, leaves the list empty and goes straight to
            // the "no devices" message.
            if ((stringRemovableMediaDevicesXml != null) && (stringRemovableMediaDevicesXml.Length != 0))
            {
                XmlDocument xmlDocument = new XmlDocument();
                try
                {
                    xmlDocument.LoadXml(stringRemovableMediaDevicesXml);
                }
                catch (XmlException e)
                {
                    // Parsing continues after the message; a document that failed to load yields
                    // no "Devices" elements, so nothing is added.
                    MessageBox.Show(e.Message);
                }
                XmlNodeList xmlNodeListRemovableMediaDevices = xmlDocument.GetElementsByTagName("Devices");
                for (int i = 0; i < xmlNodeListRemovableMediaDevices.Count; i++)
                {
                    // Each "Devices" element holds a semicolon-separated list of device entries as
                    // its inner text.
                    string stringRemovableMediaDevices = xmlNodeListRemovableMediaDevices[i].InnerXml.Trim();
                    // Loops until no "&amp;" is left, so entities escaped more than once are also
                    // undone. For example, "&amp;amp;" becomes "&amp;", then "&".
                    while (stringRemovableMediaDevices.IndexOf("&amp;") != -1)
                    {
                        stringRemovableMediaDevices = stringRemovableMediaDevices.Replace("&amp;", "&");
                    }

                    // Empty pieces, such as the one after a trailing ';', are skipped below.
                    string[] stringRemovableMediaDevicesArray = stringRemovableMediaDevices.Split(';');
                    foreach (string stringRemovableMediaDevice in stringRemovableMediaDevicesArray)
                    {
                        if (stringRemovableMediaDevice.Length == 0)
                        {
                            continue;
                        }

                        {
                            string stringVolumeSerialNumber = null;
                            // A non-empty description means the entry is a logical disk such as
                            // "E:". An empty one, returned for any entry that is not two
                            // characters long or that matches no disk, sends it to the
                            // portable-device lookup.
                            if (GetDeviceInfoLogicalDisk(stringRemovableMediaDevice, out stringVolumeSerialNumber).Length == 0)
                            {
                                string stringWPDParent = null;
                                string stringWPDObjectId = null;
                                bool boolIsWPD = false;
                                // Only the serial and parent outputs are used here; the
                                // description, object id and flag are ignored.
                                GetDeviceInfoWPD(stringRemovableMediaDevice, out stringVolumeSerialNumber, out stringWPDParent, out stringWPDObjectId, out boolIsWPD);
                                string stringDeviceName = "";
                                if (!string.IsNullOrEmpty(stringWPDParent))
                                {
                                    stringDeviceName += stringWPDParent;
                                    stringDeviceName += "\\";
                                }
                                string stringDiskName = null;
                                // The part before the first backslash is the disk name. An entry
                                // with no backslash gets no disk name and is not added to the
                                // list.
                                int i1 = stringRemovableMediaDevice.IndexOf('\\');
                                if (i1 != -1)
                                {
                                    stringDiskName = stringRemovableMediaDevice.Substring(0, i1);
                                }
                                if (stringDiskName != null)
                                {
                                    stringDeviceName += stringDiskName;
                                    // The key is fixed before the serial is appended, so Track
                                    // uses only "<parent>\<disk>". For example, parent "P", disk
                                    // "D" and serial "S" give key "P\D" and text "P\D S". With no
                                    // matching WMI row, the key is "D" and the text is "D "
                                    // because the serial is null.
                                    string stringDeviceKey = stringDeviceName;
                                    // The serial is shown only when it differs from the disk name,
                                    // so a disk named after its serial is not labelled twice.
                                    if (stringDiskName != stringVolumeSerialNumber)
                                    {
                                        stringDeviceName = stringDeviceName + " " + stringVolumeSerialNumber;
                                    }
                                    comboBoxDevice.Items.Add(new DeviceItem { Key = stringDeviceKey, Text = stringDeviceName });

                                }
                            }
                            else
                            {
                                // Logical disk: the key is the drive itself (e.g. "E:"), and the
                                // text adds its volume serial. For a disk reported without a
                                // serial, the text is "E: ".
                                comboBoxDevice.Items.Add(new DeviceItem { Key = stringRemovableMediaDevice, Text = stringRemovableMediaDevice + " " + stringVolumeSerialNumber });
                            }
                        }
                        // Checked after every added entry. The first item is selected
                        // automatically, and the list opens for the user once a second one
                        // appears; later items change neither.
                        if (comboBoxDevice.Items.Count == 1)
                        {
                            comboBoxDevice.SelectedIndex = 0;
                        }
                        else if (comboBoxDevice.Items.Count == 2)
                        {
                            SendMessage(comboBoxDevice.Handle, CB_SHOWDROPDOWN, (IntPtr)1, IntPtr.Zero);
                        }
                    }
                }
            }
            if (comboBoxDevice.Items.Count == 0)
            {
                MessageBox.Show("No removable media devices found." + "\n" + "Please insert a removable media device" + "\n" + "and then click the refresh button", m_stringProductName + " Device Tracker", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Returns the disk's Description and VolumeSerialNumber joined by a newline, or "*SECURITY
        /// DEVICE*" when WMI gives no serial. The result is empty, with a null serial, when the
        /// input is not two characters long or no disk matches. Every matching row appends to the
        /// result and overwrites the serial.
        /// </summary>
        private string GetDeviceInfoLogicalDisk(string stringRemovableMediaDevice_in, out string stringVolumeSerialNumber_out)
        {
            string stringDescription = "";
            stringVolumeSerialNumber_out = null;
            if (stringRemovableMediaDevice_in.Length == 2)
            {
                ManagementObjectSearcher managementObjectSearcher = null;
                try
                {
                    // Backslashes and single quotes are escaped so that the drive text fits inside
                    // the quoted WQL literal. If constructing the searcher throws, it stays null
                    // and the query is skipped.
                    managementObjectSearcher = new ManagementObjectSearcher("select * from Win32_LogicalDisk WHERE DeviceID = '" + stringRemovableMediaDevice_in.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
                }
                catch (Exception)
                {
                }
                if (managementObjectSearcher != null)
                {
                    foreach (ManagementObject managementObject in managementObjectSearcher.Get())
                    {
                        Object o = managementObject["Description"];
                        Object oVolumeSerialNumber = managementObject["VolumeSerialNumber"];

                        string stringDescriptionPreLabel = null;
                        string stringVolumeSerialNumberPreLabel = null;

                        if (oVolumeSerialNumber != null)
                        {
                            if (o != null)
                            {
                                stringDescriptionPreLabel = o.ToString();
                                stringDescription += stringDescriptionPreLabel + Environment.NewLine;
                            }
                            stringVolumeSerialNumberPreLabel = oVolumeSerialNumber.ToString();
                            stringVolumeSerialNumber_out = stringVolumeSerialNumberPreLabel;
                            stringDescription += stringVolumeSerialNumberPreLabel;
                        }
                        else
                        {
                            stringDescription += "*SECURITY DEVICE*";
                        }
                    }
                }
            }
            return (stringDescription);
        }

        /// <summary>
        /// Splits the entry at its first backslash: "X\Y" gives disk "X" and object id "\Y", with
        /// the backslash kept. It then looks for Win32ext_WPD rows whose strId equals the object
        /// id, ignoring case. A row matches on strDisk1Name first and strDisk2Name only if the
        /// first differs. Each match appends its description and overwrites the outputs, so the
        /// last match wins. With no match, the outputs stay null and false.
        /// </summary>
        public string GetDeviceInfoWPD(string stringRemovableMediaDevice_in, out string stringVolumeSerialNumber_out, out string stringWPDParent_out, out string stringWPDObjectId_out, out bool boolIsWPD_out)
        {
            string stringDescription = "";
            stringVolumeSerialNumber_out = null;
            stringWPDParent_out = null;
            stringWPDObjectId_out = null;
            boolIsWPD_out = false;
            string stringDiskName = null;
            string stringWPDObjectId = null;
            int i1 = stringRemovableMediaDevice_in.IndexOf('\\');
            if (i1 != -1)
            {
                stringDiskName = stringRemovableMediaDevice_in.Substring(0, i1);
                stringWPDObjectId = stringRemovableMediaDevice_in.Substring(i1);
            }
            if (stringDiskName != null)
            {
                ManagementObjectSearcher managementObjectSearcher2 = new ManagementObjectSearcher("select * from Win32ext_WPD");
                foreach (ManagementObject managementObject2 in managementObjectSearcher2.Get())
                {
                    string strId = managementObject2["strId"].ToString();
                    if (stringWPDObjectId.Equals(strId, StringComparison.CurrentCultureIgnoreCase))
                    {
                        {
                                Object oDisk1Name = managementObject2["strDisk1Name"];
                                string stringDiskName2 = null;
                                if (oDisk1Name != null)
                                {
                                    stringDiskName2 = oDisk1Name.ToString();
                                    if (stringDiskName == stringDiskName2)
                                    {
                                        stringDescription += GetDeviceInfoWPD2(managementObject2, stringRemovableMediaDevice_in, stringDiskName2, "1", out stringVolumeSerialNumber_out, out stringWPDParent_out, out stringWPDObjectId_out);
                                        boolIsWPD_out = true;
                                    }
                                    else
                                    {
                                        Object oDisk2Name = managementObject2["strDisk2Name"];
                                        if (oDisk2Name != null)
                                        {
                                            stringDiskName2 = oDisk2Name.ToString();
                                            if (stringDiskName == stringDiskName2)
                                            {
                                                stringDescription += GetDeviceInfoWPD2(managementObject2, stringRemovableMediaDevice_in, stringDiskName2, "2", out stringVolumeSerialNumber_out, out stringWPDParent_out, out stringWPDObjectId_out);
                                                boolIsWPD_out = true;
                                            }
                                        }
                                    }
                              }
                            }
                    }
                }
            }
            return(stringDescription);
        }

        /// <summary>
        /// Reads the fields of one disk slot by building property names from the index: "1" gives
        /// strDisk1Description, strDisk1SerialNumber and strDisk1ObjectId. The parent comes from
        /// the row-level strFriendlyName. The result is the description, a newline, and the serial
        /// if present; missing properties leave their outputs null.
        /// </summary>
        private string GetDeviceInfoWPD2(ManagementObject ManagementObject_in, string stringRemovableMediaDevice_in, string stringDiskName_in, string stringDiskIndex_in, out string stringVolumeSerialNumber_out, out string stringWPDParent_out, out string stringWPDObjectId_out)
        {
            string stringDescription = "";

            string stringDisk = "strDisk";
            string stringDescriptionPostfix = "Description";
            string stringFriendlyNamePostfix = "strFriendlyName";
            string stringSerialNumberPostfix = "SerialNumber";
            string stringObjectIdPostfix = "ObjectId";

            stringVolumeSerialNumber_out = null;
            stringWPDParent_out = null;
            stringWPDObjectId_out = null;

            string stringField = stringDisk + stringDiskIndex_in + stringDescriptionPostfix;
            Object oDescription = ManagementObject_in[stringField];
            string stringDescriptionPreLabel = null;
            if (oDescription != null)
            {
                stringDescriptionPreLabel = oDescription.ToString();
            }
            else
            {
                stringDescriptionPreLabel = "";
            }

            Object oWPDName = ManagementObject_in[stringFriendlyNamePostfix];
            string stringWPDName = null;
            if (oWPDName != null)
            {
                stringWPDName = oWPDName.ToString();
                stringWPDParent_out = stringWPDName;
            }
            else
            {
                stringWPDName = "";
            }

            {
                
                stringDescription += stringDescriptionPreLabel + Environment.NewLine;

                stringField = stringDisk + stringDiskIndex_in + stringSerialNumberPostfix;
                Object oSerialNumber = ManagementObject_in[stringField];
                string stringSerialNumberPreLabel = null;
                if (oSerialNumber != null)
                {
                    stringSerialNumberPreLabel = oSerialNumber.ToString();
                    stringVolumeSerialNumber_out = stringSerialNumberPreLabel;
                    stringDescription += stringSerialNumberPreLabel;
                }
                else
                {
                    stringSerialNumberPreLabel = "";
                }

                stringField = stringDisk + stringDiskIndex_in + stringObjectIdPostfix;
                Object oWPDObjectId = ManagementObject_in[stringField];
                string stringWPDObjectId = null;
                if (oWPDObjectId != null)
                {
                    stringWPDObjectId = oWPDObjectId.ToString();
                    stringWPDObjectId_out = stringWPDObjectId;
                }
            }

            return (stringDescription);
        }

        private void buttonRefresh_Click(object sender, EventArgs e)
        {
            // Clearing first is needed because LoadDeviceComboBox only adds, and because an empty
            // list after the reload triggers the "no devices" message.
            comboBoxDevice.Items.Clear();
            LoadDeviceComboBox();
        }

        private void buttonTrack_Click(object sender, EventArgs e)
        {
            if (comboBoxDevice.SelectedItem != null)
            {
                // The item's device key, e.g. "E:" for "E: 1A2B3C4D". Only a two-character key
                // ending in ':' is read as a drive path; everything else goes through the
                // portable-device copy.
                string stringDrive = ((DeviceItem)comboBoxDevice.SelectedItem).Key;
                // Any other key, such as "P\D", is treated as a path on a portable device.
                if ((stringDrive.Length == 2) && (stringDrive.EndsWith(":")))
                {
                    ProcessDeviceTrackerFileLogicalDisk(stringDrive);
                }
                else
                {
                    ProcessDeviceTrackerFileWPD(stringDrive);
                }
            }
        }

        private void ProcessDeviceTrackerFileLogicalDisk(string stringDrive_in)
        {
            string stringDeviceTrackerFileName = stringDrive_in + "\\" + m_stringDeviceTrackerFileName;
            ProcessDeviceTrackerFile(stringDeviceTrackerFileName);
        }

        private void ProcessDeviceTrackerFileWPD(string stringDrive_in)
        {
            string stringDeviceTrackerFileName = stringDrive_in + "\\" + m_stringDeviceTrackerFileName;
            // Tick count plus a new GUID gives a unique temporary name, so repeated Track clicks
            // do not reuse a file.
            string stringTempFileName = Path.Combine(Path.GetTempPath(), DateTime.Now.Ticks.ToString() + "_" + Guid.NewGuid().ToString() + ".tmp");
            secRMMSafeCopy.secRMMWPD secRMMWPD = new secRMMSafeCopy.secRMMWPD(this);
            if (secRMMWPD.CopyFileFromDevice(stringDeviceTrackerFileName, stringTempFileName))
            {
                ProcessDeviceTrackerFile(stringTempFileName);
            }
            // Runs whether or not the copy succeeded. File.Delete does not throw when the file is
            // absent, so a failed copy needs no separate path.
            File.Delete(stringTempFileName);
        }

        private void ProcessDeviceTrackerFile(string stringFileName_in)
        {
            if (File.Exists(stringFileName_in))
            {
                string stringEncryptedTrackerData = null;
                try
                {
                    // The file is read as UTF-16 text in one piece; the decrypted result is what
                    // gets split into lines.
                    using (StreamReader streamReader = new StreamReader(stringFileName_in, Encoding.Unicode))
                    {
                        stringEncryptedTrackerData = streamReader.ReadToEnd();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error reading secRMM Device Tracker file." + "\n" + ex.Message);
                }
                // Null only when reading failed, and that failure has already been reported.
                if (stringEncryptedTrackerData != null)
                {
                    ProcessDeviceTrackerData(stringEncryptedTrackerData);
                }
            }
            else
            {
                MessageBox.Show("No secRMM Device Tracker file found.");
            }
        }

        private void ProcessDeviceTrackerData(string stringEncryptedTrackerData_in)
        {
            string stringDeviceTrackerData = null;
            CryptographyDll.CryptographyDllWrapper CryptographyDllWrapper = new CryptographyDll.CryptographyDllWrapper();
            try
            {
                stringDeviceTrackerData = CryptographyDllWrapper.Decrypt(stringEncryptedTrackerData_in);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error reading secRMM Device Tracker file." + "\n" + ex.Message);
            }

            // A failed or empty decryption returns without calling ParseDeviceTrackerData, so the
            // grid keeps the rows of the previously tracked device.
            if ((stringDeviceTrackerData != null) && (stringDeviceTrackerData.Length != 0))
            {
                ParseDeviceTrackerData(stringDeviceTrackerData);
            }
        }

        private void ParseDeviceTrackerData(string stringData_in)
        {
            // The split uses the platform newline. For example, "v\r\nE:\r\n..." puts "E:" at
            // index 1, labelled "Drive".
            string[] stringDataArray = stringData_in.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            dataGridView1.Rows.Clear();
            // Stops at whichever is shorter, the lines or the labels. Short data shows only the
            // labels it reaches, and lines past the tenth are ignored.
            for (int i = 1; (i < stringDataArray.Length) && (i < m_stringDeviceTrackerDataName.Length); i++)
            {
                if (m_stringDeviceTrackerDataName[i] != "XML")
                {
                    AddRow(m_stringDeviceTrackerDataName[i], stringDataArray[i]);
                }
                else
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    try
                    {
                        xmlDocument.LoadXml(stringDataArray[i]);
                    }
                    catch (XmlException xe)
                    {
                        MessageBox.Show(xe.Message);
                    }
                    // Set when the XML line failed to load after the message above; that line then
                    // adds no rows.
                    if (xmlDocument.DocumentElement == null)
                    {
                        continue;
                    }
                    XmlNodeList xmlNodeListProperty = xmlDocument.DocumentElement.ChildNodes;
                    for (int j = 0; j < xmlNodeListProperty.Count; j++)
                    {
                        // Each child element of the root becomes one row, with its tag name as the
                        // property and its inner text as the value.
                        AddRow(xmlNodeListProperty[j].Name, xmlNodeListProperty[j].InnerText);
                    }
                }
            }
        }

        /// <summary>
        /// A device list entry: the text shown and the device it names ("E:" or "&lt;device&gt;\&lt;disk&gt;").
        /// </summary>
        private class DeviceItem
        {
            /// <summary>
            /// Read by buttonTrack_Click to choose and build the tracker file path; it is never
            /// shown to the user.
            /// </summary>
            public string Key;
            public string Text;
            /// <summary>
            /// The combo box displays items through ToString, so this is the text the user sees.
            /// </summary>
            public override string ToString() { return Text; }
        }

        private void AddRow(string stringProperty_in, string stringValue_in)
        {
            DataGridViewRow dataGridViewRow1 = new DataGridViewRow();
            // The row is added before its cells are replaced. The indexers use the column Names
            // "Column1" and "Column2" set in the designer, so renaming those columns breaks this
            // method.
            dataGridView1.Rows.Add(dataGridViewRow1);

            dataGridViewRow1.ReadOnly = true;

            DataGridViewCell dataGridViewCell1 = new DataGridViewTextBoxCell();
            dataGridViewCell1.Value = stringProperty_in;
            dataGridViewRow1.Cells["Column1"] = dataGridViewCell1;
            DataGridViewCell dataGridViewCell2 = new DataGridViewTextBoxCell();
            dataGridViewCell2.Value = stringValue_in;
            dataGridViewRow1.Cells["Column2"] = dataGridViewCell2;
        }

    }
}
