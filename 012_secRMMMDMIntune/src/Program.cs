/*
 * Runs one MDM query command from the command line and reports the result through console output
 * and the exit code. Main sets the log path and installs an assembly resolver. DoWork then parses
 * the arguments, builds the Intune or SCCM handler that the parsed arguments select, runs it and
 * prints its success or error message. Logging goes through the shared static Log, which writes
 * only after m_boolDebug becomes true; the argument parser or secRMM.GetSecRMMDebugFlag can set
 * that flag. secRMM reads its RequireMDMEnrollment settings from a local WMI provider. Initialize
 * must connect first, because the later property reads reuse one cached parameter object.
 */
using CryptographyDll;
using Microsoft.Win32;
using secRMMMDMIntune.MDM;
using secRMMMDMIntune.MDM.Intune;
using secRMMMDMIntune.MDM.SCCM;
using secRMMMDMIntune.ProgramArgumentsParser;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Windows.Forms;

namespace secRMMMDMIntune
{
    public class Program
    {
        /// <summary>
        /// Full path of the log file beside the executable, set by SetDebugFile. When it is null,
        /// Log writes to the console instead.
        /// </summary>
        static string m_stringLoggingFile;
        /// <summary>
        /// Process-wide debug switch read by Log. It is set from the debug-flag arguments and from
        /// secRMM's DebugSecRMM property. Until it is true, every Log call does nothing.
        /// </summary>
        static public bool m_boolDebug;
        /// <summary>
        /// Guards AddResolveEventHandler so the resolver is hooked at most once per process.
        /// </summary>
        static bool m_boolAssemblyResolveCalled;

        /// <summary>
        /// Values Main returns as the process exit code. Unknown is only the starting value, since
        /// both branches of Main replace it.
        /// </summary>
        private enum ExitCode
        {
            Success = 0,
            Failed = -1,
            Unknown = -10,
        }

