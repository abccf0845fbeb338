/*
 * Starts the WPF process that shows a verifiable-credential QR code. On Startup it checks that
 * only one copy runs, reads up to eight positional command-line arguments into string properties,
 * splits the last one on '~' into authorization settings, and records the executable's directory.
 * The parsed values live on this App instance, and the window reads them through
 * Application.Current. The debug flag, the log file path, Log and ShutdownApp are static so any
 * class can use them. Logging starts only once a debug argument other than "0" has been read, so
 * the settings are logged only if that argument came first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace secRMMGetAzureVC
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Win32 calls used only by CheckForExistingProgramInstances to find a window by its title
        /// and bring it to the front.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(String className, String windowTitle);
        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// ShowWindow command that restores a minimized window to its previous size rather than
        /// maximizing it.
        /// </summary>
        const int SW_RESTORE = 9;                      
        [DllImport("User32.dll")]
        static extern bool ShowWindow(IntPtr handle, int nCmdShow);
        [DllImport("User32.dll")]
        static extern bool IsIconic(IntPtr handle);

        /// <summary>
        /// Stays null until a debug argument is seen; while it is null, Log writes to the console
        /// instead of a file.
        /// </summary>
        public static string m_stringLoggingFile;      // set in SetDebugFile() 

        /// <summary>
        /// NotSet remains when the first argument is missing or is not exactly "Test", "Live" or
        /// "Issue", since the switch is case-sensitive. The window checks only for Issue and Live,
        /// so NotSet behaves like Test there.
        /// </summary>
        public enum _enumExecutionMode
        { 
            NotSet = 0,
            Test,
            Live,
            Issue
        }
        /// <summary>
        /// Serves both as the message-box caption and as the exact title that FindWindow searches
        /// for.
        /// </summary>
        public const string m_stringWindowTitle = "secRMM - Require AzureVC";
        /// <summary>
        /// Set last during startup from Assembly.Location, while the log file path is built
        /// separately from CodeBase.
        /// </summary>
        public static string m_stringThisExecutablesDirectory;

        public _enumExecutionMode m_enumExecutionMode = _enumExecutionMode.NotSet;
        /// <summary>
        /// Static so the static Log can check it; once set to true it is never reset.
        /// </summary>
        public static bool m_boolDebug = false;

        /// <summary>
        /// Raw positional command-line values, filled in argument order by
        /// ProcessCommandLineParameters; any value not supplied stays null.
        /// </summary>
        public string g_strExecutionMode { get; set; }
        public string g_strDriveForAzureVCPrompt { get; set; }
        public string g_strUserId { get; set; }
        public string g_strSid { get; set; }
        public string g_strCallerInfo { get; set; }
        public string g_IsChainedMultiFactorAuthenticationWorkFlow { get; set; }
        public string g_strEnvironmentVariables { get; set; }
        // debugging for secRMM...
        public string g_intDebugSecRMM { get; set; }

        // set in ParseEnvironmentVariables
        public string m_stringAuthorizationMethod { get; set; }
        /// <summary>
        /// A piece missing from the '~'-separated argument leaves its property null; only the
        /// password may itself contain '~'.
        /// </summary>
        public string m_stringTenantId { get; set; }
        public string m_stringApplicationId { get; set; }
        public string m_stringDID { get; set; }
        public string m_stringManifest { get; set; }
        public string m_stringUserId { get; set; }
        public string m_stringPassword { get; set; }
        public string m_stringRedirectURI { get; set; }

        public App()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Acts only when another process with the same name exists. It then raises that copy's
        /// window and asks this application to shut down with exit code -1.
        /// </summary>
        private void CheckForExistingProgramInstances()
        {
            // Check to see if an instance is already running.  If so, make it the
            // foreground window (if minimized, restore it) and shutdown this one.
            Process proc = Process.GetCurrentProcess();

            // The process list includes this process, so the Id comparison below is what picks out
            // other copies. The loop has no break, so each other copy repeats the
            // restore-and-shutdown steps.
            foreach (var app in Process.GetProcesses().Where(p => p.ProcessName == proc.ProcessName).Skip(0))
            {
                if (app.Id != proc.Id)
                {
                    // The handle comes from the title, not from the matched process, so it is
                    // whichever top-level window carries that title.
                    var windowHandle = FindWindow(null, App.m_stringWindowTitle);

                    if (IsIconic(windowHandle))     // if it's minimized, restore it (don't maximize it)
                        ShowWindow(windowHandle, SW_RESTORE);
                    SetForegroundWindow(windowHandle);
                    ShutdownApp(-1);
                }
            }
        }

        /// <summary>
        /// Reads arguments strictly by position, each only if all earlier ones exist: 0 mode, 1
        /// drive, 2 user id, 3 SID, 4 caller info, 5 chained-MFA flag, 6 debug flag, 7
        /// '~'-separated settings. For example, args "Live E: alice" set mode Live, drive "E:" and
        /// user id "alice". The rest stay null and debug stays off.
        /// </summary>
        private void ProcessCommandLineParameters( StartupEventArgs e )
        {
            int l_intArgs = 0;

            if (e.Args.Length != l_intArgs)
            {
                g_strExecutionMode = e.Args[l_intArgs];
                switch (g_strExecutionMode)
                { 
                    case "Test":
                        m_enumExecutionMode = _enumExecutionMode.Test;
                        break;
                    case "Live":
                        m_enumExecutionMode = _enumExecutionMode.Live;
                        break;
                    case "Issue":
                        m_enumExecutionMode = _enumExecutionMode.Issue;
                        break;
                }
                l_intArgs++;
                if (e.Args.Length > l_intArgs)
                {
                    g_strDriveForAzureVCPrompt = e.Args[l_intArgs];
                    l_intArgs++;
                    if (e.Args.Length > l_intArgs)
                    {
                        g_strUserId = e.Args[l_intArgs];
                        l_intArgs++;
                        if (e.Args.Length > l_intArgs)
                        {
                            g_strSid = e.Args[l_intArgs];
                            l_intArgs++;
                            if (e.Args.Length > l_intArgs)
                            {
                                g_strCallerInfo = e.Args[l_intArgs];
                                l_intArgs++;
                                if (e.Args.Length > l_intArgs)
                                {
                                    g_IsChainedMultiFactorAuthenticationWorkFlow = e.Args[l_intArgs];
                                    l_intArgs++;
                                    if (e.Args.Length > l_intArgs)
                                    {
                                        g_intDebugSecRMM = e.Args[l_intArgs];
                                        // Any value other than the exact string "0" turns
                                        // debugging on, including "false" or an empty string. The
                                        // log path is set right away so later Log calls write to
                                        // the file.
                                        if (g_intDebugSecRMM != "0")
                                        {
                                            m_boolDebug = true;
                                            SetDebugFile();
                                        }
                                        l_intArgs++;
                                        if (e.Args.Length > l_intArgs)
                                        {
                                            // Carries secrets such as the password, which is why
                                            // LogCommandLineParameters prints it as asterisks.
                                            g_strEnvironmentVariables = e.Args[l_intArgs];
                                            l_intArgs++;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Logged only after all arguments are read, because the seventh argument decides
            // whether debug is on.
            if (m_boolDebug)
                LogCommandLineParameters();
        }
        private void LogCommandLineParameters()
        {
            Log("g_strExecutionMode: " + g_strExecutionMode);
            Log("g_strDriveForAzureVCPrompt: " + g_strDriveForAzureVCPrompt);
            Log("g_strUserId: " + g_strUserId);
            Log("g_strSid: " + g_strSid);
            Log("g_strCallerInfo: " + g_strCallerInfo);
            Log("g_IsChainedMultiFactorAuthenticationWorkFlow: " + g_IsChainedMultiFactorAuthenticationWorkFlow);
            Log("g_strEnvironmentVariables: ******");
            Log("g_intDebugSecRMM: " + g_intDebugSecRMM);
        }

        /// <summary>
        /// Puts AzureVCPrompt.log beside the executing assembly. CodeBase is a file URI whose Path
        /// part is percent-encoded, so it is unescaped before the directory is taken. If either
        /// value is empty, the path stays null and logging falls back to the console.
        /// </summary>
        private void SetDebugFile()
        {
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);

            if (!String.IsNullOrEmpty(uri.Path))
            {
                string path = Uri.UnescapeDataString(uri.Path);

                if (!String.IsNullOrEmpty(path))
                    m_stringLoggingFile = Path.GetDirectoryName(path) + "\\AzureVCPrompt.log";
            }
        }

        /// <summary>
        /// Assigns the '~'-separated pieces by position: authorization method, tenant id,
        /// application id, DID, manifest, user id, password. Every piece after the password is
        /// joined back onto it with '~'. For example "m~t~a~d~x~u~p1~p2" gives the password
        /// "p1~p2".
        /// </summary>
        private void ParseEnvironmentVariables()
        {
            if (!String.IsNullOrEmpty(g_strEnvironmentVariables))
            {
                // the values are separated by ~
                string[] arrayEnvironmentVariables = g_strEnvironmentVariables.Split((char)'~');

                int l_intArgs = 0;
                if (arrayEnvironmentVariables.Length != l_intArgs)
                {
                    m_stringAuthorizationMethod = arrayEnvironmentVariables[l_intArgs];
                    l_intArgs++;
                    if (l_intArgs < arrayEnvironmentVariables.Length)
                    {
                        m_stringTenantId = arrayEnvironmentVariables[l_intArgs];
                        l_intArgs++;
                        if (l_intArgs < arrayEnvironmentVariables.Length)
                        {
                            m_stringApplicationId = arrayEnvironmentVariables[l_intArgs];
                            l_intArgs++;
                            if (l_intArgs < arrayEnvironmentVariables.Length)
                            {
                                m_stringDID = arrayEnvironmentVariables[l_intArgs];
                                l_intArgs++;
                                if (l_intArgs < arrayEnvironmentVariables.Length)
                                {
                                    m_stringManifest = arrayEnvironmentVariables[l_intArgs];
                                    l_intArgs++;
                                    if (l_intArgs < arrayEnvironmentVariables.Length)
                                    {
                                        m_stringUserId = arrayEnvironmentVariables[l_intArgs];
                                        l_intArgs++;
                                        if (l_intArgs < arrayEnvironmentVariables.Length)
                                        {
                                            m_stringPassword = arrayEnvironmentVariables[l_intArgs];
                                            l_intArgs++;
                                            while (l_intArgs < arrayEnvironmentVariables.Length)
                                            {
                                                m_stringPassword += "~";                    // add the ~ back to complete the password
                                                m_stringPassword += arrayEnvironmentVariables[l_intArgs];
                                                l_intArgs++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Set only when settings were supplied; with no last argument it stays null.
                m_stringRedirectURI = "https://localhost";
            }
            // Runs after ProcessCommandLineParameters, so the debug flag already reflects the
            // seventh argument.
            if (m_boolDebug)
                LogEnvironmentVariables();
        }
        private void LogEnvironmentVariables()
        {
            Log("m_stringAuthorizationMethod: " + m_stringAuthorizationMethod);
            Log("m_stringTenantId: " + m_stringTenantId);
            Log("m_stringApplicationId: " + m_stringApplicationId);
            Log("m_stringUserId: " + m_stringUserId);
            Log("m_stringPassword: ******");
            Log("m_stringDID: " + m_stringDID);
            Log("m_stringManifest: " + m_stringManifest);
            Log("m_stringRedirectURI: " + m_stringRedirectURI);
        }

        /// <summary>
        /// Logs the exit code and asks WPF to end the application. Code on worker threads in the
        /// window reaches this through the Dispatcher. Exit codes used: -1 second instance, -2
        /// result only displayed, -3 no result, -4 no QR code, -5 cancel, 0 Live success.
        /// </summary>
        public static void ShutdownApp(int intExitCode_in)
        {
            Log(String.Format("Exiting, ExitCode={0}", intExitCode_in));

            App.Current.Shutdown(intExitCode_in);
        }

        /// <summary>
        /// Does nothing unless debug is on. Each call reopens the file for append with no sharing,
        /// writes one line and closes it, so the line is on disk when the call returns. If the open
        /// throws an IOException, the line reaches only the trace output.
        /// </summary>
        public static void Log(string stringData_in)
        {
            if (m_boolDebug)
            {
                Trace.WriteLine("secRMMGetAzureVC: " + stringData_in);

                if( m_stringLoggingFile != null)
                {
                    if (File.Exists(m_stringLoggingFile) == false)
                        File.CreateText(m_stringLoggingFile).Close();

                    FileStream fsLog = null;
                    if (File.Exists(m_stringLoggingFile))
                    {
                        try
                        {
                            fsLog = new FileStream(m_stringLoggingFile, FileMode.Append, FileAccess.Write, FileShare.None);
                        }
                        catch (IOException ex)
                        {
                            string stringError = ex.Message;
                        }
                    }
                    if (fsLog != null)
                    {
                        StreamWriter swLog = new StreamWriter(fsLog);
                        // Each line carries the local time in "G" format and the process id, so
                        // entries from different processes writing the same file can be told
                        // apart.
                        string stringLogData = String.Format("{0}: {1}: {2}", DateTime.Now.ToString("G"), Process.GetCurrentProcess().Id, stringData_in);
                        swLog.WriteLine(stringLogData);
                        swLog.Flush();
                        swLog.Close();
                    }
                }
                else
                {
                    // Without a log file path, entries go to the console with a timestamp but no
                    // process id.
                    Console.WriteLine(String.Format("{0}: {1}", DateTime.Now.ToString("G"), stringData_in));
                }
            }
        }

        /// <summary>
        /// Guards the startup steps so they run only once, even if Startup is raised again.
        /// </summary>
        private bool m_boolInitialized = false;
        /// <summary>
        /// Order matters: the single-instance check runs first, and ParseEnvironmentVariables needs
        /// the last argument and the debug flag set by ProcessCommandLineParameters.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (m_boolInitialized == false)
            {
                m_boolInitialized = true;

                CheckForExistingProgramInstances();
                ProcessCommandLineParameters(e);
                ParseEnvironmentVariables();

                m_stringThisExecutablesDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }
    }
}
