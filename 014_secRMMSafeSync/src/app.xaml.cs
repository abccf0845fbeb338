/*
 * Keeps the WPF application to one running instance, picks an application mode from the command
 * line, and loads two SDK assemblies from an installation folder when the runtime cannot find them
 * itself. At startup a named mutex is created; if another process already owns it, that process's
 * window is found by its title, brought to the front and restored, and shutdown is requested. The
 * startup handler then registers the assembly resolve handler and scans the arguments into the
 * shared static mode field. The resolve handler builds folder paths from the base folder that
 * GetDllFullPath reads from the registry.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Threading;

namespace secRMMSafeSync
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region private/public variables

        public enum _enumApplicationMode
        {
            commercial = 0,
            ATAK = 1,
            DOD = 2
        }

        /// <summary>
        /// Stays commercial unless an argument contains one of the other mode names; static, so any
        /// code can read it once startup has run.
        /// </summary>
        public static _enumApplicationMode m_enumApplicationMode = _enumApplicationMode.commercial;

        //finds the window
        [DllImport("user32", EntryPoint = "FindWindow",
          CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(String cls,
          String win);

        //activates the window
        [DllImport("user32", EntryPoint = "SetForegroundWindow")]
        private static extern IntPtr
          SetForegroundWindow(IntPtr hWnd);

        //checks if the window is minimized
        [DllImport("user32", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr hWnd);

        //opens the window if it is minimized
        [DllImport("user32", EntryPoint = "OpenIcon")]
        private static extern bool OpenIcon(IntPtr hWnd);
        /// <summary>
        /// Held in a static field so the mutex stays reachable, and owned, for the life of the
        /// process.
        /// </summary>
        private static System.Threading.Mutex _Mutex;

        #endregion

        #region other functions

        /// <summary>
        /// Activates the other instance of the application.
        /// </summary>
        private static void ActivateOtherWindow()
        {

            // Find the window, using the window name
            IntPtr hWindow = FindWindow(null,
              "secRMM SafeSync");
            
            // check if the window is found
            if (hWindow != IntPtr.Zero)
            {
                // bring the window to the front and restore it if it is minimized
                SetForegroundWindow(hWindow);
                // Bringing a minimized window to the front does not restore it, so this is checked
                // after activation.
                if (IsIconic(hWindow))
                {
                    OpenIcon(hWindow);
                }
            }
        }

        #endregion

#region other functions

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // first check for another instance of the application
            bool createdNew;
            // Passing true asks for initial ownership; createdNew is false when a mutex with this
            // name already exists, which means another instance is running.
            _Mutex = new System.Threading.Mutex(true, "secRMMSafeSync", out createdNew);
            if (!createdNew)
            {
                // activate other instance
                ActivateOtherWindow();

                // Exit application
                System.Windows.Application.Current.Shutdown();
            }

            // resolve the SDK assemblies from the installation folder
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveEventHandler);

            // parse command-line args for modes
            //
            for (int i = 0; i < e.Args.Length; ++i)
            {
                // Matching is a case-insensitive substring test, and the first matching argument
                // ends the scan; within one argument ATAK is checked before DOD, so "-atak-dod"
                // selects ATAK.
                if (e.Args[i].IndexOf("ATAK", StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    m_enumApplicationMode = _enumApplicationMode.ATAK;
                    break;
                }
                if (e.Args[i].IndexOf("DOD", StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    m_enumApplicationMode = _enumApplicationMode.DOD;
                    break;
                }
            }
        }

        public static Assembly ResolveEventHandler(object sender,
                    ResolveEventArgs ResolveEventArgs_in)
        {
            Assembly MyAssembly = null;
            // The requested full name holds version and culture after the first comma, so only the
            // simple name before it is compared.
            string DLLName = ResolveEventArgs_in.Name.Split(',')[0];

            string[] sdks ={"secRMMWPDApiCOMLib.Interop",
                                    "secRMMDevicePortal"};
            if (DLLName.Equals(sdks[0], StringComparison.CurrentCultureIgnoreCase))
            {
                string FolderName = null;

                FolderName = GetDllFullPath() + @"AdminUtils\SDK\";

                if (Directory.Exists(FolderName))
                {
                    // A pointer size of 4 means a 32-bit process and 8 a 64-bit one; any other
                    // size leaves the base SDK folder, which the next check finds.
                    if (IntPtr.Size == 4)
                    {
                        FolderName += @"Win32\DotNet\DotNet40\";
                    }
                    else if (IntPtr.Size == 8)
                    {
                        FolderName += @"x64\DotNet\DotNet40\";
                    }
                    if (Directory.Exists(FolderName))
                    {
                        string Path = FolderName + DLLName + ".dll";

                        try
                        {
                            // A load failure is swallowed, leaving null.
                            MyAssembly =
                                Assembly.LoadFile(Path);
                        }
                        catch (System.Exception)
                        {
                            // Requested assembly not found
                        }
                    }
                }
            }
            else if (DLLName.Equals(sdks[1], StringComparison.CurrentCultureIgnoreCase))
            {
                string FolderName = null;

                // This assembly comes from a folder with no bitness subfolder.
                FolderName = GetDllFullPath() + @"AdminUtils\WindowsUtils\";

                if (Directory.Exists(FolderName))
                {
                    string Path = FolderName + DLLName + ".dll";

                    try
                    {
                        MyAssembly =
                            Assembly.LoadFile(Path);
                    }
                    catch (System.Exception)
                    {
                        // Requested assembly not found
                    }
                }
            }

            // Null tells the runtime this handler could not supply the assembly, so the original
            // load failure proceeds.
            return MyAssembly;
        }

        /// <summary>
        /// Returns the install base folder; callers append subfolders directly, so it must end with
        /// a backslash.
        /// </summary>
        private static string GetDllFullPath()
        {
            string str = null;

            // str was just set to null, so this branch always runs.
            if (str == null)
            {
                try
                {
                    try
                    {
                        string keyString = "SOFTWARE\\Microsoft\\MMC\\SnapIns\\FX:{4bbd4ebc-d808-4efc-b0a6-83c62e4ac931}";
                        string valueString = "ApplicationBase";

                        // Open a subKey as read-only
                        RegistryKey oSubKey = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey
                            (Microsoft.Win32.RegistryHive.LocalMachine, "").OpenSubKey(keyString);

                        // OpenSubKey returns null when the key is absent, and then a fixed default
                        // folder is used.
                        if (oSubKey != null)
                        {
                            // A missing value gives null, and null plus a string yields the
                            // string, so callers' paths become relative, e.g. "AdminUtils\SDK\".
                            str = (string)oSubKey.GetValue(valueString);
                        }
                        else
                        {
                            str = "C:\\Program Files\\secRMM\\";
                        }

                    }
                    catch (System.Exception GCIerror)
                    {
                        string smessage = GCIerror.Message;
                    }
                }
                catch (System.Exception)
                {
                }
            }

            // Null when the registry read throws, since the exception is only stored in a local.
            return str;
        }
#endregion
    }
}