        /// <summary>
        /// Returns true only when the arguments parse and the selected handler's DoWork succeeds
        /// without an error message overriding the result. A failed parse skips all MDM work and
        /// goes straight to the end-of-run log lines.
        /// </summary>
        static bool DoWork(string[] args_in)
        {
            bool boolRetCode = false;

            ProgramArguments ProgramArgumentsIn = new ProgramArguments(args_in);

            boolRetCode = ProgramArgumentsIn.ParseProgramArguments();
            if (boolRetCode)
            {
                // Stays null only when parsing failed, because ParseProgramArguments returns true
                // only after building the Intune or SCCM argument set.
                MDM.MDMInterface mdmInterface = null;

                if (ProgramArgumentsIn.m_ProgramArgumentsIntune != null)
                {
                    // IntuneGraphApiV2 does GETUSERPOLICY, TESTCONNECTION2 and GETDEVICE2;
                    // IntuneGraphApi does the other Intune commands.
                    string stringFunctionName = ProgramArgumentsIn.m_ProgramArgumentsIntune.GetStringProperty(ProgramArgumentsBaseClass.m_stringFunctionName);
                    // The function name is stored under the key held in m_stringFunctionName.
                    // GetStringProperty returns an empty string when that key is missing, and the
                    // empty string falls through to IntuneGraphApi.
                    if ((stringFunctionName == ProgramArgumentsIntune.m_stringGETUSERPOLICY) ||
                        (stringFunctionName == ProgramArgumentsIntune.m_stringTESTCONNECTION2) ||
                        (stringFunctionName == ProgramArgumentsIntune.m_stringGETDEVICE2))
                    {
                        mdmInterface = new IntuneGraphApiV2(ProgramArgumentsIn.m_ProgramArgumentsIntune);
                    }
                    else
                    {
                        mdmInterface = new IntuneGraphApi(ProgramArgumentsIn.m_ProgramArgumentsIntune);
                    }
                }
                else if (ProgramArgumentsIn.m_ProgramArgumentsSCCM != null)
                {
                    // Intune is checked first, so SCCM is used only when no Intune argument set
                    // exists.
                    mdmInterface = new SCCM(ProgramArgumentsIn.m_ProgramArgumentsSCCM);
                }

                if (mdmInterface != null)
                {
                    // Records whether a success message was printed; only then is the error
                    // message suppressed.
                    bool boolHandled = false;
                    boolRetCode = mdmInterface.DoWork();
                    if (boolRetCode)
                    {
                        // A successful run with an empty success message prints nothing here. The
                        // error-message check below then decides both the output and the result.
                        if (!String.IsNullOrEmpty(mdmInterface.stringSuccessMessage))
                        {
                            boolHandled = true;
                            Log(String.Format("Writing SUCCESS message:\n{0}", mdmInterface.stringSuccessMessage));
                            Console.WriteLine(mdmInterface.stringSuccessMessage);
                            // The optional second message is printed after a fixed marker line, so
                            // a reader of the output can split the two parts. The console copy is
                            // trimmed while the logged copy is not.
                            if (!String.IsNullOrEmpty(mdmInterface.stringSuccessMessage2))
                            {
                                Log(String.Format("{0}", "//===Intune Data==="));
                                Console.WriteLine("//===Intune Data===");
                                Log(String.Format("{0}", mdmInterface.stringSuccessMessage2));
                                Console.WriteLine(mdmInterface.stringSuccessMessage2.Trim());
                            }
                        }
                    }

                    // don't write out generic error message - it won't help with troubleshooting
                    if ((!boolHandled) && (!String.IsNullOrEmpty(mdmInterface.stringErrorMessage)))
                    {
                        Log(String.Format("Writing ERROR message:\n{0}", mdmInterface.stringErrorMessage));
                        Console.WriteLine(mdmInterface.stringErrorMessage);
                        // Printing an error turns the result into failure even when
                        // mdmInterface.DoWork returned true.
                        boolRetCode = false;
                    }
                }
            }
            // Written on every run, parse failures included, which separates runs in the shared
            // log file.
            Log("Program.DoWork end of run=====================================================");
            Log("   ");
            return boolRetCode;
        }

        /// <summary>
        /// Derives the log path from the executable's CodeBase URI. The escaped path is unescaped
        /// (for example %20 back to a space), and secRMMMDMIntune.log is placed in the same
        /// directory. This must run before Log for messages to reach the file rather than the
        /// console.
        /// </summary>
        public static void SetDebugFile()
        {
            UriBuilder uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            if (!String.IsNullOrEmpty(uriBuilder.Path))
            {
                String stringPath = Uri.UnescapeDataString(uriBuilder.Path);
                if (!String.IsNullOrEmpty(stringPath))
                {
                    m_stringLoggingFile = Path.GetDirectoryName(stringPath) + "\\secRMMMDMIntune.log";
                }
            }
        }
        /// <summary>
        /// Writes one line only while m_boolDebug is true. The line always goes to Trace. It is
        /// then either appended to the log file as "timestamp: process id: text" or, when there is
        /// no log path, printed to the console with a timestamp.
        /// </summary>
        public static void Log(string stringData_in)
        {
            if (m_boolDebug == true)
            {
                Trace.WriteLine("secRMMMDMIntune: " + stringData_in);
                if (m_stringLoggingFile != null)
                {
                    // Creates an empty file first so the existence check below passes. The writer
                    // returned by CreateText is closed at once to release the handle.
                    if (File.Exists(m_stringLoggingFile) == false)
                    {
                        File.CreateText(m_stringLoggingFile).Close();
                    }

                    if (File.Exists(m_stringLoggingFile) == true)
                    {
                        FileStream fs = null;
                        try
                        {
                            // FileShare.None gives this process sole access while writing. If
                            // another process holds the file, the IOException is caught and that
                            // log line is dropped rather than failing the run.
                            fs = new FileStream(m_stringLoggingFile, FileMode.Append, FileAccess.Write, FileShare.None);
                        }
                        catch (IOException IOException)
                        {
                            String stringError = IOException.Message;
                        }

                        if (fs != null)
                        {
                            StreamWriter SW = new StreamWriter(fs);

                            // Produces lines such as "<time in G format>: 4321: text", where 4321
                            // is the current process id.
                            String stringData =
                                String.Format("{0}: {1}: {2}", DateTime.Now.ToString("G"), Process.GetCurrentProcess().Id, stringData_in);
                            SW.WriteLine(stringData);
                            SW.Flush();
                            SW.Close();
                        }
                    }
                }
                else
                {
                    Console.WriteLine(String.Format("{0}: {1}", DateTime.Now.ToString("G"), stringData_in));
                }
            }
        }

