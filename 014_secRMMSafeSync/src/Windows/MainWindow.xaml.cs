using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;

namespace secRMMSafeSync
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: opens the settings dialogs, and syncs the apps of the
    /// apps directory with a Windows device through its portal.
    /// </summary>
    public partial class MainWindow : Window
    {
        public enum _enumDevicePlatform
        {
            android,
            apple,
            windows
        }

        // Only Windows devices are reached, through secRMMDevicePortal.
        public _enumDevicePlatform m_DevicePlatform = _enumDevicePlatform.windows;
        public string m_stringLocalHardDriveAppsDirectory;
        public bool m_boolRecurseAppsDirectory;
        public bool m_boolUserSelectedToInstallApps;
        public AutoResetEvent m_AutoResetEventUIWaitForBackgroundTaskGetUsersAppsSelections = new AutoResetEvent(false);
        public string m_stringSerialNumber;

        // The device portal on this machine, as installApp and uninstallApp use it.
        private const string m_stringDeviceHost = "127.0.0.1:10080";

        public MainWindow()
        {
            InitializeComponent();
        }

        private void buttonDataSettings_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings settings = Properties.Settings.Default;
            new MobileSyncSettingsForData(settings.DataDirectory, settings.RecurseDataDirectory, settings.DataFileExtensions,
                settings.DataTargetDirectoryAndroid, settings.DataTargetDirectoryApple, settings.DataTargetDirectoryWindows) { Owner = this }.ShowDialog();
        }

        private void buttonAppsSettings_Click(object sender, RoutedEventArgs e)
        {
            new MobileSyncSettingsForApps(Properties.Settings.Default.AppsDirectory, Properties.Settings.Default.RecurseAppsDirectory) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Lists the device's packages and the local package files, lets the user choose in the
        /// selector, and performs the choices in the background once the selector's OK releases it.
        /// </summary>
        private void buttonSyncApps_Click(object sender, RoutedEventArgs e)
        {
            m_stringLocalHardDriveAppsDirectory = Properties.Settings.Default.AppsDirectory;
            m_boolRecurseAppsDirectory = Properties.Settings.Default.RecurseAppsDirectory;
            if (!Directory.Exists(m_stringLocalHardDriveAppsDirectory))
            {
                MessageBox.Show("Directory does not exist.\nApps directory.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            secRMMDevicePortal.secRMMDevicePortalServer devicePortal = new secRMMDevicePortal.secRMMDevicePortalServer();
            devicePortal.IsSecurityPinRequired(m_stringDeviceHost);
            m_stringSerialNumber = m_stringDeviceHost;

            // Each line reads "package: <full name> - <name> <version>"; the selector matches the full name.
            List<String> listInstalledApps = new List<String>();
            foreach (String stringLine in devicePortal.GetInstalledApps().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                String stringPackage = stringLine.StartsWith("package: ") ? stringLine.Substring(9) : stringLine;
                int pos = stringPackage.IndexOf(" - ");
                listInstalledApps.Add(pos == -1 ? stringPackage : stringPackage.Substring(0, pos));
            }

            // Package files are named <name>_<version>[_<architecture>...].appx or .appxbundle.
            Dictionary<String, MobileAppsDataProvider> dictionaryLocalApps = new Dictionary<String, MobileAppsDataProvider>();
            foreach (String stringFile in Directory.GetFiles(m_stringLocalHardDriveAppsDirectory, "*.appx*",
                m_boolRecurseAppsDirectory ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                String[] stringArrayName = Path.GetFileNameWithoutExtension(stringFile).Split('_');
                dictionaryLocalApps[stringArrayName[0] + " - " + (stringArrayName.Length > 1 ? stringArrayName[1] : "")] = new MobileAppsDataProvider()
                {
                    App_Name = stringArrayName[0],
                    App_Binary_Directory = Path.GetDirectoryName(stringFile),
                    App_Binary = Path.GetFileName(stringFile)
                };
            }

            m_boolUserSelectedToInstallApps = false;
            System.Threading.Tasks.Task.Run(() =>
            {
                m_AutoResetEventUIWaitForBackgroundTaskGetUsersAppsSelections.WaitOne();
                if (!m_boolUserSelectedToInstallApps)
                    return;
                foreach (MobileAppsDataProvider app in dictionaryLocalApps.Values)
                {
                    String stringFile = Path.Combine(app.App_Binary_Directory, app.App_Binary);
                    // Full names are <name>_<version>_..., so the name and "_" select this app's packages.
                    if (app.Operation_to_Perform == enumOperationToPerform.reinstall || app.Operation_to_Perform == enumOperationToPerform.uninstall)
                        devicePortal.UninstallApp(app.App_NameURI + "_");
                    if (app.Operation_to_Perform == enumOperationToPerform.reinstall || app.Operation_to_Perform == enumOperationToPerform.install)
                        devicePortal.InstallApp(stringFile);
                }
            });

            new MobileSyncAppsSelector(this, listInstalledApps, dictionaryLocalApps).ShowModelessDialog();
            // Cancel closes the selector without releasing the background task: release it here.
            if (!m_boolUserSelectedToInstallApps)
                m_AutoResetEventUIWaitForBackgroundTaskGetUsersAppsSelections.Set();
        }
    }
}
