/*
 * Signs in to an Azure tenant using credentials from the command line or from secRMM, then runs
 * one of five commands chosen by the TESTNAME argument: test the connection, list all devices,
 * look up one device, or add or delete a device link in Azure AD. DoWork is the entry point. It
 * sets m_stringFunctionName, reads the arguments that command needs, obtains tokens through
 * AzureAuthentication and runs the command, leaving the outcome in the base class's success and
 * error message fields. The single-device lookup reads cached JSON lists of Azure AD and Intune
 * devices and matches by serial number, then by Azure AD id or display name. When compliance is
 * required, it also asks the Intune NAC service for non-compliant devices through three chained
 * web calls whose results are kept in static fields.
 */
namespace secRMMMDMIntune.MDM.Intune
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Text;
   using System.Threading.Tasks;
   using System.Runtime.Serialization;
   using System.Runtime.Serialization.Json;
   using System.IO;
   using System.Net;
   using System.Net.Http;
   using System.Diagnostics;

   using secRMMMDMIntune.ProgramArgumentsParser;

   using Microsoft.IdentityModel.Clients.ActiveDirectory;
   using secRMMAzureAuthentication;

   /// <summary>
   /// Implements MDMInterface on top of MDMBaseClass, whose fields (credentials, cache paths,
   /// device data, required and actual states, messages) carry all state between the methods here.
   /// The NAC-related fields below are static, so every instance in the process shares them.
   /// </summary>
   public class IntuneGraphApi : MDMBaseClass, MDMInterface
   {
      /// <summary>
      /// Written first in the single-device result string built by GetDeviceBuildReturnString.
      /// </summary>
      public const string m_stringMDMName = "Intune";
      /// <summary>
      /// GetDevice2FromAzureAD replaces this name inside m_stringDataFile with the name on the next
      /// line to find the Intune device cache next to the Azure AD device cache.
      /// </summary>
      public const string m_stringCacheIntuneFileName = "secRMMCacheIntune.txt";
      public const string m_stringCacheIntuneFileName2 = "secRMMCacheIntune2.txt";
      public const string m_stringDataSeparator = "//===Intune Data===";
      /// <summary>
      /// Name of a file in the MDM cache folder that HandleAzureOAuthLimitations reads while
      /// preparing GETALL and before the link commands connect; the next constant is the file read
      /// before a NAC compliance check.
      /// </summary>
      public const string m_stringHandleAzureOAuthLimitationNeedUserId = "secRMMMDMUserCredentials.txt";
      public const string m_stringHandleAzureOAuthLimitationNeedCertificate = "secRMMMDMCertificateCredentials.txt";

      /// <summary>
      /// Created eagerly. GetRequireMDMEnrollmentFromSecRMM recreates it if it has been set to null
      /// and initializes it at most once.
      /// </summary>
      public secRMM m_secRMM = new secRMM();
      /// <summary>
      /// Graph beta listing of managed devices for the signed-in account.
      /// GetAllDevicesFromAzureIntuneAsync fetches it with a GET and GetAllDevicesFromAzureIntune
      /// parses the reply as IntuneDevices.
      /// </summary>
      public const string m_stringIntuneURL = "https://graph.microsoft.com/beta/me/managedDevices";
      /// <summary>
      /// Out-of-band redirect URI passed unchanged to each of the three AzureAuthentication request
      /// methods in ConnectToAzureTenant.
      /// </summary>
      private const string m_stringRedirectURI = "urn:ietf:wg:oauth:2.0:oob";
      /// <summary>
      /// Base of the service-endpoint lookup URL built in GetIntuneServiceEndpoints, followed there
      /// by tenant id, app id and api version.
      /// </summary>
      private static string m_stringGraphAPIURI = "https://graph.windows.net";

      // this service endpoint is static as it does not change between calls.
      private static IntuneServiceEndpoint m_IntuneServiceEndpoint = null;
      /// <summary>
      /// Set by GetIntuneNACAPIServiceServices; GetIntuneNonCompliantDevices appends its
      /// complianceApiEndpointAddress to the base address of the NAC endpoint.
      /// </summary>
      private static IntuneNacServiceServices m_IntuneNacServiceServices = null;
      /// <summary>
      /// Goes into the servicePrincipalsByAppId segment of the endpoint lookup URL.
      /// </summary>
      private static string m_stringIntuneWellknownApplicationId = "0000000a-0000-0000-c000-000000000000"; //static well known ID for Intune
      /// <summary>
      /// Sent as the api-version query value of the service-endpoint lookup only; the NAC calls
      /// send 1.0.
      /// </summary>
      private static string m_stringIntuneServiceEndpointsVersion = "1.6";
      /// <summary>
      /// Holds the last parsed NAC non-compliance reply; each check replaces it.
      /// </summary>
      private static IntuneNacServiceNonCompliantDevices m_IntuneNacServiceNonCompliantDevices = null;
      /// <summary>
      /// Set to true just before a NAC check. Together with the next flag it makes SetReturnMessage
      /// add a warning when the check never got a reply. Nothing in this class sets either flag
      /// back to false, so once true they stay true for the process.
      /// </summary>
      private static bool m_boolAttemptCallToIntuneNAC = false;
      /// <summary>
      /// Becomes true as soon as the NAC POST returns a response, before that response is parsed.
      /// </summary>
      private static bool m_boolIntuneNACReturnCode = false;

      #region Constructors

      /// <summary>
      /// Only stores the parsed arguments; nothing is read from them until DoWork runs.
      /// </summary>
      public IntuneGraphApi(ProgramArgumentsIntune ProgramArgumentsIntune_in)
      {
         m_ProgramArguments = ProgramArgumentsIntune_in;
      }
      #endregion Constructors

      #region Intune Service Endpoint Service classes

      /// <summary>
      /// One entry of the service-endpoint list. Only serviceName, to find the NAC entry, and uri,
      /// to build the NAC URLs, are read. As for every contract here, DataMember gives no Name, so
      /// a JSON key must equal the member name to be filled, and absent keys leave null.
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
      /// Wrapper of the endpoint lookup reply; GetIntuneServiceEndpoints loops over value.
      /// </summary>
      [DataContract]
      public class IntuneServiceEndpoints
      {
         [DataMember]
         public string odata_metadata { get; set; }
         [DataMember]
         public List<IntuneServiceEndpoint> value;
      }
      #endregion Intune Service Endpoint Service classes

      #region Intune Nac Service Service classes

      /// <summary>
      /// Reply of the NAC services call; only complianceApiEndpointAddress is read, as the path
      /// appended to the NAC base address.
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
      #endregion Intune Nac Service Service classes

      #region Intune Device Service classes

      /// <summary>
      /// Nested hardware block of a managed device. SetDataFromDevice2FromIntune falls back to it
      /// when the matching top-level field of IntuneDevice is empty, and takes cellularTechnology
      /// only from here.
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
      /// One managed device from the Intune cache. complianceState is a string: only the literal
      /// "false" counts as non-compliant in GetDevice2FromAzureAD, and GetIntuneNonCompliantDevices
      /// writes that value. Both azureActiveDirectoryDeviceId and azureADDeviceId are tried when
      /// matching an Azure AD id.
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
      /// Root of the Intune device list; value holds the devices iterated by GetDevice2FromIntune.
      /// </summary>
      [DataContract]
      public class IntuneDevices
      {
         [DataMember]
         public string ODataContext { get; set; }
         [DataMember]
         public List<IntuneDevice> value;
      }
      #endregion Intune Device Service classes

      #region Intune Nac Service Non Complaint Device Service class

      /// <summary>
      /// Reply of the NAC compliance POST; devices is iterated to find the device being checked.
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
      /// One device reported by NAC; only azureDeviceId is read, and it is compared with
      /// azureActiveDirectoryDeviceId of the Intune device.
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
      #endregion Intune Nac Service Non Complaint Device Service class

      #region Get Program Arguments

      //---------------------------------------------------------------
      //
      //
      //  Get program arguments
      //
      //
      //---------------------------------------------------------------
      public bool GetProgramArguments(string stringTestName_in)
      {
         // Dispatches on m_stringFunctionName, which DoWork sets from TESTNAME before this call.
         // Names are compared ordinally and case-sensitively; a name matching none of the five
         // reads nothing and still returns true.
         bool boolRetVal = true;
         Log("IntuneGraphApi.GetProgramArguments enter.");

         if (String.Compare(m_stringFunctionName, "INTUNE_TESTCONNECTION") == 0)
         {
            boolRetVal = GetProgramArgumentsTESTCONNECTION();
         }
         else if (String.Compare(m_stringFunctionName, "INTUNE_GETDEVICE") == 0)
         {
            boolRetVal = GetProgramArgumentsGETDEVICE();
         }
         else if (String.Compare(m_stringFunctionName, "INTUNE_GETALL") == 0)
         {
            boolRetVal = GetProgramArgumentsGETALL();
         }
         else if (String.Compare(m_stringFunctionName, "INTUNE_ADDLINK") == 0)
         {
            boolRetVal = GetProgramArgumentsADDLINK();
         }
         else if (String.Compare(m_stringFunctionName, "INTUNE_DELLINK") == 0)
         {
            boolRetVal = GetProgramArgumentsDELLINK();
         }
         return boolRetVal;
      }

      //---------------------------------------------------------------
      //
      //
      //  Get program arguments particular to Intune.TestConnection
      //
      //
      //---------------------------------------------------------------
      public bool GetProgramArgumentsTESTCONNECTION()
      {
         bool boolRetVal = true;
         Log("IntuneGraphApi.GetProgramArgumentsTESTCONNECTION enter.");

         // Reads all five credentials straight from the arguments. Any left empty are filled from
         // secRMM later by GetIntuneConnectionProperties.
         m_stringAuthorizationMethod = m_ProgramArguments.GetStringProperty("AuthorizationMethod");
         m_stringTenantId = m_ProgramArguments.GetStringProperty("TenantId");
         m_stringApplicationId = m_ProgramArguments.GetStringProperty("ApplicationId");
         m_stringUserId = m_ProgramArguments.GetStringProperty("UserId");
         m_stringPassword = m_ProgramArguments.GetStringProperty("Password");

         return boolRetVal;
      }

      //---------------------------------------------------------------
      //
      //
      //  Get program arguments particular to Intune.GetAll
      //
      //
      //---------------------------------------------------------------
      public bool GetProgramArgumentsGETALL()
      {
         bool boolRetVal = true;
         Log("IntuneGraphApi.GetProgramArgumentsGETALL enter.");

         // The value is either the literal GetFromSecRMM or a setting string that
         // ParseRequireMDMEnrollmentValue understands.
         m_stringRequireMDMEnrollmentValue = m_ProgramArguments.GetStringProperty("RequireMDMEnrollmentValue");

         // Check if this is an control parameter to get actual parameter value from secRMM
         if (m_stringRequireMDMEnrollmentValue == "GetFromSecRMM")
         {
            // With the literal, credentials and the cache folder are copied from secRMM and no
            // setting string is parsed.
            GetRequireMDMEnrollmentFromSecRMM();
         }
         else
         {
            // The same base-class parser is run on the cached file content by
            // HandleAzureOAuthLimitations.
            ParseRequireMDMEnrollmentValue(m_stringRequireMDMEnrollmentValue);
         }

         // Runs after the branch above so that m_stringMDMCache, if that branch set it, locates
         // the cached user-credential file.
         HandleAzureOAuthLimitations(m_stringHandleAzureOAuthLimitationNeedUserId);
         return boolRetVal;
      }


      // Handle the limitation of Azure OAUTH initial implementation in requiring that at least one parameter passed to be a valid userId (user@domain).
      // Since this is unknown at initial provisioning time, we create this intermediate file to hold the values as soon as we
      // discover at GetAll call. This method should then clean that up by reading it and the using the values for all subsequent access and deleting that file.
      public bool HandleAzureOAuthLimitations(string stringFileName_in)
      {
         // Always returns true; the result only reports that the method ran. An empty cache folder
         // skips everything, and a missing or empty file leaves every field unchanged.
         bool boolRetVal = true;
         Log("IntuneGraphApi.HandleAzureOAuthLimitations enter.");

         if (!String.IsNullOrEmpty(m_stringMDMCache))
         {
            // Joins folder and file name with exactly one backslash: folder D gives D\name and
            // folder D\ also gives D\name.
            string stringFileFullPathName = m_stringMDMCache + (!m_stringMDMCache.EndsWith("\\") ? "\\" : "") + stringFileName_in;
            if (System.IO.File.Exists(stringFileFullPathName))
            {
               string stringFileContent = System.IO.File.ReadAllText(stringFileFullPathName);
               if (!String.IsNullOrEmpty(stringFileContent))
               {
                  // Important!!! Preserve the global variables as overwritten by the data in the input file since the file is guaranteed to
                  // be correct and overwritten in the next call to secRMM_PostConfig by the secRMM PostConfig script.
                  // This logic forces subsequent calls (which do not have the userId) to use the values created in this call and
                  // carried over to the next.
                  string stringRequiredStateSaved = this.m_stringRequiredState;
                  MDMBaseClass._enumDeviceRequiredState enumDeviceRequiredStateSaved = this.m_enumDeviceRequiredState;
                  string stringMDMDataSourceSaved = this.m_stringMDMDataSource;
                  string stringMDMCacheSaved = this.m_stringMDMCache;

                  // Parses the whole file content as a setting string, like the GETALL argument,
                  // so the file can supply values the current call did not receive.
                  ParseRequireMDMEnrollmentValue(stringFileContent);

                  // Putting the four saved values back means only the other fields the parser
                  // writes keep the values from the file.
                  this.m_stringRequiredState = stringRequiredStateSaved;
                  this.m_enumDeviceRequiredState = enumDeviceRequiredStateSaved;
                  this.m_stringMDMDataSource = stringMDMDataSourceSaved;
                  this.m_stringMDMCache = stringMDMCacheSaved;

                  boolRetVal = true;
               }
            }
            else
            {
               // A missing file is only logged; the method still returns true and fields keep
               // their current values.
               Log("IntuneGraphApi.HandleAzureOAuthLimitations " + stringFileFullPathName + "not found.");
            }
         }
         return boolRetVal;
      }

      //---------------------------------------------------------------
      //
      //
      //  Get program arguments particular to Intune.AddLink
      //
      //
      //---------------------------------------------------------------
      public bool GetProgramArgumentsADDLINK()
      {
         // Both values are optional: an empty serial number or device id is passed as is to
         // AddDeviceLink. The serial argument's name comes from the base-class field
         // m_stringsecRMMSerialNumberParameter.
         bool boolRetVal = true;
         Log("IntuneGraphApi.GetProgramArgumentsADDLINK enter.");

         // optional properties
         m_stringDeviceSerialNumber = m_ProgramArguments.GetStringProperty(m_stringsecRMMSerialNumberParameter);
         m_stringAzureADDeviceId = m_ProgramArguments.GetStringProperty("AzureADDeviceId");

         return boolRetVal;
      }

      //---------------------------------------------------------------
      //
      //
      //  Get program arguments particular to Intune.DelLink
      //
      //
      //---------------------------------------------------------------
      public bool GetProgramArgumentsDELLINK()
      {
         bool boolRetVal = true;
         // Reads only the device id. Credentials for this command come from secRMM in DoWork, not
         // from the arguments.
         Log("IntuneGraphApi.GetProgramArgumentsDELLINK enter.");

         // required properties
         m_stringAzureADDeviceId = m_ProgramArguments.GetStringProperty("AzureADDeviceId");

         return boolRetVal;
      }


      //---------------------------------------------------------------
      //
      //
      //  Get MDM Requirement from secRMM
      //
      //
      //---------------------------------------------------------------
      public bool GetRequireMDMEnrollmentFromSecRMM()
      {
         // Returns true only when secRMM reports it is initialized, and in that case overwrites
         // all five credentials and the cache folder, even ones given on the command line.
         // Otherwise every field is left as it was.
         bool boolRetVal = false;
         Log("IntuneGraphApi.GetRequireMDMEnrollmentFromSecRMM enter.");

         if (m_secRMM == null)
         {
            m_secRMM = new secRMM();
         }

         if (m_secRMM != null)
         {
            // Initialize runs at most once per secRMM object; a later call reuses its outcome
            // through m_boolInitialized, even if that first attempt failed.
            if (!m_secRMM.m_boolInitializeCalled)
            {
               m_secRMM.Initialize();
            }

            if (m_secRMM.m_boolInitialized)
            {
               Log("IntuneGraphApi.GetRequireMDMEnrollmentFromSecRMM using properties in secRMM");
               m_stringAuthorizationMethod = m_secRMM.m_stringAuthorizationMethod;
               m_stringTenantId = m_secRMM.m_stringTenantId;
               m_stringApplicationId = m_secRMM.m_stringApplicationId;
               m_stringUserId = m_secRMM.m_stringUserId;
               m_stringPassword = m_secRMM.m_stringPassword;
               m_stringMDMCache = m_secRMM.m_stringMDMCache;
               boolRetVal = true;
            }
         }

         return boolRetVal;
      }


      #endregion Get Program Arguments

      #region Connectivity

      //---------------------------------------------------------------
      //
      //
      //  Set Intune connection properties
      //
      //
      //---------------------------------------------------------------
      public bool GetIntuneConnectionProperties(bool boolPromptUser_in)
      {
         // Makes sure all five credentials are present, first from the current fields, then from
         // secRMM. Returns false if any is still empty after that.
         bool boolRetVal = true;

         Log("IntuneGraphApi.GetIntuneConnectionProperties enter.");

         if (string.IsNullOrEmpty(m_stringAuthorizationMethod) ||
             string.IsNullOrEmpty(m_stringTenantId) ||
             string.IsNullOrEmpty(m_stringApplicationId) ||
             string.IsNullOrEmpty(m_stringUserId) ||
             string.IsNullOrEmpty(m_stringPassword))
         {
            // Only runs when at least one credential is missing; since secRMM then overwrites all
            // five, values from the arguments are replaced whenever secRMM is initialized.
            GetRequireMDMEnrollmentFromSecRMM();
         }

         if (string.IsNullOrEmpty(m_stringAuthorizationMethod) ||
             string.IsNullOrEmpty(m_stringTenantId) ||
             string.IsNullOrEmpty(m_stringApplicationId) ||
             string.IsNullOrEmpty(m_stringUserId) ||
             string.IsNullOrEmpty(m_stringPassword))
         {
            // The prompt flag does not change the result, only what is logged: without prompting,
            // each value is logged with missing ones shown as NULL; with prompting, only a warning
            // is logged and the caller is expected to ask the user.
            boolRetVal = false;
            if (!boolPromptUser_in)
            {
               m_stringErrorMessage = "IntuneGraphApi.GetIntuneConnectionProperties: ERROR: Missing required parameters.";
               Log(m_stringErrorMessage);
               Log(String.Format("   AuthorizationMethod: {0}", !string.IsNullOrEmpty(m_stringAuthorizationMethod) ? m_stringAuthorizationMethod : "NULL"));
               Log(String.Format("   TenantId: {0}", !string.IsNullOrEmpty(m_stringTenantId) ? m_stringTenantId : "NULL"));
               Log(String.Format("   ApplicationId: {0}", !string.IsNullOrEmpty(m_stringApplicationId) ? m_stringApplicationId : "NULL"));
               Log(String.Format("   UserId: {0}", !string.IsNullOrEmpty(m_stringUserId) ? m_stringUserId : "NULL"));
               // The password value itself is never logged, only whether it is present.
               Log(String.Format("   Password: {0}", !string.IsNullOrEmpty(m_stringPassword) ? "********" : "NULL"));
            }
            else
            {
               string stringMissingParametersWarningMessage = "IntuneGraphApi.GetIntuneConnectionProperties: WARNING: Missing required parameters." +
                                                              "Caller will prompt user for parameters";
               Log(stringMissingParametersWarningMessage);

            }
         }

         return boolRetVal;
      }


      //---------------------------------------------------------------
      //
      //
      //  Connect to Azure tenant
      //
      //
      //---------------------------------------------------------------
      public bool ConnectToAzureTenantLinkMobileDevices(string stringAuthorizationMethod_in,
          string stringTenantId_in,
          string stringApplicationId_in,
          string stringUserId_in,
          string stringPassword_in)
      {
         // Chooses, for each of the first four credentials, the current field if it is not empty,
         // otherwise the argument. For example a stored tenant id T1 and an argument T2 give T1.
         // ConnectToAzureTenant then copies the chosen values back.
         string stringAuthorizationMethod = null;
         string stringTenantId = null;
         string stringApplicationId = null;
         string stringUserId = null;
         string stringPassword = null;

         // Loads the cached user-credential file first so its values are already in the fields
         // when the precedence below is applied.
         HandleAzureOAuthLimitations(m_stringHandleAzureOAuthLimitationNeedUserId);

         if (!String.IsNullOrEmpty(m_stringAuthorizationMethod))
         {
            stringAuthorizationMethod = m_stringAuthorizationMethod;
         }
         else
         {
            stringAuthorizationMethod = stringAuthorizationMethod_in;
         }
         if (!String.IsNullOrEmpty(m_stringTenantId))
         {
            stringTenantId = m_stringTenantId;
         }
         else
         {
            stringTenantId = stringTenantId_in;
         }
         if (!String.IsNullOrEmpty(m_stringApplicationId))
         {
            stringApplicationId = m_stringApplicationId;
         }
         else
         {
            stringApplicationId = stringApplicationId_in;
         }
         if (!String.IsNullOrEmpty(m_stringUserId))
         {
            stringUserId = m_stringUserId;
         }
         else
         {
            stringUserId = stringUserId_in;
         }
         return ConnectToAzureTenant(stringAuthorizationMethod,
                                     stringTenantId,
                                     stringApplicationId,
                                     stringUserId,
                                     stringPassword);
      }

      /// <summary>
      /// Copies each non-empty argument into its field; a null or empty argument keeps the stored
      /// field, so callers can pass null to reuse a value. Then it requests a token with the chosen
      /// method and reports success through ProcessConnectionResults.
      /// </summary>
      public bool ConnectToAzureTenant(string stringAuthorizationMethod_in,
                                       string stringTenantId_in,
                                       string stringApplicationId_in,
                                       string stringUserId_in,
                                       string stringPassword_in)
      {
         Log("IntuneGraphApi.ConnectToAzureTenant enter.");

         if (!String.IsNullOrEmpty(stringAuthorizationMethod_in))
         {
            m_stringAuthorizationMethod = stringAuthorizationMethod_in;
         }

         if (!String.IsNullOrEmpty(stringTenantId_in))
         {
            m_stringTenantId = stringTenantId_in;
         }

         if (!String.IsNullOrEmpty(stringApplicationId_in))
         {
            m_stringApplicationId = stringApplicationId_in;
         }

         if (!String.IsNullOrEmpty(stringUserId_in))
         {
            m_stringUserId = stringUserId_in;
         }

         if (!String.IsNullOrEmpty(stringPassword_in))
         {
            m_stringPassword = stringPassword_in;
         } 

         // The password is left out of the log; the other four settings are logged as they are.
         Log("IntuneGraphApi.ConnectToAzureTenant AuthorizationMethod: " + m_stringAuthorizationMethod);
         Log("IntuneGraphApi.ConnectToAzureTenant TenantId: " + m_stringTenantId);
         Log("IntuneGraphApi.ConnectToAzureTenant ApplicationId: " + m_stringApplicationId);
         Log("IntuneGraphApi.ConnectToAzureTenant UserId: " + m_stringUserId);

         // Method names are compared case-insensitively, so userIdPassword also matches. An
         // unknown or empty method requests nothing, and the result then rests on whatever token
         // AzureAuthentication already holds.
         if (String.Compare(m_stringAuthorizationMethod, "UserIdPassword", true) == 0)
         {
            AzureAuthentication.RequestAccessUsingUserIdPassword(m_stringFunctionName,
                                                                 m_stringTenantId,
                                                                 m_stringApplicationId,
                                                                 m_stringUserId,
                                                                 m_stringPassword,
                                                                 m_stringRedirectURI);
         }
         else if (String.Compare(m_stringAuthorizationMethod, "AppSecret", true) == 0)
         {
            AzureAuthentication.RequestAccessUsingApplicationSecret(m_stringFunctionName,
                                                                    m_stringTenantId,
                                                                    m_stringApplicationId,
                                                                    m_stringUserId,
                                                                    m_stringPassword,
                                                                    m_stringRedirectURI);
         }
         else if (String.Compare(m_stringAuthorizationMethod, "Certificate", true) == 0)
         {
            AzureAuthentication.RequestAccessUsingCertificate(m_stringFunctionName,
                                                              m_stringTenantId,
                                                              m_stringApplicationId,
                                                              m_stringUserId,
                                                          m_stringPassword,
                                                              m_stringRedirectURI);
         }

         // The request calls return nothing that is checked here; success is judged afterwards by
         // whether a token can be fetched.
         return ProcessConnectionResults();
      }


      //---------------------------------------------------------------
      //
      //
      // Process Connection Results
      //
      //
      //---------------------------------------------------------------
      public bool ProcessConnectionResults()
      {
         // TESTCONNECTION, GETALL and GETDEVICE must have a token for the Intune resource; any
         // other function name, including null and the two link commands, must have a token for
         // the Graph API resource.
         bool boolRetVal = true;

         // Process connection string functions
         if (m_stringFunctionName == "INTUNE_TESTCONNECTION" ||
             m_stringFunctionName == "INTUNE_GETALL" ||
             m_stringFunctionName == "INTUNE_GETDEVICE")
         {
            if (String.IsNullOrEmpty(AzureAuthentication.GetAccessToken(AzureAuthentication.m_stringIntuneTenantURIService)))
            {
               boolRetVal = false;
               const string stringNoToken = "IntuneGraphApi.ProcessConnectionResults: ERROR: Could not obtain the Intune Authentication Token.";
               Log(stringNoToken);
               // Only the connection test turns a missing token into a user-visible error message;
               // other commands just log it and return false.
               if (m_stringFunctionName == "INTUNE_TESTCONNECTION")
               {
                  m_stringErrorMessage = "Could not obtain the Azure Intune Connection (Authentication Token) with the Credentials specified.";
               }
            }
         }
         else
         {
            if (String.IsNullOrEmpty(AzureAuthentication.GetAccessToken(AzureAuthentication.GetResourceGraphApiURI())))
            {
               boolRetVal = false;
               const string stringNoToken = "IntuneGraphApi.ProcessConnectionResults: ERROR: Could not obtain the Graph Authentication Token.";
               Log(stringNoToken);
            }
         }
         // Adds the last error text kept by DevicesInAzureAD to the log when the connection failed
         // and such a message exists.
         if (!boolRetVal && DevicesInAzureAD.m_stringErrorMessage != null)
         {
            Log(DevicesInAzureAD.m_stringErrorMessage);
         }
         return boolRetVal;
      }     

      //---------------------------------------------------------------
      //
      //
      //  Check if we are authenticated
      //
      //
      //---------------------------------------------------------------
      public bool IsConnectedToAzureTenant()
      {
         // Only the Intune-resource token is checked here; a Graph API token alone does not count
         // as connected.
         Log("IntuneGraphApi.IsConnectedToAzureTenant enter.");
         return (!String.IsNullOrEmpty(AzureAuthentication.GetAccessToken(AzureAuthentication.m_stringIntuneTenantURIService)));
      }
      #endregion Connectivity

      #region API Methods

      //---------------------------------------------------------------
      //
      //
      //  DoWork - General Driver
      //
      //
      //---------------------------------------------------------------
      public bool DoWork()
      {
         // Runs one command end to end and returns its result. The function name must be set
         // first, because GetProgramArguments and ProcessConnectionResults both branch on it.
         bool boolRetVal = false;
         Log("IntuneGraphApi.DoWork enter.");

         // TESTNAME picks the command; any other value runs nothing and DoWork returns false.
         m_stringFunctionName = m_ProgramArguments.GetStringProperty("TESTNAME");

         // --------------------------------------------
         // Get the program arguments based on test
         // --------------------------------------------
         this.GetProgramArguments(m_stringFunctionName);

         // The link commands carry no credentials: sign in with the settings secRMM holds.
         if ((m_stringFunctionName == "INTUNE_ADDLINK") || (m_stringFunctionName == "INTUNE_DELLINK"))
         {
            // Its result is not checked. If secRMM cannot be initialized, the connection below
            // uses whatever values the fields already hold.
            GetRequireMDMEnrollmentFromSecRMM();
            ConnectToAzureTenantLinkMobileDevices(m_stringAuthorizationMethod, m_stringTenantId, m_stringApplicationId, m_stringUserId, m_stringPassword);
         }

         // --------------------------------------------
         // Process based on test
         // --------------------------------------------
         if (String.Compare(m_stringFunctionName, "INTUNE_TESTCONNECTION") == 0)
         {
            // The connection test does its own sign-in, so no connection is made before it here.
            boolRetVal = TestIntuneConnection();
         }
         else if (String.Compare(m_stringFunctionName, "INTUNE_GETALL") == 0)
         {
            // The returned objects are discarded here; the command's output is the JSON left in
            // the success message fields by GetAllDevices.
            DevicesInAzureAD.AzureADDevices AzureADDevices_out;
            IntuneGraphApi.IntuneDevices IntuneDevices_out;
            boolRetVal = this.GetAllDevices(out AzureADDevices_out, out IntuneDevices_out, true);
         }
         else if (String.Compare(m_stringFunctionName, "INTUNE_GETDEVICE") == 0)
         {
            // The single-device lookup connects only when a compliance check needs it; otherwise
            // it works from the cached JSON files.
            boolRetVal = GetDevice();
         }
         else if (string.Compare(m_stringFunctionName, "INTUNE_ADDLINK") == 0)
         {
            DevicesInAzureAD.AzureADDeviceExtensionSecRMM AzureADDeviceExtensionSecRMM_out;
            // Uses the serial number and Azure AD device id read by GetProgramArgumentsADDLINK.
            boolRetVal = AddDeviceLink(m_stringAzureADDeviceId,
                                       m_stringDeviceSerialNumber,
                                       out AzureADDeviceExtensionSecRMM_out);
         }
         else if (string.Compare(m_stringFunctionName, "INTUNE_DELLINK") == 0)
         {
            boolRetVal = DeleteDeviceLink(m_stringAzureADDeviceId);
         }
         return boolRetVal;
      }

      //---------------------------------------------------------------
      //
      //
      //  Test Intune Connection.
      //
      //
      //---------------------------------------------------------------
      private bool TestIntuneConnection()
      {
         // Succeeds only if the credentials are complete and a token for the Intune resource can
         // then be fetched. On success a short message with the start of the token is stored.
         Log("IntuneGraphApi.TestIntuneConnection enter.");

         bool boolRetVal = this.GetIntuneConnectionProperties(false);
         if (boolRetVal)
         {
            // The return value is not used; the IsConnectedToAzureTenant check below decides the
            // outcome.
            this.ConnectToAzureTenant(m_stringAuthorizationMethod,
                                      m_stringTenantId,
                                      m_stringApplicationId,
                                      m_stringUserId,
                                      m_stringPassword);
            // Be sure that there are credentials available to connect to Azure
            if (this.IsConnectedToAzureTenant())
            {
               string stringToken = AzureAuthentication.GetAccessToken(AzureAuthentication.m_stringIntuneTenantURIService);
               boolRetVal = true;
               // Shows the first 10 characters of the token so the user can see a token was
               // obtained without it being shown in full.
               m_stringSuccessMessage = String.Format("IntuneGraphApi.TestIntuneConnection: succeeded.\nIntune Authentication Token (first 10 bytes): {0}...",
                                                      stringToken.Substring(0, 10));
               Log(m_stringSuccessMessage);
            }
            else
            {
               Log("IntuneGraphApi.TestIntuneConnection call to ConnectToIntune failed.");
            }
         }
         else
         {
            Log("IntuneGraphApi.TestIntuneConnection call to GetIntuneConnectionProperties failed.");
         }
         return boolRetVal;
      }

      //---------------------------------------------------------------
      //
      //
      //  Get all Devices from Intune
      //
      //
      //---------------------------------------------------------------
      public bool GetAllDevices(out DevicesInAzureAD.AzureADDevices AzureADDevices_out,
                                out IntuneDevices IntuneDevices_out,
                                bool boolGetIntuneData_in)
      {
         // Connects, then loads all Azure AD devices and, when asked, all Intune devices. The
         // return value reflects only the Azure AD part: a failed Intune fetch leaves
         // IntuneDevices_out null without changing the result.
         bool boolRetVal = false;
         Log("IntuneGraphApi.GetAllDevices enter.");

         // When only Azure AD data is wanted, the program-wide Program.m_boolDebug flag is
         // switched on.
         if (!boolGetIntuneData_in)
         {
            // We are calling this function only to update the
            // DevicesInAzureAD values...we do not need the MDM specific data.
            Program.m_boolDebug = true;
         }

         //
         // Set this in case we are called from other code so we record correct data within wrapper data.
         //
         if (m_stringFunctionName == null)
         {
            // ProcessConnectionResults chooses which token to check by this name; left null it
            // would fall into the Graph-token branch instead of the Intune one.
            m_stringFunctionName = "INTUNE_GETALL";
         }

         // Both outputs start as null, so callers get null for any part that was not fetched.
         AzureADDevices_out = null;
         IntuneDevices_out = null;
         // Only method, tenant and application id are required here; user id and password are
         // passed through as they are, and an empty one keeps its stored value.
         if (!String.IsNullOrEmpty(m_stringAuthorizationMethod) &&
             !String.IsNullOrEmpty(m_stringTenantId) &&
             !String.IsNullOrEmpty(m_stringApplicationId))
         {
            ConnectToAzureTenant(m_stringAuthorizationMethod,
                                 m_stringTenantId,
                                 m_stringApplicationId,
                                 m_stringUserId,
                                 m_stringPassword);
            if (this.IsConnectedToAzureTenant())
            {
               bool boolAzureADReturned = this.GetAllDevicesFromAzureActiveDirectory(out AzureADDevices_out);
               if (boolGetIntuneData_in)
               {
                  // Runs only once the Azure AD query has been attempted, whatever it returned.
                  this.GetAllDevicesFromAzureIntune(out IntuneDevices_out);
               }
               boolRetVal = boolAzureADReturned;
            }
         }
         else
         {
            Log("IntuneGraphApi.GetAllDevices connection properties were not specified.");
         }

         return boolRetVal;
      }

      //---------------------------------------------------------------
      //
      //
      //  Get all Devices from Azure Active Directory
      //
      //
      //---------------------------------------------------------------
      public bool GetAllDevicesFromAzureActiveDirectory(out DevicesInAzureAD.AzureADDevices AzureADDevices_out)
      {
         // Loads all Azure AD devices through DevicesInAzureAD and returns true when that class
         // recorded no error. On success the device list is serialized back to JSON into
         // m_stringSuccessMessage; on failure the error text is copied over and the success
         // message cleared.
         bool boolRetVal = false;
         AzureADDevices_out = null;
         Log("IntuneGraphApi.GetAllDevicesFromAzureActiveDirectory enter.");

         String stringAccessToken = AzureAuthentication.GetAccessToken(AzureAuthentication.GetResourceGraphApiURI());

         DevicesInAzureAD.AzureADDevices AzureADDevices;
         AzureADDevices = DevicesInAzureAD.GetAzureADDevices();
         // Success is judged from the static error text of DevicesInAzureAD rather than from the
         // returned object, so a null or empty error string means success.
         boolRetVal = String.IsNullOrEmpty(DevicesInAzureAD.m_stringErrorMessage);
         if (boolRetVal)
         {
            // The serializer writes the object into a memory stream, the position is reset to 0,
            // and the stream is read back as text to become the success message.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(DevicesInAzureAD.AzureADDevices));
            MemoryStream stream = new MemoryStream();
            serializer.WriteObject(stream, AzureADDevices);
            stream.Position = 0;
            StreamReader sr = new System.IO.StreamReader(stream);
            m_stringSuccessMessage = sr.ReadToEnd();
            boolRetVal = true;
         }
         else
         {
            m_stringErrorMessage = DevicesInAzureAD.m_stringErrorMessage;
            m_stringSuccessMessage = "";
         }
         // The list is handed out even on failure, as whatever GetAzureADDevices returned.
         AzureADDevices_out = AzureADDevices;
         return boolRetVal;
      }

      //---------------------------------------------------------------
      //
      //
      //  Get all Devices from Intune
      //
      //
      //---------------------------------------------------------------
      public bool GetAllDevicesFromAzureIntune(out IntuneDevices IntuneDevices_out)
      {
         // Fetches the Intune device list synchronously and parses it. On success the raw response
         // text goes to m_stringSuccessMessage2, so the Azure AD JSON in m_stringSuccessMessage is
         // kept next to it.
         bool boolRetVal = false;
         IntuneDevices_out = null;
         Log("IntuneGraphApi.GetAllDevicesFromAzureIntune enter.");

         String stringAllDevicesFromAzureIntune = null;
         try
         {
            // Blocks on the async call; an exception, such as one thrown by HttpClient for a
            // non-success status, is only logged and leaves the result null, which takes the
            // failure branch below.
            stringAllDevicesFromAzureIntune = GetAllDevicesFromAzureIntuneAsync().GetAwaiter().GetResult();
         }
         catch (Exception e)
         {
            string stringStartupMessage = String.Format("IntuneGraphApi.GetAllDevicesFromAzureIntune: ERROR: Exception: {0}", e.Message);
            Log(stringStartupMessage);
         }
         if (!String.IsNullOrEmpty(stringAllDevicesFromAzureIntune))
         {
            // The text is turned into UTF-8 bytes so that DataContractJsonSerializer can read it
            // from a stream.
            MemoryStream streamReturnData = new MemoryStream(Encoding.UTF8.GetBytes(stringAllDevicesFromAzureIntune));
            IntuneDevices IntuneDevices = (IntuneDevices)new DataContractJsonSerializer(typeof(IntuneDevices)).ReadObject(streamReturnData);
            streamReturnData.Position = 0;
            StreamReader sr = new System.IO.StreamReader(streamReturnData);
            // The stream is rewound after parsing and read again, so the stored text is the
            // original response rather than a re-serialized object.
            m_stringSuccessMessage2 = sr.ReadToEnd();
            boolRetVal = true;
            IntuneDevices_out = IntuneDevices;
            boolRetVal = true;
         }
         else
         {
            // On failure only the first success message is cleared; m_stringSuccessMessage2 keeps
            // whatever it already held.
            m_stringErrorMessage = "GetAllDevicesFromAzureIntune: could not get devices from Intune.";
            m_stringSuccessMessage = "";
         }
         return boolRetVal;
      }

      //---------------------------------------------------------------
      //
      //
      //  Get all Devices from Intune
      //
      //
      //---------------------------------------------------------------
      private async Task<string> GetAllDevicesFromAzureIntuneAsync()
      {
         // The bearer token is the one for the Graph API resource, not the Intune resource,
         // because the device list is read through Graph.
         string stringAccessToken = AzureAuthentication.GetAccessToken(AzureAuthentication.GetResourceGraphApiURI());

         Log("IntuneGraphApi.GetAllDevicesFromAzureIntuneAsync enter.");
         Log("IntuneGraphApi.GetAllDevicesFromAzureIntuneAsync IntuneURL: " + m_stringIntuneURL);

         string stringAuthorizationHeader = "Bearer " + stringAccessToken;
         // A new HttpClient with the Authorization header set as a default header is built for
         // this one request.
         HttpClient httpClient = new HttpClient()
         {
            DefaultRequestHeaders = {
                { "Authorization", stringAuthorizationHeader }
            }
         };
         // GetStringAsync returns the body as text and throws for a non-success status, which the
         // caller catches.
         string stringResult = await httpClient.GetStringAsync(m_stringIntuneURL);
         return stringResult;
      }

      //---------------------------------------------------------------
      //
      //
      //  Get Device Information
      //
      //
      //---------------------------------------------------------------
      private bool GetDevice()
      {
         // Runs the base-class lookup first and continues only if it succeeds. On a later failure
         // the success text is moved in front of the error text; for example success X and error Y
         // become error X Y with the success message emptied.
         bool boolRetVal = base.GetDevice();
         Log("IntuneGraphApi.GetDevice enter.");
         if (boolRetVal)
         {
            // Its result decides the return value, but the descriptive string is still built
            // whenever an Azure AD display name was found, so a compliance failure still reports
            // the device details.
            boolRetVal = this.GetDevice2();
            if (!string.IsNullOrEmpty(m_stringAzureADDisplayName))
            {
               this.GetDeviceBuildReturnString();
            }
            if (!boolRetVal)
            {
               m_stringErrorMessage = m_stringSuccessMessage + " " + m_stringErrorMessage;
               m_stringSuccessMessage = "";
            }
         }
         else
         {
            // The base lookup failed, so the fixed base-class text m_stringMDMErrorText3 becomes
            // the error.
            SetErrorMessage(m_stringMDMErrorText3);
         }
         return boolRetVal;
      }

      //---------------------------------------------------------------
      //
      //
      //  Get Device Information -- level 2 of call stack
      //
      //
      //---------------------------------------------------------------
      private bool GetDevice2()
      {
         // Wraps the cache-file lookup so that any exception, such as a missing or unreadable data
         // file, becomes an error message with the serial number instead of escaping.
         bool boolRetVal = false;
         Log("IntuneGraphApi.GetDevice2 enter.");
         try
         {
            boolRetVal = this.GetDevice2FromAzureAD();
         }
         catch (Exception e)
         {
            SetErrorMessage(String.Format("IntuneGraphApi.GetDevice2: ERROR: SerialNumber: {0} {1}", 
                            (m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber,
                            "Exception: "+e.Message));
            Log(m_stringErrorMessage);
         }
         return boolRetVal;
      }

      //---------------------------------------------------------------
      //
      //
      //  Get Device Information -- level 3 of call stack
      //
      //
      //---------------------------------------------------------------
      private bool GetDevice2FromAzureAD()
      {
         // Reads the cached Azure AD device list from m_stringDataFile and finds the first device
         // whose secRMM serial number matches the requested one. It then looks up that device in
         // the Intune cache, decides the device state and sets the return message. Returns true
         // only if the Intune lookup returned true.
         bool boolRetVal = false;
         Log("IntuneGraphApi.GetDevice2FromAzureAD enter."); 
         
         // Rehydrate object graph from file 
         DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(DevicesInAzureAD.AzureADDevices));
         // Opened read-only; the stream is closed at the end of the method after the state is set.
         FileStream input = new FileStream(m_stringDataFile, FileMode.Open, FileAccess.Read);
         DevicesInAzureAD.AzureADDevices root = (DevicesInAzureAD.AzureADDevices)ser.ReadObject(input);

         bool boolFoundDevice = false;
         IntuneDevice IntuneADDevice = null;
         foreach (DevicesInAzureAD.AzureADDevice AzureADDevice in root.value)
         {
            string stringAzureSerialNumberValue = AzureADDevice.secRMMSerialNumber;
            // Devices without a stored secRMM serial number cannot match and are skipped.
            if (!String.IsNullOrEmpty(stringAzureSerialNumberValue))
            {
               Log(String.Format("IntuneGraphApi.GetDevice2FromAzureAD Checking {0}:{1}", stringAzureSerialNumberValue, m_stringDeviceSerialNumber));
               // Serial numbers are compared case-insensitively; the first match ends the loop.
               if (String.Compare(m_stringDeviceSerialNumber, stringAzureSerialNumberValue, true) == 0)
               {
                  m_stringAzureADDeviceId = AzureADDevice.id;
                  m_stringAzureADDisplayName = AzureADDevice.displayName;
                  Log(String.Format("IntuneGraphApi.GetDevice2FromAzureAD MATCH {0}:{1} {2}({3})", stringAzureSerialNumberValue, m_stringDeviceSerialNumber, m_stringAzureADDisplayName,m_stringAzureADDeviceId));

                  // Get data from Intune so we can set output variables
                  string stringIntuneFileName = m_stringDataFile.Replace(m_stringCacheIntuneFileName, m_stringCacheIntuneFileName2);
                  boolFoundDevice = true;
                  // The Intune cache path comes from the data file path with the cache file name
                  // swapped for its second variant. If that file does not exist, no Intune device
                  // is found and the return value stays false.
                  if (System.IO.File.Exists(stringIntuneFileName))
                  {
                     boolRetVal = this.GetDevice2FromIntune(stringIntuneFileName, m_stringAzureADDeviceId, m_stringAzureADDisplayName, out IntuneADDevice);
                  }
                  // Determine device state
                  if (m_enumDeviceRequiredState == _enumDeviceRequiredState.Compliant)
                  {
                     // With compliance required, a device found in Azure AD but missing in Intune
                     // counts as not compliant. Any complianceState other than the literal
                     // "false", including null, counts as compliant.
                     if (IntuneADDevice != null)
                     {
                        if (IntuneADDevice.complianceState == "false")
                        {
                           m_enumDeviceState = _enumDeviceState.NotCompliant;
                        }
                        else
                        {
                           m_enumDeviceState = _enumDeviceState.Compliant;
                        }
                     }
                     else
                     {
                        m_enumDeviceState = _enumDeviceState.NotCompliant; 
                     }
                  }
                  // Stops at the first matching serial number, so later duplicates are ignored.
                  break;
               }
            }
         }
         if (!boolFoundDevice)
         {
            // No Azure AD device carries the serial number, so the device counts as not enrolled
            // whatever the required state.
            m_enumDeviceState = _enumDeviceState.NotEnrolled;
         }
         else if (m_enumDeviceRequiredState != _enumDeviceRequiredState.Compliant)
         {
            // Found in Azure AD and only enrollment is required, so the device counts as enrolled
            // even when no Intune record was found.
            m_enumDeviceState = _enumDeviceState.Enrolled;
         }
         // Turns the state decided above into an error message when it fails the required state; a
         // passing state leaves the messages untouched.
         SetReturnMessage();
         input.Close();
         
         return boolRetVal; 
      }

      //---------------------------------------------------------------
      //
      //
      //  Get Device Information -- level 4 of call stack
      //
      //
      //---------------------------------------------------------------
      private bool GetDevice2FromIntune(string stringIntuneFileName_in,
                                string stringAzureADDeviceId_in,
                                string stringAzureADDisplayName_in,
                                out IntuneDevice IntuneADDevice_out)
      {
         // Finds the Intune device for an Azure AD device in the cached Intune list, first by
         // Azure AD id, then by display name. It runs the NAC check when compliance is required
         // and copies the device details into base-class fields. Returns true for a match, except
         // that with compliance required the NAC result decides.
         bool boolRetVal = false;
         Log("IntuneGraphApi.GetDevice2FromIntune enter."); 
         IntuneADDevice_out = null;

         DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(IntuneDevices));
         FileStream input = new FileStream(stringIntuneFileName_in, FileMode.Open, FileAccess.Read);
         IntuneDevices root = (IntuneDevices)ser.ReadObject(input);
         // The file is closed right after parsing because only the in-memory list is needed
         // afterwards.
         input.Close();

         IntuneDevice IntuneADDevice = null;
         // Each device is checked against both id fields, case-insensitively:
         // azureActiveDirectoryDeviceId first, azureADDeviceId only if the first did not match.
         // The first device matching either one wins.
         foreach (IntuneDevice Intune in root.value)
         {
            string stringIntuneAzureADDeviceId1 = Intune.azureActiveDirectoryDeviceId;
            string stringIntuneAzureADDeviceId2 = Intune.azureADDeviceId;
            string stringIntuneAzureADFound = null;
            if (!String.IsNullOrEmpty(stringIntuneAzureADDeviceId1))
            { 
               Log(String.Format("IntuneGraphApi.GetDevice2FromIntune checking(1) {0}.", stringIntuneAzureADDeviceId1));
               if (String.Compare(stringAzureADDeviceId_in, stringIntuneAzureADDeviceId1, true) == 0)
               { 
                  stringIntuneAzureADFound = stringIntuneAzureADDeviceId1;
               }
            }
            if (stringIntuneAzureADFound == null && !String.IsNullOrEmpty(stringIntuneAzureADDeviceId2))
            {
               Log(String.Format("IntuneGraphApi.GetDevice2FromIntune checking(2) {0}.", stringIntuneAzureADDeviceId2));
               if (String.Compare(stringAzureADDeviceId_in, stringIntuneAzureADDeviceId2, true) == 0)
               {
                  stringIntuneAzureADFound = stringIntuneAzureADDeviceId2;
               }
            }
            if (stringIntuneAzureADFound != null)
            {
               Log(String.Format("IntuneGraphApi.GetDevice2FromIntune MATCHED(1) AD_ID {0}:{1} {2}({3})", stringIntuneAzureADFound, m_stringDeviceSerialNumber, m_stringAzureADDisplayName, m_stringAzureADDeviceId));
               IntuneADDevice = Intune;
               boolRetVal = true;
               break;
            }
         }
         // Next, check if someone malformed the SerialNumber or other problem...the display names should be the same....
         if (!boolRetVal)
         {
            // Name fallback: runs only when no id matched and a display name is known, and
            // compares the name with deviceName case-insensitively, taking the first match.
            if (!String.IsNullOrEmpty(stringAzureADDisplayName_in))
            {
               string stringDisplayName = stringAzureADDisplayName_in;
               Log(String.Format("IntuneGraphApi.GetDevice2FromIntune no match found on id, checking display names {0}-->{1}.", stringAzureADDisplayName_in, stringDisplayName));
               foreach (IntuneDevice Intune in root.value)
               {
                  if (!String.IsNullOrEmpty(Intune.deviceName))
                  {
                     Log(String.Format("IntuneGraphApi.GetDevice2FromIntune checking {0} {1}.", Intune.deviceName, stringDisplayName));
                     if (String.Compare(stringDisplayName, Intune.deviceName, true) == 0)
                     {
                        Log(String.Format("IntuneGraphApi.GetDevice2FromIntune MATCHED(2) DisplayName {0}:{1} {2}({3})", Intune.deviceName, m_stringDeviceSerialNumber, m_stringAzureADDisplayName, m_stringAzureADDeviceId));
                        IntuneADDevice = Intune;
                        boolRetVal = true;
                        break;
                     }
                  }
               }
            }
         }
         if (IntuneADDevice != null)
         {
            Log("IntuneGraphApi.GetDevice2FromIntune required state=" + m_stringRequiredState);
            if (m_enumDeviceRequiredState == _enumDeviceRequiredState.Compliant)
            {
               // Marks that a NAC call is being attempted so SetReturnMessage can warn if it gets
               // no reply.
               m_boolAttemptCallToIntuneNAC = true;
               // Replaces the match result. The NAC check can also set the device's
               // complianceState to "false", which the caller then reads to decide the state.
               boolRetVal = CheckComplianceViaIntuneNAC(IntuneADDevice); 
            }
            // Runs after the NAC check so that a complianceState it changed is copied into
            // m_stringComplianceState.
            SetDataFromDevice2FromIntune(IntuneADDevice);
            IntuneADDevice_out = IntuneADDevice;
         }
         else
         {
            // No device matched; the output stays null and only a log entry is written, leaving
            // the caller to treat the device as missing from Intune.
            string stringIntuneNoMatchMessage = String.Format("IntuneGraphApi.GetDevice2FromIntune: ERROR: SerialNumber: {0} {1}",
                                        (m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber,
                                        "no match found.");
            Log(stringIntuneNoMatchMessage);
         }
         return boolRetVal;
      }

      //---------------------------------------------------------------
      //
      //
      //  Check device compliance via Intune NAC
      //
      //
      //---------------------------------------------------------------
      private bool CheckComplianceViaIntuneNAC(IntuneDevice IntuneADDevice_in)
      {
         // Connects with the cached certificate credentials, then runs the three NAC calls in
         // order: find the NAC endpoint, read its services, then query non-compliant devices. Each
         // call needs the static result of the one before, so the chain stops at the first failure
         // and returns false.
         bool boolRetVal = false;
         Log("IntuneGraphApi.CheckComplianceViaIntuneNAC enter.");

         // Loads the certificate-credential file before connecting so its values are used for this
         // sign-in.
         this.HandleAzureOAuthLimitations(m_stringHandleAzureOAuthLimitationNeedCertificate);
         this.ConnectToAzureTenant(m_stringAuthorizationMethod,
                                   m_stringTenantId,
                                   m_stringApplicationId,
                                   m_stringUserId,
                                   m_stringPassword);
         // Be sure that there are credentials available to connect to Azure
         if (this.IsConnectedToAzureTenant())
         {
            // Only checked through IsConnectedToAzureTenant; the connect call's own result is not
            // used.
            boolRetVal = this.GetIntuneServiceEndpoints();
            if (boolRetVal)
            {
               boolRetVal = this.GetIntuneNACAPIServiceServices();
               if (boolRetVal)
               {
                  boolRetVal = this.GetIntuneNonCompliantDevices(IntuneADDevice_in);
               }
            }
         }
         return boolRetVal;
      }     


      //---------------------------------------------------------------
      //
      //
      //  Get Intune Service Endpoints
      //
      //
      //---------------------------------------------------------------
      private bool GetIntuneServiceEndpoints()
      {
         // Asks the Graph API for the service endpoints of the Intune application in the tenant
         // and stores the first one named NACAPIService, compared case-insensitively, in the
         // static field. Returns false, with no error message set, when the list has no such
         // entry.
         bool boolRetVal  = false;
         Log("IntuneGraphApi.GetIntuneServiceEndpoints enter.");

         // This call uses the token for the internal Graph API resource id, not the Intune or
         // regular Graph resource.
         String stringAccessToken = AzureAuthentication.GetAccessToken(AzureAuthentication.GetResourceGraphApiInternalId());

         // URL shape is base, tenant id, servicePrincipalsByAppId, Intune app id,
         // serviceEndpoints, then the api-version query with the version field above.
         string stringURL = string.Format("{0}/{1}/servicePrincipalsByAppId/{2}/serviceEndpoints?api-version={3}", 
                                          m_stringGraphAPIURI,
                                          AzureAuthentication.m_stringAzureTenantId,
                                          m_stringIntuneWellknownApplicationId,
                                          m_stringIntuneServiceEndpointsVersion);
         string stringResponseServices = string.Empty;

         // Setup HTTP GET request
         HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(stringURL);
         httpWebRequest.Method = "GET";
         httpWebRequest.Headers.Add("Authorization", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                                    "Bearer {0}",
                                                                    stringAccessToken));

         try
         {
            // Get the response
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            // The whole body is read as text, turned into UTF-8 bytes and parsed as
            // IntuneServiceEndpoints.
            using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
            {
               // Get the response
               stringResponseServices = streamReader.ReadToEnd();

               // Convert the JSON into an IntuneServiceEndpoint object
               IntuneServiceEndpoints IntuneServiceEndpoints = new IntuneServiceEndpoints();
               MemoryStream streamIntuneServiceEndpoints = new MemoryStream(Encoding.UTF8.GetBytes(stringResponseServices));
               IntuneServiceEndpoints = (IntuneServiceEndpoints)new DataContractJsonSerializer(IntuneServiceEndpoints.GetType()).ReadObject(streamIntuneServiceEndpoints);
               foreach (IntuneServiceEndpoint intuneServiceEndpoint in IntuneServiceEndpoints.value)
               {
                  string stringAServiceName = intuneServiceEndpoint.serviceName;
                  if (!String.IsNullOrEmpty(stringAServiceName))
                  { 
                     if (String.Compare(stringAServiceName, "NACAPIService", true) == 0)
                     {
                        m_IntuneServiceEndpoint = intuneServiceEndpoint;
                        boolRetVal = true;
                        break;
                     }
                  }
               }
            }
            // Reached only if GetResponse succeeded; an error status makes GetResponse throw,
            // which lands in the catch below.
            httpWebResponse.Close();
            httpWebResponse.Dispose();
         }
         catch (Exception e)
         {
            // Any failure, network or parse, is recorded with the serial number and returns false.
            this.SetErrorMessage(String.Format("IntuneGraphApi.GetIntuneServiceEndpoints: ERROR: SerialNumber: {0} {1}",
                           (m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber,
                           e.Message));
            Log(m_stringErrorMessage);
         }

         return boolRetVal; 
      }

      //---------------------------------------------------------------
      //
      //
      //  Get Intune NAC API Service Services
      //
      //
      //---------------------------------------------------------------
      private bool GetIntuneNACAPIServiceServices()
      {
         // Reads the NAC service description from the endpoint found by GetIntuneServiceEndpoints
         // and keeps it in the static field. It must run after that method succeeded, because it
         // reads m_IntuneServiceEndpoint.uri directly.
         bool boolRetVal  = false;
         Log("IntuneGraphApi.GetIntuneNACAPIServiceServices enter.");

         string stringURLPieces = m_IntuneServiceEndpoint.uri;
         // Appends /services and api-version 1.0 to the endpoint uri as returned.
         string stringURL = string.Format("{0}/services?api-version=1.0", 
                                          stringURLPieces);
         string stringResponseServices = string.Empty;

         // Setup HTTP GET request
         HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(stringURL);
         httpWebRequest.Method = "GET";
         // The NAC calls use the token for the Intune resource, unlike the endpoint lookup before
         // them.
         string stringAccessToken = AzureAuthentication.GetAccessToken(AzureAuthentication.m_stringIntuneTenantURIService);
         httpWebRequest.Headers.Add("Authorization", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                                    "Bearer {0}",
                                                                    stringAccessToken));

         try
         {
            // Get the response
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
            {
               // Get the response
               stringResponseServices = streamReader.ReadToEnd(); 

               // Convert the JSON into an IntuneNacServiceServices object
               m_IntuneNacServiceServices = new IntuneNacServiceServices();
               MemoryStream streamIntuneNacServiceServices = new MemoryStream(Encoding.UTF8.GetBytes(stringResponseServices));
               // Any parse failure throws into the catch below and returns false with an error
               // message.
               m_IntuneNacServiceServices = (IntuneNacServiceServices)new DataContractJsonSerializer(
                                             m_IntuneNacServiceServices.GetType()).ReadObject(streamIntuneNacServiceServices);
               Log("IntuneGraphApi.GetIntuneNACAPIServiceServices have Intune NAC Service services.");
               boolRetVal = true;
            }
            httpWebResponse.Close();
            httpWebResponse.Dispose();
         }
         catch (Exception e)
         {
            this.SetErrorMessage(String.Format("IntuneGraphApi.GetIntuneNACAPIServiceServices: ERROR: SerialNumber: {0} {1}",
                        (m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber,
                        "Exception: "+e.Message));
            Log(m_stringErrorMessage);
         }

         return boolRetVal; 
      }

      //---------------------------------------------------------------
      //
      //
      //  Get Intune Non-Compliant devices
      //
      //
      //--------------------------------------------------------------- 
      private bool GetIntuneNonCompliantDevices(IntuneDevice IntuneADDevice_in)
      {
         // Posts a query to the NAC compliance API and marks the given device non-compliant if the
         // reply lists its Azure AD id. Returns true only if the call succeeded and the device's
         // complianceState is not "false" afterwards.
         bool boolRetVal = false;
         Log("IntuneGraphApi.GetIntuneNonCompliantDevices enter.");

         // Determine if this device is currently non-compliant
         // we trim this off because the endpoint and the service are separate components
         int intLastSlash = m_IntuneServiceEndpoint.uri.LastIndexOf('/');
         string stringBaseEndPointAddress = null;
         if (intLastSlash != -1)
         { 
            // Drops the last path segment of the endpoint uri: a uri A/B/C gives base A/B, to
            // which the compliance path from the services reply is appended. A uri without a slash
            // is used whole.
            stringBaseEndPointAddress = m_IntuneServiceEndpoint.uri.Substring(0, intLastSlash); 
         }
         else
         {
            stringBaseEndPointAddress = m_IntuneServiceEndpoint.uri;
         }

         // The compliance path is appended directly with no separator, then api-version 1.0 is
         // added as the query.
         string stringURL = string.Format("{0}{1}?api-version=1.0", 
                                          stringBaseEndPointAddress,
                                          m_IntuneNacServiceServices.complianceApiEndpointAddress);
         string stringResponse = string.Empty;
         try
         {
            // Setup HTTP POST request
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(stringURL);
            httpWebRequest.Method = "POST";
            string stringAccessToken = AzureAuthentication.GetAccessToken(AzureAuthentication.m_stringIntuneTenantURIService);
            httpWebRequest.Headers.Add("Authorization", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                                       "Bearer {0}",
                                                                       stringAccessToken));

            // The body asks for results from the start, with an empty continuation token.
            string jSonString = "{\"continuationToken\":\"\"}";
            // Encode the string
            byte[] byteArray = Encoding.ASCII.GetBytes(jSonString);
            httpWebRequest.ContentType = "application/json";

            // The length must be set before the request stream is opened and must equal the bytes
            // written.
            httpWebRequest.ContentLength = byteArray.Length;
            Stream dataStream = httpWebRequest.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            dataStream.Close();

            // Get the response
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            // Set once the POST gets any reply, even if parsing fails below, so SetReturnMessage's
            // warning only covers calls that got no response.
            m_boolIntuneNACReturnCode = true;

            using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
            {
               // Get the response
               stringResponse = streamReader.ReadToEnd(); 

               // Convert the JSON into an IntuneNacServiceNonCompliantDevices object
               m_IntuneNacServiceNonCompliantDevices = new IntuneNacServiceNonCompliantDevices();
               MemoryStream streamIntuneNacServiceNonCompliantDevices = new MemoryStream(Encoding.UTF8.GetBytes(stringResponse));
               m_IntuneNacServiceNonCompliantDevices = (IntuneNacServiceNonCompliantDevices)new DataContractJsonSerializer(
                                             m_IntuneNacServiceNonCompliantDevices.GetType()).ReadObject(streamIntuneNacServiceNonCompliantDevices);
    
               // Devices without an Azure AD id are skipped; ids are compared with ==, so exactly.
               foreach (IntuneNacServiceNonCompliantDevice IntuneNacNonCompliantDevice in m_IntuneNacServiceNonCompliantDevices.devices)
               {
                  string stringAzureDeviceId = IntuneNacNonCompliantDevice.azureDeviceId;
                  if (!String.IsNullOrEmpty(stringAzureDeviceId))
                  { 
                     if (stringAzureDeviceId == IntuneADDevice_in.azureActiveDirectoryDeviceId)
                     {
                        // Written on the caller's device object, which GetDevice2FromAzureAD reads
                        // back to set the state to not compliant.
                        IntuneADDevice_in.complianceState = "false";
                        Log("IntuneGraphApi.GetIntuneNonCompliantDevices: DEVICE IS NOT COMPLIANT via Intune NAP.");
                        boolRetVal = false;
                     }
                  }
               }
            }
            httpWebResponse.Close();
            httpWebResponse.Dispose();

            // A device already marked "false" before this call also gives false here, even if NAC
            // did not list it.
            if (IntuneADDevice_in.complianceState != "false")
            {
               boolRetVal = true;
            }

         }
         catch (Exception e)
         {
            this.SetErrorMessage(String.Format("IntuneGraphApi.GetIntuneNonCompliantDevices: ERROR: SerialNumber: {0} {1}",
                           (m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber,
                           "Exception: "+e.Message));
            Log(m_stringErrorMessage);
         }
         return boolRetVal; 
      }

      //---------------------------------------------------------------
      //
      //
      //  SetDataFromDevice2FromIntune
      //
      //
      //--------------------------------------------------------------- 
      private void SetDataFromDevice2FromIntune(IntuneDevice IntuneADDevice_in)
      {
         // Copies device details into base-class fields for the result string. For IMEI, MEID,
         // phone number, carrier and Wi-Fi MAC the top-level value is used when not empty,
         // otherwise the one in hardwareInformation. A field stays unchanged when both are empty.
         Log("IntuneGraphApi.SetDataFromDevice2FromIntune enter.");
         if (!String.IsNullOrEmpty(IntuneADDevice_in.imei))
         {
            m_stringImei = IntuneADDevice_in.imei;
         }
         else if (!String.IsNullOrEmpty(IntuneADDevice_in.hardwareInformation.imei))
         {
            m_stringImei = IntuneADDevice_in.hardwareInformation.imei;
         }

         if (!String.IsNullOrEmpty(IntuneADDevice_in.meid))
         {
            m_stringMeid = IntuneADDevice_in.meid;
         }
         else if (!String.IsNullOrEmpty(IntuneADDevice_in.hardwareInformation.meid))
         {
            m_stringMeid = IntuneADDevice_in.hardwareInformation.meid;  
         }

         if (!String.IsNullOrEmpty(IntuneADDevice_in.phoneNumber))
         {
            m_stringPhoneNumber = IntuneADDevice_in.phoneNumber;
         }
         else if (!String.IsNullOrEmpty(IntuneADDevice_in.hardwareInformation.phoneNumber))
         {
            m_stringPhoneNumber = IntuneADDevice_in.hardwareInformation.phoneNumber;  
         }

         if (!String.IsNullOrEmpty(IntuneADDevice_in.subscriberCarrier))
         {
            m_stringSubscriberCarrier = IntuneADDevice_in.subscriberCarrier;
         }
         else if (!String.IsNullOrEmpty(IntuneADDevice_in.hardwareInformation.subscriberCarrier))
         {
            m_stringSubscriberCarrier = IntuneADDevice_in.hardwareInformation.subscriberCarrier;  
         }

         // Cellular technology exists only in the hardware block, so it has no top-level source.
         if (!String.IsNullOrEmpty(IntuneADDevice_in.hardwareInformation.cellularTechnology))
         {
            m_stringCellularTechnology = IntuneADDevice_in.hardwareInformation.cellularTechnology;
         }

         if (!String.IsNullOrEmpty(IntuneADDevice_in.wiFiMacAddress))
         {
            m_stringWifiMac = IntuneADDevice_in.wiFiMacAddress;
         }
         else if (!String.IsNullOrEmpty(IntuneADDevice_in.hardwareInformation.wifiMac))
         {
            m_stringWifiMac = IntuneADDevice_in.hardwareInformation.wifiMac;
         }

         // User id, chassis type, jailbreak flag and compliance state come only from the top level
         // and are copied when not empty.
         if (!String.IsNullOrEmpty(IntuneADDevice_in.userId))
         {
            m_stringMDMUserId = IntuneADDevice_in.userId;
         }

         if (!String.IsNullOrEmpty(IntuneADDevice_in.chassisType))
         {
            m_stringChassisType = IntuneADDevice_in.chassisType;
         }

         if (!String.IsNullOrEmpty(IntuneADDevice_in.jailBroken))
         {
            m_stringJailBroken = IntuneADDevice_in.jailBroken;
         }

         if (!String.IsNullOrEmpty(IntuneADDevice_in.complianceState))
         {
            m_stringComplianceState = IntuneADDevice_in.complianceState;
         }
      }

      //---------------------------------------------------------------
      //
      //
      //  GetDeviceBuildReturnString
      //
      //
      //---------------------------------------------------------------
      private void GetDeviceBuildReturnString()
      {
         // Builds the single-device success text: the MDM name, the Azure AD display name with its
         // id in brackets, then each non-empty detail as a labelled pair. For example name PC1
         // with id 42 and IMEI 123 gives: Intune MDM Name: PC1(42), IMEI: 123.
         Log("IntuneGraphApi.GetDeviceBuildReturnString enter.");
         StringBuilder stringBuilder = new StringBuilder();
         stringBuilder.Append(m_stringMDMName);
         stringBuilder.Append(" ");
         stringBuilder.Append("MDM Name: ");
         // Null name or id is written as NULL so the text always has the same leading shape.
         stringBuilder.Append(m_stringAzureADDisplayName == null ? "NULL" : m_stringAzureADDisplayName); 
         stringBuilder.Append("(");
         stringBuilder.Append(m_stringAzureADDeviceId == null ? "NULL" : m_stringAzureADDeviceId);
         stringBuilder.Append(")");
         if (!string.IsNullOrEmpty(m_stringImei))
         {
            stringBuilder.Append(", IMEI: ");
            stringBuilder.Append(m_stringImei);
         }
         if (!string.IsNullOrEmpty(m_stringMeid))
         {
            stringBuilder.Append(", MEID: ");
            stringBuilder.Append(m_stringMeid);
         }
         if (!string.IsNullOrEmpty(m_stringPhoneNumber))
         {
            stringBuilder.Append(", Phone#: ");
            stringBuilder.Append(m_stringPhoneNumber);
         }
         if (!string.IsNullOrEmpty(m_stringSubscriberCarrier))
         {
            stringBuilder.Append(", Carrier: ");
            stringBuilder.Append(m_stringSubscriberCarrier);
         }
         if (!string.IsNullOrEmpty(m_stringCellularTechnology))
         {
            stringBuilder.Append(", Cellular: ");
            stringBuilder.Append(m_stringCellularTechnology);
         }
         if (!string.IsNullOrEmpty(m_stringWifiMac))
         {
            stringBuilder.Append(", WifiMac: ");
            stringBuilder.Append(m_stringWifiMac);
         }
         if (!string.IsNullOrEmpty(m_stringMDMUserId))
         {
            stringBuilder.Append(", UserId: ");
            stringBuilder.Append(m_stringMDMUserId);
         }
         if (!string.IsNullOrEmpty(m_stringChassisType))
         {
            stringBuilder.Append(", Type: ");
            stringBuilder.Append(m_stringChassisType);
         }
         if (!string.IsNullOrEmpty(m_stringComplianceState))
         {
            stringBuilder.Append(", Compliant: ");
            stringBuilder.Append(m_stringComplianceState);
         }
         if (!string.IsNullOrEmpty(m_stringJailBroken))
         {
            stringBuilder.Append(", JailBroken: ");
            stringBuilder.Append(m_stringJailBroken);
         }

         // Replaces any earlier success text; GetDevice moves it into the error if the lookup then
         // failed.
         m_stringSuccessMessage = stringBuilder.ToString();
      }

      //---------------------------------------------------------------
      //
      //
      //  SetReturnMessage
      //
      //
      //---------------------------------------------------------------
      private void SetReturnMessage()
      {
         // Checks the device state against the required state and sets an error message for each
         // failing combination; passing combinations leave the messages unchanged.
         string stringAppendMessage = null;
         if (m_boolAttemptCallToIntuneNAC && !m_boolIntuneNACReturnCode)
         {
            // Added only to the not-compliant texts below, when a NAC call was attempted and got
            // no reply.
            stringAppendMessage = " Warning: could not connect to Intune NAC service";
         }
         switch (m_enumDeviceRequiredState)
         {
            case _enumDeviceRequiredState.Enrolled:
               // When only enrollment is required, enrolled, compliant and not compliant all pass;
               // not enrolled and uninitialized both give the not-enrolled text
               // m_stringMDMErrorText1.
               switch (m_enumDeviceState)
               {
                  case _enumDeviceState.Enrolled:
                  case MDMBaseClass._enumDeviceState.NotCompliant:
                  case MDMBaseClass._enumDeviceState.Compliant:
                     break;
                  case _enumDeviceState.NotEnrolled:
                     SetErrorMessage(String.Format(m_stringMDMErrorFormat1,
                                      (m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber,
                                      m_stringMDMErrorText1));
                     Log(m_stringErrorMessage);
                     break;
                  case _enumDeviceState.Uninitialized:
                     SetErrorMessage(String.Format(m_stringMDMErrorFormat1,
                                      (m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber,
                                      m_stringMDMErrorText1));
                     Log(m_stringErrorMessage);
                     break;
               }
               break;
            case _enumDeviceRequiredState.Compliant:
               // When compliance is required, only compliant passes. Enrolled and not compliant
               // give m_stringMDMErrorText2 plus the NAC warning if any; not enrolled and
               // uninitialized give m_stringMDMErrorText1.
               switch (m_enumDeviceState)
               {
                  case MDMBaseClass._enumDeviceState.Enrolled:
                     SetErrorMessage(String.Format(m_stringMDMErrorFormat1,
                                      (m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber,
                                      m_stringMDMErrorText2+((stringAppendMessage == null) ? "" : stringAppendMessage)));
                     Log(m_stringErrorMessage);
                     break;
                  case MDMBaseClass._enumDeviceState.NotEnrolled:
                     SetErrorMessage(String.Format(m_stringMDMErrorFormat1,
                                     (m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber,
                                     m_stringMDMErrorText1));
                     Log(m_stringErrorMessage);
                     break;
                  case MDMBaseClass._enumDeviceState.NotCompliant:
                     SetErrorMessage(String.Format(m_stringMDMErrorFormat1,
                                      (m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber,
                                      m_stringMDMErrorText2+((stringAppendMessage == null) ? "" : stringAppendMessage)));
                     Log(m_stringErrorMessage);
                     break;
                  case MDMBaseClass._enumDeviceState.Uninitialized:
                     SetErrorMessage(String.Format(m_stringMDMErrorFormat1,
                                     (m_stringDeviceSerialNumber == null) ? "NULL" : m_stringDeviceSerialNumber,
                                     m_stringMDMErrorText1));
                     Log(m_stringErrorMessage);
                     break;
                  case MDMBaseClass._enumDeviceState.Compliant:
                     break;
               }
               break;
         }
      }

      //---------------------------------------------------------------
      //
      //
      //  Add device link in Azure AD
      //
      //
      //---------------------------------------------------------------
      public bool AddDeviceLink(string stringDeviceId_in, string stringSecRMMSerialNumber_in, out DevicesInAzureAD.AzureADDeviceExtensionSecRMM AzureADDeviceExtensionSecRMM_out)
      {
         // Writes the secRMM serial number onto the Azure AD device through DevicesInAzureAD and
         // returns the resulting extension, serialized as JSON, in the success message. Returns
         // false without a message when no Intune-resource token is held.
         bool boolRetVal = false;
         Log("IntuneGraphApi.AddDeviceLink enter.");
         AzureADDeviceExtensionSecRMM_out = null;

         // The check needs the Intune-resource token, while the link call below uses the Graph API
         // token; DoWork's connection for this command only required the latter.
         if (IsConnectedToAzureTenant())
         {
            String stringAccessToken = AzureAuthentication.GetAccessToken(AzureAuthentication.GetResourceGraphApiURI());
            AzureADDeviceExtensionSecRMM_out = DevicesInAzureAD.AddDeviceLink(stringAccessToken, stringDeviceId_in, stringSecRMMSerialNumber_in);
            // Success is judged by DevicesInAzureAD's static error text being empty, not by the
            // returned object.
            boolRetVal = String.IsNullOrEmpty(DevicesInAzureAD.m_stringErrorMessage);
            if (boolRetVal)
            {
               // Same memory-stream round trip as the device list: write, rewind to 0, read back
               // as text.
               DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(DevicesInAzureAD.AzureADDeviceExtensionSecRMM));
               MemoryStream stream = new MemoryStream();
               serializer.WriteObject(stream, AzureADDeviceExtensionSecRMM_out);
               stream.Position = 0;
               StreamReader sr = new System.IO.StreamReader(stream);
               m_stringSuccessMessage = sr.ReadToEnd();
               boolRetVal = true;
            }
            else
            {
               m_stringErrorMessage = DevicesInAzureAD.m_stringErrorMessage;
               m_stringSuccessMessage = "";
            }
         }
         return boolRetVal;
      }

      //---------------------------------------------------------------
      //
      //
      //  Delete link to device in Azure AD
      //
      //
      //---------------------------------------------------------------
      public bool DeleteDeviceLink(string stringDeviceId_in)
      {
         // Removes the link from the Azure AD device through DevicesInAzureAD without checking the
         // connection first. Success is judged by that class's error text, and the HTTP status it
         // returned becomes the success message.
         bool boolRetVal = false;
         Log("IntuneGraphApi.DeleteDeviceLink enter.");
         System.Net.HttpStatusCode HttpStatusCode;
         HttpStatusCode = DevicesInAzureAD.DeleteDeviceLink(AzureAuthentication.GetAccessToken(AzureAuthentication.GetResourceGraphApiURI()), stringDeviceId_in);
         boolRetVal = String.IsNullOrEmpty(DevicesInAzureAD.m_stringErrorMessage);
         if (boolRetVal)
         {
            // The enum name of the status is stored, for example NoContent when that code is
            // returned.
            m_stringSuccessMessage = HttpStatusCode.ToString();
            boolRetVal = true;
         }
         else
         {
            m_stringErrorMessage = DevicesInAzureAD.m_stringErrorMessage;
            m_stringSuccessMessage = "";
         }
         return boolRetVal;
      }
      #endregion API Methods
   }
}
