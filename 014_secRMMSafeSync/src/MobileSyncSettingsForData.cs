/*
 * Shows a settings window for the data directory, recursion flag, file extension text and three
 * per-platform target directories, seeded from the constructor arguments. The text box and check
 * box handlers copy each edit into a private field. Only the data directory is checked: it is kept
 * only while it names an existing directory, and every other text is stored exactly as typed. OK
 * writes all six fields to the application settings, saves them and closes the dialog with a true
 * result. The read-only properties let callers read the final values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Forms;

namespace secRMMSafeSync
{
    /// <summary>
    /// Interaction logic for MobileSyncSettingsData.xaml
    /// </summary>
    public partial class MobileSyncSettingsForData : Window
    {
        // private variables:
        private string _stringDataDirectory;
        /// <summary>
        /// Mirrors the check box through the Checked and Unchecked handlers instead of reading
        /// IsChecked when OK is clicked.
        /// </summary>
        private bool _boolRecurseDirectory;
        /// <summary>
        /// Stored as raw text; this window does not parse or validate its format.
        /// </summary>
        private string _stringDataFileExtensions;
        /// <summary>
        /// The three target directory fields are free text; the window does not check that they
        /// exist.
        /// </summary>
        private string _stringDataTargetDirectoryAndroid;
        private string _stringDataTargetDirectoryApple;
        private string _stringDataTargetDirectoryWindows;

        // public retrieval variables:
        public string m_stringDataDirectory { get { return _stringDataDirectory; } private set { } }
        /// <summary>
        /// These getters expose the fields; each private setter is empty, so any assignment is
        /// discarded.
        /// </summary>
        public bool m_boolRecurseDirectory { get { return _boolRecurseDirectory; } private set { } }
        public string m_stringDataFileExtensions { get { return _stringDataFileExtensions; } private set { } }
        public string m_stringDataTargetDirectoryAndroid { get { return _stringDataTargetDirectoryAndroid; } private set { } }
        public string m_stringDataTargetDirectoryApple { get { return _stringDataTargetDirectoryApple; } private set { } }
        public string m_stringDataTargetDirectoryWindows { get { return _stringDataTargetDirectoryWindows; } private set { } }

        public MobileSyncSettingsForData(string stringDataDirectory_in, bool boolRecurseDataDirectory_in, string stringDataFileExtensions_in, string stringDataTargetDirectoryAndroid_in, string stringDataTargetDirectoryApple_in, string stringDataTargetDirectoryWindows_in)
        {
            InitializeComponent();

            // The passed data directory is kept without an existence check, so OK saves it
            // unchanged if the user never edits it.
            _stringDataDirectory = stringDataDirectory_in;
            textBoxDataDirectory.Text = _stringDataDirectory;
            _boolRecurseDirectory = boolRecurseDataDirectory_in;
            checkBoxRecurseDirectory.IsChecked = boolRecurseDataDirectory_in;
            _stringDataFileExtensions = stringDataFileExtensions_in;
            textBoxDataFileExtensions.Text = _stringDataFileExtensions;

            // Each target directory is copied into its field first, so the field holds the
            // argument even before any text change.
            _stringDataTargetDirectoryAndroid = stringDataTargetDirectoryAndroid_in;
            textBoxTargetDirectoryAndroid.Text = _stringDataTargetDirectoryAndroid;
            _stringDataTargetDirectoryApple = stringDataTargetDirectoryApple_in;
            textBoxTargetDirectoryApple.Text = _stringDataTargetDirectoryApple;
            _stringDataTargetDirectoryWindows = stringDataTargetDirectoryWindows_in;
            textBoxTargetDirectoryWindows.Text = _stringDataTargetDirectoryWindows;
        }

        private void buttonDirectoryOpenDialog_Click(object sender, RoutedEventArgs e)
        {
            // Configure folder browser dialog box
            FolderBrowserDialog folderBrowserDlg = new FolderBrowserDialog();
            folderBrowserDlg.RootFolder = Environment.SpecialFolder.MyComputer;
            folderBrowserDlg.SelectedPath = textBoxDataDirectory.Text;
            // Show open folder browser dialog box 
            folderBrowserDlg.ShowDialog();
            // ShowDialog's result is ignored; only a picked path that differs from the text box is
            // examined.
            if (textBoxDataDirectory.Text != folderBrowserDlg.SelectedPath)
            {
                if (Directory.Exists(folderBrowserDlg.SelectedPath))
                {
                    // Only the text box is set here; the field changes through the text-changed
                    // handler.
                    textBoxDataDirectory.Text = folderBrowserDlg.SelectedPath;
                }
                else
                {
                    // A differing path that does not exist is reported and leaves the text box
                    // untouched.
                    System.Windows.MessageBox.Show("Directory does not exist.\nData directory.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            return;
        }

        private void ButtonOkClick(object sender, RoutedEventArgs e)
        {
            // All six values come from the fields, so a data directory path that was typed but
            // does not exist is not saved; the last existing one is.
            Properties.Settings.Default.DataDirectory = _stringDataDirectory;
            Properties.Settings.Default.RecurseDataDirectory = _boolRecurseDirectory;
            Properties.Settings.Default.DataFileExtensions = _stringDataFileExtensions;

            Properties.Settings.Default.DataTargetDirectoryAndroid = _stringDataTargetDirectoryAndroid;
            Properties.Settings.Default.DataTargetDirectoryApple = _stringDataTargetDirectoryApple;
            Properties.Settings.Default.DataTargetDirectoryWindows = _stringDataTargetDirectoryWindows;

            Properties.Settings.Default.Save();

            // Closes the window with ShowDialog returning true; WPF accepts this only for a window
            // shown as a dialog.
            DialogResult = true;
        }

        private void textBoxDataDirectory_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Get control that changed
            var ctrl = sender as System.Windows.Controls.TextBox;
            // Check if directory exists:
            if (Directory.Exists(ctrl.Text))
            {
                // Typing C:\Da toward C:\Data leaves the previous existing directory in the field
                // until the full path exists.
                _stringDataDirectory = ctrl.Text;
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

        private void textBoxDataFileExtensions_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Get control that changed
            var ctrl = sender as System.Windows.Controls.TextBox;

            // Any text, including an empty string, replaces the stored extensions.
            _stringDataFileExtensions = ctrl.Text;
        }

        private void textBoxDataTargetDirectoryAndroid_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Get control that changed
            var ctrl = sender as System.Windows.Controls.TextBox;

            // Stored as typed, with no existence or format check, unlike the data directory.
            _stringDataTargetDirectoryAndroid = ctrl.Text;
        }

        private void textBoxDataTargetDirectoryApple_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Get control that changed
            var ctrl = sender as System.Windows.Controls.TextBox;

            // Stored as typed, with no check, so an empty box saves an empty target.
            _stringDataTargetDirectoryApple = ctrl.Text;
        }

        private void textBoxDataTargetDirectoryWindows_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Get control that changed
            var ctrl = sender as System.Windows.Controls.TextBox;

            // Stored as typed, with no check, so OK saves whatever text this box holds.
            _stringDataTargetDirectoryWindows = ctrl.Text;
        }
    }
}