        /// <summary>
        /// Returns 0 when DoWork succeeds. It returns -1 when DoWork fails or when no arguments are
        /// given; in the no-argument case only the usage text is printed.
        /// </summary>
        static int Main(string[] args)
        {
            ExitCode exitCode = ExitCode.Unknown;

            // Sets the log path before any work, so later Log calls can reach the file once
            // debugging is switched on.
            SetDebugFile();
            if (args.Length != 0)
            {
                // Hooked before DoWork, so assembly loads triggered by the MDM handlers can fall
                // back to ResolveEventHandler.
                AddResolveEventHandler();

                // passed in parameters when invoking this program
                if (DoWork(args))
                {
                    exitCode = ExitCode.Success;
                }
                else
                {
                    exitCode = ExitCode.Failed;
                }
            }
            else
            {
                // The trailing DebugFlag in each form is read by the argument parser, where values
                // other than 0 turn logging on.
                Console.WriteLine("Please pass in parameters:");
                Console.WriteLine("   INTUNE_TESTCONNECTION AzureTenantId IntuneAppicationId UserId Password DebugFlag(0 or 1)");
                Console.WriteLine("   INTUNE_GETDEVICE secRMMSerialNumber [RequireMDMEnrollment value] DebugFlag(0 or 1)");
                Console.WriteLine("   INTUNE_GETALL [RequireMDMEnrollment value] DebugFlag(0 or 1)");
                Console.WriteLine("   INTUNE_ADDLINK secRMMSerialNumber AzureADDeviceId DebugFlag(0 or 1)");
                Console.WriteLine("   INTUNE_DELLINK AzureADDeviceId DebugFlag(0 or 1)");
                Console.WriteLine("   INTUNE_GETUSERPOLICY UserIdentifier DebugFlag(0 or 1)");
                Console.WriteLine("   SCCM_GETDEVICE secRMMSerialNumber [RequireMDMEnrollment value] DebugFlag(0 or 1)");

                // Running without arguments returns -1, the same code as a failed run.
                exitCode = ExitCode.Failed;
            }
            return (int)exitCode;
        }

        /// <summary>
        /// Unsubscribing before subscribing leaves exactly one registration of the handler. The
        /// flag skips this work on later calls.
        /// </summary>
        public static void AddResolveEventHandler()
        {
            if (m_boolAssemblyResolveCalled == false)
            {
                m_boolAssemblyResolveCalled = true;

                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(ResolveEventHandler);
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveEventHandler);
            }
        }

