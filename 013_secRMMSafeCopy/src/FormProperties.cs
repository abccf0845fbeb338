/*
 * Shows a read-only Name/Value grid describing one tree node picked in the main form, with a label
 * above it holding the node's full path. The constructor builds that path through Form1 and then
 * fills the grid through PopulateGridView and GetProperties. GetProperties reads the node's tag
 * struct from Form1, adds a fixed set of flag and identifier rows, and may add a serial number or
 * app version taken from the node's tooltip. It then passes the table to
 * GetDeviceSpecificProperties. For device nodes of a supported manufacturer, that step fetches a
 * delimited property string through Form1's WPD object and parses it into more rows.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace secRMMSafeCopy
{
    public partial class FormProperties : Form
    {
        /// <summary>
        /// The node and the owning form are kept so that each call to GetProperties reads the
        /// node's tag and tooltip again.
        /// </summary>
        private TreeNode m_TreeNode;
        private Form1 m_Form1;

        public FormProperties(TreeNode TreeNode_in, Form1 Form1_in)
        {
            InitializeComponent();

            m_TreeNode = TreeNode_in;
            m_Form1 = Form1_in;

            // The path from Form1 may or may not already end with the node's own text, so the text
            // is appended only when it is missing; e.g. a path "E:\Docs" with node "a.txt" becomes
            // "E:\Docs\a.txt".
            this.label1.Text = m_Form1.GetCompletePathFromTreeNode(m_TreeNode);
            if (!this.label1.Text.EndsWith(m_TreeNode.Text)) // We will need to append it to the end of it.
            {
                // Any forward slash in the path marks it as a WPD path and selects '/' as the
                // joining separator, otherwise '\' is used.
                if (this.label1.Text.IndexOf("/") != -1)
                {   // We are WPD
                    this.label1.Text += "/";
                }
                else
                {   // Normal file treenode
                    this.label1.Text += "\\";
                }
                this.label1.Text += m_TreeNode.Text;
            }

            // This must run after label1 is set, because GetProperties splits label1.Text to
            // recognise app paths.
            this.PopulateGridView();
        }

        public void PopulateGridView()
        {
            // The whole table is rebuilt on each call, so calling this again refreshes the grid
            // from the node's current tag.
            dataGridView1.DataSource = GetProperties();
        }

        /// <summary>
        /// This gets the properties of the selected tree node.
        /// </summary>
        public DataTable GetProperties()
        {
            DataTable DataTable_tmp = new DataTable();
            // When the tag is null, the table keeps its two columns but gets no rows here, and the
            // device-specific step adds none either because it makes the same null check.
            structTreeNodeTag structTreeNodeTag_tmp = m_Form1.GetStructTreeNodeTag(m_TreeNode);

            DataColumn[] DataColumn_tmp = new DataColumn[1];
            DataColumn_tmp[0] = new DataColumn();
            DataColumn_tmp[0].DataType = System.Type.GetType("System.String");
            DataColumn_tmp[0].ColumnName = "Name";
            DataTable_tmp.Columns.Add(DataColumn_tmp[0]);
            // A column added only by name gets the default string type, so both columns hold
            // strings.
            DataTable_tmp.Columns.Add("Value".ToString());

            if (structTreeNodeTag_tmp != null)
            {
                DataRow DataRowTmp = DataTable_tmp.NewRow();
                DataRowTmp["Name"] = "IsDevice"; DataRowTmp["Value"] = structTreeNodeTag_tmp.m_boolIsDevice.ToString();
                DataTable_tmp.Rows.Add(DataRowTmp);

                DataRow DataRowTmp2 = DataTable_tmp.NewRow();
                DataRowTmp2["Name"] = "IsDisk"; DataRowTmp2["Value"] = structTreeNodeTag_tmp.m_boolIsDisk.ToString();
                DataTable_tmp.Rows.Add(DataRowTmp2);

                DataRow DataRowTmp3 = DataTable_tmp.NewRow();
                DataRowTmp3["Name"] = "IsFolder"; DataRowTmp3["Value"] = structTreeNodeTag_tmp.m_boolIsFolder.ToString();
                DataTable_tmp.Rows.Add(DataRowTmp3);

                DataRow DataRowTmp4 = DataTable_tmp.NewRow();
                DataRowTmp4["Name"] = "IsSymbolicLink"; DataRowTmp4["Value"] = structTreeNodeTag_tmp.m_boolIsSymbolicLink.ToString();
                DataTable_tmp.Rows.Add(DataRowTmp4);

                DataRow DataRowTmp5 = DataTable_tmp.NewRow();
                DataRowTmp5["Name"] = "IsWPD"; DataRowTmp5["Value"] = structTreeNodeTag_tmp.m_boolIsWPD.ToString();
                DataTable_tmp.Rows.Add(DataRowTmp5);

                DataRow DataRowTmp6 = DataTable_tmp.NewRow();
                DataRowTmp6["Name"] = "DeviceId"; DataRowTmp6["Value"] = structTreeNodeTag_tmp.m_stringDeviceId;
                DataTable_tmp.Rows.Add(DataRowTmp6);

                DataRow DataRowTmp7 = DataTable_tmp.NewRow();
                DataRowTmp7["Name"] = "DiskId"; DataRowTmp7["Value"] = structTreeNodeTag_tmp.m_stringDiskId;
                DataTable_tmp.Rows.Add(DataRowTmp7);

                DataRow DataRowTmp8 = DataTable_tmp.NewRow();
                DataRowTmp8["Name"] = "Manufacturer"; DataRowTmp8["Value"] = structTreeNodeTag_tmp.m_stringManufacturer;
                DataTable_tmp.Rows.Add(DataRowTmp8);

                DataRow DataRowTmp9 = DataTable_tmp.NewRow();
                DataRowTmp9["Name"] = "WPDObjectId"; DataRowTmp9["Value"] = structTreeNodeTag_tmp.m_stringWPDObjectId;
                DataTable_tmp.Rows.Add(DataRowTmp9);

                DataRow DataRowTmp10 = DataTable_tmp.NewRow();
                DataRowTmp10["Name"] = "WPDStorageObject"; DataRowTmp10["Value"] = structTreeNodeTag_tmp.m_stringWPDStorageObject;
                DataTable_tmp.Rows.Add(DataRowTmp10);

                // For device nodes the tooltip is read as the serial number, which is why rows
                // parsed from the device are renamed to SerialNumber2.
                if (structTreeNodeTag_tmp.m_boolIsDevice)
                {
                    System.Data.DataRow DataRowTmp11 = DataTable_tmp.NewRow();
                    DataRowTmp11["Name"] = "SerialNumber";
                    DataRowTmp11["Value"] = this.m_TreeNode.ToolTipText; // For devices, the serial number is held in the tooltip field.
                    DataTable_tmp.Rows.Add(DataRowTmp11);
                }
                else
                {   // Not a device. The only thing in the tooltip could be an app version for an app file.
                    // An app version row is added only when the tooltip has a newline and the WPD
                    // object id ends in ".app".
                    if ((m_TreeNode.ToolTipText != null) &&
                        (m_TreeNode.ToolTipText.IndexOf("\n") != -1) &&
                        (structTreeNodeTag_tmp.m_stringWPDObjectId.EndsWith(".app")))
                    {   // Verify it's an app object
                        // The path is split on both separators, and it must yield exactly four
                        // parts with "_Apps" third; e.g. "Phone/Storage/_Apps/Game.app" splits
                        // into Phone, Storage, _Apps and Game.app.
                        string[] stringArrayPath = this.label1.Text.Split(new char[] { '/', '\\' });
                        if ((stringArrayPath.Length == 4) && (stringArrayPath[2] == "_Apps"))
                        {   // Verify it's an app under _Apps
                            // The version is the text before the first newline in the tooltip.
                            string[] stringArraySplit = m_TreeNode.ToolTipText.Split(new char[] { '\n' }); // Here we hold the version.
                            if (stringArraySplit.Length > 1)
                            {   // The version is available, put it in here.
                                System.Data.DataRow DataRowTmp11 = DataTable_tmp.NewRow();
                                DataRowTmp11["Name"] = "App Version";
                                DataRowTmp11["Value"] = stringArraySplit[0];
                                DataTable_tmp.Rows.Add(DataRowTmp11);
                            }
                        }
                    }
                }
            }

            // Process data table for device specific properties
            GetDeviceSpecificProperties(ref DataTable_tmp);
            
            return DataTable_tmp;
        }

        /// <summary>
        /// Appends on the data table the device specific properties. If none, returns no change.
        /// </summary>
        /// <param name="DataTable_in">The table to change</param>
        /// <returns>The number of additional properties added</returns>
        private int GetDeviceSpecificProperties(ref DataTable DataTable_in)
        {
            // This holds the number of rows appended, and it stays zero for a null tag, for
            // non-device nodes and for manufacturers other than the two handled below.
            int intNumber = 0;
            structTreeNodeTag structTreeNodeTag_tmp = m_Form1.GetStructTreeNodeTag(m_TreeNode);
            if ((structTreeNodeTag_tmp != null) &&
                (structTreeNodeTag_tmp.m_boolIsDevice))
            {
                // The manufacturer is worked out from the tree node itself, and any value other
                // than BlackBerry or Apple falls to the default case, which leaves the table
                // unchanged.
                DeviceTypes.enumSupportedDeviceManufacturers enumSupportedDeviceManufacturers_tmp =
                    DeviceTypes.GetDeviceTypeFromTreeNode(m_TreeNode);
                switch (enumSupportedDeviceManufacturers_tmp)
                {
                    case DeviceTypes.enumSupportedDeviceManufacturers.BLACKBERRY:
                        {
                            intNumber = GetDeviceSpecificPropertiesBlackBerry(ref DataTable_in, structTreeNodeTag_tmp);
                            break;
                        }
                    case DeviceTypes.enumSupportedDeviceManufacturers.APPLE:
                        {
                            intNumber = GetDeviceSpecificPropertiesApple(ref DataTable_in, structTreeNodeTag_tmp);
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            return intNumber;
        }
        /// <summary>
        /// This queries all device properties for the node's disk id through Form1's WPD object and
        /// passes the returned string to the shared parser.
        /// </summary>
        private int GetDeviceSpecificPropertiesApple(ref DataTable DataTable_in, structTreeNodeTag structTreeNodeTag_in)
        {
            // Query all device properties (allproperties)
            string stringValues = this.m_Form1.m_secRMMWPD.GetWPDProperty(structTreeNodeTag_in.m_stringDiskId, "DEVICE", "ALLPROPERTIES");
            return ProcessDeviceSpecificProperties(ref DataTable_in, stringValues);
        }
        /// <summary>
        /// This makes the same query as the Apple case, so both manufacturers get identical
        /// parsing.
        /// </summary>
        private int GetDeviceSpecificPropertiesBlackBerry(ref DataTable DataTable_in, structTreeNodeTag structTreeNodeTag_in)
        {
            // Query all device properties (allproperties)
            string stringValues = this.m_Form1.m_secRMMWPD.GetWPDProperty(structTreeNodeTag_in.m_stringDiskId, "DEVICE", "ALLPROPERTIES");
            return ProcessDeviceSpecificProperties(ref DataTable_in, stringValues);
        }
        /// <summary>
        /// Parses "name^value" pairs separated by '~' and appends one row per pair. For example,
        /// "Model^X~SerialNumber^7~Bad" yields Model=X and SerialNumber2=7 and returns 2, while
        /// "Bad" is dropped because it has no '^'. Text after a second '^' in a pair is not used.
        /// </summary>
        private int ProcessDeviceSpecificProperties(ref DataTable DataTable_in, string stringValues_in)
        {
            int intNumber = 0;
            char charDelimeter = '~';
            string[] stringArrayValue = stringValues_in.Split(new char[] { charDelimeter });
            char charPropertySeperator = '^';
            foreach (string stringValuePair in stringArrayValue)
            {   // Each is a key/pair separated by
                // charPropertySeperator
                string[] stringValueArray = stringValuePair.Split(new char[] { charPropertySeperator });
                if (stringValueArray.Length > 1)
                {   // I.E. this is a valid key pair with a proper value
                    // The renamed key keeps the device-reported serial number apart from the
                    // SerialNumber row taken from the tooltip.
                    if (stringValueArray[0] == "SerialNumber")
                    {   // Rename it since this has to be specifically added.
                        stringValueArray[0] = "SerialNumber2";
                    }
                    DataRow DataRowTmp = DataTable_in.NewRow();
                    DataRowTmp["Name"] = stringValueArray[0];
                    DataRowTmp["Value"] = stringValueArray[1];
                    DataTable_in.Rows.Add(DataRowTmp);
                    intNumber++;
                }
            }
            // Returns how many rows this call appended to the table.
            return intNumber;
        }
    }
}
