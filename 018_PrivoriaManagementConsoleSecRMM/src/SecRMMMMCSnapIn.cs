using System.Net.Sockets;
using System.ComponentModel;
using System.DirectoryServices;
using System.Windows.Forms;
using System.Management;
using System.Security.Principal;

using Microsoft.ManagementConsole;


namespace Privoria.ManagementConsole.SecRMM
{
    // Although uninstall of this doesn't really matter.
    // I add this because it removes annoying error message....
    [RunInstaller(true)]
    public class InstallUtilSupport : Microsoft.ManagementConsole.SnapInInstaller
    {
        /// <summary>
        /// Left empty because the base installer does the registration work when InstallUtil runs
        /// it.
        /// </summary>
        public InstallUtilSupport()
        {
        }
    }

    /// <summary>
    /// The GUID is the snap-in's identity in its MMC registration. Changing it makes a different
    /// snap-in.
    /// </summary>
    [SnapInSettingsAttribute("{AC28EC4A-C3DB-4835-82AB-D8F5F0BF39FF}",
        DisplayName = "secRMM", Description = "Security Removable Media Manager")]
    public class StandaloneSnapIn : SnapIn
    {

        //The root node which will be shown in the console's scope pane.
        public SecRMMScopeNode  m_SecRMMScopeNode;


        public StandaloneSnapIn()
        {
            m_SecRMMScopeNode = new SecRMMScopeNode();
            // When initialisation fails, the root node is never set and the denial is shown on the
            // default desktop.
            if (m_SecRMMScopeNode.InitializeSecRMM(this))
            {
                base.RootNode = m_SecRMMScopeNode;

                //Set the text that appears for the root node in the console tree
                base.RootNode.DisplayName = "secRMM";
            }
            else
            {
                MessageBox.Show("Access Denied.", "secRMM", MessageBoxButtons.OK, MessageBoxIcon.Hand,
                            MessageBoxDefaultButton.Button1, 
                            MessageBoxOptions.DefaultDesktopOnly, false);
            }
        }

    }
}