        //This handler is called only when the common language runtime tries to bind to the assembly and fails.
        public static System.Reflection.Assembly ResolveEventHandler(object sender, ResolveEventArgs ResolveEventArgs_in)
        {
            // Returns null for any assembly other than the two listed names, which leaves the
            // runtime's normal binding failure in place.
            System.Reflection.Assembly assemblyResolved = null;
            string stringResolveEventName;
            string[] stringArrayBinariesNames;
            int i;
            string stringFilePath;

            // Keeps only the simple name before the first comma, dropping version, culture and key
            // token; "Name, Version=..., Culture=neutral" gives "Name".
            stringResolveEventName = ResolveEventArgs_in.Name.Split(',')[0];

            stringArrayBinariesNames = new string[]
            {
                "Microsoft.IdentityModel.Clients.ActiveDirectory",
                "Microsoft.IdentityModel.Clients.ActiveDirectory.Platform",
            };

            // The comparison ignores case. After the loop, i equals the array length when no name
            // matched.
            for (i = 0; i < stringArrayBinariesNames.Length; i++)
            {
                if (stringResolveEventName.Equals(stringArrayBinariesNames[i], StringComparison.CurrentCultureIgnoreCase) == true)
                {
                    break;
                }
            }
            if (i < stringArrayBinariesNames.Length)
            {
                stringFilePath = null;

                // A copy beside this executable wins. The secRMM install directory is searched
                // only when no copy is found there.
                stringFilePath = GetFromSameDirectory(stringResolveEventName);
                if (stringFilePath == null)
                {
                    stringFilePath = GetFromSecRMMDirectory(stringResolveEventName);
                }
                if (stringFilePath != null)
                {
                    try
                    {
                        // LoadFile loads from the exact path found; any load exception leaves the
                        // result null.
                        assemblyResolved = System.Reflection.Assembly.LoadFile(stringFilePath);
                    }
                    catch (Exception)
                    {
                        // just ignore - may not be there and not important enough to stop progress
                    }
                }
            }
            return assemblyResolved;
        }

        /// <summary>
        /// Builds "&lt;install dir&gt;\AdminUtils\MDM\Intune\&lt;name&gt;.dll" from
        /// GetSecRMMIntuneDirectory, whose result already ends with a backslash. Returns null when
        /// the directory or the file is missing; a null directory simply fails Directory.Exists.
        /// </summary>
        static string GetFromSecRMMDirectory(string BinaryName_in)
        {
            string stringFilePath;

            stringFilePath = null;

            string stringSecRMMIntuneDirectory = GetSecRMMIntuneDirectory();
            
            if (Directory.Exists(stringSecRMMIntuneDirectory))
            {
                stringFilePath = stringSecRMMIntuneDirectory + BinaryName_in + ".dll";
                if (File.Exists(stringFilePath) == false)
                {
                    stringFilePath = null;
                }
            }
            return stringFilePath;
        }


        /// <summary>
        /// Looks for "&lt;name&gt;.dll" in the executable's own directory, using the same CodeBase
        /// unescaping as SetDebugFile. Returns null when the file is absent.
        /// </summary>
        static string GetFromSameDirectory(string BinaryName_in)
        {
            string stringFilePath;

            stringFilePath = null;

            UriBuilder uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            if (!String.IsNullOrEmpty(uriBuilder.Path))
            {
                String stringPath = Uri.UnescapeDataString(uriBuilder.Path);
                if (!String.IsNullOrEmpty(stringPath))
                {
                    stringFilePath = Path.GetDirectoryName(stringPath) + "\\" + BinaryName_in + ".dll";
                    if (File.Exists(stringFilePath) == false)
                    {
                        stringFilePath = null;
                    }
                }
            }
            return stringFilePath;
        }

