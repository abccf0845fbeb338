/*
 * Shows a settings window for the apps directory and whether to recurse into it, seeded from the
 * constructor arguments. The text box and check box handlers copy user edits into private fields;
 * the text box keeps its value only when it names an existing directory. OK writes those fields to
 * the application settings, saves them and closes the dialog with a true result. Callers can read
 * the final values through the read-only properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Forms;

namespace secRMMSafeSync
{
    /// <summary>
    /// Interaction logic for MobileSyncSettingsApps.xaml
    /// </summary>
    public partial class MobileSyncSettingsForApps : Window
    {
        // private variables:
        private string _stringAppsDirectory;
        /// <summary>
        /// Mirrors the check box state through its Checked and Unchecked handlers rather than
        /// reading IsChecked at OK time.
        /// </summary>
        private bool _boolRecurseDirectory;

        // public retrieval variables:
        public string m_stringAppsDirectory { get { return _stringAppsDirectory; } private set { } }
        /// <summary>
        /// The private setters are empty, so assignments are discarded and only the getters expose
        /// the stored fields.
        /// </summary>
        public bool m_boolRecurseDirectory { get { return _boolRecurseDirectory; } private set { } }

        public MobileSyncSettingsForApps(
            string stringAppsDirectory_in,
            bool boolRecurseAppsDirectory_in)
        {
            InitializeComponent();

            // The field takes the passed path as given, without an existence check, so OK saves it
            // unchanged if the user edits nothing.
            _stringAppsDirectory = stringAppsDirectory_in;
            textBoxAppsDirectory.Text = _stringAppsDirectory;
            _boolRecurseDirectory = boolRecurseAppsDirectory_in;
            checkBoxRecurseDirectory.IsChecked = boolRecurseAppsDirectory_in;
        }

        private void buttonDirectoryOpenDialog_Click(object sender, RoutedEventArgs e)
        {
            // Configure folder browser dialog box
            FolderBrowserDialog folderBrowserDlg = new FolderBrowserDialog();
            folderBrowserDlg.RootFolder = Environment.SpecialFolder.MyComputer;
            folderBrowserDlg.SelectedPath = textBoxAppsDirectory.Text;
            // Show open folder browser dialog box 
            folderBrowserDlg.ShowDialog();
            // ShowDialog's result is not checked; only a changed path that exists updates the text
            // box, and a nonexistent one shows an error instead.
            if (textBoxAppsDirectory.Text != folderBrowserDlg.SelectedPath)
            {
                if (Directory.Exists(folderBrowserDlg.SelectedPath))
                {
                    // The text box is updated here, not the field, which is set by the
                    // text-changed handler.
                    textBoxAppsDirectory.Text = folderBrowserDlg.SelectedPath;
                }
                else
                {
                    System.Windows.MessageBox.Show("Directory does not exist.\nApps directory.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            return;
        }

        private void ButtonOkClick(object sender, RoutedEventArgs e)
        {
            // Saves the fields, not the control contents, so a typed path that never existed is
            // not persisted.
            Properties.Settings.Default.AppsDirectory = _stringAppsDirectory;
            Properties.Settings.Default.RecurseAppsDirectory = _boolRecurseDirectory;

            Properties.Settings.Default.Save();

            // Setting DialogResult closes the window and makes ShowDialog return true; WPF only
            // allows this when the window was opened with ShowDialog.
            DialogResult = true;
        }

        private void textBoxAppsDirectory_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Get control that changed
            var ctrl = sender as System.Windows.Controls.TextBox;
            // Check if directory exists:
            if (Directory.Exists(ctrl.Text))
            {
                // A partly typed path such as C:\Da leaves the last existing directory in place
                // until the text names a real directory, such as C:\Data.
                _stringAppsDirectory = ctrl.Text;
            }
        }

        private void checkBoxRecurseDirectory_Checked(object sender, RoutedEventArgs e)
        {
            _boolRecurseDirectory = true;
        }

        private void checkBoxRecurseDirectory_Unchecked(object sender, RoutedEventArgs e)
        {
            _boolRecurseDirectory = false;
        }
    }
}
