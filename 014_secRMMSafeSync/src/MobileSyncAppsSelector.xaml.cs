/*
 * Shows a window where the user picks an install, reinstall, uninstall or no-action operation for
 * each app found in a local directory, beside the version already on the connected device. The
 * constructor turns the dictionary of local apps into rows of `_AppsCollection`. Each row is
 * parsed in one of two ways: one for Windows devices and one for the other platforms. Each row is
 * matched against the device's installed-app strings to fill in the device version. The grid and
 * combo boxes bind to this window through `DataContext`, and `buttonApply_Click` writes the chosen
 * operation into the rows. OK then signals the main window's background task through an
 * `AutoResetEvent`, while the script button writes the same choices out as a Windows batch file.
 * The owner window is disabled while this one is shown and re-enabled when it closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace secRMMSafeSync
{
    /// <summary>
    /// Interaction logic for MobileSyncAppsSelector.xaml
    /// </summary>
    public partial class MobileSyncAppsSelector : System.Windows.Window
    {
        /// <summary>
        /// Backing list of grid rows, filled once in the constructor with one entry per local app.
        /// `GetTotalActions`, `buttonApply_Click` and the script generator all read the operation
        /// stored on these rows.
        /// </summary>
        private ObservableCollection<MobileAppsDataProvider> _AppsCollection = new ObservableCollection<MobileAppsDataProvider>();
        /// <summary>
        /// Read-only property that exposes the row list for data binding. It returns the same
        /// instance every time, so there is no change notification for replacing the list.
        /// </summary>
        public ObservableCollection<MobileAppsDataProvider> m_AppsCollection
        {
            get { return _AppsCollection; }

        }
        /// <summary>
        /// Field instance that the constructor copies into `ViewModelEnum`. Until then the
        /// auto-property is null.
        /// </summary>
        private ViewModelAppOperationEnum viewModelEnum = new ViewModelAppOperationEnum();
        public ViewModelAppOperationEnum ViewModelEnum { get; set; }



        /// <summary>
        /// Choices for the per-row operation combo. Each pairs an `enumOperationToPerform` value
        /// with a resource display string. It is built in the constructor before `DataContext` is
        /// set, so bindings see it filled.
        /// </summary>
        public List<ComboBoxItemStringAppOperation> m_AppOperationsList { get; set; }
        // Summary:
        //     Result of the dialog: true when OK was pressed, false when cancelled.
        public Nullable<Boolean> ModalDialogResult;

        /// <summary>
        /// Native handle of the owner window. `ShowModelessDialog` disables it and `Window_Closing`
        /// re-enables it.
        /// </summary>
        private IntPtr ownerHandle;
        private IntPtr handle;
        private MainWindow m_MainWindow;

        // Summary:
        //     Initializes a new instance of the MobileSyncAppsSelector window.
        public MobileSyncAppsSelector(MainWindow MainWindow_in,
                                     List<String> ListInstalledApps_in,
                                     Dictionary<String, MobileAppsDataProvider> DictionaryAppsFromLocalHardDrive_in
                                     )
        {
            InitializeComponent();
            m_MainWindow = MainWindow_in;

            // Setting `Owner` before reading its handle lets `WindowInteropHelper` resolve the
            // owner's native window.
            this.Owner = MainWindow_in;
            ownerHandle = new System.Windows.Interop.WindowInteropHelper(this.Owner).Handle;
            handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            NativeMethods.EnableWindow(handle, true);
            NativeMethods.SetForegroundWindow(handle);
            // The closing handler must be attached here so that the owner window is re-enabled
            // however this window is closed.
            Closing += Window_Closing;

            this.ViewModelEnum = viewModelEnum;

            {
                // Builds the header label from the main window's directory setting. A "
                // (recursive)" suffix is added when subdirectories are searched too.
                String stringDirectory = "Directory: " + MainWindow_in.m_stringLocalHardDriveAppsDirectory;
                if (MainWindow_in.m_boolRecurseAppsDirectory)
                {
                    stringDirectory += " (recursive)";
                }

                labelDirectory.Content = stringDirectory;
            }

            // iterate through all apps
            foreach (KeyValuePair<string, MobileAppsDataProvider> kvp in DictionaryAppsFromLocalHardDrive_in)
            {
                // Each dictionary value is reused as the grid row. Fields parsed below are written
                // into that same object, not into a copy.
                MobileAppsDataProvider mobileAppsDataProviderTemp = kvp.Value;

                // break the dictionary key into app name and version
                String[] stringArrayTemp = kvp.Key.Split('-');

                // On non-Windows platforms the key is expected to be "name - version". For
                // example, "com.example.app - 1.2" splits on '-' into two tokens, giving a name of
                // "com.example.app" and a version of "1.2". A name that itself contains '-' yields
                // more than two tokens, and the name and version fields are then left as they
                // were.
                if(m_MainWindow.m_DevicePlatform != MainWindow._enumDevicePlatform.windows)
                {
                    // should be two tokens: file name and version
                    if (stringArrayTemp.Length == 2)
                    {
                        // `App_Name` and `App_NameURI` get the same trimmed token here. The
                        // Windows branch sets only `App_NameURI`.
                        mobileAppsDataProviderTemp.App_Name = stringArrayTemp[0].Trim();
                        mobileAppsDataProviderTemp.App_NameURI = stringArrayTemp[0].Trim();
                        mobileAppsDataProviderTemp.App_Version_Local = stringArrayTemp[1].Trim();
                    }
                }
                else
                {
                    int pos = kvp.Key.IndexOf(" - ");
                    if (pos != -1)
                    {
                        mobileAppsDataProviderTemp.App_NameURI = kvp.Key.Substring(0, pos);
                        mobileAppsDataProviderTemp.App_Version_Local = kvp.Key.Substring(pos + 3);
                    }
                }

                // compare local and device versions
                foreach (String stringAppInDevice in ListInstalledApps_in)
                {
                    // Each device entry is split on '-' for the non-Windows comparison. The
                    // Windows branch ignores this array and parses the raw string itself.
                    String[] stringArrayTemp2 = stringAppInDevice.Split('-');
                    if(this.m_MainWindow.m_DevicePlatform != MainWindow._enumDevicePlatform.windows)
                    {
                        // Device entries not in "name - version" form are skipped, so they never
                        // match any local app.
                        if (stringArrayTemp2.Length != 2)
                        {
                            continue;
                        }

                        String stringVersionTemp = stringArrayTemp2[1].Trim();

                        // Names are compared exactly after trimming, so the match is
                        // case-sensitive on these platforms.
                        if (mobileAppsDataProviderTemp.App_NameURI != stringArrayTemp2[0].Trim())
                        {
                            continue;
                        }
                        // The version token may carry one or two space-separated words. With two
                        // words the second is taken as the version. Any other count leaves the
                        // device version empty.
                        String[] stringVersionArray = stringVersionTemp.Split(' ');
                        String stringVersionDevice = null;
                        if (stringVersionArray.Length == 1)
                        {
                            stringVersionDevice = NormalizeVersion(stringVersionArray[0]);
                        }
                        else if (stringVersionArray.Length == 2)
                        {
                            stringVersionDevice = NormalizeVersion(stringVersionArray[1]);
                        }

                        // An empty string rather than null is stored when no version could be
                        // read, so the grid shows a blank cell.
                        mobileAppsDataProviderTemp.App_Version_On_Device = (stringVersionDevice == null)
                            ? ""
                            : stringVersionDevice;

                        // Stops at the first device entry whose name matches. Later duplicates are
                        // never looked at.
                        break;
                    }
                    else
                    {
                        // Windows entries are matched on a 36-character prefix. Empty or shorter
                        // strings are skipped first, because `Substring(0, 36)` would throw on
                        // them.
                        if(String.IsNullOrEmpty(stringAppInDevice) || String.IsNullOrEmpty(mobileAppsDataProviderTemp.App_NameURI))
                        {
                            continue;
                        }
                        if(stringAppInDevice.Length < 36 || mobileAppsDataProviderTemp.App_NameURI.Length < 36)
                        {
                            continue;
                        }
                        // use application name GUID via case-insensitive string comparison
                        if(string.Compare(stringAppInDevice.Substring(0, 36), mobileAppsDataProviderTemp.App_NameURI.Substring(0, 36), true) != 0)
                        {
                            continue;
                        }

                        String[] stringArrayTemp3 = stringAppInDevice.Split('_');
                        if(stringArrayTemp3.Length >= 2)
                        {
                            mobileAppsDataProviderTemp.App_Version_On_Device = stringArrayTemp3[1];
                        }
                    }


                }

                // Every row starts with no action, so nothing is counted by `GetTotalActions`
                // until the user applies an operation.
                mobileAppsDataProviderTemp.Operation_to_Perform = enumOperationToPerform.noAction;
                this._AppsCollection.Add(mobileAppsDataProviderTemp);
            }

            // The order of this list sets the order of choices in the operation combo. Each
            // display string comes from resources, while the enum value is what gets stored on a
            // row.
            m_AppOperationsList = new List<ComboBoxItemStringAppOperation>() {
                new ComboBoxItemStringAppOperation(){ValueEnumOperationToPerform = enumOperationToPerform.noAction, ValueString = secRMMSafeSync.Properties.Resources.AppOperationNoAction},
                new ComboBoxItemStringAppOperation(){ValueEnumOperationToPerform = enumOperationToPerform.install, ValueString = secRMMSafeSync.Properties.Resources.AppOperationInstall},
                new ComboBoxItemStringAppOperation(){ValueEnumOperationToPerform = enumOperationToPerform.reinstall, ValueString = secRMMSafeSync.Properties.Resources.AppOperationReinstall},
                new ComboBoxItemStringAppOperation(){ValueEnumOperationToPerform = enumOperationToPerform.uninstall, ValueString = secRMMSafeSync.Properties.Resources.AppOperationUninstall}
            };

            // Binding to the window itself lets XAML bindings reach `m_AppsCollection`,
            // `m_AppOperationsList` and `ViewModelEnum` by name.
            this.DataContext = this;
            // These three strings are compared by value in `buttonApply_Click`, so the resource
            // texts must stay distinct from one another.
            comboBoxWhichRecords.Items.Add(secRMMSafeSync.Properties.Resources.AppOperationApplyToNothing);
            comboBoxWhichRecords.Items.Add(secRMMSafeSync.Properties.Resources.AppOperationApplyToSelected);
            comboBoxWhichRecords.Items.Add(secRMMSafeSync.Properties.Resources.AppOperationApplyToAll);
            // Index 2 is the third item added, so "apply to all" is selected by default.
            comboBoxWhichRecords.SelectedIndex = 2;
        }

        private String NormalizeVersion(String stringVersion_in)
        {
            String stringRetValue = stringVersion_in;
            String[] stringArrayVersion = stringVersion_in.Split('.');
            switch(stringArrayVersion.Length)
            {
                case 3:
                    stringRetValue += ".0";
                    break;
                case 2:
                    stringRetValue += ".0.0";
                    break;
                case 1:
                    stringRetValue += ".0.0.0";
                    break;
                default:
                    break;

            }

            return(stringRetValue);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private enumOperationToPerform CompareVersions(
            String stringLocal_in,
            String stringDevice_in)
        {
            enumOperationToPerform enumOperationToPerformRetValue = enumOperationToPerform.install;
            if (stringLocal_in == stringDevice_in)
            {
                // no action, exact match
                enumOperationToPerformRetValue = enumOperationToPerform.noAction;
                return (enumOperationToPerformRetValue);
            }

            String[] arrayVersionLocal = stringLocal_in.Split('.');
            String[] arrayVersionDevice = stringDevice_in.Split('.');
            // Both arrays start as zeros, so versions with fewer than four parts compare as if
            // padded with zeros.
            int[] arrayIntVersionLocal = new int[4];
            int[] arrayIntVersionDevice = new int[4];

            for (int i = 0; i < 4; i++)
            {
                if (arrayVersionLocal.Length > i)
                {
                    // The result of `TryParse` is ignored. A part like "3b" fails to parse, and
                    // its slot is left at 0.
                    Int32.TryParse(arrayVersionLocal[i], out arrayIntVersionLocal[i]);
                }
                if (arrayVersionDevice.Length > i)
                {
                    Int32.TryParse(arrayVersionDevice[i], out arrayIntVersionDevice[i]);
                }
            }

            if (arrayIntVersionLocal[0] == arrayIntVersionDevice[0])
            {
                if (arrayIntVersionLocal[1] == arrayIntVersionDevice[1])
                {
                    if (arrayIntVersionLocal[2] == arrayIntVersionDevice[2])
                    {
                        if (arrayIntVersionLocal[3] == arrayIntVersionDevice[3])
                        {
                            enumOperationToPerformRetValue = enumOperationToPerform.noAction;
                        }
                        else if (arrayIntVersionLocal[3] < arrayIntVersionDevice[3])
                        {
                            enumOperationToPerformRetValue = enumOperationToPerform.noAction;
                        }
                        else
                        {
                            enumOperationToPerformRetValue = enumOperationToPerform.install;
                        }
                    }
                    else if (arrayIntVersionLocal[2] < arrayIntVersionDevice[2])
                    {
                        enumOperationToPerformRetValue = enumOperationToPerform.noAction;
                    }
                    else
                    {
                        enumOperationToPerformRetValue = enumOperationToPerform.install;
                    }
                }
                else if (arrayIntVersionLocal[1] < arrayIntVersionDevice[1])
                {
                    enumOperationToPerformRetValue = enumOperationToPerform.noAction;
                }
                else
                {
                    enumOperationToPerformRetValue = enumOperationToPerform.install;
                }
            }
            else if (arrayIntVersionLocal[0] < arrayIntVersionDevice[0])
            {
                enumOperationToPerformRetValue = enumOperationToPerform.noAction;
            }
            else
            {
                enumOperationToPerformRetValue = enumOperationToPerform.install;
            }

            return (enumOperationToPerformRetValue);
        }


        // Summary:
        //     Disables the owner window and shows this window, waiting until it is closed.
        //
        // Returns:
        //     A System.Nullable value of type System.Boolean that signifies how the window was
        //     closed by the user.
        public Nullable<Boolean> ShowModelessDialog()
        {
            // The owner is disabled before showing, so the main window cannot take input while
            // this window is open. `Window_Closing` reverses this.
            NativeMethods.EnableWindow(ownerHandle, false);

            new ShowAndWaitHelper(this).ShowAndWait();

            // Holds whatever the button handlers set before closing. It is null if neither ran.
            return ModalDialogResult;
        }


        /// <summary>
        /// The same button serves two stages. While it reads "OK" it commits the selections and
        /// turns into a "Close" button, and once it reads "Close" it closes the window.
        /// </summary>
        private void ButtonOkClick(object sender, RoutedEventArgs e)
        {
            ModalDialogResult = true;
            // The check compares the literal caption, so the text set below must stay exactly
            // "Close" for the second stage to be reached.
            if (ButtonOK.Content.ToString() == "OK") // check for Close
            {
                // check to see if user made any selections
                {
                    // Refuses to continue while every row is still "no action". The window stays
                    // in its first stage, so the user can fix the selection.
                    if (this.GetTotalActions() == 0)
                    {
                        System.Windows.MessageBox.Show("Please select an operation to perform.");
                        return;
                    }

                    // The flag is set before the event is signalled, so the background task reads
                    // the user's decision once it wakes.
                    m_MainWindow.m_boolUserSelectedToInstallApps = true;

                    ButtonOK.Content = "Close";
                    // Cancel is hidden once the selections are committed, because backing out is
                    // no longer offered after the background task has been released.
                    ButtonCancel.Visibility = Visibility.Hidden;
                    // Releases the main window's background task, which waits on this event for
                    // the user's app choices. Since it is an `AutoResetEvent`, one waiting thread
                    // is released.
                    m_MainWindow.m_AutoResetEventUIWaitForBackgroundTaskGetUsersAppsSelections.Set();

                    // show runtime status
                    foreach (DataGridColumn dataGridColumnTemp in this.dataGrid1.Columns)
                    {
                        if (dataGridColumnTemp.Header.ToString() == "Status (seconds)")
                        {
                            dataGridColumnTemp.DisplayIndex = 1;
                            break;
                        }
                    }
                }
            }
            else // "Close"
            {
                // In the "Close" stage, the cancel path is reused to close the window. This sets
                // `ModalDialogResult` to false even after the selections were committed.
                ButtonCancel_Click(sender, null);
            }
        }

        /// <summary>
        /// Counts rows whose operation is install, reinstall or uninstall. No action and any other
        /// enum value add nothing. For example, rows set to install, no action and uninstall give
        /// 2.
        /// </summary>
        private int GetTotalActions()
        {
            int intRetValue = 0;

            for (int i = 0; i < _AppsCollection.Count; i++)
            {
                switch (_AppsCollection[i].Operation_to_Perform)
                {
                    case enumOperationToPerform.noAction:
                        break;
                    case enumOperationToPerform.install:
                    case enumOperationToPerform.reinstall:
                    case enumOperationToPerform.uninstall:
                        intRetValue += 1;
                        break;
                    default:
                        break;

                }
            }
            return (intRetValue);
        }
            
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            ModalDialogResult = false;
            Close();
        }

        /// <summary>
        /// Unhooks itself first, so that even if `Closing` is raised again, the enable/disable
        /// calls run at most once. It then gives input back to the owner window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Closing -= Window_Closing;
            NativeMethods.EnableWindow(handle, false);
            NativeMethods.EnableWindow(ownerHandle, true);
        }

        /// <summary>
        /// Writes the operation chosen in the combo into either the selected grid rows or all rows,
        /// depending on the second combo. Any other choice, such as "apply to nothing", changes no
        /// row.
        /// </summary>
        private void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            // `SelectedValue` is cast straight to the enum. This relies on the combo's value path
            // pointing at `ValueEnumOperationToPerform`, and the unboxing throws if nothing is
            // selected.
            enumOperationToPerform enumOperationToPerformTemp = (enumOperationToPerform)(this.comboBoxOperation.SelectedValue);
            String stringRecords = (String)(this.comboBoxWhichRecords.SelectedValue);
            if (stringRecords == secRMMSafeSync.Properties.Resources.AppOperationApplyToSelected)
            {
                // Non-row items in the selection, such as a placeholder row, fail the `as` cast
                // and are skipped.
                foreach (object objTemp in this.dataGrid1.SelectedItems)
                {
                    MobileAppsDataProvider mobileAppsDataProviderTemp = objTemp as MobileAppsDataProvider;
                    if (mobileAppsDataProviderTemp != null)
                    {
                        if (mobileAppsDataProviderTemp.Operation_to_Perform != enumOperationToPerformTemp)
                        {
                            mobileAppsDataProviderTemp.Operation_to_Perform = enumOperationToPerformTemp;
                        }
                    }
                }
            }
            else if (stringRecords == secRMMSafeSync.Properties.Resources.AppOperationApplyToAll)
            {
                // This walks the grid's `ItemsSource`, which is the bound row collection, rather
                // than its view. Rows hidden by any filtering therefore still get updated.
                foreach (MobileAppsDataProvider mobileAppsDataProviderTemp in this.dataGrid1.ItemsSource)
                {
                    if (mobileAppsDataProviderTemp != null)
                    {
                        if (mobileAppsDataProviderTemp.Operation_to_Perform != enumOperationToPerformTemp)
                        {
                            mobileAppsDataProviderTemp.Operation_to_Perform = enumOperationToPerformTemp;
                        }
                    }
                }
            }

            // Redraws every row so the grid shows the operations written above. Without the
            // refresh, rows that don't raise change notification would keep showing the old value.
            this.dataGrid1.Items.Refresh();

        }

        /// <summary>
        /// Writes the current row choices as a Windows batch script instead of running them. The
        /// script finds the install directory from the registry and takes the device ID from its
        /// first argument, falling back to the serial number of the current device. It then calls
        /// the platform's install or uninstall helper for each chosen app, printing each step's
        /// duration and the total. Nothing is written if the save dialog is cancelled.
        /// </summary>
        private void buttonCreateScript_Click(object sender, RoutedEventArgs e)
        {
            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "CMD file (*.cmd)|*.cmd|Text file (*.txt)|*.txt"; // Filter files by extension
            // `DefaultExt` is added when the user types a name without an extension.
            dlg.DefaultExt = "CMD"; // Default file extension

                // Show save file dialog box
            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                StringBuilder stringBuilderOutputScript = new StringBuilder();
                // The first part of the script is its header and main flow. It prints environment
                // details, calls `:GetSecRMMDir`, picks the device ID, and either stops with a
                // message or calls `:SafeSync`. It then jumps to the `:EOF` label written as the
                // last line.
                stringBuilderOutputScript.AppendLine("@echo off");
                stringBuilderOutputScript.AppendLine("REM ***************************************************************************");
                stringBuilderOutputScript.AppendLine("REM");
                stringBuilderOutputScript.AppendLine("REM Module: secRMM SafeSync generated script");
                stringBuilderOutputScript.AppendLine("REM");
                // The timestamp is formatted with the current culture of the machine that
                // generates the script.
                stringBuilderOutputScript.AppendLine("REM Date/Time generated: " + DateTime.Now.ToString());
                stringBuilderOutputScript.AppendLine("REM");
                stringBuilderOutputScript.AppendLine("REM For Device Type: " + m_MainWindow.m_DevicePlatform.ToString());
                stringBuilderOutputScript.AppendLine("REM For specific Device: " + m_MainWindow.m_stringSerialNumber);
                stringBuilderOutputScript.AppendLine("REM");
                stringBuilderOutputScript.AppendLine("REM Usage: " + dlg.FileName + " [device serial number]");
                stringBuilderOutputScript.AppendLine("REM");
                stringBuilderOutputScript.AppendLine("REM ***************************************************************************");
                stringBuilderOutputScript.Append            (Environment.NewLine);
                stringBuilderOutputScript.AppendLine("SETLOCAL EnableDelayedExpansion");
                stringBuilderOutputScript.Append            (Environment.NewLine);
                stringBuilderOutputScript.AppendLine("echo Start date/time: %DATE% %TIME%");
                stringBuilderOutputScript.Append            (Environment.NewLine);
                // get Windows OS version
                stringBuilderOutputScript.AppendLine("call :GetOSVersion");
                stringBuilderOutputScript.AppendLine("echo Windows OS Version=%OSVersionMajor%");
                stringBuilderOutputScript.AppendLine("echo Computer Name=%COMPUTERNAME%");
                stringBuilderOutputScript.AppendLine("echo User Name=%USERDOMAIN%\\%USERNAME%");
                stringBuilderOutputScript.AppendLine("call :GetSecRMMDir");
                stringBuilderOutputScript.Append            (Environment.NewLine);
                // `%~1` strips quotes from the first argument. When no argument is passed, the
                // serial number known at generation time is used as `DeviceId`.
                stringBuilderOutputScript.AppendLine("IF \"%~1\" == \"\" (");
                stringBuilderOutputScript.AppendLine("   set DeviceId=" + m_MainWindow.m_stringSerialNumber);
                stringBuilderOutputScript.AppendLine(") ELSE (");
                stringBuilderOutputScript.AppendLine("   set DeviceId=%1");
                stringBuilderOutputScript.AppendLine(")");
                // `SECRMMDIRECTORY` is filled by `:GetSecRMMDir`. If the registry value was not
                // found, the variable is empty and the script stops with the "not installed"
                // message.
                stringBuilderOutputScript.AppendLine("IF NOT EXIST %SECRMMDIRECTORY% (");
                stringBuilderOutputScript.AppendLine("   cls & echo secRMM is not installed. & goto :EOF");
                stringBuilderOutputScript.AppendLine(") ELSE (");
                stringBuilderOutputScript.AppendLine("   call :SafeSync");
                stringBuilderOutputScript.AppendLine(")");
                stringBuilderOutputScript.Append(Environment.NewLine);
                stringBuilderOutputScript.AppendLine("goto :EOF");
                stringBuilderOutputScript.Append(Environment.NewLine);
                stringBuilderOutputScript.AppendLine("REM ***************************************************************************");
                // The `:SafeSync` subroutine holds one block per row. The `call`, `:label` and
                // `exit /b` lines let the main flow invoke subroutines that appear later in the
                // file.
                stringBuilderOutputScript.AppendLine(":SafeSync");

                String stringAppInstallScript = null;
                String stringAppUninstallScript = null;
                switch (this.m_MainWindow.m_DevicePlatform)
                {
                    case MainWindow._enumDevicePlatform.android:
                        // `%SECRMMDIRECTORY:"=%` removes every double quote from the directory
                        // value before the helper path is appended. The whole path is then quoted
                        // again, so a directory with spaces still works as one argument.
                        stringAppInstallScript = "\"%SECRMMDIRECTORY:\"=%AdminUtils\\AndroidUtils\\AppInstall.cmd\"";
                        stringAppUninstallScript = "\"%SECRMMDIRECTORY:\"=%AdminUtils\\AndroidUtils\\AppUninstall.cmd\"";
                        break;
                    case MainWindow._enumDevicePlatform.apple:
                        stringAppInstallScript = "\"%SECRMMDIRECTORY:\"=%AdminUtils\\AppleUtils\\AppInstall.cmd\"";
                        stringAppUninstallScript = "\"%SECRMMDIRECTORY:\"=%AdminUtils\\AppleUtils\\AppUninstall.cmd\"";
                        break;
                    case MainWindow._enumDevicePlatform.windows:
                        stringAppInstallScript = "\"%SECRMMDIRECTORY:\"=%AdminUtils\\WindowsUtils\\AppInstall.cmd\"";
                        stringAppUninstallScript = "\"%SECRMMDIRECTORY:\"=%AdminUtils\\WindowsUtils\\AppUninstall.cmd\"";
                        break;
                    default:
                        stringAppInstallScript = "\"%SECRMMDIRECTORY:\"=%AdminUtils\\???\\AppInstall.cmd\"";
                        stringAppUninstallScript = "\"%SECRMMDIRECTORY:\"=%AdminUtils\\???\\AppUninstall.cmd\"";
                        break;
                }

                // `:GetTime` returns its centisecond count through `exit /b`, so each `Call
                // :GetTime` is followed by reading `%errorlevel%` into a variable.
                stringBuilderOutputScript.AppendLine("Call :GetTime %TIME%");
                stringBuilderOutputScript.AppendLine("Set StartTimeTotal=%errorlevel%");
                int intCounter = 0;
                int intActions = 0;
                // Counts the rows that will do something, so each step can print "step k of N".
                // For example, three acting rows among five give N = 3.
                for (int nCount = 0; nCount < this.m_AppsCollection.Count; nCount++)
                {
                    if (this.m_AppsCollection[nCount].Operation_to_Perform != enumOperationToPerform.noAction)
                    {
                        intActions++;
                    }
                }
                for (int nCount = 0; nCount < this.m_AppsCollection.Count; nCount++)
                {
                    MobileAppsDataProvider mobileAppsDataProviderTemp = this.m_AppsCollection[nCount];
                    if (mobileAppsDataProviderTemp.Operation_to_Perform != enumOperationToPerform.noAction)
                    {
                        stringBuilderOutputScript.AppendLine("Call :GetTime %TIME%");
                        // Timing variables are indexed by the row's position in the collection,
                        // not by the step counter. For example, the second acting row at index 4
                        // gets `StartTime[4]`, which keeps every variable name unique.
                        stringBuilderOutputScript.AppendLine("Set StartTime[" + nCount.ToString() + "]=%errorlevel%");
                        intCounter++;
                    }
                    switch (mobileAppsDataProviderTemp.Operation_to_Perform)
                    {
                        case enumOperationToPerform.noAction:
                            // Rows with no action are kept in the script as REM lines with the
                            // same arguments, so the file still lists them for editing by hand.
                            stringBuilderOutputScript.AppendLine("REM NOACTION " + 
                                    mobileAppsDataProviderTemp.App_Name + " " +
                                    mobileAppsDataProviderTemp.App_NameURI + " \"" +
                                    mobileAppsDataProviderTemp.App_Binary_Directory + "\\" +
                                    mobileAppsDataProviderTemp.App_Binary + "\" " +
                                    mobileAppsDataProviderTemp.App_Version_Local + " " +
                                    "%DeviceId%" + " " +
                                    "=%USERDOMAIN%\\%USERNAME%");
                            break;
                        case enumOperationToPerform.install:
                            stringBuilderOutputScript.AppendLine("echo Installing " +
                                    mobileAppsDataProviderTemp.App_NameURI + " step " +
                                    intCounter.ToString() + " of " +
                                    intActions);
                            stringBuilderOutputScript.AppendLine("call " + stringAppInstallScript + " " +
                                    mobileAppsDataProviderTemp.App_Name + " " + 
                                    mobileAppsDataProviderTemp.App_NameURI + " \"" +
                                    mobileAppsDataProviderTemp.App_Binary_Directory + "\\" +
                                    mobileAppsDataProviderTemp.App_Binary + "\" " +
                                    mobileAppsDataProviderTemp.App_Version_Local + " " +
                                    "%DeviceId%" + " " +
                                    "%USERDOMAIN%\\%USERNAME%");
                            break;
                        case enumOperationToPerform.reinstall:
                            stringBuilderOutputScript.AppendLine("echo Reinstalling " +
                                    mobileAppsDataProviderTemp.App_NameURI + " step " +
                                    intCounter.ToString() + " of " + intActions);
                            // Reinstall is written as an uninstall call followed by an install
                            // call with identical arguments.
                            stringBuilderOutputScript.AppendLine("call " + stringAppUninstallScript + " " +
                                    mobileAppsDataProviderTemp.App_Name + " " +
                                    mobileAppsDataProviderTemp.App_NameURI + " \"" +
                                    mobileAppsDataProviderTemp.App_Binary_Directory + "\\" +
                                    mobileAppsDataProviderTemp.App_Binary + "\" " +
                                    mobileAppsDataProviderTemp.App_Version_Local + " " +
                                    "%DeviceId%" + " " +
                                    "%USERDOMAIN%\\%USERNAME%");
                            stringBuilderOutputScript.AppendLine("call " + stringAppInstallScript + " " +
                                    mobileAppsDataProviderTemp.App_Name + " " +
                                    mobileAppsDataProviderTemp.App_NameURI + " \"" +
                                    mobileAppsDataProviderTemp.App_Binary_Directory + "\\" +
                                    mobileAppsDataProviderTemp.App_Binary + "\" " +
                                    mobileAppsDataProviderTemp.App_Version_Local + " " +
                                    "%DeviceId%" + " " +
                                    "%USERDOMAIN%\\%USERNAME%");
                            break;
                        case enumOperationToPerform.uninstall:
                            stringBuilderOutputScript.AppendLine("echo Uninstalling " +
                                    mobileAppsDataProviderTemp.App_NameURI + " step " +
                                    intCounter.ToString() + " of " + intActions);
                            stringBuilderOutputScript.AppendLine("call " + stringAppUninstallScript + " " + 
                                    mobileAppsDataProviderTemp.App_Name + " " +
                                    mobileAppsDataProviderTemp.App_NameURI + " \"" +
                                    mobileAppsDataProviderTemp.App_Binary_Directory + "\\" +
                                    mobileAppsDataProviderTemp.App_Binary + "\" " + 
                                    mobileAppsDataProviderTemp.App_Version_Local + 
                                    "  " +
                                    "%DeviceId%" + " " +
                                    "%USERDOMAIN%\\%USERNAME%");
                            break;
                    }
                    if (mobileAppsDataProviderTemp.Operation_to_Perform != enumOperationToPerform.noAction)
                    {
                        stringBuilderOutputScript.AppendLine("Call :GetTime %TIME%");
                        stringBuilderOutputScript.AppendLine("Set EndTime[" + nCount.ToString() + "]=%errorlevel%");
                        // The operation name, such as `install`, is passed as the third argument
                        // and printed as the label of the timing line.
                        stringBuilderOutputScript.AppendLine("Call :ComputeExecutionTime %StartTime[" + nCount.ToString() + "]% %EndTime[" + nCount.ToString() + "]% " + mobileAppsDataProviderTemp.Operation_to_Perform.ToString());
                    }
                    stringBuilderOutputScript.Append(Environment.NewLine);
                }
                stringBuilderOutputScript.AppendLine("Call :GetTime %TIME%");
                stringBuilderOutputScript.AppendLine("Set EndTimeTotal=%errorlevel%");

                // The total time spans from before the first row to after the last, using the same
                // routines as each step.
                stringBuilderOutputScript.AppendLine("Call :ComputeExecutionTime %StartTimeTotal% %EndTimeTotal% Total");
                stringBuilderOutputScript.AppendLine("echo End date/time: %DATE% %TIME%");
                stringBuilderOutputScript.Append(Environment.NewLine);

                stringBuilderOutputScript.AppendLine("exit /b 0");
                stringBuilderOutputScript.Append(Environment.NewLine);
                stringBuilderOutputScript.Append(Environment.NewLine);
                stringBuilderOutputScript.AppendLine("REM ***************************************************************************");
                // `:GetSecRMMDir` exports one registry key to a temporary .reg file and copies it
                // through TYPE into a second file. It then reads `key=value` pairs with FOR /F
                // until the `"ApplicationBase"` name is found. REG EXPORT writes UTF-16, and the
                // TYPE copy gives FOR /F a form it can read line by line. The value is kept with
                // its surrounding quotes, which the helper paths strip.
                stringBuilderOutputScript.AppendLine(":GetSecRMMDir");
                // `%~n0` is the script's own base name, so the temporary files are named after the
                // script. The second file appends "2" to that name.
                stringBuilderOutputScript.AppendLine("SET TEMPFILE=%TEMP%\\%~n0.reg");
                stringBuilderOutputScript.AppendLine("SET TEMPFILE2=%TEMP%\\%~n02.reg");
                stringBuilderOutputScript.AppendLine("SET KEY=HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\MMC\\SnapIns\\FX:{4bbd4ebc-d808-4efc-b0a6-83c62e4ac931}");
                stringBuilderOutputScript.AppendLine("IF EXIST \"%TEMPFILE%\" del \"%TEMPFILE%\"");
                stringBuilderOutputScript.AppendLine("REG EXPORT %KEY% %TEMPFILE% > nul 2>&1");
                stringBuilderOutputScript.AppendLine("TYPE %TEMPFILE% > %TEMPFILE2%");
                stringBuilderOutputScript.AppendLine("DEL %TEMPFILE%");
                stringBuilderOutputScript.AppendLine("SET SECRMMDIRECTORY=");
                stringBuilderOutputScript.AppendLine("FOR /F \"tokens=1,2* delims==\" %%i IN (%TEMPFILE2%) DO (");
                stringBuilderOutputScript.AppendLine("   IF \"%%i\"==\"\"ApplicationBase\"\" (");
                stringBuilderOutputScript.AppendLine("      SET SECRMMDIRECTORY=%%j");
                stringBuilderOutputScript.AppendLine("      GOTO CONTINUE1");
                stringBuilderOutputScript.AppendLine("   )");
                stringBuilderOutputScript.AppendLine(")");
                stringBuilderOutputScript.AppendLine(":CONTINUE1");
                stringBuilderOutputScript.AppendLine("exit /b 0");
                stringBuilderOutputScript.Append(Environment.NewLine);
                stringBuilderOutputScript.AppendLine("REM ***************************************************************************");
                // `:GetTime` turns a `%TIME%` value into centiseconds since midnight. Each field
                // is left-padded with "00", cut to its last two characters, and rebuilt digit by
                // digit. This keeps `set /a` from reading "08" or "09" as invalid octal. For
                // example, "10:05:07.42" gives 10*360000 + 5*6000 + 7*100 + 42 = 3630742.
                stringBuilderOutputScript.AppendLine(":GetTime");
                stringBuilderOutputScript.AppendLine("setlocal");
                // The `delims=:.` setting splits "hh:mm:ss.cc" into four tokens. In a batch file
                // the FOR variables must be written `%%a`, not `%a`.
                stringBuilderOutputScript.AppendLine("For /f \"usebackq tokens=1,2,3,4 delims=:.\" %%a in ('%1') Do (");
                stringBuilderOutputScript.AppendLine("    set hh=00%%a");
                stringBuilderOutputScript.AppendLine("    set mm=00%%b");
                stringBuilderOutputScript.AppendLine("    set ss=00%%c");
                stringBuilderOutputScript.AppendLine("    set hs=00%%d");
                stringBuilderOutputScript.AppendLine(")");
                stringBuilderOutputScript.AppendLine("set hh=%hh:~-2%");
                stringBuilderOutputScript.AppendLine("set mm=%mm:~-2%");
                stringBuilderOutputScript.AppendLine("set ss=%ss:~-2%");
                stringBuilderOutputScript.AppendLine("set hs=%hs:~-2%");
                stringBuilderOutputScript.AppendLine("set /a hh=((%hh:~0,1% * 10) + %hh:~1,1%) * 60 * 60 * 100");
                stringBuilderOutputScript.AppendLine("set /a mm=((%mm:~0,1% * 10) + %mm:~1,1%) * 60 * 100");
                stringBuilderOutputScript.AppendLine("set /a ss=((%ss:~0,1% * 10) + %ss:~1,1%) * 100");
                stringBuilderOutputScript.AppendLine("set /a hs=((%hs:~0,1% * 10) + %hs:~1,1%)");
                stringBuilderOutputScript.AppendLine("set /a _timecode=hh + mm + ss + hs");
                // `endlocal` discards the local variables, but `%_timecode%` is expanded before
                // that runs. The value therefore survives as the exit code.
                stringBuilderOutputScript.AppendLine("Endlocal & Exit /b %_timecode%");
                stringBuilderOutputScript.Append(Environment.NewLine);
                stringBuilderOutputScript.AppendLine("REM ***************************************************************************");
                // `:ComputeExecutionTime` subtracts two time codes and formats the result as
                // hh:mm:ss.cc, labelled with its third argument. A negative difference means
                // midnight was crossed, and one day of centiseconds (8640000) is added. For
                // example, 3637000 - 3630742 = 6258 gives 58 cs, then 62 s, which is 1 min 2 s,
                // printed as "00:01:02.58".
                stringBuilderOutputScript.AppendLine(":ComputeExecutionTime");
                stringBuilderOutputScript.AppendLine("setlocal");
                stringBuilderOutputScript.AppendLine("Set /a _diff_timecode=%2 - %1");
                stringBuilderOutputScript.AppendLine("if %_diff_timecode% LSS 0 set /a _diff_timecode+=(24 * 60 * 60 * 100)");
                // `%%` is how a batch file writes the `set /a` modulo operator.
                stringBuilderOutputScript.AppendLine("set /a hs=_diff_timecode %% 100");
                stringBuilderOutputScript.AppendLine("set /a _diff_timecode /= 100");
                stringBuilderOutputScript.AppendLine("set /a ss=_diff_timecode %% 60");
                stringBuilderOutputScript.AppendLine("set /a _diff_timecode /= 60");
                stringBuilderOutputScript.AppendLine("set /a mm=_diff_timecode %% 60");
                stringBuilderOutputScript.AppendLine("set /a _diff_timecode /= 60");
                stringBuilderOutputScript.AppendLine("set /a hh=_diff_timecode");
                // A "0" is prefixed and the last two characters are taken, which pads each field
                // to two digits. For example, 5 becomes "05" and 12 stays "12".
                stringBuilderOutputScript.AppendLine("set hh=0%hh%");
                stringBuilderOutputScript.AppendLine("set mm=0%mm%");
                stringBuilderOutputScript.AppendLine("set ss=0%ss%");
                stringBuilderOutputScript.AppendLine("set hs=0%hs%");
                stringBuilderOutputScript.AppendLine("set _tdiff=%hh:~-2%:%mm:~-2%:%ss:~-2%.%hs:~-2%");
                stringBuilderOutputScript.AppendLine("Echo %3 time: %_tdiff%");
                // `echo(` prints an empty line without the "ECHO is off." message that a bare
                // `echo` would give.
                stringBuilderOutputScript.AppendLine("echo(");
                stringBuilderOutputScript.AppendLine("Endlocal & Exit /b 0");
                stringBuilderOutputScript.Append(Environment.NewLine);
                stringBuilderOutputScript.AppendLine("REM ***************************************************************************");
                stringBuilderOutputScript.AppendLine(":GetOSVersion");
                // Splits the output of `ver` on '[', '.' and ']' into numbered tokens, which fill
                // `OSVersionMajor`, `OSVersionMinor` and `OSVersionBuild`.
                stringBuilderOutputScript.AppendLine("for /f \"tokens=1,2,3,4* delims=[.]\" %%a in ('ver') do (");
                stringBuilderOutputScript.AppendLine("set OSVersionMajor=%%b");
                stringBuilderOutputScript.AppendLine("set OSVersionMinor=%%c");
                stringBuilderOutputScript.AppendLine("set OSVersionBuild=%%d");
                stringBuilderOutputScript.AppendLine(")");
                stringBuilderOutputScript.AppendLine("Exit /b 0");
                stringBuilderOutputScript.Append(Environment.NewLine);
                stringBuilderOutputScript.AppendLine("REM ***************************************************************************");
                // The script jumps to this label to reach its end. Because it is defined
                // explicitly, `goto :EOF` lands here rather than using the built-in meaning of
                // `:EOF`.
                stringBuilderOutputScript.AppendLine(":EOF");

                // Replaces any existing file at the chosen path. .NET writes it as UTF-8 without a
                // byte-order mark.
                System.IO.File.WriteAllText(dlg.FileName, stringBuilderOutputScript.ToString());
            }

        }
    }
}