        /// <summary>
        /// Reads the install base from the ApplicationBase value under HKLM and returns its
        /// AdminUtils\MDM\Intune\ subdirectory with a trailing backslash. Returns null, after a
        /// message box, when the value is empty or the base or AdminUtils directory is missing.
        /// When only the final MDM\Intune directory is missing, it shows a message but still
        /// returns the path.
        /// </summary>
        static string GetSecRMMIntuneDirectory()
        {
            string stringSecRMMPath = null;

            try
            {
                // should always run in 64 process - get 64 bit key

                string stringRegistryKeyName = @"SOFTWARE\Microsoft\MMC\SnapIns\FX:{4bbd4ebc-d808-4efc-b0a6-83c62e4ac931}";
                string stringRegistryValueName = @"ApplicationBase";
                RegistryKey RegistryKeyReadOnly;

                // Opens the key through the default local-machine view first, then falls back to
                // the explicit 64-bit view. If neither finds the key, the GetValue call below
                // throws and the catch shows the not-installed message.
                RegistryKeyReadOnly = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "").OpenSubKey(stringRegistryKeyName);
                if (RegistryKeyReadOnly == null)
                {
                    RegistryKeyReadOnly = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(stringRegistryKeyName);
                }
                    
                string stringSecRMMDirectory = (string)RegistryKeyReadOnly.GetValue(stringRegistryValueName);
                if (!string.IsNullOrEmpty(stringSecRMMDirectory))
                {
                    if (Directory.Exists(stringSecRMMDirectory))
                    {
                        string stringAdminUtilsDirectory = stringSecRMMDirectory + "\\AdminUtils\\";
                        if (Directory.Exists(stringAdminUtilsDirectory))
                        {
                            // make sure this directory exists before installing anything in that location
                            stringSecRMMPath = stringAdminUtilsDirectory + "MDM\\Intune\\";
                            if (!Directory.Exists(stringSecRMMPath))
                            {
                                MessageBox.Show("Directory " + stringSecRMMPath + " does not exist on this computer.");
                            }
                        }
                        else
                        {
                            MessageBox.Show("Directory " + stringAdminUtilsDirectory + " does not exist on this computer.");
                        }
                    }
                    else
                    {
                        MessageBox.Show("Directory " + stringSecRMMDirectory + " does not exist on this computer.");
                    }
                }
                else
                {
                    MessageBox.Show("secRMM is not installed on this computer.");
                }
            }
            catch (Exception Exception)
            {
                MessageBox.Show("An error occurred resolving secRMM:\n" + Exception.Message + "\nIt appears (based on registry settings) that secRMM is not installed on this computer." );
            }

