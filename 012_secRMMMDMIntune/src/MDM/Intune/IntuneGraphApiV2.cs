/*
 * Answers three commands picked by the TESTNAME argument: test a connection to an Azure tenant,
 * look up a device by serial number in Intune through Microsoft Graph, or start a PowerShell
 * script for a user's policy. DoWork records the command in m_stringFunctionName, loads
 * credentials, then dispatches; the connection, lookup and compliance steps all read that field
 * and the credential fields on the base class. A device lookup authenticates through
 * AzureAuthentication, queries Graph, deserializes the JSON with DataContractJsonSerializer, and
 * matches serial numbers. When compliance is required it may call the NAC service in three chained
 * requests, with static fields passing endpoint data from one request to the next. It then builds
 * a summary string, and SetReturnMessage turns the final device state into the error text the
 * caller sees.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using secRMMAzureAuthentication;
using secRMMMDMIntune.ProgramArgumentsParser;

namespace secRMMMDMIntune.MDM.Intune
{
    /// <summary>
    /// Relies on inherited members such as m_ProgramArguments, m_stringDeviceSerialNumber,
    /// m_enumDeviceRequiredState, m_enumDeviceState, the message fields, Log, SetErrorMessage,
    /// Decrypt and AreSerialNumbersEqual. Results reach the caller through those fields as well as
    /// through the bool return values.
    /// </summary>
    public class IntuneGraphApiV2 : MDMBaseClass, MDMInterface
    {
        ////====================================================================
        //// Declarartions
        public const string m_stringMDMName = "Intune";                                    // MDM Name.
        public const string m_stringCacheIntuneFileName = "secRMMCacheIntune.txt";         // Name of file in C:/Program Files/secRMM that contains MDM properties
        public const string m_stringCacheIntuneFileName2 = "secRMMCacheIntune2.txt";        // Name of file in C:/Program Files/secRMM that contains MDM properties
        public const string m_stringDataSeparator = "//===Intune Data===";                  // Separator string after "comment" lines in secRMMCacheIntune.txt
        public const string m_stringHandleAzureOAuthLimitationNeedUserId = "secRMMMDMUserCredentials.txt";
        public const string m_stringHandleAzureOAuthLimitationNeedCertificate = "secRMMMDMCertificateCredentials.txt";
        /// <summary>
        /// Base collection URL for managed devices; GetSpecificDeviceFromAzureIntune appends the
        /// filter below to query one serial number at a time.
        /// </summary>
        public const string m_stringGraphApiIntuneURL = "https://graph.microsoft.com/v1.0/deviceManagement/managedDevices";  // Microsoft Graph API for Intune
        /// <summary>
        /// The %20 sequences are encoded spaces, so the query reads serialNumber eq
        /// '&lt;value&gt;'. For example, serial ABC123 becomes
        /// ?$filter=serialNumber%20eq%20'ABC123' after the base URL.
        /// </summary>
        public const string m_stringIntuneURLFilter = "?$filter=serialNumber%20eq%20'{0}'";                                    // filter format for Intune query of a single device
        /// <summary>
        /// Relative path with the user id in place of {0}; GetUserDataFromAzure prefixes it with
        /// the Graph host.
        /// </summary>
        public const string m_stringGraphApiSuffixToGetUserData = "v1.0/users/{0}";         // GraphAPI string for user data
        /// <summary>
        /// Fallback source of credentials, read by GetRequireMDMEnrollmentFromSecRMM when the
        /// program arguments leave any connection value empty.
        /// </summary>
        public secRMM m_secRMM = new secRMM();
        /// <summary>
        /// Host used only by GetIntuneServiceEndpoints to list the service endpoints of a service
        /// principal, which is where the NAC service address comes from.
        /// </summary>
        private static string m_stringGraphAPIURI = "https://graph.windows.net";
        /// <summary>
        /// Out-of-band redirect URI, passed unchanged to whichever AzureAuthentication request
        /// method ConnectToAzureTenant picks.
        /// </summary>
        private const string m_stringRedirectURI = "urn:ietf:wg:oauth:2.0:oob";
        /// <summary>
        /// Static, so it outlives this instance. It is set by GetIntuneServiceEndpoints to the
        /// first endpoint named NACAPIService. Its uri is dereferenced by
        /// GetIntuneNACAPIServiceServices and GetIntuneNonCompliantDevices, so those must run only
        /// after that lookup succeeds.
        /// </summary>
        private static IntuneServiceEndpoint m_IntuneServiceEndpoint = null;
        /// <summary>
        /// Static. It is filled by GetIntuneNACAPIServiceServices; its complianceApiEndpointAddress
        /// is the path GetIntuneNonCompliantDevices posts to.
        /// </summary>
        private static IntuneNacServiceServices m_IntuneNacServiceServices = null;
        /// <summary>
        /// Application id placed in the servicePrincipalsByAppId segment of the endpoint lookup
        /// URL.
        /// </summary>
        private static string m_stringIntuneWellknownApplicationId = "0000000a-0000-0000-c000-000000000000";
        /// <summary>
        /// api-version query value sent with the service endpoint lookup only; the two later NAC
        /// requests use their own version strings.
        /// </summary>
        private static string m_stringIntuneServiceEndpointsVersion = "1.6";
        /// <summary>
        /// Static holder for the most recently parsed non-compliant device list. It is replaced on
        /// every successful POST.
        /// </summary>
        private static IntuneNacServiceNonCompliantDevices m_IntuneNacServiceNonCompliantDevices = null;
        /// <summary>
        /// Decides whether the compliance check consults the NAC service. GetDevice turns it off
        /// for the UserIdPassword method, leaving the Graph complianceState as the only source.
        /// </summary>
        private bool m_boolUseIntuneNAC = true;
        /// <summary>
        /// Set before the NAC check starts. SetReturnMessage pairs it with
        /// m_boolIntuneNACReturnCode to detect an attempt that never got an answer.
        /// </summary>
        private static bool m_boolAttemptCallToIntuneNAC = false;
        /// <summary>
        /// Becomes true only once the NAC compliance POST has returned a response. Being private
        /// static and never assigned false here, it stays true for the rest of the process once
        /// set.
        /// </summary>
        private static bool m_boolIntuneNACReturnCode = false;

        /// <summary>
        /// One entry of the service endpoint list. DataContractJsonSerializer binds JSON keys by
        /// member name, and keys with no matching member are left null. Of these members,
        /// serviceName, uri and resourceId are read in this class.
        /// </summary>
        [DataContract]
        public class IntuneServiceEndpoint
        {
            [DataMember]
            public string odata_type { get; set; }
            [DataMember]
            public string objectType { get; set; }
            [DataMember]
            public string objectId { get; set; }
            [DataMember]
            public string deletionTimestamp { get; set; }
            [DataMember]
            public string capability { get; set; }
            [DataMember]
            public string serviceId { get; set; }
            [DataMember]
            public string serviceName { get; set; }
            [DataMember]
            public string uri { get; set; }
            [DataMember]
            public string resourceId { get; set; }
        }

        /// <summary>
        /// Envelope of the service endpoint response. GetIntuneServiceEndpoints walks value, so a
        /// response without that array throws inside its try block and is reported as an error.
        /// </summary>
        [DataContract]
        public class IntuneServiceEndpoints
        {
            [DataMember]
            public string odata_metadata { get; set; }
            [DataMember]
            public List<IntuneServiceEndpoint> value;
        }

        /// <summary>
        /// Response of the NAC services request. Only complianceApiEndpointAddress is consumed,
        /// when GetIntuneNonCompliantDevices builds its POST address.
        /// </summary>
        [DataContract]
        public class IntuneNacServiceServices
        {
            [DataMember]
            public string redirectUrl { get; set; }
            [DataMember]
            public string maxBatchResultCount { get; set; }
            [DataMember]
            public string deviceApiEndpointAddress { get; set; }
            [DataMember]
            public string complianceApiEndpointAddress { get; set; }
        }

        /// <summary>
        /// Nested hardware block of a managed device. ProcessMatchedDeviceFromAzureIntune falls
        /// back to these values when the matching top-level field is empty, and cellularTechnology
        /// comes only from here.
        /// </summary>
        [DataContract]
        public class IntuneDeviceHardware
        {
            [DataMember]
            public string serialNumber { get; set; }
            [DataMember]
            public string imei { get; set; }
            [DataMember]
            public string meid { get; set; }
            [DataMember]
            public string phoneNumber { get; set; }
            [DataMember]
            public string subscriberCarrier { get; set; }
            [DataMember]
            public string cellularTechnology { get; set; }
            [DataMember]
            public string wifiMac { get; set; }
        }

        /// <summary>
        /// One managed device from Graph. complianceState is not just read: the NAC check may
        /// overwrite it with "false" on this object, and later steps read the changed value.
        /// azureActiveDirectoryDeviceId is the key matched against the NAC list.
        /// </summary>
        [DataContract]
        public class IntuneDevice
        {
            [DataMember]
            public string id { get; set; }
            [DataMember]
            public string userId { get; set; }
            [DataMember]
            public string deviceName { get; set; }
            [DataMember]
            public IntuneDeviceHardware hardwareInformation { get; set; }
            [DataMember]
            public string chassisType { get; set; }
            [DataMember]
            public string complianceState { get; set; }
            [DataMember]
            public string jailBroken { get; set; }
            [DataMember]
            public string imei { get; set; }
            [DataMember]
            public string azureActiveDirectoryDeviceId { get; set; }
            [DataMember]
            public string azureADDeviceId { get; set; }
            [DataMember]
            public string serialNumber { get; set; }
            [DataMember]
            public string phoneNumber { get; set; }
            [DataMember]
            public string wiFiMacAddress { get; set; }
            [DataMember]
            public string subscriberCarrier { get; set; }
            [DataMember]
            public string meid { get; set; }
        }

        /// <summary>
        /// Graph collection envelope. PostProcessResponseFromGetSpecificDeviceFromAzureIntune
        /// treats a non-empty value list as a hit.
        /// </summary>
        [DataContract]
        public class IntuneDevices
        {
            [DataMember]
            public string ODataContext { get; set; }
            [DataMember]
            public List<IntuneDevice> value;
        }

        /// <summary>
        /// Body returned by the NAC compliance POST. GetIntuneNonCompliantDevices iterates devices;
        /// a null list throws inside its try block and is logged as an error.
        /// </summary>
        [DataContract]
        public class IntuneNacServiceNonCompliantDevices
        {
            [DataMember]
            public List<IntuneNacServiceNonCompliantDevice> devices;
            [DataMember]
            public string continuationToken { get; set; }
        }

        /// <summary>
        /// Entry of the non-compliant list. Only azureDeviceId takes part in the comparison; the
        /// other members are deserialized but not examined.
        /// </summary>
        [DataContract]
        public class IntuneNacServiceNonCompliantDevice
        {
            [DataMember]
            public string azureDeviceId { get; set; }
            [DataMember]
            public string complianceState { get; set; }
            [DataMember]
            public string imei { get; set; }
            [DataMember]
            public string isManaged { get; set; }
            [DataMember]
            public string lastContactTimeUtc { get; set; }
            [DataMember]
            public string macAddress { get; set; }
            [DataMember]
            public string manufacturer { get; set; }
            [DataMember]
            public string meid { get; set; }
            [DataMember]
            public string model { get; set; }
            [DataMember]
            public string osVersion { get; set; }
            [DataMember]
            public string serialNumber { get; set; }
            [DataMember]
            public string udid { get; set; }
        }

        /// <summary>
        /// User record from the Graph users endpoint. GetUserDataFromAzure builds its text from
        /// displayName and userPrincipalName.
        /// </summary>
        [DataContract]
        public class AzureUser
        {
            [DataMember]
            public List<string> businessPhones;
            [DataMember]
            public string ODataContext { get; set; }
            [DataMember]
            public string displayName { get; set; }
            [DataMember]
            public string givenName { get; set; }
            [DataMember]
            public string jobTitle { get; set; }
            [DataMember]
            public string mail { get; set; }
            [DataMember]
            public string mobilePhone { get; set; }
            [DataMember]
            public string officeLocation { get; set; }
            [DataMember]
            public string preferredLanguage { get; set; }
            [DataMember]
            public string surname { get; set; }
            [DataMember]
            public string userPrincipalName { get; set; }
            [DataMember]
            public string id { get; set; }
        }

        //// Constructor
        public IntuneGraphApiV2(ProgramArgumentsIntune ProgramArgumentsIntune_in)
        {
            // Only stores the arguments; nothing is read from them until DoWork runs.
            m_ProgramArguments = ProgramArgumentsIntune_in;
        }

        //// GetProgramArguments
        public bool GetProgramArguments(string stringTestName_in)
        {
            // Branches on the m_stringFunctionName field, which DoWork sets just before calling,
            // not on the parameter. An unrecognized name reads nothing and still returns true.
            bool boolReturnCode = true;
            Log("IntuneGraphApi.GetProgramArguments enter.");
            // String.Compare without an ignore-case flag is case-sensitive, so the command names
            // must match exactly.
            if (String.Compare(m_stringFunctionName, "INTUNE_GETUSERPOLICY") == 0)
            {
                boolReturnCode = GetProgramArgumentsGETUSERPOLICY();
            }
            else if (String.Compare(m_stringFunctionName, "INTUNE_TESTCONNECTION2") == 0)
            {
                boolReturnCode = GetProgramArgumentsTESTCONNECTION();
            }
            else if (String.Compare(m_stringFunctionName, "INTUNE_GETDEVICE2") == 0)
            {
                boolReturnCode = GetProgramArgumentsGETDEVICE();
            }
            return boolReturnCode;
        }

        //// GetProgramArgumentsTESTCONNECTION
        public bool GetProgramArgumentsTESTCONNECTION()
        {
            bool boolReturnCode = true;
            Log("IntuneGraphApi.GetProgramArgumentsTESTCONNECTION enter.");

            // Copies the five connection values verbatim. Any that come back empty make
            // GetIntuneConnectionProperties switch to the configuration fallback, which replaces
            // all of them.
            m_stringAuthorizationMethod = m_ProgramArguments.GetStringProperty("AuthorizationMethod");
            m_stringTenantId = m_ProgramArguments.GetStringProperty("TenantId");
            m_stringApplicationId = m_ProgramArguments.GetStringProperty("ApplicationId");
            m_stringUserId = m_ProgramArguments.GetStringProperty("UserId");
            m_stringPassword = m_ProgramArguments.GetStringProperty("Password");

            return boolReturnCode;
        }

        //// GetProgramArgumentsGETUSERPOLICY
        public bool GetProgramArgumentsGETUSERPOLICY()
        {
            bool boolReturnCode = true;
            Log("IntuneGraphApi.GetProgramArgumentsGETUSERPOLICY enter.");

            // The secret arrives encrypted and is stored only after Decrypt. An empty result stops
            // the other values from being read and returns false. DoWork does not check that
            // return, so GetUserPolicy can still run with the password field empty.
            string stringPassword = m_ProgramArguments.GetStringProperty("AppSecret");
            Log("IntuneGraphApi.GetProgramArgumentsGETUSERPOLICY: AppSecret (encrypted) " + stringPassword);
            m_stringPassword = Decrypt(stringPassword);
            // Both a null and an empty decryption result count as failure here.
            if (!String.IsNullOrEmpty(m_stringPassword))
            {
                m_stringAuthorizationMethod = m_ProgramArguments.GetStringProperty("AuthorizationMethod");
                Log("IntuneGraphApi.GetProgramArgumentsGETUSERPOLICY: AuthorizationMethod " + m_stringAuthorizationMethod);

                m_stringTenantId = m_ProgramArguments.GetStringProperty("TenantId");
                Log("IntuneGraphApi.GetProgramArgumentsGETUSERPOLICY: TenantId " + m_stringTenantId);
                m_stringApplicationId = m_ProgramArguments.GetStringProperty("ApplicationId");
                Log("IntuneGraphApi.GetProgramArgumentsGETUSERPOLICY: ApplicationId " + m_stringApplicationId);
            }
            else {
                Log("IntuneGraphApi.GetProgramArgumentsGETUSERPOLICY: AppSecret decrytion failed.");
                boolReturnCode = false;
            }

            return boolReturnCode;
        }

        //// GetRequireMDMEnrollmentFromSecRMM
        //
        // This method attempts to get the user name and password from the agent
        // config file.
        public bool GetRequireMDMEnrollmentFromSecRMM()
        {
            // Reads credentials from the shared configuration object. Initialize runs at most once
            // per object because of m_boolInitializeCalled. Values are copied only if
            // initialization succeeded, and then all six fields are overwritten, including any
            // already set from arguments.
            bool boolReturnCode = false;
            Log("IntuneGraphApi.GetRequireMDMEnrollmentFromSecRMM enter.");

            // See if m_secRMM object was instantiated.
            if (m_secRMM == null)
            {
                m_secRMM = new secRMM();
            }

            if (m_secRMM != null)
            {
                // The called flag and the succeeded flag are separate, so an earlier failed
                // Initialize is not retried and leaves the method returning false.
                if (!m_secRMM.m_boolInitializeCalled)
                {
                    m_secRMM.Initialize();
                }
                if (m_secRMM.m_boolInitialized)
                {
                    Log("IntuneGraphApi.GetRequireMDMEnrollmentFromSecRMM using properties in secRMM");
                    // From here down, all six values are replaced together, so a partial set from
                    // the command line is not kept.
                    m_stringAuthorizationMethod = m_secRMM.m_stringAuthorizationMethod;
                    m_stringTenantId = m_secRMM.m_stringTenantId;
                    m_stringApplicationId = m_secRMM.m_stringApplicationId;
                    m_stringUserId = m_secRMM.m_stringUserId;
                    m_stringPassword = m_secRMM.m_stringPassword;
                    m_stringMDMCache = m_secRMM.m_stringMDMCache;
                    boolReturnCode = true;
                }
            }
            return boolReturnCode;
        }

        //// connect to the Azure tenant
        //
        public bool GetIntuneConnectionProperties(bool boolPromptUser_in)
        {
            // Two passes over the same five checks. The first triggers the configuration fallback
            // if anything is empty; the second decides the result after that fallback.
            // boolPromptUser_in only changes what is logged, and the return value is false in both
            // branches whenever a value is still missing.
            bool boolReturnCode = true;
            Log("IntuneGraphApi.GetIntuneConnectionProperties enter.");

            if (String.IsNullOrEmpty(m_stringAuthorizationMethod) ||
                String.IsNullOrEmpty(m_stringTenantId) ||
                String.IsNullOrEmpty(m_stringApplicationId) ||
                String.IsNullOrEmpty(m_stringUserId) ||
                String.IsNullOrEmpty(m_stringPassword))
            {
                // Its own return value is ignored; the re-check below is what decides.
                GetRequireMDMEnrollmentFromSecRMM();
            }

            if (String.IsNullOrEmpty(m_stringAuthorizationMethod) ||
                String.IsNullOrEmpty(m_stringTenantId) ||
                String.IsNullOrEmpty(m_stringApplicationId) ||
                String.IsNullOrEmpty(m_stringUserId) ||
                String.IsNullOrEmpty(m_stringPassword))
            {
                boolReturnCode = false;
                if (boolPromptUser_in == false)
                {
                    m_stringErrorMessage = "IntuneGraphApi.GetIntuneConnectionProperties: ERROR: Missing required parameters.";
                    Log(m_stringErrorMessage);
                    // Each missing value is logged as NULL so the log shows exactly which one is
                    // absent.
                    Log(String.Format("   AuthorizationMethod: {0}", ((!String.IsNullOrEmpty(m_stringAuthorizationMethod)) ? m_stringAuthorizationMethod : "NULL")));
                    Log(String.Format("   TenantId: {0}", ((!String.IsNullOrEmpty(m_stringTenantId)) ? m_stringTenantId : "NULL")));
                    Log(String.Format("   ApplicationId: {0}", ((!String.IsNullOrEmpty(m_stringApplicationId)) ? m_stringApplicationId : "NULL")));
                    Log(String.Format("   UserId: {0}", ((!String.IsNullOrEmpty(m_stringUserId)) ? m_stringUserId : "NULL")));
                    // The password itself is never written; only whether it is present.
                    Log(String.Format("   Password: {0}", ((!String.IsNullOrEmpty(m_stringPassword)) ? "********" : "NULL")));
                }
                else
                {
                    // Logged as a warning because the caller is expected to collect the values
                    // itself after this returns false.
                    string stringMessage = (String.Format("IntuneGraphApi.GetIntuneConnectionProperties: WARNING: Missing required parameters.") +
                        "Caller will prompt user for parameters");
                    Log(stringMessage);
                }
            }
            return boolReturnCode;
        }

        /// <summary>
        /// Non-empty arguments replace the stored fields and empty ones keep the current values, so
        /// callers may pass the fields back in unchanged. The request method and the token checks
        /// use m_stringFunctionName rather than stringFunctionName_in.
        /// </summary>
        public bool ConnectToAzureTenant(string stringFunctionName_in, string stringAuthorizationMethod_in, string stringTenantId_in, string stringApplicationId_in, string stringUserId_in, string stringPassword_in)
        {
            Log("IntuneGraphApi.ConnectToAzureTenant enter.");

            if (!String.IsNullOrEmpty(stringAuthorizationMethod_in))
                m_stringAuthorizationMethod = stringAuthorizationMethod_in;

            if (!String.IsNullOrEmpty(stringTenantId_in))
                m_stringTenantId = stringTenantId_in;

            if (!String.IsNullOrEmpty(stringApplicationId_in))
                m_stringApplicationId = stringApplicationId_in;

            if (!String.IsNullOrEmpty(stringUserId_in))
                m_stringUserId = stringUserId_in;

            if (!String.IsNullOrEmpty(stringPassword_in))
                m_stringPassword = stringPassword_in;

            // The password is left out of this log block, unlike the other four values.
            Log("IntuneGraphApi.ConnectToAzureTenant AuthorizationMethod: " + m_stringAuthorizationMethod);
            Log("IntuneGraphApi.ConnectToAzureTenant TenantId: " + m_stringTenantId);
            Log("IntuneGraphApi.ConnectToAzureTenant ApplicationId: " + m_stringApplicationId);
            Log("IntuneGraphApi.ConnectToAzureTenant UserId: " + m_stringUserId);

            // The method names are compared case-insensitively. A value matching none of the three
            // sends no request, and the result then depends only on the token check in
            // ProcessConnectionResults.
            if (String.Compare(m_stringAuthorizationMethod, "UserIdPassword", true) == 0)
            {   // connect using userid and password
                AzureAuthentication.RequestAccessUsingUserIdPassword(m_stringFunctionName, m_stringTenantId, m_stringApplicationId, m_stringUserId, m_stringPassword, m_stringRedirectURI);
            }
            else if (String.Compare(m_stringAuthorizationMethod, "AppSecret", true) == 0)
            {   // connect using application secret
                AzureAuthentication.RequestAccessUsingApplicationSecret(m_stringFunctionName, m_stringTenantId, m_stringApplicationId, m_stringUserId, m_stringPassword, m_stringRedirectURI);
            }
            else if (String.Compare(m_stringAuthorizationMethod, "Certificate", true) == 0)
            {   // connect using certificate
                AzureAuthentication.RequestAccessUsingCertificate(m_stringFunctionName, m_stringTenantId, m_stringApplicationId, m_stringUserId, m_stringPassword, m_stringRedirectURI);
            }

            // The outcome rests on whether a Graph token can be retrieved afterwards, not on any
            // return value from the request methods above.
            return ProcessConnectionResults();
        }

        public bool ProcessConnectionResults()
        {
            // For the three known commands, success means AzureAuthentication can now supply a
            // non-empty token for the Graph resource. Any other command name returns true without
            // checking.
            bool boolReturnCode = true;
            // Processing functions should validate their access tokens.

            if ((m_stringFunctionName == "INTUNE_TESTCONNECTION2") || (m_stringFunctionName == "INTUNE_GETDEVICE2") || (m_stringFunctionName == "INTUNE_GETUSERPOLICY"))
            {
                if (String.IsNullOrEmpty(AzureAuthentication.GetAccessToken(AzureAuthentication.GetResourceGraphApiURI())))
                {
                    boolReturnCode = false;
                    string stringMessage = "IntuneGraphApi.ProcessConnectionResults: ERROR: Could not obtain the Graph Authentication Token.";
                    Log(stringMessage);
                }
            }

            // On failure, the authentication layer's error text is copied into
            // m_stringErrorMessage so the caller sees the underlying reason.
            if ((boolReturnCode == false) && (!String.IsNullOrEmpty(AzureAuthentication.m_stringErrorMessage)))
            {
                Log(AzureAuthentication.m_stringErrorMessage);
                m_stringErrorMessage = AzureAuthentication.m_stringErrorMessage;
            }

            return boolReturnCode;
        }

        /// <summary>
        /// Being connected means only that a non-empty Graph token is available; tokens for the NAC
        /// resource are not checked here.
        /// </summary>
        public bool IsConnectedToAzureTenant()
        {
            Log("IntuneGraphApi.IsConnectedToAzureTenant enter.");

            // Validate the access token(s)
            return !String.IsNullOrEmpty(AzureAuthentication.GetAccessToken(AzureAuthentication.GetResourceGraphApiURI()));
        }

        //// Function called from input program.
        //
        // Main entry into class
        public bool DoWork()
        {
            // TESTNAME sets m_stringFunctionName, which almost every later step reads. A name
            // outside the three commands leaves the result false.
            bool boolReturnCode = false;
            Log("IntuneGraphApi.DoWork enter.");

            m_stringFunctionName = m_ProgramArguments.GetStringProperty("TESTNAME");
            // Its return value is not used; each command checks what it needs later.
            GetProgramArguments(m_stringFunctionName);

            if (String.Compare(m_stringFunctionName, "INTUNE_GETUSERPOLICY") == 0)
            {
                Log("IntuneGraphApi.DoWork INTUNE_GETUSERPOLICY");
                boolReturnCode = GetUserPolicy(m_stringFunctionName);
            }
            else if (String.Compare(m_stringFunctionName, "INTUNE_TESTCONNECTION2") == 0)
            {
                boolReturnCode = TestIntuneConnection(m_stringFunctionName);
            }
            else if (String.Compare(m_stringFunctionName, "INTUNE_GETDEVICE2") == 0)
            {
                boolReturnCode = GetDevice(m_stringFunctionName);
            }

            return boolReturnCode;
        }

        // Called by main testing controller with command line: INTUNE_TESTCONNECTION2
        // Test connetion via API
        private bool TestIntuneConnection(string stringFunctionName_in)
        {
            // Passing false makes missing parameters log as an error, since no prompting follows
            // in this path.
            Log("IntuneGraphApi.TestIntuneConnection enter.");
            bool boolReturnCode = GetIntuneConnectionProperties(false);
            if (boolReturnCode)
            {
                // The result of ConnectToAzureTenant is not used directly;
                // IsConnectedToAzureTenant performs the same token check right after.
                ConnectToAzureTenant(stringFunctionName_in, m_stringAuthorizationMethod, m_stringTenantId, m_stringApplicationId, m_stringUserId, m_stringPassword);
                if (IsConnectedToAzureTenant())
                {
                    string intuneAccessToken = AzureAuthentication.GetAccessToken(AzureAuthentication.GetResourceGraphApiURI());
                    if (!string.IsNullOrEmpty(intuneAccessToken))
                    {
                        boolReturnCode = true;
                        // Only the first ten characters of the token go into the message and the
                        // log.
                        m_stringSuccessMessage = String.Format("IntuneGraphApi.TestIntuneConnection: succeeded.\n" +
                            "Intune Authentication Token (first 10 bytes): {0}...", intuneAccessToken.Substring(0, 10));
                        Log(m_stringSuccessMessage);
                    }
                    else
                    {
                        boolReturnCode = false;
                    }
                }
                else
                {
                    Log("IntuneGraphApi.TestIntuneConnection call to ConnectToIntune failed.");
                    boolReturnCode = false;
                }
            }
            else
            {
                // The return value is already false from GetIntuneConnectionProperties.
                Log("IntuneGraphApi.TestIntuneConnection call to GetIntuneConnectionProperties failed.");
            }

            return boolReturnCode;
        }

        //
        // See if the device is in Intune
        public bool GetSpecificDeviceFromAzureIntune(out IntuneDevices IntuneDevice_out)
        {
            // Returns true and the parsed collection for the first serial variant Graph
            // recognizes. For example, a serial of A1~B2 queries A1 and, only if that yields no
            // device, then B2. If no variant matches, the out value is null, because each
            // post-processing call resets it.
            bool boolReturnCode = false;
            IntuneDevice_out = null;

            Log("IntuneGraphApi.GetSpecificDeviceFromAzureIntune enter.");

            string stringJSONIntuneDevice = null;

            try
            {
                // The serial number may hold several '~' separated variants; each one is queried
                // until Intune returns a match.

                string[] serialNumberArray = m_stringDeviceSerialNumber.Split('~');
                foreach (string oneSerialNumber in serialNumberArray)
                {
                    // Each variant goes into the filter by String.Format.
                    string stringIntuneURL = m_stringGraphApiIntuneURL + String.Format(m_stringIntuneURLFilter, oneSerialNumber);
                    // Blocks on the async request with GetAwaiter().GetResult(). HTTP failures are
                    // caught inside the async method and come back as null, which post-processing
                    // reports as "could not get device".
                    stringJSONIntuneDevice = GetSpecificDeviceFromAzureIntuneAsync(stringIntuneURL).GetAwaiter().GetResult();
                    boolReturnCode = PostProcessResponseFromGetSpecificDeviceFromAzureIntune(stringJSONIntuneDevice, out IntuneDevice_out);
                    if (boolReturnCode)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                string stringMessage = String.Format("IntuneGraphApi.GetSpecificDeviceFromAzureIntune: " +
                    "ERROR: Exception: {0}", e.Message);
                Log(stringMessage);
            }

            return boolReturnCode;
        }

        private async Task<string> GetSpecificDeviceFromAzureIntuneAsync(string stringIntuneURL_in)
        {
            // Token for the Graph resource; a missing token is logged as NULL and still sent as an
            // empty bearer value.
            string resource = AzureAuthentication.GetResourceGraphApiURI();
            string intuneAccessToken = AzureAuthentication.GetAccessToken(resource);
            Log(String.Format("IntuneGraphApi.GetSpecificDeviceFromAzureIntuneAsync IntuneAccessToken: {0}: {1} ", resource, (String.IsNullOrEmpty(intuneAccessToken) ? "NULL" : "<hidden>")));
            Log("IntuneGraphApi.GetSpecificDeviceFromAzureIntuneAsync GraphURL: " + stringIntuneURL_in);

            string authHeader = "Bearer " + intuneAccessToken;
            // A new client per request, carrying the bearer header as a default header.
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", authHeader);
            string l_stringDevice = null;
            try
            {
                // GetStringAsync throws for non-success HTTP status codes, so a 401 or 404 ends up
                // in the catch and yields null.
                l_stringDevice = await client.GetStringAsync(stringIntuneURL_in);
            }
            catch (Exception e)
            {
                // The full serial string, with all '~' variants, is recorded with the exception
                // text.
                SetErrorMessage(String.Format("IntuneGraphApi.GetSpecificDeviceFromAzureIntuneAsync: ERROR: SerialNumber: {0} {1}",
                    ((m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber), e.Message));
                Log(m_stringErrorMessage);
            }
            return l_stringDevice;
        }

        /// <summary>
        /// A null or empty body sets an error and clears the success message. A body with an empty
        /// value list returns false without setting any message. Only a non-empty list fills the
        /// out parameter and copies the raw JSON into m_stringSuccessMessage2.
        /// </summary>
        private bool PostProcessResponseFromGetSpecificDeviceFromAzureIntune(string stringJSONIntuneDevices_in, out IntuneDevices IntuneDevices_out)
        {
            bool boolReturnCode = false;
            IntuneDevices_out = null;

            if (!String.IsNullOrEmpty(stringJSONIntuneDevices_in))
            {
                MemoryStream MemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(stringJSONIntuneDevices_in));
                DataContractJsonSerializer dataContractJsonSerializer_Intune = new DataContractJsonSerializer(typeof(IntuneDevices));
                IntuneDevices IntuneDevices = (IntuneDevices)dataContractJsonSerializer_Intune.ReadObject(MemoryStream);

                // Any number of devices counts as a hit; the caller processes each one.
                if (IntuneDevices.value.Count > 0)
                {
                    // ReadObject consumed the stream, so it is rewound before the raw JSON text is
                    // read back out.
                    MemoryStream.Position = 0;
                    StreamReader StreamReader = new StreamReader(MemoryStream);
                    m_stringSuccessMessage2 = StreamReader.ReadToEnd();
                    IntuneDevices_out = IntuneDevices;
                    Log(String.Format("IntuneGraphApi.PostProcessResponseFromGetSpecificDeviceFromAzureIntune: {0} device returned from Intune.",
                        IntuneDevices.value.Count));
                    boolReturnCode = true;
                }
            }
            else
            {
                m_stringErrorMessage = "IntuneGraphApi.PostProcessResponseFromGetSpecificDeviceFromAzureIntune: " +
                                        "could not get device from Intune.";
                m_stringSuccessMessage = "";
            }
            return boolReturnCode;
        }

        //// Device operations
        private bool GetDevice(string stringFunctionName_in)
        {
            // Compliance is checked through the NAC service unless the UserIdPassword method is in
            // use, in which case Graph's own complianceState decides. Any other command name
            // returns false.
            bool boolReturnCode = false;
            Log("IntuneGraphApi.GetDevice enter.");

            if (stringFunctionName_in == "INTUNE_GETDEVICE2")
            {
                if (String.Compare(m_stringAuthorizationMethod, "UserIdPassword", true) == 0)
                {
                    m_boolUseIntuneNAC = false;
                }

                boolReturnCode = GetDeviceDirectlyFromIntune(stringFunctionName_in);
            }
            return boolReturnCode;
        }

        private bool GetDeviceDirectlyFromIntune(string stringFunctionName_in)
        {
            // Connects, looks the device up, evaluates every returned device, then converts the
            // final state into messages. If the connection fails, it returns false at once; any
            // error text comes from ProcessConnectionResults.
            bool boolReturnCode = false;
            Log("IntuneGraphApi.GetDevice2DirectlyFromIntuneV2 enter.");

            boolReturnCode = ConnectToAzureTenant(stringFunctionName_in, m_stringAuthorizationMethod, m_stringTenantId, m_stringApplicationId, m_stringUserId, m_stringPassword);

            if(boolReturnCode)
            {
                IntuneDevices IntuneDevices = new IntuneDevices();
                // The return value is overwritten below whenever at least one device was returned,
                // so the lookup result matters only when there is nothing to iterate.
                boolReturnCode = GetSpecificDeviceFromAzureIntune(out IntuneDevices);
                if (IntuneDevices != null)
                {
                    // With several devices, each one is evaluated in turn and the return value is
                    // whatever the last device produced.
                    foreach (IntuneDevice IntuneDevice in IntuneDevices.value)
                    {
                        // m_stringDeviceSerialNumber is replaced by the serial Intune reports
                        // before each device is evaluated. SetReturnMessage and later error
                        // messages print that value rather than the original '~'-joined input.
                        m_stringDeviceSerialNumber = IntuneDevice.serialNumber;
                        boolReturnCode = ProcessSpecificDeviceFromAzureIntune(stringFunctionName_in, IntuneDevice);
                    }
                }

                // Runs whether or not a device was found, so states such as NotEnrolled or
                // Uninitialized still produce an error message.
                SetReturnMessage();
                if (!boolReturnCode)
                {
                    // On failure the device summary is moved in front of the error text and the
                    // success message is cleared. For example, summary S and error E become "S E".
                    m_stringErrorMessage = m_stringSuccessMessage + " " + m_stringErrorMessage;
                    m_stringSuccessMessage = "";
                }
            }
            return boolReturnCode;
        }

        /// <summary>
        /// Starts from NotEnrolled, promotes to Enrolled on a serial match, and lets the compliance
        /// check refine that to Compliant or NotCompliant. The final result depends on the required
        /// state. Example: with Compliant required and Graph reporting "noncompliant", the state
        /// ends at NotCompliant and the method returns false.
        /// </summary>
        private bool ProcessSpecificDeviceFromAzureIntune(string stringFunctionName_in, IntuneDevice IntuneDevice_in)
        {
            // Find a devices with serialNumber that matches the device serial number.
            //
            // Device can be enrolled and managed (not compliant) or enrolled and managed (compliant).

            bool boolReturnCode = false;

            // Reset per device, so a state left over from an earlier device in the loop does not
            // carry into this one.
            m_enumDeviceState = _enumDeviceState.NotEnrolled;

            string stringSerialNumberIntune = IntuneDevice_in.serialNumber;
            boolReturnCode = AreSerialNumbersEqual(stringSerialNumberIntune, m_stringDeviceSerialNumber);

            if (boolReturnCode)
            {
                // Yes - Intune knows about this device.
                m_enumDeviceState = MDMBaseClass._enumDeviceState.Enrolled;

                // If MDMBaseClass._enumDeviceRequiredState.Compliant, check device for IS the device compliant?
                if (m_enumDeviceRequiredState == MDMBaseClass._enumDeviceRequiredState.Compliant)
                {
                    // Sets m_enumDeviceState as well as returning a value; the Compliant branch
                    // below rereads the state.
                    boolReturnCode = CheckDeviceForComplianceState(stringFunctionName_in, IntuneDevice_in);
                }
                Log(String.Format("IntuneGraphApi.ProcessSpecificDeviceFromAzureIntune MATCHED {0}:{1}",
                    stringSerialNumberIntune, m_stringDeviceSerialNumber));

                // Get additional data from this device.
                ProcessMatchedDeviceFromAzureIntune(IntuneDevice_in);
                BuildReturnStringForMatchedDeviceFromAzureIntune(IntuneDevice_in.deviceName, IntuneDevice_in.id);
            }

            // For Enrolled, any state except NotEnrolled and the enum's zero value passes, so a
            // matched but NotCompliant device still returns true.
            if (m_enumDeviceRequiredState == MDMBaseClass._enumDeviceRequiredState.Enrolled)
            {
                if ((m_enumDeviceState != _enumDeviceState.NotEnrolled) && (m_enumDeviceState != default(MDMBaseClass._enumDeviceState)))
                {
                    Log(String.Format("IntuneGraphApi.ProcessSpecificDeviceFromAzureIntune: DEVICE IS ENROLLED."));
                    boolReturnCode = true;
                }
            }

            // For Compliant, only the Compliant state passes, overriding a true return from the
            // compliance check if the state says otherwise.
            if (m_enumDeviceRequiredState == MDMBaseClass._enumDeviceRequiredState.Compliant)
            {
                if (m_enumDeviceState == _enumDeviceState.Compliant)
                {
                    Log(String.Format("IntuneGraphApi.ProcessSpecificDeviceFromAzureIntune: DEVICE IS COMPLIANT."));
                    boolReturnCode = true;
                }
            }

            return boolReturnCode;
        }

        /// <summary>
        /// The caller takes this return value only when compliance is required, and the state set
        /// here is what decides the outcome. Both the NAC path and the Graph path accept "true"
        /// or "compliant" as compliant.
        /// </summary>
        private bool CheckDeviceForComplianceState(string stringFunctionName_in, IntuneDevice IntuneDevice_in)
        {
            if (m_enumDeviceRequiredState == MDMBaseClass._enumDeviceRequiredState.Compliant)
            {
                // Both branches apply the same exact, case-sensitive test to complianceState; a
                // value such as "Compliant" with a capital letter counts as not compliant.
                if (m_boolUseIntuneNAC)
                {
                    // Set before the attempt so SetReturnMessage can warn when the NAC request
                    // never produced a response.
                    m_boolAttemptCallToIntuneNAC = true;
                    // The NAC call changes complianceState to "false" only when the device is on
                    // the non-compliant list. Otherwise it leaves the Graph value alone, so
                    // "compliant" from Graph still passes the NAC test below.
                    CheckComplianceViaIntuneNAC(stringFunctionName_in, IntuneDevice_in);
                    // The NAC call's own bool is ignored; its only effect here is the possible
                    // rewrite of complianceState.
                    if ((IntuneDevice_in.complianceState == "true") || (IntuneDevice_in.complianceState == "compliant"))
                    {
                        m_enumDeviceState = _enumDeviceState.Compliant;
                        Log(String.Format("IntuneGraphApi.CheckDeviceForComplianceState: DEVICE IS COMPLIANT via Intune NAC."));
                    }
                    else
                    {
                        m_enumDeviceState = _enumDeviceState.NotCompliant;
                        Log(String.Format("IntuneGraphApi.CheckDeviceForComplianceState: DEVICE IS NOT COMPLIANT via Intune NAC."));
                    }
                }
                else
                {
                    if ((IntuneDevice_in.complianceState == "true") || (IntuneDevice_in.complianceState == "compliant"))
                    {
                        // Device is Enrolled and Compliant
                        m_enumDeviceState = MDMBaseClass._enumDeviceState.Compliant;
                        Log(String.Format("IntuneGraphApi.CheckDeviceForComplianceState: DEVICE IS COMPLIANT via Graph API."));
                    }
                    else
                    {
                        // Device is Enrolled and Not Compliant (it is managed, but not compliant)
                        m_enumDeviceState = _enumDeviceState.NotCompliant;
                        Log(String.Format("IntuneGraphApi.CheckDeviceForComplianceState: DEVICE IS NOT COMPLIANT via Graph API."));
                    }
                }
            }
            // Recomputed from the possibly rewritten complianceState, so after the NAC path it
            // reflects the NAC verdict as well as Graph's.
            return ((IntuneDevice_in.complianceState == "true") || (IntuneDevice_in.complianceState == "compliant"));
        }

        // Determine if the device has Compliance Status Error
        private bool CheckComplianceViaIntuneNAC(string stringFunctionName_in, IntuneDevice IntuneADDevice_in)
        {
            // Chains three requests, each gated on the one before: find the NAC endpoint, read its
            // service addresses, then post for the non-compliant list. A failure at any step
            // returns false and leaves complianceState at the Graph value.
            bool boolReturnCode = false;
            Log("IntuneGraphApi.CheckComplianceViaIntuneNAC enter.");

            // Reconnects only when no Graph token is available; tokens for the NAC resource are
            // fetched inside each request.
            if (!IsConnectedToAzureTenant())
            {
                ConnectToAzureTenant(stringFunctionName_in, m_stringAuthorizationMethod, m_stringTenantId, m_stringApplicationId, m_stringUserId, m_stringPassword);
            }

            if (IsConnectedToAzureTenant())
            {
                boolReturnCode = GetIntuneServiceEndpoints();
                if (boolReturnCode)
                {
                    boolReturnCode = GetIntuneNACAPIServiceServices();
                    if (boolReturnCode)
                    {
                        boolReturnCode = GetIntuneNonCompliantDevices(IntuneADDevice_in);
                    }
                }
            }
            return boolReturnCode;
        }


        //IntuneGraphApi.GetSpecificDeviceFromAzureIntune
        //IntuneGraphApi.GetIntuneServiceEndpoints
        //IntuneGraphApi.GetIntuneNACAPIServiceServices
        //IntuneGraphApi.GetIntuneNonCompliantDevices
        public bool GetIntuneServiceEndpoints()
        {
            // Sends a synchronous GET to the service principal's serviceEndpoints list, using the
            // tenant id held by AzureAuthentication and a token for a separate internal Graph
            // resource. The first entry named NACAPIService, matched case-insensitively, is kept
            // in the static field. If no entry matches, the method returns false and the field
            // keeps any earlier value.
            bool boolReturnCode = false;
            Log("IntuneGraphApi.GetIntuneServiceEndpoints enter.");

            string baseUri = String.Format("{0}/{1}/servicePrincipalsByAppId/{2}/serviceEndpoints?api-version={3}", m_stringGraphAPIURI, AzureAuthentication.m_stringAzureTenantId, m_stringIntuneWellknownApplicationId, m_stringIntuneServiceEndpointsVersion);
            string responseString = string.Empty;
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(baseUri);
            httpWebRequest.Method = "GET";
            string resource = AzureAuthentication.GetResourceGraphApiInternalId();
            string intuneAccessToken = AzureAuthentication.GetAccessToken(resource);
            Log(String.Format("IntuneGraphApi.GetIntuneServiceEndpoints AzureAccessTokenForGraphApiInternalId: {0}: {1} ", resource, (String.IsNullOrEmpty(intuneAccessToken) ? "NULL" : "<hidden>")));
            httpWebRequest.Headers.Add("Authorization", String.Format(CultureInfo.InvariantCulture, "Bearer {0}", intuneAccessToken));

            try
            {
                // GetResponse throws WebException for non-success statuses, which the catch
                // converts into an error message.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    responseString = streamReader.ReadToEnd();

                    IntuneServiceEndpoints IntuneServiceEndpoints = new IntuneServiceEndpoints();
                    MemoryStream MemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(responseString));
                    DataContractJsonSerializer dataContractJsonSerializerIntuneServiceEndpoints = new DataContractJsonSerializer(IntuneServiceEndpoints.GetType());
                    IntuneServiceEndpoints = (IntuneServiceEndpoints)dataContractJsonSerializerIntuneServiceEndpoints.ReadObject(MemoryStream);

                    // The loop stops at the first match, so later duplicate entries are ignored.
                    foreach (IntuneServiceEndpoint IntuneServiceEndpoint in IntuneServiceEndpoints.value)
                    {
                        string stringIntuneServiceName = IntuneServiceEndpoint.serviceName;
                        if (!string.IsNullOrEmpty(stringIntuneServiceName))
                        {
                            if (string.Compare(stringIntuneServiceName, "NACAPIService", true) == 0)
                            {
                                m_IntuneServiceEndpoint = IntuneServiceEndpoint;
                                Log(String.Format("IntuneGraphApi.GetIntuneServiceEndpoints SUCCESS {0}, {1}",
                                    m_IntuneServiceEndpoint.serviceName, m_IntuneServiceEndpoint.resourceId));
                                boolReturnCode = true;
                                break;
                            }
                        }
                    }
                }
                // The response is closed only on the success path; when an exception occurs,
                // execution skips straight to the catch.
                httpResponse.Close();
                httpResponse.Dispose();
            }
            catch (Exception e)
            {
                SetErrorMessage(String.Format("IntuneGraphApi.GetIntuneServiceEndpoints: ERROR: SerialNumber: {0} {1}",
                    ((m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber), e.Message));
                Log(m_stringErrorMessage);
            }
            return boolReturnCode;
        }

        // IntuneGraphApi.GetIntuneNACAPIServiceServices
        private bool GetIntuneNACAPIServiceServices()
        {
            // Calls the NAC endpoint's /services resource with a token for the Intune tenant
            // resource. Success means only that the JSON deserialized; none of its members is
            // validated. m_IntuneServiceEndpoint is read before the try, so it must already be
            // set, which CheckComplianceViaIntuneNAC ensures by call order.
            bool boolReturnCode = false;
            Log("IntuneGraphApi.GetIntuneNACAPIServiceServices enter.");

            string baseUri = m_IntuneServiceEndpoint.uri + "/services?api-version=1.0";
            string responseString = string.Empty;
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(baseUri);
            httpWebRequest.Method = "GET";
            string resource = AzureAuthentication.m_stringIntuneTenantURIService;
            string intuneAccessToken = AzureAuthentication.GetAccessToken(resource);
            Log(String.Format("IntuneGraphApi.GetIntuneNACAPIServiceServices AzureAccessForIntuneApi: {0}: {1} ", resource, (String.IsNullOrEmpty(intuneAccessToken) ? "NULL" : "<hidden>")));
            httpWebRequest.Headers.Add("Authorization", String.Format(CultureInfo.InvariantCulture, "Bearer {0}", intuneAccessToken));

            try
            {
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    responseString = streamReader.ReadToEnd();
                    // This instance only supplies GetType for the serializer; the static field
                    // receives the deserialized object instead.
                    IntuneGraphApiV2.IntuneNacServiceServices IntuneNacServiceServices = new IntuneGraphApiV2.IntuneNacServiceServices();
                    MemoryStream MemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(responseString));
                    DataContractJsonSerializer dataContractJsonSerializerIntuneServiceServices = new DataContractJsonSerializer(IntuneNacServiceServices.GetType());
                    m_IntuneNacServiceServices = (IntuneNacServiceServices)dataContractJsonSerializerIntuneServiceServices.ReadObject(MemoryStream);
                    Log(String.Format("IntuneGraphApi.GetIntuneNACAPIServiceServices have Intune NAC Service services."));
                    boolReturnCode = true;
                }
                httpResponse.Close();
                httpResponse.Dispose();
            }
            catch (Exception e)
            {
                SetErrorMessage(String.Format("IntuneGraphApi.GetIntuneNACAPIServiceServices: ERROR: SerialNumber: {0} {1}",
                    ((m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber), "Exception: " + e.Message));
                Log(m_stringErrorMessage);
            }
            return boolReturnCode;
        }

        private bool GetIntuneNonCompliantDevices(IntuneGraphApiV2.IntuneDevice IntuneADDevice_in)
        {
            // Posts to the compliance endpoint and marks the device non-compliant if its Azure AD
            // device id is on the returned list. It returns true when the device ends up not
            // marked "false", including when it is absent from the list.
            bool boolReturnCode = false;
            Log("IntuneGraphApi.GetIntuneNonCompliantDevices enter.");

            string baseUri = m_IntuneServiceEndpoint.uri;
            // Drops the last path segment of the endpoint uri. For example, a/b/c gives a/b, and a
            // uri with no slash is used whole.
            int lastSlash = m_IntuneServiceEndpoint.uri.LastIndexOf('/');
            string machine = null;
            if (lastSlash != -1)
            {
                machine = m_IntuneServiceEndpoint.uri.Substring(0, lastSlash);
            }
            else {
                machine = m_IntuneServiceEndpoint.uri;
            }

            // The compliance address is appended with no separator added. For example, a/b with /x
            // gives a/b/x?api-version=1.0.
            baseUri = String.Format("{0}{1}?api-version=1.0", machine, m_IntuneNacServiceServices.complianceApiEndpointAddress);
            string responseString = string.Empty;
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(baseUri);
                httpWebRequest.Method = "POST";
                string resource = AzureAuthentication.m_stringIntuneTenantURIService;
                string intuneAccessToken = AzureAuthentication.GetAccessToken(resource);
                Log(String.Format("IntuneGraphApi.GetIntuneNonCompliantDevices AzureAccessForIntuneApi: {0}: {1} ", resource, (String.IsNullOrEmpty(intuneAccessToken) ? "NULL" : "<hidden>")));
                httpWebRequest.Headers.Add("Authorization", String.Format(CultureInfo.InvariantCulture, "Bearer {0}", intuneAccessToken));

                // Create JSON
                string postData = "{\"continuationToken\":\"\"}";
                // The body asks for the list starting with an empty continuation token; only this
                // single response is examined.
                var data = Encoding.ASCII.GetBytes(postData);
                httpWebRequest.ContentType = "application/json";
                // ContentLength must be set before GetRequestStream, because HttpWebRequest does
                // not allow changing it once the body stream is open.
                httpWebRequest.ContentLength = data.Length;
                var requestStream = httpWebRequest.GetRequestStream();
                requestStream.Write(data, 0, data.Length);
                requestStream.Close();

                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                // Placed after GetResponse, so an HTTP failure, which throws, leaves the flag
                // false and triggers the warning in SetReturnMessage.
                m_boolIntuneNACReturnCode = true;  // Indicates Intune NAC service was actually called.
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    responseString = streamReader.ReadToEnd();
                    m_IntuneNacServiceNonCompliantDevices = new IntuneGraphApiV2.IntuneNacServiceNonCompliantDevices();
                    MemoryStream MemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(responseString));
                    DataContractJsonSerializer dataContractJsonSerializerIntuneADNonCompliantDevice = new DataContractJsonSerializer(m_IntuneNacServiceNonCompliantDevices.GetType());
                    m_IntuneNacServiceNonCompliantDevices = (IntuneGraphApiV2.IntuneNacServiceNonCompliantDevices)dataContractJsonSerializerIntuneADNonCompliantDevice.ReadObject(MemoryStream);
                    // Is the device being checked on the list of non-compliant devices, this uses the Azure AD Device ID
                    foreach (IntuneGraphApiV2.IntuneNacServiceNonCompliantDevice IntuneNonCompliantDevice in m_IntuneNacServiceNonCompliantDevices.devices)
                    {
                        string stringAzureDeviceId = IntuneNonCompliantDevice.azureDeviceId;
                        // Entries without an id are skipped, so a device whose
                        // azureActiveDirectoryDeviceId is null can never match.
                        if (!string.IsNullOrEmpty(stringAzureDeviceId))
                        {
                            if (stringAzureDeviceId == IntuneADDevice_in.azureActiveDirectoryDeviceId)
                            {
                                // The verdict is written onto the caller's device object, which
                                // CheckDeviceForComplianceState reads back after this returns.
                                IntuneADDevice_in.complianceState = "false";
                                Log(String.Format("IntuneGraphApi.GetIntuneNonCompliantDevices: DEVICE IS NOT COMPLIANT via Intune NAC."));
                                boolReturnCode = false;
                            }
                        }
                    }
                }
                httpResponse.Close();
                httpResponse.Dispose();

                // If Graph already reported the literal value "false", this returns false even
                // when the device is not on the NAC list.
                if (IntuneADDevice_in.complianceState != "false")
                {
                    boolReturnCode = true;
                }
            }
            catch (Exception e)
            {
                SetErrorMessage(String.Format("IntuneGraphApi.GetIntuneNonCompliantDevices: ERROR: SerialNumber: {0} {1}",
                    ((m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber), "Exception: " + e.Message));
                Log(m_stringErrorMessage);
            }
            return boolReturnCode;
        }


        /// <summary>
        /// Copies device details into base-class fields, preferring the top-level value and falling
        /// back to hardwareInformation. When both are empty the field is not cleared, so a value
        /// from an earlier device can remain.
        /// </summary>
        private void ProcessMatchedDeviceFromAzureIntune(IntuneDevice IntuneADDevice_in)
        {
            Log("IntuneGraphApi.SetDataFromDevice2FromIntune enter.");
            if (!String.IsNullOrEmpty(IntuneADDevice_in.imei))
            {
                m_stringImei = IntuneADDevice_in.imei;
            }
            else if ((IntuneADDevice_in.hardwareInformation != null) && (!String.IsNullOrEmpty(IntuneADDevice_in.hardwareInformation.imei)))
            {
                m_stringImei = IntuneADDevice_in.hardwareInformation.imei;
            }

            if (!String.IsNullOrEmpty(IntuneADDevice_in.meid))
            {
                m_stringMeid = IntuneADDevice_in.meid;
            }
            else if ((IntuneADDevice_in.hardwareInformation != null) && (!String.IsNullOrEmpty(IntuneADDevice_in.hardwareInformation.meid)))
            {
                m_stringMeid = IntuneADDevice_in.hardwareInformation.meid;
            }

            if (!String.IsNullOrEmpty(IntuneADDevice_in.phoneNumber))
            {
                m_stringPhoneNumber = IntuneADDevice_in.phoneNumber;
            }
            else if ((IntuneADDevice_in.hardwareInformation != null) && (!String.IsNullOrEmpty(IntuneADDevice_in.hardwareInformation.phoneNumber)))
            {
                m_stringPhoneNumber = IntuneADDevice_in.hardwareInformation.phoneNumber;
            }

            if (!String.IsNullOrEmpty(IntuneADDevice_in.subscriberCarrier))
            {
                m_stringSubscriberCarrier = IntuneADDevice_in.subscriberCarrier;
            }
            else if ((IntuneADDevice_in.hardwareInformation != null) && (!String.IsNullOrEmpty(IntuneADDevice_in.hardwareInformation.subscriberCarrier)))
            {
                m_stringSubscriberCarrier = IntuneADDevice_in.hardwareInformation.subscriberCarrier;
            }

            if ((IntuneADDevice_in.hardwareInformation != null) && (!String.IsNullOrEmpty(IntuneADDevice_in.hardwareInformation.cellularTechnology)))
            {
                m_stringCellularTechnology = IntuneADDevice_in.hardwareInformation.cellularTechnology;
            }

            if (!String.IsNullOrEmpty(IntuneADDevice_in.wiFiMacAddress))
            {
                m_stringWifiMac = IntuneADDevice_in.wiFiMacAddress;
            }
            else if ((IntuneADDevice_in.hardwareInformation != null) && (!String.IsNullOrEmpty(IntuneADDevice_in.hardwareInformation.wifiMac)))
            {
                m_stringWifiMac = IntuneADDevice_in.hardwareInformation.wifiMac;
            }

            if (!String.IsNullOrEmpty(IntuneADDevice_in.userId))
            {
                // Makes a further Graph request, so each matched device with a userId costs one
                // extra call.
                m_stringMDMUserId = GetUserDataFromAzure(IntuneADDevice_in.userId);
            }

            if (!String.IsNullOrEmpty(IntuneADDevice_in.chassisType))
            {
                m_stringChassisType = IntuneADDevice_in.chassisType;
            }

            if (!String.IsNullOrEmpty(IntuneADDevice_in.jailBroken))
            {
                m_stringJailBroken = IntuneADDevice_in.jailBroken;
            }

            // After the NAC path this may be "false" rather than Graph's original text.
            if (!String.IsNullOrEmpty(IntuneADDevice_in.complianceState))
            {
                m_stringComplianceState = IntuneADDevice_in.complianceState;
            }
        }

        /// <summary>
        /// Produces the one-line summary stored in m_stringSuccessMessage. Example: name PC1, id 42
        /// and compliance "compliant" give "Intune MDM Name: PC1(42), Compliant: compliant". A null
        /// name or id prints NULL, and empty optional fields are left out.
        /// </summary>
        private void BuildReturnStringForMatchedDeviceFromAzureIntune(string stringDisplayName_in, string stringDeviceId_in)
        {
            Log("IntuneGraphApi.BuildReturnStringForMatchedDeviceFromAzureIntune enter.");
            StringBuilder StringBuilder = new StringBuilder();
            StringBuilder.Append(m_stringMDMName);
            StringBuilder.Append(" ");
            StringBuilder.Append("MDM Name: ");
            StringBuilder.Append(((stringDisplayName_in == null) ? "NULL" : stringDisplayName_in));
            StringBuilder.Append("(");
            StringBuilder.Append(((stringDeviceId_in == null) ? "NULL" : stringDeviceId_in));
            StringBuilder.Append(")");

            // Optional fields follow in this fixed order, each preceded by ", " and a label.
            if (!String.IsNullOrEmpty(m_stringImei))
            {
                StringBuilder.Append(", ");
                StringBuilder.Append("IMEI: ");
                StringBuilder.Append(m_stringImei);
            }

            if (!String.IsNullOrEmpty(m_stringMeid))
            {
                StringBuilder.Append(", ");
                StringBuilder.Append("MEID: ");
                StringBuilder.Append(m_stringMeid);
            }

            if (!String.IsNullOrEmpty(m_stringPhoneNumber))
            {
                StringBuilder.Append(", ");
                StringBuilder.Append("Phone#: ");
                StringBuilder.Append(m_stringPhoneNumber);
            }

            if (!String.IsNullOrEmpty(m_stringSubscriberCarrier))
            {
                StringBuilder.Append(", ");
                StringBuilder.Append("Carrier: ");
                StringBuilder.Append(m_stringSubscriberCarrier);
            }

            if (!String.IsNullOrEmpty(m_stringCellularTechnology))
            {
                StringBuilder.Append(", ");
                StringBuilder.Append("Cellular: ");
                StringBuilder.Append(m_stringCellularTechnology);
            }

            if (!String.IsNullOrEmpty(m_stringWifiMac))
            {
                StringBuilder.Append(", ");
                StringBuilder.Append("WifiMac: ");
                StringBuilder.Append(m_stringWifiMac);
            }

            if (!String.IsNullOrEmpty(m_stringMDMUserId))
            {
                StringBuilder.Append(", ");
                StringBuilder.Append("User: ");
                StringBuilder.Append(m_stringMDMUserId);
            }

            if (!String.IsNullOrEmpty(m_stringChassisType))
            {
                StringBuilder.Append(", ");
                StringBuilder.Append("Type: ");
                StringBuilder.Append(m_stringChassisType);
            }

            if (!String.IsNullOrEmpty(m_stringComplianceState))
            {
                StringBuilder.Append(", ");
                StringBuilder.Append("Compliant: ");
                StringBuilder.Append(m_stringComplianceState);
            }

            if (!String.IsNullOrEmpty(m_stringJailBroken))
            {
                StringBuilder.Append(", ");
                StringBuilder.Append("JailBroken: ");
                StringBuilder.Append(m_stringJailBroken);
            }
            m_stringSuccessMessage = StringBuilder.ToString();
        }

        /// <summary>
        /// Only writes error messages; success states return without touching any message. The NAC
        /// warning is appended only to the two compliance-failure messages.
        /// </summary>
        private void SetReturnMessage()
        {
            string stringIntuneNACError = null;
            // Warns only when the NAC path was tried and the POST never returned a response.
            // Because both flags are static, they reflect every attempt made in the process.
            if ((m_boolAttemptCallToIntuneNAC) && (!m_boolIntuneNACReturnCode))
            {
                stringIntuneNACError = " Warning: could not connect to Intune NAC service";
            }

            switch (m_enumDeviceRequiredState)
            {
                case MDMBaseClass._enumDeviceRequiredState.Enrolled:
                    {
                        // When only enrollment is required, all three enrolled states count as
                        // success; only NotEnrolled and Uninitialized produce an error.
                        if ((m_enumDeviceState == _enumDeviceState.NotCompliant) ||
                            (m_enumDeviceState == _enumDeviceState.Enrolled) ||
                            (m_enumDeviceState == _enumDeviceState.Compliant))
                        {
                            return;
                        }
                        else if (m_enumDeviceState == MDMBaseClass._enumDeviceState.NotEnrolled)
                        {
                            SetErrorMessage(String.Format(m_stringMDMErrorFormat1,
                                ((m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber), m_stringMDMErrorText1));
                            Log(m_stringErrorMessage);
                            return;
                        }
                        else if (m_enumDeviceState == MDMBaseClass._enumDeviceState.Uninitialized)
                        {
                            SetErrorMessage(String.Format(m_stringMDMErrorFormat1,
                                ((m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber), m_stringMDMErrorText1));
                            Log(m_stringErrorMessage);
                            return;
                        }
                        // Any other state falls through here without setting a message.
                        break;
                    }

                case MDMBaseClass._enumDeviceRequiredState.Compliant:
                    {
                        // When compliance is required, Compliant is the only state that leaves the
                        // messages untouched.
                        switch (m_enumDeviceState)
                        {
                            case MDMBaseClass._enumDeviceState.Enrolled:
                                {
                                    // Enrolled without a compliance verdict is reported with the
                                    // same not-compliant text as NotCompliant.
                                    SetErrorMessage(String.Format(m_stringMDMErrorFormat1,
                                        ((m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber), m_stringMDMErrorText2 + ((stringIntuneNACError == null) ? "" : stringIntuneNACError)));
                                    Log(m_stringErrorMessage);
                                    return;
                                }

                            case MDMBaseClass._enumDeviceState.NotEnrolled:
                                {
                                    SetErrorMessage(String.Format(m_stringMDMErrorFormat1,
                                        ((m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber), m_stringMDMErrorText1));
                                    Log(m_stringErrorMessage);
                                    return;
                                }

                            case MDMBaseClass._enumDeviceState.NotCompliant:
                                {
                                    SetErrorMessage(String.Format(m_stringMDMErrorFormat1,
                                        ((m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber), m_stringMDMErrorText2 + ((stringIntuneNACError == null) ? "" : stringIntuneNACError)));
                                    Log(m_stringErrorMessage);
                                    return;
                                }

                            case MDMBaseClass._enumDeviceState.Uninitialized:
                                {
                                    SetErrorMessage(String.Format(m_stringMDMErrorFormat1,
                                        ((m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber), m_stringMDMErrorText1));
                                    Log(m_stringErrorMessage);
                                    return;
                                }

                            case MDMBaseClass._enumDeviceState.Compliant:
                                {
                                    return;
                                }
                        }
                        break;
                    }
            }
        }

        // Get user details from Azure.
        private string GetUserDataFromAzure(string stringUserIdGuid_in)
        {
            // Returns "displayName(userPrincipalName)". For example, D and U give "D(U)". If the
            // request fails or returns no body, the user id itself is returned, and an empty id
            // returns "". If both names are null the result is "()", which is not empty, so the id
            // fallback does not apply.
            string stringUserData = "";
            if (!String.IsNullOrEmpty(stringUserIdGuid_in))
            {
                string stringIntuneURL = "https://graph.microsoft.com/" + String.Format(m_stringGraphApiSuffixToGetUserData, stringUserIdGuid_in);
                // Blocks on the async request; HTTP errors are caught inside it and come back as
                // null.
                string stringJSON = GetUserDataFromAzureAsync(stringIntuneURL).GetAwaiter().GetResult();
                if (!String.IsNullOrEmpty(stringJSON))
                {
                    IntuneGraphApiV2.AzureUser AzureUser = null;
                    PostProcessResponseFromAzureGraphApiGetUserData(stringJSON, out AzureUser);
                    if (AzureUser != null)
                    {
                        stringUserData += AzureUser.displayName;
                        stringUserData += "(";
                        stringUserData += AzureUser.userPrincipalName;
                        stringUserData += ")";
                    }
                }
                if (String.IsNullOrEmpty(stringUserData))
                {
                    stringUserData = stringUserIdGuid_in;
                }
            }
            return stringUserData;
        }

        /// <summary>
        /// Same pattern as the device request: a fresh client with a Graph bearer token. A failure
        /// records the URL with the exception text and returns null.
        /// </summary>
        private async Task<string> GetUserDataFromAzureAsync(string stringGraphApiURL_in)
        {
            string resource = AzureAuthentication.GetResourceGraphApiURI();
            string graphApiToken = AzureAuthentication.GetAccessToken(resource);
            Log("IntuneGraphApi.GetUserDataFromAzureAsync enter.");
            Log(String.Format("IntuneGraphApi.GetUserDataFromAzureAsync GraphApiAccessToken: {0}: {1} ", resource, (String.IsNullOrEmpty(graphApiToken) ? "NULL" : "<hidden>")));
            Log("IntuneGraphApi.GetUserDataFromAzureAsync GraphApiURL: " + stringGraphApiURL_in);

            string authHeader = "Bearer " + graphApiToken;
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", authHeader);
            string l_stringUser = null;
            try
            {
                l_stringUser = await client.GetStringAsync(stringGraphApiURL_in);
            }
            catch (Exception e)
            {
                SetErrorMessage(String.Format("IntuneGraphApiV2.GetUserDataFromAzureAsync: ERROR: User: {0} {1}",
                    ((stringGraphApiURL_in == null) ? "NULL" : stringGraphApiURL_in), e.Message));
                Log(m_stringErrorMessage);
            }
            return l_stringUser;
        }

        // Deserialize the user data returned by the Graph API (GET https://graph.microsoft.com/v1.0/users/{id}).
        private bool PostProcessResponseFromAzureGraphApiGetUserData(string stringJSONUserData_in, out IntuneGraphApiV2.AzureUser AzureUser_out)
        {
            // Returns false only for empty input. Malformed JSON makes ReadObject throw, and that
            // exception is not caught in this method.
            bool boolReturnCode = false;
            AzureUser_out = null;
            if (!String.IsNullOrEmpty(stringJSONUserData_in))
            {
                MemoryStream MemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(stringJSONUserData_in));
                DataContractJsonSerializer dataContractJsonSerializerAzureUser = new DataContractJsonSerializer(typeof(AzureUser));
                AzureUser AzureUser = (AzureUser)dataContractJsonSerializerAzureUser.ReadObject(MemoryStream);
                MemoryStream.Position = 0;
                StreamReader StreamReader = new StreamReader(MemoryStream);
                AzureUser_out = AzureUser;
                boolReturnCode = true;
            }
            return boolReturnCode;
        }

        // Get user policy by running a powershell script
        private bool GetUserPolicy(string stringFunctionName_in)
        {
            // Runs a PowerShell script for the given user after confirming the tenant connection.
            // UserIdentifier must contain '~', and its first segment must be longer than 16
            // characters. The return value reflects only the connection; the script is started
            // without waiting for it, and a failure to launch it is only logged.
            bool boolReturnCode = false;
            Log("IntuneGraphApi.GetUserPolicy enter.");

            if (stringFunctionName_in == "INTUNE_GETUSERPOLICY")
            {
                bool boolAttemptUserPolicy = false;
                // Get the user identifier
                string stringData = m_ProgramArguments.GetStringProperty("UserIdentifier");
                if (!String.IsNullOrEmpty(stringData))
                {
                    // Without '~' the identifier is rejected, even if it holds a valid SID on its
                    // own.
                    if (stringData.IndexOf('~') != -1)
                    {
                        string stringUserSID = stringData.Split('~')[0];
                        // Example: "S-1-5-18~x" gives an 8-character first segment and is skipped,
                        // while a long domain SID before the '~' is processed.
                        if (stringUserSID.Length > 16)
                        {
                            Log(String.Format("IntuneGraphApi.GetUserPolicy processing user SID {0}.", stringUserSID));
                            boolAttemptUserPolicy = true;
                        }
                        else
                        {
                            Log(String.Format("IntuneGraphApi.GetUserPolicy NOT processing SID {0}.", stringUserSID));
                        }
                    }
                    else
                    {
                        Log(String.Format("IntuneGraphApi.GetUserPolicy ERROR User Identifier not properly formed {0}.", stringData));
                    }
                }
                else
                {
                    Log(String.Format("IntuneGraphApi.GetUserPolicy ERROR User Identifier not specified."));
                }

                if (boolAttemptUserPolicy)
                {
                    Log(String.Format("IntuneGraphApi.GetUserPolicy calling ConnectToAzureTenant."));
                    boolReturnCode = ConnectToAzureTenant(stringFunctionName_in, m_stringAuthorizationMethod, m_stringTenantId, m_stringApplicationId, m_stringUserId, m_stringPassword);
                    if (boolReturnCode)
                    {
                        Log(String.Format("IntuneGraphApi.GetUserPolicy ConnectToAzureTenant succeeded."));
                        string powerShellScript = m_ProgramArguments.GetStringProperty("PowershellScript");
                        Log("IntuneGraphApi.GetUserPolicy calling Powershell " + powerShellScript);
                        ProcessStartInfo processStartInfo = new ProcessStartInfo();
                        processStartInfo.FileName = "powershell.exe";
                        // Passes three quoted arguments: the script path, the whole identifier
                        // including the part after '~', and the decrypted secret.
                        processStartInfo.Arguments = "-NoProfile -ExecutionPolicy unrestricted -file " + QuoteCommandLineArgument(powerShellScript) + " " + QuoteCommandLineArgument(stringData) + " " + QuoteCommandLineArgument(m_stringPassword);
                        processStartInfo.UseShellExecute = false;
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        try
                        {
                            // Fire and forget: the Process is not awaited, and its exit code is
                            // never seen.
                            Process.Start(processStartInfo);
                        }
                        catch (Exception e)
                        {
                            Log(String.Format("IntuneGraphApi.GetUserPolicy ERROR calling Powershell failed {0}", e.Message));
                        }
                    }
                    else
                    {
                        Log(String.Format("IntuneGraphApi.GetUserPolicy ConnectToAzureTenant failed."));
                    }
                }
            }
            return boolReturnCode;
        }

        // Quote a single command line argument so that embedded quotes and backslashes are passed literally.
        private static string QuoteCommandLineArgument(string stringArgument_in)
        {
            // Applies the Windows command-line quoting rule. A run of backslashes is literal
            // unless a quote follows it; before a quote, the run is doubled and one more backslash
            // escapes the quote. A trailing run is doubled because the closing quote comes next.
            // Null yields "" as an empty argument.
            StringBuilder StringBuilder = new StringBuilder("\"");
            if (stringArgument_in != null)
            {
                int intBackslashes = 0;
                foreach (char charOne in stringArgument_in)
                {
                    if (charOne == '\\')
                    {
                        intBackslashes++;
                        // Backslashes are only counted at this point; how many to write depends on
                        // the character that ends the run.
                        continue;
                    }
                    if (charOne == '"')
                    {
                        // Example: input x\"y reaches the quote with one pending backslash, so
                        // three are written and the output is "x\\\"y".
                        StringBuilder.Append('\\', (intBackslashes * 2) + 1);
                    }
                    else
                    {
                        StringBuilder.Append('\\', intBackslashes);
                    }
                    StringBuilder.Append(charOne);
                    intBackslashes = 0;
                }
                // Example: C:\dir\ ends with one pending backslash, which doubles to give
                // "C:\dir\\", so the closing quote is not escaped.
                StringBuilder.Append('\\', intBackslashes * 2);
            }
            StringBuilder.Append("\"");
            return StringBuilder.ToString();
        }
    }
}
