/*
 * Runs CD operations (create, unlock an encrypted CD, unmount, read CD info) in one of two ways:
 * by handing the arguments to a secRMMWMIProxy object, or by starting a PowerShell script directly
 * with a command line built here. The direct methods build named parameters with QuoteArgument and
 * pass them to Call. Call runs powershell.exe hidden, waits for it, and then reads the results
 * from files whose names come from GetOutputErrorDebugFilesPrefix. The proxy methods count a call
 * as successful when the proxy returns an empty result. Results are kept in the instance's m_
 * fields, which later calls overwrite, so one instance holds only the state of its latest
 * operation. Static helpers check the administrator role and elevation, and the nested static
 * classes hold the script file names and parameter names.
 */
using System;


using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
using System.IO;
using SafeCopy;

namespace secRMMSafeCopy
{
    class CallPowershell
    {
        /// <summary>
        /// Result fields are set by Call and by the WMI unlock method. m_stringReturnData holds the
        /// full path of the script's .out file, not its contents.
        /// </summary>
        public int m_intReturnCode;     // 1 - call worked
        // -1 - call worked but powershell script returned errors
        // -2 - call did not work
        public string m_stringReturnData;
        /// <summary>
        /// Holds either the full text of the script's .err file or a fixed message naming the
        /// method that failed. It is never cleared, so text from an earlier failure can remain
        /// after a later success.
        /// </summary>
        public string m_stringErrorMessage;

        /// <summary>
        /// These are bare folder names, not paths, and nothing in this class combines them with a
        /// base directory.
        /// </summary>
        public const string m_stringOutputErrorDebugFilesFolderName = "OutputErrorDebugFiles";
        public const string m_stringEncryptedDataUtilitiesDirectoryName = "EncryptedDataUtilities";
        /// <summary>
        /// Removes every trailing backslash and forward slash. For example, "C:\Out\\" becomes
        /// "C:\Out", and a root such as "C:\" becomes "C:". Null and empty input are returned
        /// unchanged.
        /// </summary>
        public static string FixTrailingSlashAtEndOfPath(string stringPath_in)
        {
            string stringPath = stringPath_in;
            if (!string.IsNullOrEmpty(stringPath)) {
                stringPath = stringPath.TrimEnd('\\', '/');   
            }
            return stringPath;
        }

