/*
 * Parses command-line arguments for the Intune and SCCM back ends into a key/value dictionary held
 * by the base class. Each ParseProgramArguments compares the first argument, ignoring case, with
 * its known function names. It sets the inherited flags that mark the function and its parameters
 * as valid, then records the MDM name and the function name. For Intune, the test-connection
 * command reads credentials by position and masks the password before the whole command line is
 * logged. The get-user-policy command takes a user identifier; only if that succeeds does it load
 * app credentials from a JSON file and find a PowerShell script beside the running assembly.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace secRMMMDMIntune.ProgramArgumentsParser
{
    /// <summary>
    /// Intune parser: picks a sub-parser by function name, and for the user-policy function adds
    /// credentials and a script path read from disk once the arguments have passed.
    /// </summary>
    public class ProgramArgumentsIntune : ProgramArgumentsBaseClass, ProgramArgumentsInterface
    {
        /// <summary>
        /// These constants serve two roles: function names, which are matched against the first
        /// argument ignoring case, and keys or fixed values written into m_DictionaryString.
        /// </summary>
        public const String m_stringMDMNameValue = @"Intune";
        public const String m_stringTESTCONNECTION = @"INTUNE_TESTCONNECTION";
        /// <summary>
        /// Alternate command name handled exactly like m_stringTESTCONNECTION; m_stringGETDEVICE2
        /// pairs with m_stringGETDEVICE the same way.
        /// </summary>
        public const String m_stringTESTCONNECTION2 = @"INTUNE_TESTCONNECTION2";
        public const String m_stringGETALL = @"INTUNE_GETALL";
        public const String m_stringGETDEVICE = @"INTUNE_GETDEVICE";
        public const String m_stringGETDEVICE2 = @"INTUNE_GETDEVICE2";
        public const String m_stringGETUSERPOLICY = @"INTUNE_GETUSERPOLICY";
        public const String m_stringUserIdentifier = @"UserIdentifier";
        public const String m_stringPowershellScript = @"PowershellScript";
        public const String m_stringPowershellScriptGetUserPolicy = @"secRMMIntuneUserConfiguration.ps1";
        public const String m_stringADDLINK = @"INTUNE_ADDLINK";
        public const String m_stringDELLINK = @"INTUNE_DELLINK";
        public const String m_stringsecRMMLinkMobileDevices = @"secRMMLinkMobileDevices";
        public const String m_stringAuthorizationMethod = @"AuthorizationMethod";
        public const String m_stringTenantIdParameter = @"TenantId";
        public const String m_stringApplicationIdParameter = @"ApplicationId";
        public const String m_stringUserIdParameter = @"UserId";
        public const String m_stringPasswordParameter = @"Password";
        public const String m_stringCacheParameter = @"Cache";
        public const String m_stringAzureADDeviceIdParameter = @"AzureADDeviceId";
        public const String m_stringRequireMDMEnrollmentValueParameter = @"RequireMDMEnrollmentValue";
        /// <summary>
        /// Filled by GetExternalProgramDataIntuneGetUserPolicy. Because it is static, a load by any
        /// instance replaces the value seen by every instance; it stays null until the first
        /// successful load.
        /// </summary>
        public static ProgramArgumentsIntune.AzureConnectionCredentials m_AzureConnectionCredentials;

        public ProgramArgumentsIntune(String[] stringArrayProgramArguments_in) :
            base(stringArrayProgramArguments_in)
        {
        }

        /// <summary>
        /// The outcome is recorded in m_boolValidInputFunction and m_boolValidParameters, and in
        /// the dictionary entries the sub-parsers add. An unknown function name leaves both flags
        /// as they were before the call and logs an error.
        /// </summary>
        public bool ParseProgramArguments()
        {
            bool boolRet = false;

            // Only one branch of this else-if chain runs. For example "intune_getall" matches
            // m_stringGETALL because every comparison ignores case.
            if (String.Compare(m_stringArgument0, ProgramArgumentsIntune.m_stringGETUSERPOLICY, ignoreCase: true) == 0)
            {
                m_boolValidInputFunction = true;
                m_boolValidParameters = ParseProgramArgumentsIntuneGetUserPolicy();
            }
            else if (String.Compare(m_stringArgument0, ProgramArgumentsIntune.m_stringTESTCONNECTION, ignoreCase: true) == 0 ||
                     String.Compare(m_stringArgument0, ProgramArgumentsIntune.m_stringTESTCONNECTION2, ignoreCase: true) == 0)
            {
                m_boolValidInputFunction = true;
                m_boolValidParameters = ParseProgramArgumentsIntuneTestConnection();
            }
            else if (String.Compare(m_stringArgument0, ProgramArgumentsIntune.m_stringGETDEVICE, ignoreCase: true) == 0 ||
                     String.Compare(m_stringArgument0, ProgramArgumentsIntune.m_stringGETDEVICE2, ignoreCase: true) == 0)
            {
                m_boolValidInputFunction = true;
                m_boolValidParameters = GetDeviceProgramArguments();
            }
            else if (String.Compare(m_stringArgument0, ProgramArgumentsIntune.m_stringGETALL, ignoreCase: true) == 0)
            {
                m_boolValidInputFunction = true;
                m_boolValidParameters = GetAllProgramArguments();
            }
            else if (String.Compare(m_stringArgument0, ProgramArgumentsIntune.m_stringADDLINK, ignoreCase: true) == 0)
            {
                m_boolValidInputFunction = true;
                // The add-link and delete-link commands share ParseProgramArguments1 and differ
                // only in the first argument: true for add, false for delete.
                m_boolValidParameters = this.ParseProgramArguments1(true, true);
            }
            else if (String.Compare(m_stringArgument0, ProgramArgumentsIntune.m_stringDELLINK, ignoreCase: true) == 0)
            {
                m_boolValidInputFunction = true;
                m_boolValidParameters = this.ParseProgramArguments1(false, true);
            }

            // The function name is stored exactly as typed, so "intune_getall" is recorded in
            // lower case even though it was matched against the upper-case constant.
            if (m_boolValidInputFunction)
            {
                m_DictionaryString.Add(ProgramArgumentsBaseClass.m_stringMDMName, ProgramArgumentsIntune.m_stringMDMNameValue);
                m_DictionaryString.Add(ProgramArgumentsBaseClass.m_stringFunctionName, m_stringArgument0);
            }
            else
            {
                m_stringErrorMessage = String.Format("ProgramArgumentsIntune.ParseProgramArguments: ERROR: Invalid input function passed in: {0}.",
                    m_stringArrayProgramArguments[0]);
                Log(m_stringErrorMessage);
            }
            
            // External data is loaded only for the user-policy function and only after its
            // argument check passed. If the load fails, m_boolValidParameters becomes false again.
            if (m_boolValidParameters)
            {
                if (String.Compare(this.m_stringArgument0, ProgramArgumentsIntune.m_stringGETUSERPOLICY,
                        ignoreCase: true) == 0)
                {
                    m_boolValidParameters = GetExternalProgramDataIntuneGetUserPolicy();
                }
            }
            else
            {
                m_stringErrorMessage = String.Format("ProgramArgumentsIntune.ParseProgramArguments: Invalid input parameters for function {0} passed in.",
                    m_stringArrayProgramArguments[0]);
                Log(m_stringErrorMessage);
            }

            // This runs after ParseProgramArgumentsIntuneTestConnection has overwritten the
            // password slot, so the logged command line shows asterisks instead of the password.
            Log(String.Format("ProgramArgumentsIntune.ParseProgramArguments: original command line parameters: {0}", String.Join(" ", m_stringArrayProgramArguments)));
            return boolRet;
        }


        /// <summary>
        /// Arguments are read by position: 1 AuthorizationMethod, 2 TenantId, 3 ApplicationId, 4
        /// UserId, 5 password, and an optional debug flag at 6. For example "INTUNE_TESTCONNECTION
        /// appsecret t a u p" has Length 6, so it is valid and stores AuthorizationMethod
        /// "APPSECRET".
        /// </summary>
        public bool ParseProgramArgumentsIntuneTestConnection()
        {
            bool boolRet = false;

            m_boolValidInputFunction = true;

            if (m_stringArrayProgramArguments.Length > 1)
            {
                // AuthorizationMethod
                String stringParameter = m_stringArrayProgramArguments[1].ToString().ToUpper();
                // An empty argument is skipped in the dictionary but still takes up its position,
                // so the later arguments keep their meaning.
                if (!String.IsNullOrEmpty(stringParameter))
                {
                    m_DictionaryString.Add(m_stringAuthorizationMethod, stringParameter);
                }
                if (m_stringArrayProgramArguments.Length > 2)
                {
                    // directoryID
                    stringParameter = m_stringArrayProgramArguments[2].ToString().ToUpper();
                    if (!String.IsNullOrEmpty(stringParameter))
                    {
                        m_DictionaryString.Add(m_stringTenantIdParameter, stringParameter);
                    }
                    if (m_stringArrayProgramArguments.Length > 3)
                    {
                        // applicationID
                        stringParameter = this.m_stringArrayProgramArguments[3].ToString().ToUpper();
                        if (!String.IsNullOrEmpty(stringParameter))
                        {
                            m_DictionaryString.Add(m_stringApplicationIdParameter, stringParameter);
                        }
                        if (m_stringArrayProgramArguments.Length > 4)
                        {
                            // username
                            stringParameter = this.m_stringArrayProgramArguments[4].ToString().ToUpper();
                            if (!String.IsNullOrEmpty(stringParameter))
                            {
                                m_DictionaryString.Add(m_stringUserIdParameter, stringParameter);
                            }
                            if (this.m_stringArrayProgramArguments.Length > 5)
                            {
                                // password
                                stringParameter = this.m_stringArrayProgramArguments[5];
                                // The password is kept as typed and not upper-cased. Its array
                                // slot is then overwritten so that the final log line in
                                // ParseProgramArguments does not reveal it.
                                if (!String.IsNullOrEmpty(stringParameter))
                                {
                                    m_DictionaryString.Add(m_stringPasswordParameter, stringParameter);
                                    // for logging purposes
                                    m_stringArrayProgramArguments[5] = "********";
                                }
                                
                                // Validity depends only on at least six arguments being present,
                                // even if some of them were empty and so were never added.
                                boolRet = m_boolValidParameters = true;
                                if (this.m_stringArrayProgramArguments.Length > 6)
                                {
                                    // Any value other than exactly "0" turns debug on, for example
                                    // "1" or "false".
                                    if (this.m_stringArrayProgramArguments[6] != "0")
                                    {
                                        base.SetDebugFlag(true);
                                    }
                                }
                            }
                        }
                    }
                }
            }
                                  
            // When fewer than six arguments were given, the fallback below runs.
            if (m_boolValidParameters == false)
            {
                this.GetSecRMMRequireMDMEnrollmentPropertyFromSecRMM();
            }
            
            return boolRet;
        }

        /// <summary>
        /// Turns the base debug flag on and returns false; it reads no input and adds no dictionary
        /// entries.
        /// </summary>
        public bool GetSecRMMRequireMDMEnrollmentPropertyFromSecRMM()
        {
            bool boolRet = false;

            base.SetDebugFlag(true);

            return boolRet;
        }


        /// <summary>
        /// Expects the user identifier at position 1 and an optional debug flag at position 2. For
        /// example "INTUNE_GETUSERPOLICY '  abc  '" stores UserIdentifier "abc".
        /// </summary>
        public bool ParseProgramArgumentsIntuneGetUserPolicy()
        {
            bool boolRet = false;

            m_boolValidInputFunction = true;

            base.Log("ProgramArgumentsIntune.ParseProgramArgumentsIntuneGetUserPolicy enter.");

            if (m_stringArrayProgramArguments.Length > 1)
            {
                // UPN
                String stringParameter = this.m_stringArrayProgramArguments[1].ToString().Trim();
                // A whitespace-only argument becomes empty after Trim and is reported as ERROR(2);
                // a missing argument is reported as ERROR(1).
                if (!String.IsNullOrEmpty(stringParameter))
                {
                    m_DictionaryString.Add(m_stringUserIdentifier, stringParameter);
                    if (this.m_stringArrayProgramArguments.Length > 2)
                    {
                        if (this.m_stringArrayProgramArguments[2] != "0")
                        {
                            base.SetDebugFlag(true);
                        }
                    }
                    // Both flags are set only after the identifier has been stored, so on failure
                    // this method leaves m_boolValidParameters untouched.
                    m_boolValidParameters = true;
                    boolRet = true;
                }
                else
                {
                    base.Log("ProgramArgumentsIntune.ParseProgramArgumentsIntuneGetUserPolicy: ERROR(2): User Identifier not passed in.");
                }
            }
            else
            {
                base.Log("ProgramArgumentsIntune.ParseProgramArgumentsIntuneGetUserPolicy: ERROR(1): User Identifier not passed in.");
            }

            return boolRet;
        }


        /// <summary>
        /// Looks for ConnectionCredentials.json and the user-configuration script in the directory
        /// of the executing assembly. It deserializes the credentials into
        /// m_AzureConnectionCredentials and adds the app-secret authorization entries and the
        /// script path, returning true only if both files exist.
        /// </summary>
        private bool GetExternalProgramDataIntuneGetUserPolicy()
        {
            bool boolRet = false;

            base.Log("ProgramArgumentsIntune.GetExternalProgramDataIntuneGetUserPolicy enter.");
            // CodeBase is a URI, and UriBuilder.Path keeps it in escaped form, so the next step
            // unescapes it (for example "%20" back to a space) before it is used as a file path.
            UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);

            if (String.IsNullOrEmpty(uri.Path) == false)
            {
                string stringPath = Uri.UnescapeDataString(uri.Path);
                if (!String.IsNullOrEmpty(stringPath))
                {
                    // Both file names are joined with a backslash, so the paths take Windows form.
                    String stringPath2Path = Path.GetDirectoryName(stringPath);
                    String stringConnectionCredentialsFileName = stringPath2Path + @"\ConnectionCredentials.json";
                    String stringPowershellScript = stringPath2Path + @"\secRMMIntuneUserConfiguration.ps1";
                    // Both files must exist; if either one is missing, no credentials or script
                    // entries are added.
                    if ((File.Exists(stringConnectionCredentialsFileName)) && 
                        (File.Exists(stringPowershellScript)))
                    {
                        String stringFileContents = File.ReadAllText(stringConnectionCredentialsFileName);
                        m_AzureConnectionCredentials = new AzureConnectionCredentials();
                        System.IO.MemoryStream stream1 = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringFileContents));
                        // The serializer maps the JSON keys to the DataMember property names of
                        // AzureConnectionCredentials; a key missing from the file leaves its
                        // property null.
                        System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(m_AzureConnectionCredentials.GetType());
                        m_AzureConnectionCredentials = (AzureConnectionCredentials)ser.ReadObject(stream1);
                        // The authorization method is fixed to "AppSecret", and the secret itself
                        // goes under a key also named "AppSecret".
                        m_DictionaryString.Add(ProgramArgumentsIntune.m_stringAuthorizationMethod, "AppSecret");
                        m_DictionaryString.Add(ProgramArgumentsIntune.m_stringTenantIdParameter, m_AzureConnectionCredentials.AzureTenantId);
                        m_DictionaryString.Add(ProgramArgumentsIntune.m_stringApplicationIdParameter, m_AzureConnectionCredentials.AzureClientId);
                        m_DictionaryString.Add("AppSecret", m_AzureConnectionCredentials.AzureApplicationSecret);
                        m_DictionaryString.Add(ProgramArgumentsIntune.m_stringPowershellScript, stringPowershellScript);
                        boolRet = true;
                    }
                    else
                    {
                        // Each missing file is logged on its own, so both can be reported;
                        // m_stringErrorMessage ends up holding the last one.
                        if (!File.Exists(stringConnectionCredentialsFileName))
                        {
                            m_stringErrorMessage = String.Format("ProgramArgumentsIntune.GetExternalProgramDataIntuneGetUserPolicy: ERROR: {0} not found.",
                                    stringConnectionCredentialsFileName);
                            base.Log(m_stringErrorMessage);
                        }
                        if (!File.Exists(stringPowershellScript))
                        {
                            m_stringErrorMessage = String.Format("ProgramArgumentsIntune.GetExternalProgramDataIntuneGetUserPolicy: ERROR: {0} not found.",
                                    stringPowershellScript);
                            base.Log(m_stringErrorMessage);
                        }
                    }
                }
                else
                {
                    m_stringErrorMessage = "ProgramArgumentsIntune.GetExternalProgramDataIntuneGetUserPolicy: ERROR(2): Could not get codeBase directory";
                    base.Log(m_stringErrorMessage);
                }
            }
            else
            {
                m_stringErrorMessage = "ProgramArgumentsIntune.GetExternalProgramDataIntuneGetUserPolicy: ERROR(1): Could not get codeBase directory";
                base.Log(m_stringErrorMessage);
            }
            
                
            return boolRet;
        }


        /// <summary>
        /// Data contract for ConnectionCredentials.json. With no Name set on DataMember, the JSON
        /// keys must match these property names.
        /// </summary>
        [System.Runtime.Serialization.DataContractAttribute]
        public class AzureConnectionCredentials
        {
            [System.Runtime.Serialization.DataMemberAttribute]
            public string AzureTenantId { get; set; }
            [System.Runtime.Serialization.DataMemberAttribute]
            public string AzureClientId { get; set; }
            [System.Runtime.Serialization.DataMemberAttribute]
            public string AzureApplicationSecret { get; set; }
        }

  
    }
  
    /// <summary>
    /// SCCM parser: recognizes a single device-lookup function and records the same MDM name and
    /// function name entries as the Intune parser.
    /// </summary>
    public class ProgramArgumentsSCCM : ProgramArgumentsBaseClass, ProgramArgumentsInterface
    {
        public const String m_stringMDMNameValue = @"SCCM";
        public const String m_stringGETDEVICE = @"SCCM_GETDEVICE";
        public ProgramArgumentsSCCM(String[] stringArrayProgramArguments_in) :
            base(stringArrayProgramArguments_in)
        {

        }
        public bool ParseProgramArguments()
        {
            bool boolRet = false;


            // SCCM_GETDEVICE, matched ignoring case, is the only function accepted here; its
            // parameters go through the shared GetDeviceProgramArguments.
            if (String.Compare(m_stringArgument0, ProgramArgumentsSCCM.m_stringGETDEVICE, ignoreCase: true) == 0)
            {

                m_boolValidInputFunction = true;
                m_boolValidParameters = GetDeviceProgramArguments();
            }

            // Unlike the Intune parser, no external data is loaded and the command line is not
            // logged afterwards.
            if (m_boolValidInputFunction)
            {
                m_DictionaryString.Add(ProgramArgumentsBaseClass.m_stringMDMName, ProgramArgumentsSCCM.m_stringMDMNameValue);
                m_DictionaryString.Add(ProgramArgumentsBaseClass.m_stringFunctionName, m_stringArgument0);
            }
            else
            {
                m_stringErrorMessage = String.Format("ProgramArgumentsSCCM.ParseProgramArguments: ERROR: Invalid input function passed in: {0}.",
                    m_stringArrayProgramArguments[0]);
                Log(m_stringErrorMessage);
            }

            return boolRet;
        }
    }
}
