using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.ManagementConsole;

namespace Privoria.ManagementConsole.SecRMM
{
    /// <summary>
    /// The snap-in's root node. It loads the GPO settings and the license, lists the settings in its result view,
    /// and offers the actions the license allows: edit a setting, toggle freeware mode, send an SNMP test trap.
    /// </summary>
    public class SecRMMScopeNode : ScopeNode
    {
        private SecRMMPropertiesBaseDataSource m_SecRMMDataSource;
        private SecRMMLicenseInformation m_SecRMMLicenseInformation;
        private Microsoft.ManagementConsole.Action m_ActionToggleFreeware;
        private Microsoft.ManagementConsole.Action m_ActionTestSNMPTrap;

        internal SecRMMPropertiesBaseDataSource SecRMMDataSource { get { return m_SecRMMDataSource; } }

        /// <summary>
        /// Raised when the node's own actions changed the settings, so the list view shows them again.
        /// </summary>
        internal event System.Action SettingsChanged;

        /// <summary>
        /// Returns whether the console user may manage the settings: only an administrator may.
        /// </summary>
        public bool InitializeSecRMM(SnapIn snapIn_in)
        {
            m_SecRMMDataSource = new SecRMMGPO();
            // The side must be known before the settings are read, because the XPath is built from it.
            SecRMMPropertiesBaseDataSource.enumComputerOrUser enumSide = m_SecRMMDataSource.UserOrComputerSecuritySetting;
            m_SecRMMDataSource.GetSecRMMProperties();

            m_SecRMMLicenseInformation = new SecRMMLicenseInformation();
            m_SecRMMLicenseInformation.GetSecRMMLicenseInformation();
            ProcessLicenseType();
            if (m_SecRMMLicenseInformation.ShowFreewareWarningDialog())
            {
                MessageBox.Show("secRMM is licensed as freeware from " +
                    m_SecRMMLicenseInformation._SecRMMLicenseTypeFreeware.LicenseTypeFreewareVendorName +
                    ".\nSome settings and actions are not available in Freeware Mode.", "secRMM");
            }

            MmcListViewDescription objListViewDescription = new MmcListViewDescription();
            objListViewDescription.DisplayName = "secRMM Settings";
            objListViewDescription.ViewType = typeof(SecRMMSettingsListView);
            objListViewDescription.Options = MmcListViewOptions.SingleSelect;
            ViewDescriptions.Add(objListViewDescription);

            m_ActionToggleFreeware = new Microsoft.ManagementConsole.Action("Toggle Freeware Mode", "Switch between freeware and trial mode", -1, "ToggleFreeware");
            m_ActionTestSNMPTrap = new Microsoft.ManagementConsole.Action("Send SNMP Test Trap", "Send a test SNMP trap", -1, "TestSNMPTrap");
            ActionsPaneItems.Add(m_ActionToggleFreeware);
            ActionsPaneItems.Add(m_ActionTestSNMPTrap);
            EnableActions();

            WindowsPrincipal objPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return objPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private void ProcessLicenseType()
        {
            m_SecRMMLicenseInformation._SecRMMLicenseTypeFreeware.ProcessLicenseTypeFreeware(m_SecRMMDataSource.GetLicenseTypeProperty());
        }

        /// <summary>
        /// The toggle stays enabled: it is the way out of freeware mode.
        /// </summary>
        private void EnableActions()
        {
            m_ActionTestSNMPTrap.Enabled = m_SecRMMLicenseInformation.EnableAllSecRMMMMCActionsBasedOnLicense();
        }

        internal bool PropertiesEnabled
        {
            get { return m_SecRMMLicenseInformation.EnableAllSecRMMMMCPropertiesBasedOnLicense(); }
        }

        protected override void OnAction(Microsoft.ManagementConsole.Action action, AsyncStatus status)
        {
            switch ((string)action.Tag)
            {
                case "ToggleFreeware":
                    m_SecRMMDataSource.ToggleLicenseTypeFreeware();
                    ProcessLicenseType();
                    EnableActions();
                    SettingsChanged?.Invoke();
                    break;
                case "TestSNMPTrap":
                    m_SecRMMDataSource.TestSNMPTrap("secRMM SNMP test trap");
                    break;
            }
        }

        /// <summary>
        /// Asks for a new value of one setting and stores it. AllowedUsers (and the Configuration user) are picked
        /// through the user picker; other settings are typed in.
        /// </summary>
        internal void EditSecRMMProperty(string stringPropertyName_in)
        {
            string stringValue = null;
            SecRMMGetUserData._enumPurpose enumPurpose;
            if (Enum.TryParse(stringPropertyName_in, out enumPurpose))
            {
                SecRMMGetUserData objGetUserData = new SecRMMGetUserData(enumPurpose);
                stringValue = objGetUserData.buttonDialogHelper_Click_AllowedUsers(enumPurpose == SecRMMGetUserData._enumPurpose.Configuration);
                if (objGetUserData.boolUserPressedCancelButton)
                {
                    stringValue = null;
                }
            }
            else
            {
                stringValue = PromptForValue(stringPropertyName_in, m_SecRMMDataSource.OrderedDictionaryOfProperties[stringPropertyName_in]);
            }
            if (stringValue != null)
            {
                m_SecRMMDataSource.SetSecRMMProperty(stringPropertyName_in, stringValue);
                m_SecRMMDataSource.GetSecRMMProperties();
            }
        }

        private static string PromptForValue(string stringName_in, string stringValue_in)
        {
            using (Form form = new Form())
            {
                TextBox textBox = new TextBox { Text = stringValue_in, Dock = DockStyle.Top };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                form.Text = stringName_in;
                form.Controls.AddRange(new Control[] { textBox, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK ? textBox.Text : null;
            }
        }
    }

    /// <summary>
    /// The root node's result view: one row per setting (name, value), with the edit action on the selected row.
    /// </summary>
    public class SecRMMSettingsListView : MmcListView
    {
        private SecRMMScopeNode SecRMMNode { get { return (SecRMMScopeNode)ScopeNode; } }

        protected override void OnInitialize(AsyncStatus status)
        {
            Columns[0].Title = "Setting";
            Columns.Add(new MmcListViewColumn("Value", 300));
            SecRMMNode.SettingsChanged += Refresh;
            Refresh();
        }

        private void Refresh()
        {
            ResultNodes.Clear();
            foreach (KeyValuePair<string, string> objProperty in SecRMMNode.SecRMMDataSource.OrderedDictionaryOfProperties)
            {
                ResultNode objResultNode = new ResultNode();
                objResultNode.DisplayName = objProperty.Key;
                objResultNode.SubItemDisplayNames.Add(objProperty.Value);
                ResultNodes.Add(objResultNode);
            }
        }

        protected override void OnSelectionChanged(SyncStatus status)
        {
            if (SelectedNodes.Count == 0)
            {
                SelectionData.Clear();
            }
            else
            {
                SelectionData.Update(SelectedNodes[0], false, null, null);
                SelectionData.ActionsPaneItems.Clear();
                Microsoft.ManagementConsole.Action objActionEdit = new Microsoft.ManagementConsole.Action("Edit", "Change this setting", -1, "Edit");
                objActionEdit.Enabled = SecRMMNode.PropertiesEnabled;
                SelectionData.ActionsPaneItems.Add(objActionEdit);
            }
        }

        protected override void OnSelectionAction(Microsoft.ManagementConsole.Action action, AsyncStatus status)
        {
            SecRMMNode.EditSecRMMProperty(SelectedNodes[0].DisplayName);
            Refresh();
        }
    }
}
