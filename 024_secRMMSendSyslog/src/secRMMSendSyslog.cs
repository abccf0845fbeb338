/*
 * Sends one syslog message for a COM caller, with the secRMM WMI provider deciding whether a debug
 * log is written. SendSyslog first connects to the provider and reads its DebugSecRMM property,
 * which sets the log file path that Log needs before it writes anything. It then copies the string
 * arguments into fields, filling defaults where needed. When a server was given, it runs the async
 * Loggly send on a worker task and blocks until it finishes. The send builds the transport from
 * the protocol and port fields, maps the level string to a syslog severity and stores whether the
 * response counts as success in m_boolReturnCode, which SendSyslog returns.
 */
using Loggly;
using Loggly.Config;
using Loggly.Transports.Syslog;
using System;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace secRMMSendSyslog {
    /// <summary>
    /// With no generated class interface, COM clients see only the dispatch members of
    /// IsecRMMSendSyslog, creating the object by this ProgId or Guid.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), ComVisible(true), ProgId("secRMMSendSyslog.dll"), Guid("F643107C-2BFB-4D8C-8DA2-10C35B91DBD9")]
    public class secRMMSendSyslog : IsecRMMSendSyslog {
        //	class variables

        //secRMM logging variables
        private string m_stringLoggingFile = null;

        //Syslog variables
        private string m_stringSyslog_Server = null;
        private string m_stringSyslog_Protocol = null;
        private string m_stringSyslog_Port = null;
        /// <summary>
        /// Parsed port; it stays -1 until ProcessParameters runs, which sets it to the parsed value
        /// or to 514.
        /// </summary>
        private int m_intSyslog_Port = -1;
        private string m_stringSyslog_MaxLength = null;
        private int m_intSyslog_MaxLength = -1;
        private string m_stringSyslog_MessageLevel = null;
        private string m_stringSyslog_MessageText = null;

        //secRMM WMI Provider vars
        private ManagementClass m_ManagementClassSecRMM;
        /// <summary>
        /// Input parameter set for the provider's GetProperty method, filled once by
        /// GetSecRMMWMIProvider and reused by GetSecRMMDebugFlag.
        /// </summary>
        private ManagementBaseObject m_ManagementBaseObjectSecRMMInputParams;

        //return code
        private bool m_boolReturnCode = false;

        //Loggly Respone Code
        private ResponseCode m_ResponseCode;

        /// <summary>
        /// Order matters: the debug flag must be read before the first Log call, since Log writes
        /// nothing while m_stringLoggingFile is null. The result is m_boolReturnCode, which the
        /// send overwrites; with an empty server no send happens and the field keeps its current
        /// value, false on a fresh instance.
        /// </summary>
        [ComVisible(true)]
        public bool SendSyslog(string stringSyslog_Server_in, string stringSyslog_Protocol_in, string stringSyslog_Port_in, string stringSyslog_MaxLength_in, string stringSyslog_MessageLevel_in, string stringSyslog_MessageText_in) {
            //Get the secRMM WMI provider.
            if (GetSecRMMWMIProvider()) {
                GetSecRMMDebugFlag();
            }

            //log starting...
            Log("secRMMSendSyslog entered...");

            // Fills the m_ fields that CallLoggly reads, so it must run before the send is
            // started.
            ProcessParameters(stringSyslog_Server_in, stringSyslog_Protocol_in, stringSyslog_Port_in, stringSyslog_MaxLength_in, stringSyslog_MessageLevel_in, stringSyslog_MessageText_in);

            if (!string.IsNullOrEmpty(m_stringSyslog_Server)) {
                //Can't await this with anything in the Main() function, so we'll put it in a Task.
                Task taskCallLoggly = Task.Run(() => CallLoggly());
                // Wait blocks the caller's thread until the send has finished and m_boolReturnCode
                // holds its result; an exception thrown by the send surfaces here wrapped in an
                // AggregateException.
                taskCallLoggly.Wait();
            } else {
                Log("secRMMSendSyslog ERROR m_stringSyslog_Server is null.");
            }

            return m_boolReturnCode;
        }

        /// <summary>
        /// Copies each argument into its field, substituting a default when it is null or empty:
        /// UDP, port 514, length 1024, level Information and the text "???". Everything hinges on a
        /// non-empty server; without it no field is set and the unchanged m_boolReturnCode is
        /// returned.
        /// </summary>
        private bool ProcessParameters(string stringSyslog_Server_in, string stringSyslog_Protocol_in, string stringSyslog_Port_in, string stringSyslog_MaxLength_in, string stringSyslog_MessageLevel_in, string stringSyslog_MessageText_in) {
            if (!string.IsNullOrEmpty(stringSyslog_Server_in)) {
                m_stringSyslog_Server = stringSyslog_Server_in;

                if (!string.IsNullOrEmpty(stringSyslog_Protocol_in)) {
                    m_stringSyslog_Protocol = stringSyslog_Protocol_in;
                } else {
                    m_stringSyslog_Protocol = "UDP";
                    Log("secRMMSendSyslog stringSyslog_Protocol_in is null, defaulting to " + m_stringSyslog_Protocol);
                }

                if (!string.IsNullOrEmpty(stringSyslog_Port_in)) {
                    m_stringSyslog_Port = stringSyslog_Port_in;
                } else {
                    m_stringSyslog_Port = "514";
                    Log("secRMMSendSyslog stringSyslog_Port_in is null, defaulting to " + m_stringSyslog_Port);
                }

                //is port an int?
                if (!Int32.TryParse(m_stringSyslog_Port, out m_intSyslog_Port)) {
                    m_intSyslog_Port = 514;
                    Log("secRMMSendSyslog stringSyslog_Port_in is not numeric, defaulting to " + m_intSyslog_Port.ToString());
                }

                if (!string.IsNullOrEmpty(stringSyslog_MaxLength_in)) {
                    m_stringSyslog_MaxLength = stringSyslog_MaxLength_in;
                } else {
                    m_stringSyslog_MaxLength = "1024";
                    Log("secRMMSendSyslog stringSyslog_MaxLength_in is null, defaulting to " + m_stringSyslog_MaxLength);
                }

                //is MaxLength an int?
                if (!Int32.TryParse(m_stringSyslog_MaxLength, out m_intSyslog_MaxLength)) {
                    m_intSyslog_MaxLength = 1024;
                    Log("secRMMSendSyslog stringSyslog_MaxLength_in is not numeric, defaulting to " + m_intSyslog_MaxLength.ToString());
                }

                if (!string.IsNullOrEmpty(stringSyslog_MessageLevel_in)) {
                    m_stringSyslog_MessageLevel = stringSyslog_MessageLevel_in;
                } else {
                    m_stringSyslog_MessageLevel = "Information";
                    Log("secRMMSendSyslog stringSyslog_MessageLevel_in is null, defaulting to " + m_stringSyslog_MessageLevel);
                }

                if (!string.IsNullOrEmpty(stringSyslog_MessageText_in)) {
                    m_stringSyslog_MessageText = stringSyslog_MessageText_in;
                } else {
                    m_stringSyslog_MessageText = "???";
                    Log("secRMMSendSyslog stringSyslog_MessageText_in is null, defaulting to " + m_stringSyslog_MessageText);
                }

                //Looks good
                m_boolReturnCode = true;
            } else {
                //syslog_server is a necessary parameter
                Log("secRMMSendSyslog ERROR stringSyslog_Server_in is null.");
            }

            return m_boolReturnCode;
        }

        private async Task<bool> CallLoggly() {
            // Grab the singleton instance of the client configuration.  We can programmatically alter its values or just
            // alter the app.config.
            ILogglyConfig logglyconfig = LogglyConfig.Instance;
            // These values and the endpoint below are written on every call, so each send
            // overwrites the host, port and transport set by the previous one.
            logglyconfig.CustomerToken = "secRMM";
            //unfortunately, this actually represents the sourceName
            logglyconfig.ApplicationName = "secRMM";

            logglyconfig.Transport.EndpointHostname = m_stringSyslog_Server;
            logglyconfig.Transport.EndpointPort = m_intSyslog_Port;

            //need to convert string to LogTransport enum
            if (m_stringSyslog_Protocol.Equals("TCP", StringComparison.InvariantCultureIgnoreCase)) {
                // Only an exact, case-insensitive "TCP" selects plain TCP; a value like "tcp/tls"
                // is not exact and falls through to the next test.
                logglyconfig.Transport.LogTransport = LogTransport.SyslogTcp;
            } else if (m_stringSyslog_Protocol.IndexOf("TLS", StringComparison.InvariantCultureIgnoreCase) != -1 || m_stringSyslog_Protocol.IndexOf("SSL", StringComparison.InvariantCultureIgnoreCase) != -1) {
                // Any protocol string containing TLS or SSL anywhere, such as "tls1.2", selects
                // the secure transport; everything else, including unknown values, ends up as UDP.
                logglyconfig.Transport.LogTransport = LogTransport.SyslogSecure;
            } else {
                //UDP is the default
                logglyconfig.Transport.LogTransport = LogTransport.SyslogUdp;
            }

            // Instantiate a client.
            ILogglyClient logglyClient = new LogglyClient();

            // Construct a log message
            LogglyEvent logEvent = new LogglyEvent();

            //need to convert from WMI string to Severity enum
            if (string.Compare(m_stringSyslog_MessageLevel, "Information", ignoreCase: true) == 0) {
                // Level names match case-insensitively, so "warning" maps to Warning; any unlisted
                // name, such as "Info", falls to Informational in the final else.
                logEvent.Syslog.Level = Level.Informational;
            } else if (string.Compare(m_stringSyslog_MessageLevel, "Error", ignoreCase: true) == 0) {
                logEvent.Syslog.Level = Level.Error;
            } else if (string.Compare(m_stringSyslog_MessageLevel, "Warning", ignoreCase: true) == 0) {
                logEvent.Syslog.Level = Level.Warning;
            } else if (string.Compare(m_stringSyslog_MessageLevel, "Emergency", ignoreCase: true) == 0) {
                logEvent.Syslog.Level = Level.Emergency;
            } else if (string.Compare(m_stringSyslog_MessageLevel, "Alert", ignoreCase: true) == 0) {
                logEvent.Syslog.Level = Level.Alert;
            } else if (string.Compare(m_stringSyslog_MessageLevel, "Critical", ignoreCase: true) == 0) {
                logEvent.Syslog.Level = Level.Critical;
            } else if (string.Compare(m_stringSyslog_MessageLevel, "Notice", ignoreCase: true) == 0) {
                logEvent.Syslog.Level = Level.Notice;
            } else if (string.Compare(m_stringSyslog_MessageLevel, "Debug", ignoreCase: true) == 0) {
                logEvent.Syslog.Level = Level.Debug;
            } else {
                //Information is the default
                logEvent.Syslog.Level = Level.Informational;
            }

            // The message text is the only data field attached to the event.
            logEvent.Data.Add("message", m_stringSyslog_MessageText);

            // The outcome is stored in the field as well as returned, because SendSyslog reads the
            // field rather than the task's result.
            bool boolReturnCode = await CallLoggly2(logglyClient, logEvent);
            m_boolReturnCode = boolReturnCode;

            return boolReturnCode;
        }

        /// <summary>
        /// Awaits a single Log call on the client and treats Success and AssumedSuccess alike as
        /// delivered; any other response code yields false. The code is kept in m_ResponseCode and
        /// written to the debug log.
        /// </summary>
        private async Task<bool> CallLoggly2(ILogglyClient ILogglyClient_in, LogglyEvent LogglyEvent_in) {
            bool l_boolReturnCode = false;
            Log("Calling syslog...");
            //you have to call ToRawString() to get the character count
            int intMessageLength = LogglyEvent_in.Data.ToRawString().Length;

            var response = await ILogglyClient_in.Log(LogglyEvent_in);
            m_ResponseCode = response.Code;

            Log("Called syslog, Response.Code=" + m_ResponseCode.ToString());

            if (m_ResponseCode == ResponseCode.Success || m_ResponseCode == ResponseCode.AssumedSuccess) {
                l_boolReturnCode = true;
            }

            return l_boolReturnCode;
        }

        /// <summary>
        /// Append a timestamped line to the debug log file, if one is set
        /// </summary>
        private void Log(string stringData_in) {
            // Null means debug logging is off; it is set only when GetSecRMMDebugFlag finds a
            // DebugSecRMM value other than empty or "0".
            if (m_stringLoggingFile != null) {
                //write to file
                if (!File.Exists(m_stringLoggingFile)) {
                    // Each call opens and closes the file, creating it on first use and appending
                    // afterwards; the timestamp uses the current culture's general date and long
                    // time format.
                    using (StreamWriter sw = File.CreateText(m_stringLoggingFile)) {
                        sw.WriteLine(string.Format("{0}: {1}", DateTime.Now.ToString("G"), stringData_in));
                    }
                } else {
                    using (StreamWriter sw = File.AppendText(m_stringLoggingFile)) {
                        sw.WriteLine(string.Format("{0}: {1}", DateTime.Now.ToString("G"), stringData_in));
                    }
                }
            }
        }

        /// <summary>
        /// Connects to the local WMI namespace root\CIMV2\secRMM, binds the secRMMWMIProvider class
        /// and prepares the GetProperty input parameters that GetSecRMMDebugFlag fills. Any
        /// exception, including a failed Connect, is caught and false is returned, and SendSyslog
        /// then skips reading the debug flag.
        /// </summary>
        private bool GetSecRMMWMIProvider() {
            bool boolReturnCode_out = false;

            try {
                //Get the parameters from the secRMM provider
                string namespacePath = "\\\\.\\root\\CIMV2\\secRMM";
                ConnectionOptions conOptions = new ConnectionOptions();
                ManagementScope mScope = new ManagementScope(namespacePath, conOptions);
                mScope.Connect();

                ManagementPath mPath = new ManagementPath("secRMMWMIProvider");
                ObjectGetOptions getOptions = new ObjectGetOptions();
                m_ManagementClassSecRMM = new ManagementClass(mScope, mPath, getOptions);
                m_ManagementBaseObjectSecRMMInputParams = m_ManagementClassSecRMM.GetMethodParameters("GetProperty");

                boolReturnCode_out = true;
            } catch (ManagementException e) {
                string stringTemplate = e.Message;
            } catch (Exception e) {
                string stringTemplate = e.Message;
            }

            return boolReturnCode_out;
        }

        /// <summary>
        /// Asks the provider's GetProperty for DebugSecRMM with variable resolution off and an
        /// empty user SID, then reads ReturnValue as a string. Any non-empty value other than "0"
        /// turns logging on; any exception, such as a ReturnValue that is not a string, leaves
        /// logging off and returns false.
        /// </summary>
        private bool GetSecRMMDebugFlag() {
            bool boolReturnCode_out = false;

            try {
                //finish up by getting the Debug parameter
                m_ManagementBaseObjectSecRMMInputParams["booleanResolveVariables"] = false;
                m_ManagementBaseObjectSecRMMInputParams["strPropertyName"] = "DebugSecRMM";
                m_ManagementBaseObjectSecRMMInputParams["strUserSID"] = "";
                ManagementBaseObject ManagementBaseObjectOutParams = m_ManagementClassSecRMM.InvokeMethod("GetProperty", m_ManagementBaseObjectSecRMMInputParams, null);
                string stringSecRMMProperty = (string)ManagementBaseObjectOutParams["ReturnValue"];

                //if no entry in config, stringSecRMMProperty value is "0"
                if (!string.IsNullOrEmpty(stringSecRMMProperty) && stringSecRMMProperty != "0") {
                    //create log file next to the assembly
                    UriBuilder uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                    // CodeBase is a file URI, so the path is unescaped (a space stored as %20
                    // becomes a space again) before its directory is taken, putting the log file
                    // beside the DLL.
                    string stringPath = Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));
                    m_stringLoggingFile = stringPath + "\\secRMMSendSyslog.log";
                    boolReturnCode_out = true;
                }
            } catch (ManagementException e) {
                string stringTemplate = e.Message;
            } catch (Exception e) {
                string stringTemplate = e.Message;
            }

            return boolReturnCode_out;
        }
    }
}
