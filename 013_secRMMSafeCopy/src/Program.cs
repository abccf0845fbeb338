/*
 * Starts the main window and supplies a folder path, taken from the registry or else from this
 * assembly's location.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace secRMMSafeCopy
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, or it throws InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }

        /// <summary>
        /// The product's install folder with a trailing backslash: ApplicationBase of the snap-in
        /// registry key, else this program's folder.
        /// </summary>
        public static string GetDllFullPath()
        {
            string stringDllFullPath = null;
            try
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\MMC\\SnapIns\\FX:{4bbd4ebc-d808-4efc-b0a6-83c62e4ac931}"))
                {
                    // If the key is missing, registryKey is null and this call throws; the empty
                    // catch absorbs that and leaves the path null for the fallback.
                    stringDllFullPath = (string)registryKey.GetValue("ApplicationBase");
                }
            }
            catch (Exception)
            {
            }
            if (string.IsNullOrEmpty(stringDllFullPath))
            {
                stringDllFullPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            // A path from either source, such as C:\App, becomes C:\App\, so a file name can be
            // appended directly.
            if (!stringDllFullPath.EndsWith("\\"))
            {
                stringDllFullPath += "\\";
            }
            return stringDllFullPath;
        }
    }
}
