/*
 * COM-visible class that a script calls to get a scripting WMI services object bound to a site
 * namespace under root\sms. Connect runs a fixed chain. It opens the provider in
 * root\CIMV2\secRMM, reads a debug property that decides whether Log writes a file, and fetches a
 * stored value holding server, user and encrypted password. It decrypts the password through
 * CryptographyDllWrapper and connects to root\sms on that server, falling back to the local
 * machine. It then finds the local-site provider and opens root\sms\site_<code>. The provider
 * class and its GetProperty input object are shared by both property reads. Every failed step
 * except the debug read makes Connect throw.
 */
using System;
using System.IO;
using System.Management;
using WbemScripting;
using System.Windows.Forms;
using System.Reflection;
using CryptographyDll;

namespace secRMMSCCMRemoteConnect
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ProgId("secRMMSCCMRemoteConnect.dll")]    
    [System.Runtime.InteropServices.Guid("442D87FA-A3C2-41F6-ADF6-A5CE9733D06B")]
    public class secRMMSCCMRemoteConnect
    {
        /// <summary>
        /// Result handed back by Connect. It is set only by ConnectToSCCMServerWMISCCMSiteNamespace
        /// and stays null until that step succeeds.
        /// </summary>
        public WbemScripting.SWbemServices m_SWbemServices;
        private String m_stringServer;
        private String m_stringUserID;
        private String m_stringPassword;
        /// <summary>
        /// Scope on root\sms, set by the remote or local connect and used for the site query. A
        /// failed Connect call nulls it.
        /// </summary>
        private ManagementScope m_ManagementScope;
        private String m_stringMachine;
        private String m_stringSiteCode;
        private String m_stringWMISCCMSiteNamespace;
        /// <summary>
        /// Null unless the debug property was set, in which case Log appends to this file; Log
        /// calls made before that are dropped.
        /// </summary>
        private String m_stringLoggingFile;
        private ManagementClass m_ManagementClassSecRMM;
        /// <summary>
        /// Input object for the provider's GetProperty method, created once and refilled by each
        /// read. Both reads overwrite all three fields before invoking.
        /// </summary>
        private ManagementBaseObject m_ManagementBaseObjectSecRMMInputParams;

        /// <summary>
        /// True only when the remote connect failed and the local one succeeded, so it is
        /// meaningful after Connect.
        /// </summary>
        public bool IsLocalConnection()
        {
            return m_boolIsLocalConnection;
        }

        public WbemScripting.SWbemServices Connect()
        {
            // Order matters: the provider class must exist before either property can be read, and
            // the root scope must exist before the site query.
            if (GetSecRMMWMIProvider())
            {
                GetSecRMMDebugFlag();
                

                // Logged after GetSecRMMDebugFlag so that this line can reach the file.
                Log("Connect entered...");

                if (GetSCCMConnectionProperties())
                {
                    
                    if (ConnectToSCCMServerWMISCCMRootNamespace())
                    {
                        if (!ConnectToSCCMServerWMISCCMSiteNamespace())
                        {
                            throw new Exception("Could not connect to SCCM site WMI namesapce (" + m_stringWMISCCMSiteNamespace + ").");
                        }
                    }
                    else
                    {
                        throw new Exception("Could not connect to SCCM root WMI namesapce (\\root\\sms).");
                    }
                }
                else
                {
                    throw new Exception("Could not get the SCCM Connection properties from secRMM.");
                }
            }
            else
            {
                throw new Exception("Could not get the secRMM WMI Provider.");
            }

            Log("Connect returning to script, SWbemServices=<" + (m_SWbemServices == null ? "NULL" : m_SWbemServices.ToString()) + ">");
            
            return m_SWbemServices;
        }

        /// <summary>
        /// Splits the stored connection value on '\n' into server, user and encrypted password. For
        /// example "srv\nusr\nENC" gives server srv, user usr, and the password Decrypt("ENC"). The
        /// result depends only on the three fields being non-empty, not on whether decryption
        /// succeeded.
        /// </summary>
        private bool GetSCCMConnectionProperties()
        {
            bool boolRetValue = false;
            Log("GetSCCMConnectionProperties entered...");

            String stringSCCMConnectionValue = GetSCCMConnectionValueFromSecRMMWMIProvider();
            if (!String.IsNullOrEmpty(stringSCCMConnectionValue))
            {
                //
                // the value is server\nuserid\npassword
                //
                String[] stringArray = stringSCCMConnectionValue.Split('\n');
                // A trailing newline yields four parts and fails. A "\r\n" separator passes but
                // leaves '\r' at the end of the server and user.
                if (stringArray.Length == 3 && !String.IsNullOrEmpty(stringArray[0]))
                {
                    m_stringServer = stringArray[0];
                    Log("GetSCCMConnectionProperties: server=<" + m_stringServer + ">");
                    if (!String.IsNullOrEmpty(stringArray[1]))
                    {
                        m_stringUserID = stringArray[1];
                        Log("GetSCCMConnectionProperties: UserId=<" + m_stringUserID + ">");
                        if (!String.IsNullOrEmpty(stringArray[2]))
                        {
                            //
                            // the password is stored encrypted.
                            //
                            m_stringPassword = GetDecryptedSCCMConnectionValue(stringArray[2]);
                            boolRetValue = true;
                        }
                            
                    }

                }

            }
            return boolRetValue;
        }

        /// <summary>
        /// Connects to the local root\CIMV2\secRMM namespace and prepares the provider class and
        /// the GetProperty input object used by later reads. Any exception returns false.
        /// </summary>
        private bool GetSecRMMWMIProvider()
        {
            bool boolRetValue = false;
            try
            {
                String stringManagementScopeNamespace = "\\\\.\\root\\CIMV2\\secRMM";
                ConnectionOptions connectingoptions = new ConnectionOptions();
                ManagementScope managementscope1 = new ManagementScope(stringManagementScopeNamespace, connectingoptions);

                // Connecting explicitly makes a missing namespace fail here, inside this try.
                managementscope1.Connect();

                // Create path object to SecRMM provider
                ManagementPath managementpath = new ManagementPath("secRMMWMIProvider");

                // Create get options object
                ObjectGetOptions objectgetoptions = new ObjectGetOptions();

                //
                // obtain the management class for secRMMWMIProvider
                //
                m_ManagementClassSecRMM = new ManagementClass(managementscope1, managementpath, objectgetoptions);

                //
                // get the input parameters for the GetProperty method
                //
                m_ManagementBaseObjectSecRMMInputParams = m_ManagementClassSecRMM.GetMethodParameters("GetProperty");

                //
                // we made it this far, so we return true
                //
                boolRetValue = true;

            }
            catch (ManagementException managementexception1)
            {
                String m1 = managementexception1.Message;
            }
            catch (Exception ex1)
            {
                String m2 = ex1.Message;
            }
            return boolRetValue;

        }

        /// <summary>
        /// Enables logging when DebugSecRMM is anything other than empty or "0", and places the log
        /// beside this assembly. Connect ignores the return value.
        /// </summary>
        private bool GetSecRMMDebugFlag()
        {
            bool boolRetValue = false;
            try
            {
                m_ManagementBaseObjectSecRMMInputParams["booleanResolveVariables"] = false;
                m_ManagementBaseObjectSecRMMInputParams["strPropertyName"] = "DebugSecRMM";
                m_ManagementBaseObjectSecRMMInputParams["strUserSID"] = "";              // We do not care about user-based registry setting.

                //
                // call the GetProperty method to get the secRMM DebugSecRMM value.
                //
                ManagementBaseObject outParamsSecRMMString = m_ManagementClassSecRMM.InvokeMethod("GetProperty", m_ManagementBaseObjectSecRMMInputParams, null);
                //
                // determine if there is anything in the ReturnValue
                //
                String stringDebugFlag = (String)outParamsSecRMMString["ReturnValue"];
                if (!String.IsNullOrEmpty(stringDebugFlag) && stringDebugFlag != "0")
                {
                    //
                    // get the current directory for the log
                    //
                    UriBuilder uribuilder1 = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                    String stringDir = Path.GetDirectoryName(Uri.UnescapeDataString(uribuilder1.Path));

                    m_stringLoggingFile = stringDir + "\\secRMMSCCMInterface.log";
                    boolRetValue = true;
                }

            }
            catch (ManagementException managementexception1)
            {
                String m1 = managementexception1.Message;
            }
            catch (Exception ex1)
            {
                String m2 = ex1.Message;
            }
            return boolRetValue;

        }


        /// <summary>
        /// Reads the raw SCCMConnection property, whose password part is still encrypted. Returns
        /// null when the invoke throws or the property is empty.
        /// </summary>
        private String GetSCCMConnectionValueFromSecRMMWMIProvider()
        {
            String stringEncryptedSCCMInterfaceValue = null;
            Log("GetEncryptedSCCMConnectionValue entered...");

            try
            {
                m_ManagementBaseObjectSecRMMInputParams["booleanResolveVariables"] = false;
                m_ManagementBaseObjectSecRMMInputParams["strPropertyName"] = "SCCMConnection";
                m_ManagementBaseObjectSecRMMInputParams["strUserSID"] = "";              // We do not care about user-based registry setting.

                Log("GetEncryptedSCCMConnectionValue populated inParams...");

                //
                // call the GetProperty method to get the secRMM SCCMConnection value.
                //
                ManagementBaseObject outParamsSecRMMString = m_ManagementClassSecRMM.InvokeMethod("GetProperty", m_ManagementBaseObjectSecRMMInputParams, null);
                Log("GetEncryptedSCCMConnectionValue called method...");

                //
                // determine if there is anything in the ReturnValue
                //
                stringEncryptedSCCMInterfaceValue = (String)outParamsSecRMMString["ReturnValue"];
                Log("GetEncryptedSCCMConnectionValue: EncryptedSCCMConnectionValue...");
            }
            catch (ManagementException managementexception1)
            {
                String stringMessage = managementexception1.Message;
                Log("GetEncryptedSCCMConnectionValue: ManagementException=" + stringMessage);
            }
            catch (Exception exception1)
            {
                String stringMessage = exception1.Message;
                Log("GetEncryptedSCCMConnectionValue: Exception=" + stringMessage);
            }
            return stringEncryptedSCCMInterfaceValue;
        }

        /// <summary>
        /// A new wrapper is created for each call, and it loads the native library on the first
        /// Decrypt. Its console-extension flag stays false, so the library path comes from the
        /// registry when available.
        /// </summary>
        private String GetDecryptedSCCMConnectionValue(String stringEncryptedSCCMInterfaceValue_in)
        {
            String stringDecryptedSCCMInterfaceValue = null;
            Log("GetDecryptedSCCMConnectionValue entered...");
            try
            {
                //
                // decrypt using the cryptography dll wrapper.
                //
                CryptographyDllWrapper cryptographywrapper1 = new CryptographyDllWrapper();
                if (cryptographywrapper1 != null)
                {
                    // Decrypt reports its own failures as null rather than throwing, so the catch
                    // below sees only other errors.
                    stringDecryptedSCCMInterfaceValue = cryptographywrapper1.Decrypt(stringEncryptedSCCMInterfaceValue_in);
                }
            }
            catch (Exception ex1)
            {
                String stringMessage = ex1.Message; ;
                Log("GetDecryptedSCCMConnectionValue error: " + stringMessage);

                stringDecryptedSCCMInterfaceValue = null;
            }

            return stringDecryptedSCCMInterfaceValue;
        }

        /// <summary>
        /// Set by the root-namespace connect and read by the site connect to choose which
        /// credentials to use.
        /// </summary>
        private bool m_boolIsLocalConnection;
        /// <summary>
        /// Tries the configured server with the stored credentials first, and tries the local
        /// machine with the current identity only if that fails. Remote failing and local
        /// succeeding gives true with the local flag set; if both fail, the result and the flag are
        /// false.
        /// </summary>
        private bool ConnectToSCCMServerWMISCCMRootNamespace()
        {
            bool boolRetValue = ConnectToSCCMServerWMISCCMRootNamespaceRemote();
            if (!boolRetValue)
            {
                boolRetValue = ConnectToSCCMServerWMISCCMRootNamespaceLocal();
                m_boolIsLocalConnection = boolRetValue;
            }
            return boolRetValue;
        }

        private bool ConnectToSCCMServerWMISCCMRootNamespaceRemote()
        {
            bool boolRetValue = false;

            Log("ConnectToSCCMServerWMISCCMRootNamespaceRemote entered...");
            try
            {
                ConnectionOptions connectionoptions1 = new ConnectionOptions();
                connectionoptions1.Username = m_stringUserID;
                connectionoptions1.Password = m_stringPassword;
                // PacketPrivacy signs and encrypts each packet on this connection, which carries
                // the decrypted password.
                connectionoptions1.Authentication = AuthenticationLevel.PacketPrivacy;

                // Builds \\server\root\sms from the stored server name.
                String stringManagementScopeNamespace = "\\\\" + m_stringServer + "\\root\\sms";

                m_ManagementScope = new ManagementScope(stringManagementScopeNamespace, connectionoptions1);
            }
            catch (ManagementException managementexception1)
            {
                m_ManagementScope = null;
                String stringMessage = managementexception1.Message;
                Log("ConnectToSCCMServerWMISCCMRootNamespaceRemote: ManagementException=<" + managementexception1.ErrorCode.ToString() + "> " + stringMessage);
            }
            catch (Exception exception1)
            {
                m_ManagementScope = null;
                String stringMessage = exception1.Message;
                Log("ConnectToSCCMServerWMISCCMRootNamespaceRemote: Exception=" + exception1.GetType().ToString() + " " + stringMessage);
            }

            // Constructing the scope does not contact the server, so bad credentials or an
            // unreachable host surface only in Connect below.
            if (m_ManagementScope != null)
            {
                try
                {
                    m_ManagementScope.Connect();
                    boolRetValue = true;
                    Log("ConnectToSCCMServerWMISCCMRootNamespaceRemote: Connected.");
                }
                catch (ManagementException managementexception1)
                {
                    m_ManagementScope = null;
                    String stringMessage = managementexception1.Message;
                    Log("ConnectToSCCMServerWMISCCMRootNamespaceRemote: Call to Connect, ManagementException=<" + managementexception1.ErrorCode.ToString() + "> " + stringMessage);
                }
                catch (Exception exception1)
                {
                    m_ManagementScope = null;
                    String stringMessage = exception1.Message;
                    Log("ConnectToSCCMServerWMISCCMRootNamespaceRemote: Call to Connect, Exception=" + exception1.GetType().ToString() + " " + stringMessage);
                }
            }
            else
            {
                Log("ConnectToSCCMServerWMISCCMRootNamespaceRemote: Could not perform connect because could not obtain ManagementScope.");
            }

            return boolRetValue;
        }
        private bool ConnectToSCCMServerWMISCCMRootNamespaceLocal()
        {
            bool boolRetValue = false;

            Log("ConnectToSCCMServerWMISCCMRootNamespaceLocal attempting local connection...");
            try
            {

                String stringManagementScopeNamespace = "\\\\.\\root\\sms";

                // Null options mean default settings, so the connection runs as the current
                // identity.
                m_ManagementScope = new ManagementScope(stringManagementScopeNamespace, null);
            }
            catch (ManagementException managementexception1)
            {
                m_ManagementScope = null;
                String stringMessage = managementexception1.Message;
                Log("ConnectToSCCMServerWMISCCMRootNamespaceLocal: ManagementException=<" + managementexception1.ErrorCode.ToString() + "> " + stringMessage);
            }
            catch (Exception exception1)
            {
                String stringMessage = exception1.Message;
                Log("ConnectToSCCMServerWMISCCMRootNamespaceLocal: Exception=" + exception1.GetType().ToString() + " " + stringMessage);
            }

            if (m_ManagementScope != null)
            {
                try
                {
                    m_ManagementScope.Connect();
                    boolRetValue = true;
                    Log("ConnectToSCCMServerWMISCCMRootNamespaceLocal: Connected.");
                }
                catch (ManagementException managementexception1)
                {
                    m_ManagementScope = null;
                    String stringMessage = managementexception1.Message;
                    Log("ConnectToSCCMServerWMISCCMRootNamespaceLocal: Call to Connect, ManagementException=<" + managementexception1.ErrorCode.ToString() + "> " + stringMessage);
                }
                catch (Exception exception1)
                {
                    m_ManagementScope = null;
                    String stringMessage = exception1.Message;
                    Log("ConnectToSCCMServerWMISCCMRootNamespaceLocal: Call to Connect, Exception=" + exception1.GetType().ToString() + " " + stringMessage);
                }
            }
            else
            {
                Log("ConnectToSCCMServerWMISCCMRootNamespaceLocal: Could not perform connect because could not obtain ManagementScope.");
            }

            return boolRetValue;
        }


        /// <summary>
        /// Queries the connected root\sms scope for the local site's provider and takes Machine and
        /// SiteCode from the first match. It then opens root\sms\site_&lt;code&gt; through the
        /// scripting locator. Returns false, making Connect throw, when no row matches or any call
        /// throws.
        /// </summary>
        private bool ConnectToSCCMServerWMISCCMSiteNamespace()
        {

            bool boolRetValue = false;
            Log("ConnectToSCCMServerWMISCCMSiteNamespace entered...");
            try
            {

                String stringManagementObjectQuery = "SELECT * from SMS_ProviderLocation WHERE ProviderForLocalSite='TRUE'";

                WqlObjectQuery WqlObjectQuery1 = new WqlObjectQuery(stringManagementObjectQuery);
                ManagementObjectSearcher ManagementObjectSearcher1 = new ManagementObjectSearcher(m_ManagementScope, WqlObjectQuery1);

                bool boolFoundLocalProvider = false;
                foreach (ManagementObject ManagementObject1 in ManagementObjectSearcher1.Get())
                {
                    // ToString throws on a null property value, which lands in the outer catch.
                    m_stringMachine = ManagementObject1.GetPropertyValue("Machine").ToString();
                    m_stringSiteCode = ManagementObject1.GetPropertyValue("SiteCode").ToString();
                    boolFoundLocalProvider = true;
                    Log("ConnectToSCCMServerWMISCCMSiteNamespace Machine=<" + m_stringMachine + ">, SiteCode=<" + m_stringSiteCode + ">");
                    // Only the first provider returned is used.
                    break;

                }

                if (boolFoundLocalProvider)
                {
                    //
                    // now that we have the machinename and sitecode, we connect to the proper site namespace.
                    //
                    SWbemLocator locator = new SWbemLocator();
                    // The scripting locator is separate from the System.Management scope, so
                    // packet privacy is requested again here.
                    locator.Security_.AuthenticationLevel = WbemAuthenticationLevelEnum.wbemAuthenticationLevelPktPrivacy;
                    m_stringWMISCCMSiteNamespace = "root\\sms\\site_" + m_stringSiteCode;
                    
                    Log("ConnectToSCCMServerWMISCCMSiteNamespace Attempting ConnectServer to <" + m_stringWMISCCMSiteNamespace + ">"); 

                    // The remote path sends the decrypted credentials to the machine the provider
                    // reported, which can differ from the configured server. The local path uses
                    // "." with empty credentials, that is, the current identity.
                    if (!m_boolIsLocalConnection)
                    {
                        m_SWbemServices = locator.ConnectServer(m_stringMachine, m_stringWMISCCMSiteNamespace, m_stringUserID, m_stringPassword, "", "", 0);
                    }
                    else
                    {
                        m_SWbemServices = locator.ConnectServer(".", m_stringWMISCCMSiteNamespace, "", "", "", "", 0);
                    }
                    boolRetValue = true;
                    Log("ConnectToSCCMServerWMISCCMSiteNamespace: Connected.");
                }
            }
            catch (ManagementException managementexception1)
            {
                String stringMessage = managementexception1.Message;
                Log("ConnectToSCCMServerWMISCCMSiteNamespace: ManagementException=<" + managementexception1.ErrorCode.ToString() + "> " + stringMessage);
            }
            catch (Exception exception1)
            {
                String stringMessage = exception1.Message;
                Log("ConnectToSCCMServerWMISCCMSiteNamespace: Exception=" + exception1.GetType().ToString() + " " + stringMessage);
            }

            return boolRetValue;
        }


        /// <summary>
        /// Writes one timestamped line per call and creates the file on first use. Does nothing
        /// while no log file is set. The "G" timestamp follows the current culture.
        /// </summary>
        private void Log(String stringData_in)
        {
            if (m_stringLoggingFile != null)
            {
                if (!System.IO.File.Exists(m_stringLoggingFile))
                {
                    using (StreamWriter sw1 = System.IO.File.CreateText(m_stringLoggingFile))
                    {
                        sw1.WriteLine(String.Format("{0}: {1}", DateTime.Now.ToString("G"), stringData_in));
                    }
                }
                else
                {
                    using (StreamWriter sw1 = System.IO.File.AppendText(m_stringLoggingFile))
                    {
                        sw1.WriteLine(String.Format("{0}: {1}", DateTime.Now.ToString("G"), stringData_in));
                    }
                }
            }
        }

    }
}