            return stringSecRMMPath;
        }
    }


    /// <summary>
    /// Holds the RequireMDMEnrollment settings read from the local secRMM WMI provider. Call
    /// Initialize first: it connects and caches the GetProperty class and its parameter object,
    /// which GetSecRMMDebugFlag also relies on.
    /// </summary>
    public class secRMM
    {
        /// <summary>
        /// Name of the WMI property that ParsePropertyValue splits into the settings fields below.
        /// </summary>
        const string m_stringPropertyName = "RequireMDMEnrollment";
        const string m_stringEnforceWhenPluggedIn = "[EnforceWhenPluggedIn]";

        /// <summary>
        /// Set by Initialize whether or not it succeeds, so callers can tell a failed
        /// initialization from one never attempted.
        /// </summary>
        public bool m_boolInitializeCalled;
        /// <summary>
        /// True only when the WMI connection succeeded. The property parse may still have failed;
        /// m_boolRequireMDMEnrollmentPropertyIsValid records that.
        /// </summary>
        public bool m_boolInitialized;

        /// <summary>
        /// Bound by GetSecRMMWMIProvider and reused for every GetProperty call. The one input
        /// object below is refilled before each call.
        /// </summary>
        private ManagementClass m_ManagementClassSecRMM;
        private ManagementBaseObject m_ManagementBaseObjectSecRMMInputParams;

        /// <summary>
        /// The eight fields from here to m_stringMDMCache take parts 1 to 8 of the newline-split
        /// property value, in declaration order. A field keeps its earlier value when its part is
        /// empty.
        /// </summary>
        public string m_stringRequiredState;
        public string m_stringMDMDataSource;
        public string m_stringAuthorizationMethod;
        public string m_stringTenantId;
        public string m_stringApplicationId;
        public string m_stringUserId;
        public string m_stringPassword;
        public string m_stringMDMCache;

        /// <summary>
        /// True only when the property value split into at least nine parts.
        /// </summary>
        public bool m_boolRequireMDMEnrollmentPropertyIsValid;
        public int m_intRequireMDMEnrollmentPropertyCount;

        /// <summary>
        /// A failed property read does not make Initialize return false; only the WMI connection
        /// result is returned.
        /// </summary>
        public bool Initialize()
        {
            m_boolInitializeCalled = true;
            m_boolInitialized = GetSecRMMWMIProvider();
            if (m_boolInitialized == true)
            {
                // get property from WMI provider
                GetSecRMMRequireMDMEnrollmentProperty();
                Log("Initialize: successfully intialized.");
            }
            else
            {
                Log("Initialize: ERROR intialization failed.");
            }

            return m_boolInitialized;
        }

        /// <summary>
        /// Returns the plain text from CryptographyDllWrapper.Decrypt, or null when decryption
        /// throws. The error is logged only if debugging is on.
        /// </summary>
        private string GetDecryptedIntunePassword(string stringEncryptedIntunePasswordValue_in)
        {
            string stringRetCode;
            string stringError;
            stringError = null;
            stringRetCode = null;
            try
            {
                CryptographyDllWrapper Cryptography_IntunePasswordEncDec = new CryptographyDllWrapper();
                if (Cryptography_IntunePasswordEncDec != null)
                {
                    stringRetCode = Cryptography_IntunePasswordEncDec.Decrypt(stringEncryptedIntunePasswordValue_in);
                }
            }
            catch (Exception Exception)
            {
                stringError = "Exception: " + Exception.Message;
                stringRetCode = null;
            }

            if (!string.IsNullOrEmpty(stringError))
            {
                Log(string.Format("GetDecryptedIntunePassword: ERROR : {0}", stringError));
            }
            return stringRetCode;
        }

        private bool GetSecRMMWMIProvider()
        {
            bool boolRetCode;
            string stringError;
            boolRetCode = false;
            stringError = null;
            try
            {
                ManagementScope ManagementScope;
                ObjectGetOptions ObjectGetOptions;
                ManagementPath ManagementPath;

                // Connects to the local machine's root\CIMV2\secRMM namespace. Connect throws if
                // the namespace is absent; the exception is caught and false is returned.
                string strManagmentScope = @"\\.\root\CIMV2\secRMM";
                ConnectionOptions ConnectionOptions = new ConnectionOptions();
                ManagementScope = new ManagementScope(strManagmentScope, ConnectionOptions);

                ManagementScope.Connect();

                ManagementPath = new ManagementPath("secRMMWMIProvider");
                ObjectGetOptions = new ObjectGetOptions();

                m_ManagementClassSecRMM = new ManagementClass(ManagementScope, ManagementPath, ObjectGetOptions);

                // Caches the input-parameter object for the GetProperty method, so later reads
                // only set its fields and invoke.
                m_ManagementBaseObjectSecRMMInputParams = m_ManagementClassSecRMM.GetMethodParameters("GetProperty");

                boolRetCode = true;
            }
            catch (ManagementException ManagementException)
            {
                stringError = "ManagementException: " + ManagementException.Message;
            }
            catch (Exception Exception)
            {
                stringError = "Exception: " + Exception.Message;
            }

            if (!string.IsNullOrEmpty(stringError))
            {
                Log(string.Format("GetSecRMMWMIProvider: ERROR : {0}", stringError));
            }
            return boolRetCode;
        }

        /// <summary>
        /// Reads DebugSecRMM and, when the value is non-empty and not "0", turns on global logging
        /// and returns true; it never turns logging off. Before GetSecRMMWMIProvider has succeeded,
        /// the cached objects are null, so the resulting exception is caught and false is returned.
        /// </summary>
        public bool GetSecRMMDebugFlag() 
        {
            bool boolRetCode;
            string stringError;
            boolRetCode = false;
            stringError = null;
            try
            {
                // All three parameters are set before every GetProperty call, because the
                // parameter object is shared between reads.
                m_ManagementBaseObjectSecRMMInputParams["booleanResolveVariables"] = false;
                m_ManagementBaseObjectSecRMMInputParams["strPropertyName"] = "DebugSecRMM";
                m_ManagementBaseObjectSecRMMInputParams["strUserSID"] = "";

                // GetProperty hands back the property value as a string in its ReturnValue output.
                string stringPropertyValue = (string)m_ManagementClassSecRMM.InvokeMethod("GetProperty", m_ManagementBaseObjectSecRMMInputParams, null)["ReturnValue"];
                if (!string.IsNullOrEmpty(stringPropertyValue))
                {
                    if (stringPropertyValue != "0")
                    {
                        Program.m_boolDebug = true;
                        boolRetCode = true;
                    }
                }
            }
            catch (ManagementException ManagementException)
            {
                stringError = "ManagementException: " + ManagementException.Message;
            }
            catch (Exception Exception)
            {
                stringError = "Exception: " + Exception.Message;
            }

            if (!string.IsNullOrEmpty(stringError))
            {
                Log(string.Format("GetSecRMMDebugFlag: ERROR : {0}", stringError));
            }
            return boolRetCode;
        }

        private bool GetSecRMMRequireMDMEnrollmentProperty()
        {
            bool boolRetCode;
            string stringError;
            boolRetCode = false;
            stringError = null;

            try
            {
                m_ManagementBaseObjectSecRMMInputParams["booleanResolveVariables"] = false;
                m_ManagementBaseObjectSecRMMInputParams["strPropertyName"] = m_stringPropertyName;
                m_ManagementBaseObjectSecRMMInputParams["strUserSID"] = "";

                string stringPropertyValue = (string) m_ManagementClassSecRMM.InvokeMethod("GetProperty", m_ManagementBaseObjectSecRMMInputParams, null)["ReturnValue"];
                if (!string.IsNullOrEmpty(stringPropertyValue))
                {
                    // Parsing also stores the settings fields as a side effect; the returned part
                    // count decides validity.
                    m_intRequireMDMEnrollmentPropertyCount = ParsePropertyValue(stringPropertyValue);
                    Log(string.Format("GetSecRMMRequireMDMEnrollmentProperty: {0}.", stringPropertyValue));
                    // Nine parts are required: the leading part plus eight settings. A longer
                    // value also yields nine, since counting stops there.
                    if (m_intRequireMDMEnrollmentPropertyCount == 9)
                    {
                        m_boolRequireMDMEnrollmentPropertyIsValid = true;
                        boolRetCode = true;
                    }
                    else
                    {
                        stringError = "secRMM property value subfields is not equal to 8: " + m_intRequireMDMEnrollmentPropertyCount;
                    }
                }
                else
                {
                    stringError = "secRMM property RequireMDMEntrollment is not specified.";
                }
            }
            catch (ManagementException ManagementException)
            {
                stringError = "ManagementException: " + ManagementException.Message;
            }
            catch (Exception Exception)
            {
                stringError = "Exception: " + Exception.Message;
            }

            if (!string.IsNullOrEmpty(stringError))
            {
                Log(string.Format("GetSecRMMRequireMDMEnrollmentProperty: ERROR : {0}", stringError));
            }
            return boolRetCode;
        }

        /// <summary>
        /// Splits the value on "\n" and returns how many of the first nine parts exist, capped at
        /// nine. Part 0 is counted but not stored; the password part is decrypted before it is
        /// stored. For example, a value with five parts fills only the first four settings and
        /// returns 5. An empty part is still counted.
        /// </summary>
        int ParsePropertyValue(string stringSecRMMPropertyValue_in)
        {
            int intFieldCount;
            string stringError;

            intFieldCount = 0;
            stringError = null;
            if (stringSecRMMPropertyValue_in != null)
            {
                if (stringSecRMMPropertyValue_in.Length > 0)
                {
                    string[] StringArraySecRMMPropertyValueParts = stringSecRMMPropertyValue_in.Split(new string[] { "\n" }, StringSplitOptions.None);
                    // i moves to the next part index before each check below, so index i is read
                    // only when Length exceeds it.
                    int i = 0;
                    if (StringArraySecRMMPropertyValueParts.Length > 0)
                    {
                        intFieldCount++;
                    }
                    i++;
                    if (StringArraySecRMMPropertyValueParts.Length > 1)
                    {
                        if (!string.IsNullOrEmpty(StringArraySecRMMPropertyValueParts[i]))
                        {
                            m_stringRequiredState = StringArraySecRMMPropertyValueParts[i];
                        }
                        intFieldCount++;
                    }
                    i++;
                    if (StringArraySecRMMPropertyValueParts.Length > 2)
                    {
                        if (!string.IsNullOrEmpty(StringArraySecRMMPropertyValueParts[i]))
                        {
                            m_stringMDMDataSource = StringArraySecRMMPropertyValueParts[i];
                        }
                        intFieldCount++;
                    }
                    i++;
                    if (StringArraySecRMMPropertyValueParts.Length > 3)
                    {
                        if (!string.IsNullOrEmpty(StringArraySecRMMPropertyValueParts[i]))
                        {
                            m_stringAuthorizationMethod = StringArraySecRMMPropertyValueParts[i];
                        }
                        intFieldCount++;
                    }
                    i++;
                    if (StringArraySecRMMPropertyValueParts.Length > 4)
                    {
                        if (!string.IsNullOrEmpty(StringArraySecRMMPropertyValueParts[i]))
                        {
                            m_stringTenantId = StringArraySecRMMPropertyValueParts[i];
                        }
                        intFieldCount++;
                    }
                    i++;
                    if (StringArraySecRMMPropertyValueParts.Length > 5)
                    {
                        if (!string.IsNullOrEmpty(StringArraySecRMMPropertyValueParts[i]))
                        {
                            m_stringApplicationId = StringArraySecRMMPropertyValueParts[i];
                        }
                        intFieldCount++;
                    }
                    i++;
                    if (StringArraySecRMMPropertyValueParts.Length > 6)
                    {
                        if (!string.IsNullOrEmpty(StringArraySecRMMPropertyValueParts[i]))
                        {
                            m_stringUserId = StringArraySecRMMPropertyValueParts[i];
                        }
                        intFieldCount++;
                    }
                    i++;
                    if (StringArraySecRMMPropertyValueParts.Length > 7)
                    {
                        if (!string.IsNullOrEmpty(StringArraySecRMMPropertyValueParts[i]))
                        {
                            // A failed decryption stores null, replacing any earlier password.
                            string stringPasswordDecrypted = GetDecryptedIntunePassword(StringArraySecRMMPropertyValueParts[i]);
                            m_stringPassword = stringPasswordDecrypted;
                        }
                        intFieldCount++;
                    }
                    i++;
                    if (StringArraySecRMMPropertyValueParts.Length > 8)
                    {
                        // must have at least this many entries
                        if (!string.IsNullOrEmpty(StringArraySecRMMPropertyValueParts[i]))
                        {
                            m_stringMDMCache = StringArraySecRMMPropertyValueParts[i];
                        }
                        intFieldCount++;
                    }
                    else
                    { 
                        stringError = "secRMM property value subfields is not greater than 8.";
                    }
                }
                else
                {
                    stringError = "secRMM property value is not 0 length.";
                }
            }
            else
            {
                stringError = "secRMM property value is not specified.";
            }

            if (!string.IsNullOrEmpty(stringError))
            {
                Log(string.Format("ParsePropertyValue: ERROR : {0}", stringError));
            }
            return intFieldCount;
        }

        /// <summary>
        /// Prefixes messages with "secRMM." and forwards them to Program.Log, so they obey the same
        /// debug switch.
        /// </summary>
        public void Log(string stringLogData_in)
        {
            Program.Log(String.Format("secRMM.{0}", stringLogData_in));
        }
    }
}
