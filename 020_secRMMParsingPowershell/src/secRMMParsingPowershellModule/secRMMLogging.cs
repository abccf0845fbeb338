/*
 * Provides process-wide debug logging that is active only when a GetProperty call on a WMI
 * provider class returns a non-empty DebugSecRMM value other than "0". Setup first connects to the
 * provider and prepares GetProperty's input parameters, then reads the flag. Only a set flag gives
 * m_stringLoggingFile a path, which sits next to the executing assembly. Log appends timestamped
 * lines to that file and does nothing while the path is null: before Setup, when debugging is off,
 * or after Terminate.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Management;

namespace secRMMParsingPowershellModule
{
    static class secRMMLogging
    {
        /// <summary>
        /// null means logging is off; GetSecRMMDebugFlag is the only place that gives it a path.
        /// </summary>
        static String m_stringLoggingFile;
        static ManagementClass m_ManagementClassSecRMM;
        static ManagementBaseObject m_ManagementBaseObjectSecRMMInputParams;

        // returns whether or not debugging was enabled on client
        public static Boolean Setup()
        {
            Boolean boolDebug = false;
            // The flag is read only after the provider connection succeeds, because
            // GetSecRMMDebugFlag uses the fields that connection fills.
            if (GetSecRMMWMIProvider())
            {
                boolDebug = GetSecRMMDebugFlag();
                Log("secRMMLogging.Setup");
            }
            return (boolDebug);
        }

        public static Boolean Terminate()
        {
            Boolean boolSuccess = false;
            m_stringLoggingFile = null;
            m_ManagementClassSecRMM = null;
            m_ManagementBaseObjectSecRMMInputParams = null;
            return (boolSuccess);
        }

        // Creates the log file, if it does not exist and then writes the text to the log along with a date/time stamp
        public static void Log(String stringData_in)
        {
            // Both branches write the same line: the current time in the culture's general "G"
            // format, a colon, then the text. IO errors are not caught here and reach the caller.
            if (m_stringLoggingFile != null)
            {
                if (!File.Exists(m_stringLoggingFile))
                {
                    using (StreamWriter objectStreamWriter = File.CreateText(m_stringLoggingFile))
                    {
                        objectStreamWriter.WriteLine(String.Format("{0}: {1}", DateTime.Now.ToString("G"), stringData_in));
                    }
                }
                else
                {
                    using (StreamWriter objectStreamWriter = File.AppendText(m_stringLoggingFile))
                    {
                        objectStreamWriter.WriteLine(String.Format("{0}: {1}", DateTime.Now.ToString("G"), stringData_in));
                    }
                }
            }
        }

        static Boolean GetSecRMMWMIProvider()
        {
            Boolean boolSuccess = false;
            try
            {
                // Set up namespace for secRMMWMIprovider
                const String NAMESPACE_PATH = @"\\.\root\CIMV2\secRMM";
                ConnectionOptions objectConnectionOptions = new ConnectionOptions();
                ManagementScope objectManagementScope = new ManagementScope(NAMESPACE_PATH, objectConnectionOptions);

                // Get secRMMWMIProvider
                objectManagementScope.Connect();
                ManagementPath objectManagementPathProvider = new ManagementPath("secRMMWMIProvider");
                ObjectGetOptions objectObjectGetOptions = new ObjectGetOptions();
                m_ManagementClassSecRMM = new ManagementClass(objectManagementScope, objectManagementPathProvider, objectObjectGetOptions);

                // Create input parameters
                m_ManagementBaseObjectSecRMMInputParams = m_ManagementClassSecRMM.GetMethodParameters("GetProperty");
                // Reached only when the connection, class creation and GetMethodParameters all
                // succeed. An exception returns false but may leave m_ManagementClassSecRMM set
                // while the input parameters stay null.
                boolSuccess = true;
            }
            catch (ManagementException objectManagementException)
            {
                String stringMessage = objectManagementException.Message;
            }
            catch (Exception objectException)
            {
                String stringMessage = objectException.Message;
            }
            return (boolSuccess);
        }

        // Get whether or not debugging is turned on for this host
        static Boolean GetSecRMMDebugFlag()
        {
            Boolean boolDebugEnabled = false;
            try
            {
                // Read SecRMM debug registry setting from secRMM WMI Provider
                m_ManagementBaseObjectSecRMMInputParams["booleanResolveVariables"] = false;
                // The input object from GetSecRMMWMIProvider is reused, and its three parameters
                // are overwritten on each call; DebugSecRMM is the property requested.
                m_ManagementBaseObjectSecRMMInputParams["strPropertyName"] = "DebugSecRMM";
                m_ManagementBaseObjectSecRMMInputParams["strUserSID"] = "";
                ManagementBaseObject objectBaseObjectPropertyName = m_ManagementClassSecRMM.InvokeMethod("GetProperty", m_ManagementBaseObjectSecRMMInputParams, null);
                // ReturnValue is cast to String, so a non-string return ends in the catch with
                // debugging off.
                String stringDebugFlag = (String)objectBaseObjectPropertyName["ReturnValue"];

                // setup path for logging file and flag logging as enabled.
                if (!String.IsNullOrEmpty(stringDebugFlag) && stringDebugFlag != "0")
                {
                    // CodeBase is a file URI. UriBuilder.Path gives its escaped path, and
                    // UnescapeDataString turns sequences such as %20 back into spaces before the
                    // directory is taken.
                    UriBuilder objectUriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                    m_stringLoggingFile = Path.GetDirectoryName(Uri.UnescapeDataString(objectUriBuilder.Path)) + @"\secRMMParsingPowershell.log";
                    boolDebugEnabled = true;
                }
            }
            catch (ManagementException objectManagementException)
            {
                String stringMessage = objectManagementException.Message;
            }
            catch (Exception objectException)
            {
                String stringMessage = objectException.Message;
            }
            return (boolDebugEnabled);
        }
    }
}