        /// <summary>
        /// Wraps a value in double quotes using the Windows command-line escaping rules. A run of
        /// backslashes stays literal unless a quote follows it. Trace for C:\x\ : the characters
        /// are copied, the single backslash before x is written as is, and the trailing one is
        /// doubled, which gives "C:\x\\". Null is treated as empty and gives "".
        /// </summary>
        private static string QuoteArgument(string stringValue_in)
        {
            string stringValue = stringValue_in ?? "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder("\"");
            // Counts backslashes that have been read but not yet written, because how many get
            // written depends on the character that follows them.
            int intBackslashes = 0;
            foreach (char c in stringValue)
            {
                if (c == '\\')
                {
                    intBackslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Before a quote, n backslashes become 2n+1: the first 2n parse back to n
                    // literal backslashes and the last one escapes the quote. With n=1, \" becomes
                    // \\\".
                    sb.Append('\\', intBackslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', intBackslashes);
                }
                sb.Append(c);
                intBackslashes = 0;
            }
            // A trailing run is doubled so that the closing quote added next is not escaped. With
            // n=2, four backslashes are written.
            sb.Append('\\', intBackslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Trims trailing slashes from the two folder paths and forwards everything to the proxy.
        /// The result fields are not touched. It returns true only when the proxy's result string
        /// is empty, and any text the proxy returns is dropped.
        /// </summary>
        public bool CallPowershellScriptCreateCdThruSecRMMSafeCopyWMI(
            string stringCdDriveLetter_in,
            string stringPassword_in,
            string stringFolderWithFiles_in,
            string stringFinalizeCd_in,
            string stringOverwriteExistingOnCd_in,
            string stringUserId_in,
            string stringOutputErrorDebugFilesFolder_in,
            string stringLoggedOnUsersTempDirectory_in,
            int intDebug_in,
            secRMMWMIProxy secRMMWMIProxy_in
            )
        {
            int intDebug = intDebug_in;

            string stringOutputErrorDebugFilesFolder = FixTrailingSlashAtEndOfPath(stringOutputErrorDebugFilesFolder_in);
            string stringLoggedOnUsersTempDirectory = FixTrailingSlashAtEndOfPath(stringLoggedOnUsersTempDirectory_in);

            string stringCreateCdResults = secRMMWMIProxy_in.CreateCd(
				stringCdDriveLetter_in,
				stringPassword_in,
				stringFolderWithFiles_in,
				stringFinalizeCd_in,
				stringOverwriteExistingOnCd_in,
				stringUserId_in,
				stringOutputErrorDebugFilesFolder,
                stringLoggedOnUsersTempDirectory,
				intDebug);

            bool boolReturnValue = false;
            if (stringCreateCdResults.Length == 0) {
                boolReturnValue = true;
            }
            return boolReturnValue;
        }

        /// <summary>
        /// Builds the named parameters for the unlock script, adding optional ones only when they
        /// are non-empty, and runs the script through Call. It returns true only when Call returns
        /// 1, meaning the process started and no .err file was found.
        /// </summary>
        public bool CallPowershellScriptUnlockEncryptedCdDirectly(
            string stringUnlockEncryptedCdPowershellScriptCompletePath_in,
			string stringPassword_in,
			string stringEncryptedDataFileCompletePath_in,
			string stringDriveLetter_in,
			string stringFolder_in,
			string stringUserId_in,
			string stringOutputErrorDebugFilesFolder_in,
			string stringLoggedOnUsersTempDirectory_in,
			int intDebug_in
            )
        {
            bool boolReturnValue = false;
            string stringParameters = "";

            // The debug argument is omitted entirely when the level is zero.
            if (intDebug_in != 0)
            {
                stringParameters += string.Format("-intDebug_in {0} ", intDebug_in);
            }

            string stringOutputErrorDebugFilesFolder = FixTrailingSlashAtEndOfPath(stringOutputErrorDebugFilesFolder_in);
            string stringLoggedOnUsersTempDirectory = FixTrailingSlashAtEndOfPath(stringLoggedOnUsersTempDirectory_in);

            // The password is always passed, first wrapped in single quotes and then quoted by
            // QuoteArgument, so a password abc appears on the command line as "'abc'".
            stringParameters += string.Format("{0} {1} ", "-stringPassword_in", QuoteArgument("'" + stringPassword_in + "'"));
            if (!string.IsNullOrEmpty(stringEncryptedDataFileCompletePath_in))
            {
                stringParameters += string.Format("{0} {1} ", "-stringVhdCompleteFilePath_in", QuoteArgument(stringEncryptedDataFileCompletePath_in));
            }
            if (!string.IsNullOrEmpty(stringDriveLetter_in))
            {
                stringParameters += string.Format("{0} {1} ", "-stringDriveLetterForVhd_in", QuoteArgument(stringDriveLetter_in));
            }
            if (!string.IsNullOrEmpty(stringFolder_in))
            {
                stringParameters += string.Format("{0} {1} ", "-stringFolderNameForVhd_in", QuoteArgument(stringFolder_in));
            }
            // The user ID is always passed. A null or empty ID becomes an empty quoted argument
            // "".
            stringParameters += string.Format("{0} {1} ", "-stringUserId_in", QuoteArgument(stringUserId_in));
			if (!string.IsNullOrEmpty(stringOutputErrorDebugFilesFolder))
			{
                stringParameters += string.Format("{0} {1} ", "-stringOutputErrorDebugFilesFolder_in", QuoteArgument(stringOutputErrorDebugFilesFolder));
			}
			if (!string.IsNullOrEmpty(stringLoggedOnUsersTempDirectory))
			{
                // The logged-on user's temp directory is passed under the short name -Ud, which
                // the UnlockEncryptedCd constants pair with -stringLoggedOnUsersTempDirectory_in.
                stringParameters += string.Format("{0} {1} ", "-Ud", QuoteArgument(stringLoggedOnUsersTempDirectory));
			}
		    
            string stringMessageBoxTile = "Unlock encrypted Cd";
            // Call receives the untrimmed folder argument. GetOutputErrorDebugFilesPrefix strips
            // quotes from it, and Path.Combine accepts it with or without a trailing separator.
            if (1 == this.Call(stringUnlockEncryptedCdPowershellScriptCompletePath_in, stringParameters, stringMessageBoxTile, stringOutputErrorDebugFilesFolder_in))
            {
                boolReturnValue = true;
            }
            return (boolReturnValue);
        }

        /// <summary>
        /// First asks the proxy to unlock the CD, then checks the script's .out and .err files in
        /// the output folder whatever the proxy answered. A .err file turns the result into false
        /// with code -1. A missing folder or script path gives false with code -2, after a message
        /// box. On success m_intReturnCode keeps its earlier value.
        /// </summary>
        public bool CallPowershellScriptUnlockEncryptedCdThruSecRMMSafeCopyWMI(
            string stringUnlockEncryptedCdPowershellScriptCompletePath_in,
			string stringPassword_in,
			string stringEncryptedDataFileCompletePath_in,
			string stringDriveLetter_in,
			string stringFolder_in,
			string stringUserId_in,
			string stringOutputErrorDebugFilesFolder_in,
			string stringLoggedOnUsersTempDirectory_in,
			int intDebug_in,
            secRMMWMIProxy secRMMWMIProxy_in)
        {
            bool boolReturnValue = false;
            int intDebug = intDebug_in;
            string stringOutputErrorDebugFilesFolder = FixTrailingSlashAtEndOfPath(stringOutputErrorDebugFilesFolder_in);
            string stringLoggedOnUsersTempDirectory = FixTrailingSlashAtEndOfPath(stringLoggedOnUsersTempDirectory_in);

            // This starts as true only when the proxy returns an empty result. The file checks
            // below can change it to false but never to true.
            boolReturnValue = (secRMMWMIProxy_in.UnlockEncryptedCd(
											stringPassword_in,
											stringEncryptedDataFileCompletePath_in,
											stringDriveLetter_in,
											stringFolder_in,
											stringUserId_in,
											stringOutputErrorDebugFilesFolder,
											stringLoggedOnUsersTempDirectory,
											intDebug).Length == 0);
            string stringMessageBoxTile = "Unlock encrypted Cd";
            // The script path is used only for its file name; the script is not run here. For
            // example, folder C:\Out and script D:\s\UnlockEncryptedCd.ps1 give the prefix
            // C:\Out\UnlockEncryptedCd.ps1.
            string stringOutputErrorDebugFilesPrefix = this.GetOutputErrorDebugFilesPrefix(
                                                    stringUnlockEncryptedCdPowershellScriptCompletePath_in,
                                                    stringMessageBoxTile,
                                                    stringOutputErrorDebugFilesFolder_in);
            if (!string.IsNullOrEmpty(stringOutputErrorDebugFilesPrefix)) {
                string stringOutFile = stringOutputErrorDebugFilesPrefix + ".out";
                string stringErrFile = stringOutputErrorDebugFilesPrefix + ".err";
                // A .out file only records its path and does not make the result true. If there is
                // no .out file, m_stringReturnData keeps whatever it held before.
                if (System.IO.File.Exists(stringOutFile)) {
                    this.m_stringReturnData = stringOutFile;
                }
                if (System.IO.File.Exists(stringErrFile))
                {
                    this.m_stringErrorMessage = System.IO.File.ReadAllText(stringErrFile);
                    this.m_stringReturnData = null;
                    this.m_intReturnCode = -1;
                    boolReturnValue = false;
                }
            }
            else {
                this.m_stringErrorMessage = "CallPowershellScriptUnlockEncryptedCdThruSecRMMSafeCopyWMI: GetOutputErrorDebugFilesPrefix returned a null value";
                this.m_stringReturnData = null;
                this.m_intReturnCode = -2;
                boolReturnValue = false;
            }
            return (boolReturnValue);
        }

        /// <summary>
        /// Builds the parameters for the unmount script and runs it through Call, returning true
        /// only when Call returns 1. The output folder is passed without trimming trailing slashes.
        /// </summary>
        public bool CallPowershellScriptUnmountCdDirectly(
            string stringUnmountCdPowershellScriptCompletePath_in,
			string stringCdDriveLetter_in,
			string stringMountOrAccessPoint_in,
			int intSaveMountOrAccessPointBackToCd_in,
			int intFinalizeCd_in,
			string stringUserId_in,
			string stringOutputErrorDebugFilesFolder_in,
			int intDebug_in)
        {
            bool boolReturnValue = false;
            string stringParameters = "";

            if (intDebug_in != 0)
            {
                stringParameters += string.Format("-intDebug_in {0} ", intDebug_in);
            }
            if (!string.IsNullOrEmpty(stringCdDriveLetter_in))
            {
                stringParameters += string.Format("{0} {1} ", "-stringCdDriveLetter_in", QuoteArgument(stringCdDriveLetter_in));
            }
            if (!string.IsNullOrEmpty(stringMountOrAccessPoint_in))
            {
                stringParameters += string.Format("{0} {1} ", "-stringMountOrAccessPoint_in", QuoteArgument(stringMountOrAccessPoint_in));
            }
            // Both integer flags are always passed, zero included, without quotes. For example:
            // -intFinalizeCd_in 1.
            stringParameters += string.Format("{0} {1} ", "-intSaveMountOrAccessPointBackToCd_in", intSaveMountOrAccessPointBackToCd_in);
            stringParameters += string.Format("{0} {1} ", "-intFinalizeCd_in", intFinalizeCd_in);
            if (!string.IsNullOrEmpty(stringUserId_in))
            {
                stringParameters += string.Format("{0} {1} ", "-stringUserId_in", QuoteArgument(stringUserId_in));
            }
            if (!string.IsNullOrEmpty(stringOutputErrorDebugFilesFolder_in))
            {
                stringParameters += string.Format("{0} {1} ", "-stringOutputErrorDebugFilesFolder_in", QuoteArgument(stringOutputErrorDebugFilesFolder_in));
            }
            string stringMessageBoxTile = "Unmount Cd";
            if (1 == this.Call(stringUnmountCdPowershellScriptCompletePath_in, stringParameters, stringMessageBoxTile, stringOutputErrorDebugFilesFolder_in))
            {
                boolReturnValue = true;
            }
            return (boolReturnValue);
        }

        /// <summary>
        /// Forwards the arguments to the proxy unchanged. Unlike create and unlock, the output
        /// folder is not trimmed, and no .out or .err files are checked. It returns true on an
        /// empty proxy result.
        /// </summary>
        public bool CallPowershellScriptUnmountCdThruSecRMMSafeCopyWMI(
            string stringCdDriveLetter_in,
			string stringMountOrAccessPoint_in,
			int intSaveMountOrAccessPointBackToCd_in,
			int intFinalizeCd_in,
			string stringUserId_in,
			string stringOutputErrorDebugFilesFolder_in,
			int intDebug_in,
            secRMMWMIProxy secRMMWMIProxy_in)
        {
            int intDebug = intDebug_in;
            return (secRMMWMIProxy_in.UnmountCd(
										stringCdDriveLetter_in,
										stringMountOrAccessPoint_in,
										intSaveMountOrAccessPointBackToCd_in,
										intFinalizeCd_in,
										stringUserId_in,
										stringOutputErrorDebugFilesFolder_in,
										intDebug).Length == 0);
        }

        /// <summary>
        /// Runs a PowerShell script hidden and waits for it to finish. Results are read from files
        /// named after the script in the output folder, not from redirected streams. Returns
        /// m_intReturnCode: 1 when the process ran and no .err file exists, -1 when an .err file
        /// exists, -2 when no output folder or script path was given. On a missing script, a failed
        /// start or an exception, it shows a message box and returns -2. The other
        /// fields are never reset here, so values from an earlier call on the same instance stay
        /// unless overwritten.
        /// </summary>
        public int Call(string stringPowershellFile_in, string stringParameters_in, string stringMessageBoxTile_in, string stringOutputErrorDebugFilesFolder_in) 
        {
            // -2 is the starting value, so every path that ends in a message box returns -2 unless
            // the process had already started.
            this.m_intReturnCode = -2;
            if (System.IO.File.Exists(stringPowershellFile_in))
            {
                try
                {
                    string stringPowershell = "powershell.exe";
                    ProcessStartInfo psi = new ProcessStartInfo();
                    // -ExecutionPolicy Bypass applies only to this powershell.exe process. The
                    // parameters are appended as given, so callers must quote them themselves, for
                    // example -File "C:\s\UnmountCd.ps1" -intFinalizeCd_in 1.
                    string stringArguments = "-ExecutionPolicy Bypass " +
                        " -File " + QuoteArgument(stringPowershellFile_in) + " " + stringParameters_in;
                    // The working directory is the script's own folder, so relative paths used
                    // inside the script resolve there.
                    string stringWorkingDirectory = Path.GetDirectoryName(stringPowershellFile_in);
                    psi.CreateNoWindow = true;
                    // UseShellExecute must be false for CreateNoWindow to take effect. Standard
                    // output is not redirected, so no pipe buffer can fill up and block the child
                    // process; results come back through files instead.
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = false;
                    psi.FileName = stringPowershell;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.Arguments = stringArguments;
                    psi.WorkingDirectory = stringWorkingDirectory;
                    Process p = new Process();
                    p.StartInfo = psi;
                    // The wait cursor is restored in the finally block, whether the call succeeds,
                    // fails or throws.
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                    if (p.Start())
                    {
                        // The code is set to 1 as soon as the process starts, before it exits. The
                        // process exit code is never read; only the .err file can lower the
                        // result, to -1.
                        this.m_intReturnCode = 1;
                        // https://msdn.microsoft.com/en-us/library/system.diagnostics.process.waitforexit(v=vs.110).aspx
                        // Since output at some point is redirected to a file, there is a chance of infinite lockup 
                        // https://msdn.microsoft.com/en-us/library/system.diagnostics.process.refresh(v=VS.71).aspx
                        // http://stackoverflow.com/questions/139593/processstartinfo-hanging-on-waitforexit-why
                        // https://msdn.microsoft.com/en-us/library/fb4aw7b8(v=vs.110).aspx
                        p.WaitForExit();
                        // Waits in 20-second steps until WaitForExit reports that the process has
                        // exited, refreshing the cached process properties between waits.
                        do
                        {
                            if (!p.HasExited)
                            {
                                // Refresh the current process property values.
                                p.Refresh();
                            }
                        } while (!p.WaitForExit(20000));
                        // The script is expected to write <folder>\<script file name>.out and
                        // .err. Those fixed names are the only channel for results and errors.
                        string stringOutputErrorDebugFilesPrefix = this.GetOutputErrorDebugFilesPrefix(
                                                                stringPowershellFile_in,
                                                                stringMessageBoxTile_in,
                                                                stringOutputErrorDebugFilesFolder_in);
                        if (!string.IsNullOrEmpty(stringOutputErrorDebugFilesPrefix)) {
                            string stringOutFile = stringOutputErrorDebugFilesPrefix + ".out";
                            string stringErrFile = stringOutputErrorDebugFilesPrefix + ".err";
                            // The .out file is checked before the .err file. When both exist,
                            // m_stringReturnData keeps the .out path even though the code becomes
                            // -1.
                            if (System.IO.File.Exists(stringOutFile)) {
                                this.m_stringReturnData = stringOutFile;
                            }
                            if (System.IO.File.Exists(stringErrFile)) {
                                this.m_stringErrorMessage = System.IO.File.ReadAllText(stringErrFile);
                                this.m_intReturnCode = -1;
                            }
                        }
                        else {
                            this.m_stringReturnData = null;
                            this.m_intReturnCode = -2;
                            this.m_stringErrorMessage = "CallPowershell.Call: GetOutputErrorDebugFilesPrefix returned a null value";
                        }
                    }
                    else
                    {
                        string stringErrorMessage = "ERROR: Process.Start failed.";
                        MessageBox.Show("Error\n" + stringErrorMessage, stringMessageBoxTile_in, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                }
                catch (Exception e)
                {
                    // An exception thrown after the process started, for example while reading the
                    // .err file, leaves m_intReturnCode at the value it had already reached (1 or
                    // -1) instead of -2.
                    MessageBox.Show("Error\n" + e.Message, stringMessageBoxTile_in, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
                finally
                {
                    System.Windows.Forms.Cursor.Current = Cursors.Default;
                }
            }
            else
            {
                MessageBox.Show(string.Format("ERROR: Powershell script {0} not found.", stringPowershellFile_in), stringMessageBoxTile_in, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
            return (this.m_intReturnCode);
        }

        /// <summary>
        /// Checks whether the current process token is in the built-in Administrators role. The
        /// using block disposes the WindowsIdentity once the check is done.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            bool isAdmin = false;
            using (WindowsIdentity user = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            return isAdmin;
        }

        /// <summary>
        /// Passes through SafeCopy.UACHelper.IsProcessElevated unchanged; nothing else is checked
        /// here.
        /// </summary>
        public static bool IsProcessUACEnabled()
        {
            return (SafeCopy.UACHelper.IsProcessElevated);
        }

        /// <summary>
        /// Both out values are assigned before any check runs. The return value is their AND: an
        /// administrator whose process is not elevated gets outs true/false and the method returns
        /// false.
        /// </summary>
        public static bool IsUserAdministratorAndUACEnabled(out bool boolIsUserAdministrator_out, out bool boolIsProgramRunningAsUAC_out)
        {
            boolIsUserAdministrator_out = false;
            boolIsProgramRunningAsUAC_out = false;
            bool isAdmin = false;
            using (WindowsIdentity user = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                boolIsUserAdministrator_out = isAdmin;
            }
            bool isProcessUACEnabled = true;
            isProcessUACEnabled = SafeCopy.UACHelper.IsProcessElevated;
            boolIsProgramRunningAsUAC_out = isProcessUACEnabled;
            return (isAdmin && isProcessUACEnabled);
        }

        /// <summary>
        /// Builds the path prefix that the script's .out and .err files share: the output folder
        /// combined with the script's file name. If the script path or the folder is null or empty,
        /// it shows a message box and returns null, and callers then treat the run as failed with
        /// code -2.
        /// </summary>
        public string GetOutputErrorDebugFilesPrefix(string stringPowershellFile_in, string stringMessageBoxTile_in, string stringOutputErrorDebugFilesFolder_in)
        {
            string stringOutputErrorDebugFilesPrefix = null;
            string stringErrorMessage = null;
            if (!string.IsNullOrEmpty(stringPowershellFile_in))
            {
                if (!string.IsNullOrEmpty(stringOutputErrorDebugFilesFolder_in))
                {
                    // Double quotes are removed so that a folder passed in quoted form, such as
                    // "C:\Out", still combines into a usable path.
                    string stringOutputErrorDebugFilesFolder = stringOutputErrorDebugFilesFolder_in.Replace("\"", "");
                    string stringPowershellFileName = System.IO.Path.GetFileName(stringPowershellFile_in);
                    stringOutputErrorDebugFilesPrefix = System.IO.Path.Combine(stringOutputErrorDebugFilesFolder, stringPowershellFileName);
                }
                else
                {
                    stringErrorMessage = string.Format("ERROR: GetOutputErrorDebugFilesPrefix: stringOutputErrorDebugFilesFolder_in is null.");
                }
            }
            else
            {
                stringErrorMessage = string.Format("ERROR: GetOutputErrorDebugFilesPrefix: stringPowershellFile_in is null.");
            }
            if (stringErrorMessage != null) {
                MessageBox.Show(stringErrorMessage, stringMessageBoxTile_in, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
            return (stringOutputErrorDebugFilesPrefix);
        }

        /// <summary>
        /// Forwards the drive letter, user ID, untrimmed output folder and debug level to the
        /// proxy, and returns true when the proxy's result is empty. No files are checked here.
        /// </summary>
        public bool CallPowershellScriptGetCdInfoThruSecRMMSafeCopyWMI(
            string stringGetCdInfoPowershellScriptCompletePath_in,
            string stringCdDriveLetter_in,
            string stringUserId_in,
            string stringOutputErrorDebugFilesFolder_in,
            int intDebug_in,
            secRMMWMIProxy secRMMWMIProxy_in)
        {
            int intDebug = intDebug_in;
            return (secRMMWMIProxy_in.GetCdInfo(
                        stringCdDriveLetter_in,
                        stringUserId_in,
                        stringOutputErrorDebugFilesFolder_in,
                        intDebug).Length == 0);
        }

        /// <summary>
        /// Short and long parameter names shared by the scripts. The long names are the ones the
        /// direct methods put on the command line, for example -stringUserId_in.
        /// </summary>
        public static class CommonParameters
        {
            public const string m_stringUserIdShortcutParameterName = "-U";
            public const string m_stringUserIdLongParameterName = "-stringUserId_in";

            public const string m_stringOutputErrorDebugFilesFolderShortcutParameterName = "-OED";
            public const string m_stringOutputErrorDebugFilesFolderLongParameterName = "-stringOutputErrorDebugFilesFolder_in";

        }

        /// <summary>
        /// Script file names and parameter names for creating a CD. The folder with files uses the
        /// long name -stringMountOrAccessPoint_in. -F means finalize here but folder name in
        /// UnlockEncryptedCd, so a short name has to be read together with its script.
        /// </summary>
        public static class CreateCd
        {
            public const string m_stringCreateCdPowerShellScriptName = "CreateCd.ps1";
            public const string m_stringFormatCdPowerShellScriptName = "FormatCd.ps1";
            public const string m_stringEncryptCdPowerShellScriptName = "EncryptCd.ps1";
            public const string m_stringCdDriveLetterShortcutParameterName = "-Dr";
            public const string m_stringCdDriveLetterLongParameterName = "-stringCdDriveLetter_in";
            public const string m_stringPasswordShortcutParameterName = "-P";
            public const string m_stringPasswordLongParameterName = "-stringPassword_in";
            public const string m_stringFolderWithFilesShortcutParameterName = "-Fo";
            public const string m_stringFolderWithFilesLongParameterName = "-stringMountOrAccessPoint_in";
            public const string m_stringFinalizeCdShortcutParameterName = "-F";
            public const string m_stringFinalizeCdLongParameterName = "-intFinalizeCd_in";
            public const string m_stringOverwriteExistingOnCdShortcutParameterName = "-O";
            public const string m_stringOverwriteExistingOnCdLongParameterName = "-intOverwriteExistingOnCd_in";
            public const string m_stringLoggedOnUsersTempDirectoryShortcutParameterName = "-Ud";
            public const string m_stringLoggedOnUsersTempDirectoryLongParameterName = "-stringLoggedOnUsersTempDirectory_in";
        }

        /// <summary>
        /// Script name and drive-letter parameter names for reading CD info; -Dr has the same long
        /// name here as in CreateCd.
        /// </summary>
        public static class GetCdInfo
        {
            public const string m_stringGetCdInfoPowerShellScriptName = "GetCdInfo.ps1";
            public const string m_stringCdDriveLetterShortcutParameterName = "-Dr";
            public const string m_stringCdDriveLetterLongParameterName = "-stringCdDriveLetter_in";
        }

        /// <summary>
        /// Names for the unlock script. The .out file name follows the rule script file name plus
        /// .out, the same rule GetOutputErrorDebugFilesPrefix uses. The long names match those
        /// built in CallPowershellScriptUnlockEncryptedCdDirectly.
        /// </summary>
        public static class UnlockEncryptedCd
        {
            public const string m_stringUnlockEncryptedCdPowerShellScriptName = "UnlockEncryptedCd.ps1";
            public const string m_stringUnlockEncryptedCdPowerShellScriptNameOutFile = "UnlockEncryptedCd.ps1.out";
            public const string m_stringPasswordShortcutParameterName = "-P";
            public const string m_stringPasswordLongParameterName = "-stringPassword_in";
            public const string m_stringVhdShortcutParameterName = "-V";
            public const string m_stringVhdLongParameterName = "-stringVhdCompleteFilePath_in";
            public const string m_stringFolderNameShortcutParameterName = "-F";
            public const string m_stringFolderNameLongParameterName = "-stringFolderNameForVhd_in";
            public const string m_stringDriveLetterShortcutParameterName = "-Dr";
            public const string m_stringDriveLetterLongParameterName = "-stringDriveLetterForVhd_in";
            public const string m_stringLoggedOnUsersTempDirectoryShortcutParameterName = "-Ud";
            public const string m_stringLoggedOnUsersTempDirectoryLongParameterName = "-stringLoggedOnUsersTempDirectory_in";
        }
        /// <summary>
        /// Names for the unmount script. The long names match the parameters
        /// CallPowershellScriptUnmountCdDirectly builds, including the two integer flags
        /// -intSaveMountOrAccessPointBackToCd_in and -intFinalizeCd_in.
        /// </summary>
        public static class UnmountCd
        {
            public const string m_stringUnmountCdPowerShellScriptName = "UnmountCd.ps1";
            public const string m_stringUnmountCdLoggingFileName = "UnlockEncryptedCd.exe.log";
            public const string m_stringCdDriveLetterShortcutParameterName = "-Dr";
            public const string m_stringCdDriveLetterLongParameterName = "-stringCdDriveLetter_in";
			public const string m_stringMountOrAccessPointShortcutParameterName = "-M";
			public const string m_stringMountOrAccessPointLongParameterName = "-stringMountOrAccessPoint_in";
            public const string m_stringSaveMountOrAccessPointBackToCdShortcutParameterName = "-S";
            public const string m_stringSaveMountOrAccessPointBackToCdLongParameterName = "-intSaveMountOrAccessPointBackToCd_in";
            public const string m_stringFinalizeCdShortcutParameterName = "-F";
            public const string m_stringFinalizeCdLongParameterName = "-intFinalizeCd_in";
        }
    }
}
