/*
 * Sends one SMTP email on behalf of COM clients through the single method of a late-bound
 * IDispatch interface. Each call first tries to connect to the local secRMM WMI provider; only if
 * that succeeds does it ask the provider for its DebugSecRMM property, and a nonzero answer gives
 * the log file a path next to the assembly. The order matters: GetSecRMMDebugFlag reuses the
 * management class and parameter object that GetSecRMMWMIProvider stores, and Log writes nothing
 * until that path is set. The recipient list is split on semicolons, the sender and the first
 * recipient are parsed, and the message is built from them. The SMTP client is then configured
 * with a numeric port, optional credentials whose password is decrypted through
 * CryptographyDllWrapper, and optional SSL. Every failure is caught, logged when logging is on,
 * and reported as false.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CryptographyDll;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;

namespace secRMMSendEmail
{
    // interface for 'com callable wrapper'
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IsecRMMSendEmail
    {
        /// <summary>
        /// Every argument arrives as a string: the port is converted with Convert.ToInt32, and the
        /// SSL flag turns SSL on only when it is exactly "true".
        /// </summary>
        bool SendEmail(string stringEmailTo_in, string stringEmailFrom_in, string stringEmailSubject_in, string stringEmailBody_in, string stringSMTPServer_in, string stringSMTPServerPort_in, string stringSMTPUserid_in, string stringSMTPEncryptedPassword_in, string stringSMTPUseSSL_in);
    }



    // secRMMSendEmail dll
    [Guid("42D0A10F-2581-4708-9DE1-98A0EA09785B")]
    [ComVisible(true)]
    [ProgId("secRMMSendEmail.dll")]
    [ClassInterface(ClassInterfaceType.None)]
    public class secRMMSendEmail : IsecRMMSendEmail
    {
        /// <summary>
        /// Null means logging is off; only GetSecRMMDebugFlag assigns it, so once set it stays set
        /// for later calls on the same object.
        /// </summary>
        private string m_stringLoggingFile = null;
        /// <summary>
        /// Both WMI fields are filled by GetSecRMMWMIProvider and then read by GetSecRMMDebugFlag,
        /// which cannot work without them.
        /// </summary>
        private ManagementClass m_ManagementClassSecRMM = null;
        private ManagementBaseObject m_ManagementBaseObjectSecRMMInputParams = null;


        // This method sends an email.
        [ComVisible(true)]
        public bool SendEmail(string stringEmailTo_in, string stringEmailFrom_in, string stringEmailSubject_in, string stringEmailBody_in, string stringSMTPServer_in, string stringSMTPServerPort_in, string stringSMTPUserid_in, string stringSMTPEncryptedPassword_in, string stringSMTPUseSSL_in)
        {
            // Stays false unless Send returns without throwing.
            bool l_boolSentEmail = false;

            // Get the secRMM WMI Provider.
            if (GetSecRMMWMIProvider())
            {
                // Called only after the provider connection succeeded, because it dereferences the
                // two fields that the connection fills.
                GetSecRMMDebugFlag();
            }

            // Goes to the file only when the debug flag set a log path; otherwise this and every
            // later Log call does nothing.
            Log("secRMMSendEmail entered...");

            try
            {
                string[] l_stringArrayOfEmailToValues = stringEmailTo_in.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                System.Net.Mail.MailAddress l_MailAddressFrom = null;
                System.Net.Mail.MailAddress l_MailAddressTo = null;

                Log("secRMMSendEmail stringEmailFrom_in=" + stringEmailFrom_in);
                // A bad sender is only logged and leaves the address null, so the check before
                // building the message skips sending instead of throwing. ArgumentNullException is
                // caught before ArgumentException because it derives from it.
                try
                {
                    l_MailAddressFrom = new System.Net.Mail.MailAddress(stringEmailFrom_in);
                }
                catch (ArgumentNullException ex) { Log("secRMMSendEmail MailAddressFrom ArgumentNullException=" + ex.Message); } 
                catch (ArgumentException ex) { Log("secRMMSendEmail MailAddressFrom ArgumentException=" + ex.Message); } 
                catch (FormatException ex) 
                {
                    Log("secRMMSendEmail MailAddressFrom FormatException=" + ex.Message);
                    if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message)) { Log("secRMMSendEmail MailAddressFrom FormatException.InnerException=" + ex.InnerException.Message); }
                    if (ex.Data.Count > 0) 
                    {
                        foreach (System.Collections.DictionaryEntry de in ex.Data)
                        {
                            // Any Data entries on the exception go to the console, not to the log
                            // file.
                            Console.WriteLine("    Key: {0,-20}      Value: {1}",
                                              "'" + de.Key.ToString() + "'", de.Value);
                        }

                    }
                }
                catch (Exception ex) { Log("secRMMSendEmail MailAddressFrom Exception=" + ex.Message); }


                Log("secRMMSendEmail stringEmailTo_in=" + stringEmailTo_in);
                Log("secRMMSendEmail l_stringArrayOfEmailToValues.Length=" + l_stringArrayOfEmailToValues.Length);
                // If the list was empty or held only semicolons, indexing [0] throws
                // IndexOutOfRangeException; the outer catch handles it and the method returns
                // false.
                Log("secRMMSendEmail l_stringArrayOfEmailToValues[0].Trim()=" + l_stringArrayOfEmailToValues[0].Trim());
                try
                {
                    // Only the first recipient is parsed here, after trimming; it becomes the
                    // message's primary To address.
                    l_MailAddressTo = new System.Net.Mail.MailAddress(l_stringArrayOfEmailToValues[0].Trim());
                }
                catch (ArgumentNullException ex) { Log("secRMMSendEmail MailAddressTo ArgumentNullException=" + ex.Message); }
                catch (ArgumentException ex) { Log("secRMMSendEmail MailAddressTo ArgumentException=" + ex.Message); }
                catch (FormatException ex)
                {
                    Log("secRMMSendEmail MailAddressTo FormatException=" + ex.Message);
                    if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message)) { Log("secRMMSendEmail MailAddressTo FormatException.InnerException=" + ex.InnerException.Message); }
                    if (ex.Data.Count > 0)
                    {
                        foreach (System.Collections.DictionaryEntry de in ex.Data)
                        {
                            Console.WriteLine("    Key: {0,-20}      Value: {1}",
                                              "'" + de.Key.ToString() + "'", de.Value);
                        }

                    }

                }
                catch (Exception ex) { Log("secRMMSendEmail MailAddressTo Exception=" + ex.Message); }

                // Sending proceeds only when both addresses parsed; otherwise the method returns
                // false without raising an exception.
                if (l_MailAddressFrom != null && l_MailAddressTo != null)
                {
                    Log("secRMMSendEmail l_MailAddressFrom=" + l_MailAddressFrom.ToString());
                    Log("secRMMSendEmail l_MailAddressTo=" + l_MailAddressTo.ToString());


                    System.Net.Mail.MailMessage l_MailMessageObject = new System.Net.Mail.MailMessage(l_MailAddressFrom, l_MailAddressTo);
                    l_MailMessageObject.Subject = stringEmailSubject_in;
                    l_MailMessageObject.Body = stringEmailBody_in;
                    System.Net.Mail.SmtpClient l_SmtpClientObject = null;


                    // Add strings from one to end of array, if array length is 2 or more...
                    if (l_stringArrayOfEmailToValues.Length >= 1)
                    {
                        for (int l_intCounter = 1; l_intCounter < l_stringArrayOfEmailToValues.Length; l_intCounter++)
                        {
                            Log("secRMMSendEmail Adding " + l_stringArrayOfEmailToValues[l_intCounter].Trim());
                            l_MailMessageObject.To.Add(l_stringArrayOfEmailToValues[l_intCounter].Trim());
                        }
                    }
                    Log("secRMMSendEmail created MailMessage.");

                    // The body string is sent as HTML rather than plain text.
                    l_MailMessageObject.IsBodyHtml = true;
                    // A non-numeric port such as "smtp" makes Convert.ToInt32 throw
                    // FormatException, which the outer catch turns into false; "587" becomes 587.
                    l_SmtpClientObject = new System.Net.Mail.SmtpClient(stringSMTPServer_in, Convert.ToInt32(stringSMTPServerPort_in));
                    Log("secRMMSendEmail created SmtpClient.");


                    // Password is optional.
                    if (!string.IsNullOrEmpty(stringSMTPUserid_in) && !string.IsNullOrEmpty(stringSMTPEncryptedPassword_in))
                    {
                        // Credentials are attached only when both the user id and the encrypted
                        // password are non-empty; otherwise the client sends without credentials.
                        string l_stringPassword = GetDecryptedSMTPPassword(stringSMTPEncryptedPassword_in);
                        Log("secRMMSendEmail decrypted password.");
                        l_SmtpClientObject.Credentials = new System.Net.NetworkCredential(stringSMTPUserid_in, l_stringPassword);
                        Log("secRMMSendEmail created NetworkCredential.");
                    }

                    // Use SSL is optional.
                    // Default stringUseSSL is false.
                    if (stringSMTPUseSSL_in == "true")
                    {
                        l_SmtpClientObject.EnableSsl = true;
                        Log("secRMMSendEmail using SSL.");
                    }


                    Log("secRMMSendEmail sending message...");
                    // Send is synchronous; an SmtpException or any other failure skips the next
                    // two lines and leaves the result false.
                    l_SmtpClientObject.Send(l_MailMessageObject);
                    
                    
                    Log("secRMMSendEmail sent message.");
                    l_boolSentEmail = true;
                }
            }
            catch (Exception ex)
            {
                string stringException = ex.Message;
                // The outer catch is where all unhandled failures from building and sending the
                // message end up.
                Log("secRMMSendEmail: Exception=" + stringException);
            }

            return l_boolSentEmail;
        }

        /// <summary>
        /// Creates a fresh wrapper for each call; the wrapper loads its native library on first use
        /// and returns null when loading or decryption fails. That null, or null from a caught
        /// exception, is returned to SendEmail.
        /// </summary>
        private string GetDecryptedSMTPPassword(string stringEncryptedSMTPPasswordValue_in)
        {
            string l_stringDecryptedSMTPPasswordData = null; // Assume failure.
            try
            {
                CryptographyDllWrapper l_CryptographyDllWrapperObject = new CryptographyDllWrapper();
                if (l_CryptographyDllWrapperObject != null)
                {
                    l_stringDecryptedSMTPPasswordData = l_CryptographyDllWrapperObject.Decrypt(stringEncryptedSMTPPasswordValue_in);
                }
            }
            catch (Exception ex)
            {
                string stringException = ex.Message;
                Log("GetDecryptedSMTPPassword error: " + stringException);
                l_stringDecryptedSMTPPasswordData = null;
            }
            return l_stringDecryptedSMTPPasswordData;
        }



        // This method writes logging information to a log file.
        // Input:
        //  string stringData_in - The logging string to log.
        //
        // Return value: 
        //      null (void) 
        private void Log(string stringData_in)
        {
            // Each entry opens and closes the file, so an entry is on disk as soon as the call
            // returns; the file is created on the first write and appended to afterwards.
            if (m_stringLoggingFile != null)
            {
                if (!System.IO.File.Exists(m_stringLoggingFile))
                {
                    using (StreamWriter streamWriterObject = File.CreateText(m_stringLoggingFile))
                    {
                        // Each line is prefixed with the current local time in the culture's "G"
                        // (general, long time) format.
                        streamWriterObject.WriteLine(string.Format("{0}: {1}", DateTime.Now.ToString("G"), stringData_in));
                    }
                }
                else
                {
                    using (StreamWriter streamWriterObject = File.AppendText(m_stringLoggingFile))
                    {
                        streamWriterObject.WriteLine(string.Format("{0}: {1}", DateTime.Now.ToString("G"), stringData_in));
                    }
                }
            }
        }


        // This method gets the path for the secRMM WMI Provider.
        //
        // Return value: 
        //      bool - false - error
        private bool GetSecRMMWMIProvider()
        {
            // Returns true only when the namespace connection and the fetch of the GetProperty
            // parameters both succeed.
            bool l_boolOperationSucceeded = false; // Assume failure.

            // Get the secRMM provider.
            try
            {
                // The dot in the path addresses the local computer's secRMM namespace under
                // root\CIMV2.
                string l_strNameSpacePath = @"\\.\root\CIMV2\secRMM";

                // Make a connection to the local computer.
                // Use the connection options
                // to specify the authentication and 
                // authorization information.
                ConnectionOptions l_ConnectionOptions = new ConnectionOptions();

                // Make the connection
                ManagementScope l_ManagementScope = new ManagementScope(l_strNameSpacePath, l_ConnectionOptions);
                // Connect throws ManagementException when the namespace is not registered; the
                // catch below turns that into false.
                l_ManagementScope.Connect();


                // secRMM WMI Provider does not support MOF management, so get object directly.
                ManagementPath l_ManagementPath = new ManagementPath("secRMMWMIProvider");

                // secRMM WMI Provider doesn't support Instance Retrieval,
                // so we have to use the methods in the GetOptions argument. 
                ObjectGetOptions l_ObjectGetOptions = new ObjectGetOptions();

                this.m_ManagementClassSecRMM = new ManagementClass(l_ManagementScope, l_ManagementPath, l_ObjectGetOptions);

                // Fetches the input-parameter object of the provider's GetProperty method, which
                // GetSecRMMDebugFlag fills in and invokes.
                this.m_ManagementBaseObjectSecRMMInputParams = this.m_ManagementClassSecRMM.GetMethodParameters("GetProperty");
                l_boolOperationSucceeded = true;   
            }
            catch (ManagementException ex1)
            {
                string stringErrorInManagementException = ex1.Message;
                l_boolOperationSucceeded = false;
            }
            catch (Exception ex)
            {
                string stringErrorInException = ex.Message;
                l_boolOperationSucceeded = false;
            }

            return l_boolOperationSucceeded;
        }


        /// <summary>
        /// Returns true only when the provider reports a debug value other than "0" and the log
        /// path was set from it.
        /// </summary>
        private bool GetSecRMMDebugFlag()
        {
            bool l_boolOperationSucceeded = false; // Assume failure.

            try
            {

                // Set InputParameters
                m_ManagementBaseObjectSecRMMInputParams["booleanResolveVariables"] = false;
                // Asks for the DebugSecRMM property with variable resolution off and an empty user
                // SID.
                m_ManagementBaseObjectSecRMMInputParams["strPropertyName"] = "DebugSecRMM";
                m_ManagementBaseObjectSecRMMInputParams["strUserSID"] = "";
                
                ManagementBaseObject l_ManagementBaseObjectOutputParams = m_ManagementClassSecRMM.InvokeMethod("GetProperty", m_ManagementBaseObjectSecRMMInputParams, null);
                // A ReturnValue that is not a string makes the cast throw, which is caught as
                // failure. Null, empty or "0" leave logging off; any other value, such as "1",
                // turns it on.
                string l_stringSecRMMDebugOutputValue = (string)l_ManagementBaseObjectOutputParams["ReturnValue"];
                if (!string.IsNullOrEmpty(l_stringSecRMMDebugOutputValue))
                {
                    if (l_stringSecRMMDebugOutputValue != "0")
                    {
                        // UriBuilder is used since CodeBase returns a URI, not just a path.
                        UriBuilder l_UriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                        // CodeBase is a file URI, so its path part is unescaped (for example %20
                        // back to a space) before the directory is taken.
                        string l_strAssemblyPath = Path.GetDirectoryName(Uri.UnescapeDataString(l_UriBuilder.Path));
                        // The log file sits in the assembly's own directory under a fixed name.
                        m_stringLoggingFile = l_strAssemblyPath + @"\secRMMSendEmail.log";
                        l_boolOperationSucceeded = true;  
                    }
                }
            }
            catch (ManagementException ex1)
            {
                string stringErrorInManagementException = ex1.Message;
                l_boolOperationSucceeded = false;
            }
            catch (Exception ex)
            {
                string stringErrorInException = ex.Message;
                l_boolOperationSucceeded = false;
            }

            // A false result only leaves logging off; SendEmail ignores this return value.
            return l_boolOperationSucceeded;
        }

    }//end public class secRMMSendEmail 
}// end namespace
