/*
 * Decides whether MDM data for a device serial number is available by settling on a cache data
 * file that derived classes then read. GetProgramArgumentsGETDEVICE reads the serial number and
 * splits a tilde-separated settings string into public fields. GetDevice then sets the MDM kind
 * and calls GetDataFile, which looks up a local cache file beside the running assembly and a
 * network cache file under the configured directory. Depending on which of them exist and how old
 * they are, it refreshes, copies between them and records the chosen path in m_stringDataFile. A
 * refresh runs the same executable as a child process and saves its output. Errors are logged
 * through Program.Log or stored in m_stringErrorMessage.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using secRMMMDMIntune.ProgramArgumentsParser;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace secRMMMDMIntune.MDM
{
    /// <summary>
    /// One instance carries a single check: settings, cache paths, cache timestamps and the device
    /// fields a subclass fills all live in fields shared between the methods below, so
    /// GetProgramArgumentsGETDEVICE has to run before GetDevice.
    /// </summary>
    public class MDMBaseClass
    {
        //refresh data every 12 hours based on file LastWriteTime
        private const double m_doubleRefreshDataLimitHours = -12.0 ;

        /// <summary>
        /// Kept unparsed because GetDataFromMDMDataSource passes this exact string on to the child
        /// process's command line.
        /// </summary>
        public string m_stringRequireMDMEnrollmentValue   ;
        public string m_stringRequiredState               ;
        public string m_stringMDMDataSource               ;
        public string m_stringAuthorizationMethod         ;
        public string m_stringTenantId                    ;
        public string m_stringApplicationId               ;
        public string m_stringUserId                      ;
        /// <summary>
        /// Holds the decrypted value, the raw field when Decrypt returns null, or the raw CN=
        /// subject when the authorization method is Certificate.
        /// </summary>
        public string m_stringPassword                    ;
        public string m_stringAzureDeviceId               ;
        /// <summary>
        /// Set only by GetDataFile, to either the local or the network cache path; GetDevice checks
        /// that it is non-empty and that the file exists before reporting success.
        /// </summary>
        public string m_stringDataFile                    ;
        /// <summary>
        /// The path, existence flag and UTC last-write time are filled by GetLocalCacheDataFile;
        /// the time stays DateTime.MinValue until a file has been seen, and none of the three is
        /// reset when that lookup fails.
        /// </summary>
        private string m_stringLocalCacheDataFile          ;
        private bool   m_boolLocalCacheDataFileExists;
        private DateTime m_DateTimeLocalCacheDataFile = DateTime.MinValue;
        /// <summary>
        /// Same as the local trio, but filled by GetNetworkCacheDataFile; the path stays null when
        /// no MDMCache directory was given, and CopyFile then declines that target.
        /// </summary>
        private string m_stringNetworkCacheDataFile        ;
        private bool   m_boolNetworkCacheDataFileExists;
        private DateTime m_DateTimeNetworkCacheDataFile = DateTime.MinValue;
        public string m_stringFunctionName                ;

        public const string m_stringDeviceRequiredStateEnrolled  = "Enrolled"  ;
        public const string m_stringDeviceRequiredStateCompliant = "Compliant" ;

        /// <summary>
        /// Stays Uninitialized unless the second settings field matches Enrolled or Compliant
        /// ignoring case; subclasses use it to decide whether a match must also be compliant.
        /// </summary>
        public _enumDeviceRequiredState m_enumDeviceRequiredState = _enumDeviceRequiredState.Uninitialized ;
        public _enumDeviceState         m_enumDeviceState         = _enumDeviceState.Uninitialized     ;

        /// <summary>
        /// Message texts and the format that subclasses combine with the serial number, e.g.
        /// "ERROR: SerialNumber: S1 Mobile device is not MDM enrolled.".
        /// </summary>
        public const string m_stringMDMErrorText1  = "Mobile device is not MDM enrolled."     ;
        public const string m_stringMDMErrorText2  = "Mobile device is MDM enrolled but not compliant."     ;
        public const string m_stringMDMErrorText3  = "Mobile device MDM could not be reached."     ;
        public const string m_stringMDMErrorFormat1 = "ERROR: SerialNumber: {0} {1}"   ;

        /// <summary>
        /// Program argument names: the serial number to check, and the name of the network cache
        /// setting.
        /// </summary>
        public const string m_stringsecRMMSerialNumberParameter = "secRMMSerialNumber";
        public const string m_stringMDMCacheParameter           = "MDMCache";

        public string m_stringErrorMessage;
        /// <summary>
        /// Wraps the public field; CopyFile and the cache lookups assign the field directly and
        /// replace any earlier text, while SetErrorMessage appends.
        /// </summary>
        public string stringErrorMessage
        {
            get
            {
                return m_stringErrorMessage;
            }
            set
            {
                m_stringErrorMessage = value;
            }
        }

        public string m_stringSuccessMessage;
        public string stringSuccessMessage
        {
            get
            {
                return m_stringSuccessMessage;
            }
            set
            {
                m_stringSuccessMessage = value;
            }
        }
        public string m_stringSuccessMessage2 ;
        public string stringSuccessMessage2
        {
            get
            {
                return m_stringSuccessMessage2;
            }
            set
            {
                m_stringSuccessMessage2 = value;
            }
        }
        public string m_stringAzureADDeviceId;
        public string m_stringDeviceSerialNumber;
        public string m_stringAzureADDisplayName;
        public string m_stringImei;
        public string m_stringMeid;
        public string m_stringPhoneNumber;
        public string m_stringSubscriberCarrier;
        public string m_stringCellularTechnology;
        public string m_stringWifiMac;
        public string m_stringMDMUserId;
        public string m_stringChassisType;
        public string m_stringComplianceState;
        public string m_stringJailBroken;

        /// <summary>
        /// Network cache directory, taken from the ninth settings field; empty means only the local
        /// cache is used.
        /// </summary>
        public string m_stringMDMCache;

        public ProgramArgumentsInterface m_ProgramArguments = null;

        public _enumMDM m_enumMDM = _enumMDM.Unknown;
        /// <summary>
        /// Compares MDMNAME case-sensitively and ordinally with "Intune" and "SCCM". Any other
        /// value, or no value, leaves the enum as it was, which is Unknown on a new instance. With
        /// Unknown no cache file name is ever built, so GetDataFile finds nothing and the refresh
        /// does nothing.
        /// </summary>
        public _enumMDM SetMDMEnum()
        {
            string stringMDM = m_ProgramArguments.GetStringProperty("MDMNAME");
            if (!String.IsNullOrEmpty(stringMDM))
            {
                if (String.Compare(stringMDM, "Intune") == 0)
                {
                    m_enumMDM = _enumMDM.Intune;
                }
                else if (String.Compare(stringMDM, "SCCM") == 0)
                {
                    m_enumMDM = _enumMDM.SCCM;
                }
            }
            return(m_enumMDM);
        }

        public enum _enumMDM
        {
            Unknown = 0 ,
            Intune  = 1 ,
            SCCM    = 2 ,
        }

        public enum _enumDeviceRequiredState
        {
            Uninitialized = 0 ,
            Enrolled      = 1 ,
            Compliant     = 2 ,
        }

        public enum _enumDeviceState
        {
            Uninitialized = 0 ,
            NotEnrolled   = 1 ,
            NotCompliant  = 2 ,
            Enrolled      = 3 ,
            Compliant     = 4 
        }

        #region GetDevice

        /// <summary>
        /// Returns true only if a serial number is set, GetDataFile succeeds, and the path it chose
        /// is non-empty and exists on disk. Failure reasons are written to the log but not to
        /// m_stringErrorMessage; a subclass's GetDevice adds its own message.
        /// </summary>
        public bool GetDevice()
        {
            bool boolResult = false;
            string stringError = null;
            Log(String.Format("MDMBaseClass.GetDevice enter."));

            // Must run before GetDataFile, because the cache file names (secRMMCacheIntune.txt or
            // secRMMCacheSCCM.txt) depend on m_enumMDM.
            SetMDMEnum();

            if(!String.IsNullOrEmpty(m_stringDeviceSerialNumber))
            {
                if(GetDataFile())
                {
                    if(!String.IsNullOrEmpty(m_stringDataFile))
                    {
                        if(File.Exists(m_stringDataFile))
                        {
                            boolResult = true;
                        }
                        else
                        {
                            stringError = String.Format("MDMBaseClass.GetDevice: ERROR: File.Exists({0})==false.", m_stringDataFile);
                        }
                    }
                    else
                    {
                        stringError = String.Format("MDMBaseClass.GetDevice: ERROR: File.Exists(m_stringDataFile)==false.");
                    }
                }
                else
                {
                    stringError = String.Format("MDMBaseClass.GetDevice: ERROR: String.IsNullOrEmpty(m_stringDataFile)==true.");
                }
            }
            else
            {
                stringError = String.Format("MDMBaseClass.GetDevice: ERROR: no serialnumber specified to check.");
            }

            if (!String.IsNullOrEmpty(stringError))
            {
                Log(stringError) ;
            }
            return (boolResult);
        }
        #endregion
        #region GetProgramArgumentsGETDEVICE
        /// <summary>
        /// Always returns true. An absent serial number is only caught later in GetDevice, and an
        /// absent settings string leaves every parsed field at its earlier value.
        /// </summary>
        public bool GetProgramArgumentsGETDEVICE()
        {
            bool boolResult = true;
            Log(String.Format("MDMBaseClass.GetProgramArgumentsGETDEVICE enter."));

            m_stringDeviceSerialNumber = m_ProgramArguments.GetStringProperty(m_stringsecRMMSerialNumberParameter);
            Log(String.Format("MDMBaseClass.GetProgramArgumentsGETDEVICE {0}={1}", m_stringsecRMMSerialNumberParameter, m_stringDeviceSerialNumber));
    
            m_stringRequireMDMEnrollmentValue = m_ProgramArguments.GetStringProperty("RequireMDMEnrollmentValue");
            if (!String.IsNullOrEmpty(m_stringRequireMDMEnrollmentValue))
            {
                ParseRequireMDMEnrollmentValue(m_stringRequireMDMEnrollmentValue);
            }
            Log(String.Format("MDMBaseClass.GetProgramArgumentsGETDEVICE {0} specified={1}", "RequireMDMEnrollmentValue", !String.IsNullOrEmpty(m_stringRequireMDMEnrollmentValue)));
            return (boolResult);
        }
        #endregion
        #region ParseRequireMDMEnrollmentValue
        /// <summary>
        /// Fields are split on "~" and read by position: 1 required state, 2 data source, 3
        /// authorization method, 4 tenant, 5 application id, 6 user id, 7
        /// password/secret/certificate, 8 MDMCache. Field 0 is skipped. For example,
        /// "x~Compliant~~Certificate~T~A~U~CN=Name~D" gives required state Compliant, leaves the
        /// data source untouched because its field is empty, stores "CN=Name" as the password and
        /// "D" as the cache directory. Missing or empty fields keep their previous values. The
        /// method always returns true.
        /// </summary>
        public bool ParseRequireMDMEnrollmentValue(string stringRequireMDMEnrollmentValue_in)
        { 
            bool boolResult = true ;
            Log(String.Format("MDMBaseClass.ParseRequireMDMEnrollmentValue enter."));
            if(!(String.IsNullOrEmpty(stringRequireMDMEnrollmentValue_in)))
            {
                // StringSplitOptions.None keeps empty entries, so "a~~b" yields three elements and
                // each later field stays at its fixed position.
                string[] stringArray = stringRequireMDMEnrollmentValue_in.Split(new string[] {"~"}, StringSplitOptions.None);

                int intArrayIndex      = 0 ;
                int intRequiredEntries = 0 ;

                // Starting at index 1 skips the first segment; each block below first checks
                // Length against the index so a short string cannot go out of range.
                intArrayIndex++;
                if ((stringArray.Length > 1) && (!String.IsNullOrEmpty(stringArray[intArrayIndex])))
                {
                    intRequiredEntries++;
                    m_stringRequiredState = stringArray[intArrayIndex];
                    if (!String.IsNullOrEmpty(m_stringRequiredState))
                    {
                        Log(String.Format("MDMBaseClass.ParseRequireMDMEnrollmentValue RequiredState={0}", m_stringRequiredState));
                        // The comparison ignores case, so "compliant" also matches; an
                        // unrecognized word is logged but leaves m_enumDeviceRequiredState
                        // unchanged.
                        if (String.Compare(m_stringRequiredState, m_stringDeviceRequiredStateEnrolled, true) == 0)
                        {
                            m_enumDeviceRequiredState = _enumDeviceRequiredState.Enrolled;
                        }
                        else if (String.Compare(m_stringRequiredState, m_stringDeviceRequiredStateCompliant, true) == 0)
                        {
                            m_enumDeviceRequiredState = _enumDeviceRequiredState.Compliant;
                        }
                    }
                    else
                    {
                        Log(String.Format("MDMBaseClass.ParseRequireMDMEnrollmentValue ERROR: RequiredState IsNullOrEmpty"));
                    }
                }

                intArrayIndex++;
                if ((stringArray.Length > 2) && (!String.IsNullOrEmpty(stringArray[intArrayIndex])))
                {
                    intRequiredEntries++;
                    m_stringMDMDataSource = stringArray[intArrayIndex];
                    Log(String.Format("MDMBaseClass.ParseRequireMDMEnrollmentValue MDMDataSource={0}", m_stringMDMDataSource));
                }

                intArrayIndex++;
                if ((stringArray.Length > 3) && (!String.IsNullOrEmpty(stringArray[intArrayIndex])))
                {
                    intRequiredEntries++;
                    m_stringAuthorizationMethod = stringArray[intArrayIndex];
                    Log(String.Format("MDMBaseClass.ParseRequireMDMEnrollmentValue AuthorizationMethod={0}", m_stringAuthorizationMethod));
                }

                intArrayIndex++;
                if ((stringArray.Length > 4) && (!String.IsNullOrEmpty(stringArray[intArrayIndex])))
                {
                    intRequiredEntries++;
                    m_stringTenantId = stringArray[intArrayIndex];
                    Log(String.Format("MDMBaseClass.ParseRequireMDMEnrollmentValue TenantId={0}", m_stringTenantId));
                }

                intArrayIndex++;
                if ((stringArray.Length > 5) && (!String.IsNullOrEmpty(stringArray[intArrayIndex])))
                {
                    intRequiredEntries++;
                    m_stringApplicationId = stringArray[intArrayIndex];
                    Log(String.Format("MDMBaseClass.ParseRequireMDMEnrollmentValue ApplicationId={0}", m_stringApplicationId));
                }

                intArrayIndex++;
                if ((stringArray.Length > 6) && (!String.IsNullOrEmpty(stringArray[intArrayIndex])))
                {
                    intRequiredEntries++;
                    m_stringUserId = stringArray[intArrayIndex];
                    Log(String.Format("MDMBaseClass.ParseRequireMDMEnrollmentValue UserId={0}", m_stringUserId));
                }

                intArrayIndex++;
                if ((stringArray.Length > 7) && (!String.IsNullOrEmpty(stringArray[intArrayIndex])))
                {
                    // Only an exact, case-sensitive "Certificate" together with a value starting
                    // with "CN=" is stored untouched; every other value goes through Decrypt
                    // first.
                    if ((m_stringAuthorizationMethod == "Certificate") && stringArray[intArrayIndex].StartsWith("CN="))
                    {
                        m_stringPassword = stringArray[intArrayIndex];
                    }
                    else
                    {
                        //The password can be a password, a Application Secret or a certificate
                        //when authorization method = Certificate the certificate is given by its subject name (CN=...)
                        m_stringPassword = Decrypt(stringArray[intArrayIndex]);
                        // Decrypt returns null when it throws, so the raw text is kept and used as
                        // is.
                        if (m_stringPassword == null)
                        {
                            m_stringPassword = stringArray[intArrayIndex];
                        }
                    }
                    intRequiredEntries++;
                    Log(String.Format("MDMBaseClass.ParseRequireMDMEnrollmentValue Encrypted Password/Secret/Cert specified."));
                }

                intArrayIndex++;
                if ((stringArray.Length > 8) && (!String.IsNullOrEmpty(stringArray[intArrayIndex])))
                {
                    // Used by GetNetworkCacheDataFile as the network directory; a file name is
                    // appended there, not here.
                    m_stringMDMCache = stringArray[intArrayIndex];
                    intRequiredEntries++;
                    Log(String.Format("MDMBaseClass.ParseRequireMDMEnrollmentValue MDMCache={0}", m_stringMDMCache));
                }
            }
            return (boolResult);
        }
        #endregion
        #region GetDataFile
        /// <summary>
        /// Chooses m_stringDataFile from the existence and age of the two cache files. If neither
        /// exists, it refreshes and then needs a local file. With only a local file, it refreshes
        /// that file if stale and copies it up. With only a network file, it refreshes if stale and
        /// otherwise copies down. With both, it goes by the newer file's age. It returns false only
        /// in the "neither" case when no local file exists after the refresh.
        /// </summary>
        public bool GetDataFile()
        {
            bool boolResult = false;
            Log(String.Format("MDMBaseClass.GetDataFile enter."));

            // Both lookups run first because the branches below read the path, flag and timestamp
            // fields they set. The lookups' own return values are ignored here.
            GetLocalCacheDataFile();
            GetNetworkCacheDataFile();
           
            if ((m_boolLocalCacheDataFileExists == false) && (m_boolNetworkCacheDataFileExists == false))
            {
                //neither cache file  section
                GetDataFromMDMDataSource();
                // Checked after the refresh, because GetDataFromMDMDataSource is what writes the
                // local file; if nothing was written the method falls through to the failure log.
                if (System.IO.File.Exists(m_stringLocalCacheDataFile))
                {
                    m_stringDataFile = m_stringLocalCacheDataFile;
                    //copy local cache to network cache
                    CopyFile(m_stringLocalCacheDataFile, m_stringNetworkCacheDataFile);
                    boolResult = true;
                }
            }
            else if ((m_boolLocalCacheDataFileExists == true) && (m_boolNetworkCacheDataFileExists == false))
            {
                //local cache, no network cache section
                if (m_DateTimeLocalCacheDataFile < DateTime.UtcNow.AddHours(m_doubleRefreshDataLimitHours))
                {
                    GetDataFromMDMDataSource();
                }
                // Copied up unconditionally so that the network location is seeded with whatever
                // the local file now holds.
                CopyFile(m_stringLocalCacheDataFile, m_stringNetworkCacheDataFile);
                m_stringDataFile = m_stringLocalCacheDataFile;
                boolResult = true;
            }
            else if ((m_boolLocalCacheDataFileExists == false) && (m_boolNetworkCacheDataFileExists == true))
            {
                //no local cache, network cache section
 
                if (m_DateTimeNetworkCacheDataFile < DateTime.UtcNow.AddHours(m_doubleRefreshDataLimitHours))
                {
                    if (GetDataFromMDMDataSource())
                    {
                        CopyFile(m_stringLocalCacheDataFile, m_stringNetworkCacheDataFile);
                    }
                }
                else
                {
                    CopyFile(m_stringNetworkCacheDataFile, m_stringLocalCacheDataFile);
                }
                // If the refresh failed and nothing was copied down, the network file itself
                // becomes the data file.
                if (System.IO.File.Exists(m_stringLocalCacheDataFile))
                {
                    m_stringDataFile = m_stringLocalCacheDataFile;
                }
                else
                {
                    m_stringDataFile = m_stringNetworkCacheDataFile;
                }
                boolResult = true;
            }
            else if ((m_boolLocalCacheDataFileExists == true) && (m_boolNetworkCacheDataFileExists == true))
            {
                //both cache files section
                if (m_DateTimeLocalCacheDataFile < m_DateTimeNetworkCacheDataFile)
                {
                    //local cache is older
                    if (m_DateTimeNetworkCacheDataFile < DateTime.UtcNow.AddHours(m_doubleRefreshDataLimitHours))
                    {
                        // In this branch the local cache file is used, whether or not the refresh
                        // succeeds.
                        if (GetDataFromMDMDataSource())
                        {
                            CopyFile(m_stringLocalCacheDataFile, m_stringNetworkCacheDataFile);
                        }
                        m_stringDataFile = m_stringLocalCacheDataFile;
                        boolResult = true;
                    }
                    else
                    {
                        // The fresh network data is pulled down. If the copy fails or the local
                        // file is gone, the network file is used directly.
                        if ((CopyFile(m_stringNetworkCacheDataFile, m_stringLocalCacheDataFile)) &&
                             (System.IO.File.Exists(m_stringLocalCacheDataFile)))
                        {
                            m_stringDataFile = m_stringLocalCacheDataFile;
                        }
                        else
                        {
                            m_stringDataFile = m_stringNetworkCacheDataFile;
                        }
                        boolResult = true;
                    }
                }
                else
                {
                    //network cache is older
                    if (m_DateTimeLocalCacheDataFile < DateTime.UtcNow.AddHours(m_doubleRefreshDataLimitHours))
                    {
                        if (GetDataFromMDMDataSource())
                        {
                            CopyFile(m_stringLocalCacheDataFile, m_stringNetworkCacheDataFile);
                        }
                    }
                    // The local file is used whether or not the refresh ran or succeeded.
                    m_stringDataFile = m_stringLocalCacheDataFile;
                    boolResult = true;
                }
            }
         
            if (!boolResult)
            {
                //all attempts failed
                 string stringError = String.Format("MDMBaseClass.GetDataFile: ERROR: Could not get local or network cache file.");
                 Log(stringError);
            }

            return (boolResult);
        }
        #endregion
        #region CopyFile
        /// <summary>
        /// Overwrites the target. It returns true only when the main copy succeeds, and a failure
        /// replaces m_stringErrorMessage rather than appending to it. For an Intune main cache
        /// path, the companion secRMMCacheIntune2.txt is copied between the same directories even
        /// if the main copy failed. The companion's result is ignored. The recursive call stops
        /// after one level, because the companion name does not contain "secRMMCacheIntune.txt".
        /// </summary>
        private bool CopyFile(string stringSourceFile_in, string stringTargetFile_in)
        {
            bool boolResult = false;
            Log(String.Format("MDMBaseClass.CopyFile enter."));
            if (!(String.IsNullOrEmpty(stringSourceFile_in)) && !(String.IsNullOrEmpty(stringTargetFile_in)))
            {
                try
                {
                    File.Copy(stringSourceFile_in, stringTargetFile_in, true);
                    boolResult = true;
                    Log(String.Format("MDMBaseClass.CopyFile copied {0} to {1}.", stringSourceFile_in, stringTargetFile_in));
                }
                catch (Exception ex)
                {
                    m_stringErrorMessage = String.Format("MDMBaseClass.CopyFile: ERROR: Copying {0} to {1} failed: {2}.", stringSourceFile_in, stringTargetFile_in, ex.Message);
                }

                //Special handling if we are using Intune: also copy cache2 file to cache2 file. This file is an extra file
                //containing Intune data which we needed to add to this file. We did not add to old cache because older secRMM agents would fail.
                //So we are using a new file.
                if (stringSourceFile_in.IndexOf("secRMMCacheIntune.txt") != -1)
                {
                    if(stringSourceFile_in.IndexOf("secRMMCacheIntune2.txt") == -1)
                    {
                        // Only the file name part is swapped, so for example
                        // "D:\c\secRMMCacheIntune.txt" becomes "D:\c\secRMMCacheIntune2.txt" and
                        // the directory stays the same.
                        string stringSourceCache2File = stringSourceFile_in.Replace("secRMMCacheIntune.txt", "secRMMCacheIntune2.txt");
                        string stringTargetCache2File = stringTargetFile_in.Replace("secRMMCacheIntune.txt", "secRMMCacheIntune2.txt");
                        CopyFile(stringSourceCache2File, stringTargetCache2File);
                    }
                }
            }
            else
            {
                if(String.IsNullOrEmpty(stringSourceFile_in))
                {
                    Log(String.Format("MDMBaseClass.CopyFile source file not specified."));
                }
                if (String.IsNullOrEmpty(stringTargetFile_in))
                {
                    Log(String.Format("MDMBaseClass.CopyFile target file not specified."));
                }
            }
            return (boolResult);
        }
       #endregion
        #region GetDataFromMDMDataSource
        /// <summary>
        /// For Intune, the child's argument line is "INTUNE_GETALL", the raw settings string, then
        /// "1" or "0" for Program.m_boolDebug. For example, with debug off it reads "INTUNE_GETALL
        /// x~Enrolled~... 0". SCCM and Unknown only log and return false, so for them GetDataFile
        /// can use only cache files that already exist.
        /// </summary>
        private bool GetDataFromMDMDataSource()
        {
            bool boolResult = false;
            Log(String.Format("MDMBaseClass.GetDataFromMDMDataSource enter."));

            if (m_enumMDM == _enumMDM.Intune)
            {
                string stringArguments = "INTUNE_GETALL" ;
                stringArguments += " " ;
                stringArguments += m_stringRequireMDMEnrollmentValue ;
                stringArguments += " " ;
                if (Program.m_boolDebug)
                {
                    stringArguments += "1";
                }
                else
                {
                    stringArguments += "0";
                }

                boolResult = GetDataFromMDMDataSourceIntune(stringArguments);
            }
            else if (m_enumMDM == _enumMDM.SCCM)
            {
                Log("MDMBaseClass.GetDataFromMDMDataSource SCCM currently is using a scheduled task (secRMMSCCMIntuneConnectorDataPull) on the SCCM site server to get the MDM data from SCCM");
            }
            return (boolResult);
        }
        #endregion        
        #region GetDataFromMDMDataSourceIntune
        private bool GetDataFromMDMDataSourceIntune(string stringArguments_in)
        {
            bool boolResult = false;
            Log(String.Format("MDMBaseClass.GetDataFromMDMDataSourceIntune enter."));

            string stringThisAssembly = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            if ((!string.IsNullOrEmpty(stringThisAssembly)) && (stringThisAssembly.StartsWith("file:///", StringComparison.InvariantCultureIgnoreCase)))
            {
                stringThisAssembly = stringThisAssembly.Replace("file:///", "");
            }
            
            if (File.Exists(stringThisAssembly))
            {
                try
                {
                    Process process = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    // UseShellExecute must be false for RedirectStandardOutput to be allowed; the
                    // output is then read asynchronously via OutputDataReceived.
                    startInfo.CreateNoWindow         = true;
                    startInfo.UseShellExecute        = false;
                    startInfo.RedirectStandardOutput = true;
                    startInfo.FileName               = stringThisAssembly;               
                    startInfo.WindowStyle            = ProcessWindowStyle.Normal;
                    startInfo.Arguments              = stringArguments_in;
                    StringBuilder l_StringBuilderOutput = new StringBuilder();

                    Log(String.Format("MDMBaseClass.GetDataFromMDMDataSourceIntune calling {0}", startInfo.FileName));
                    using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                    {
                        // The handler runs on another thread. A null Data value marks the end of
                        // the stream and releases the wait below; every other line is appended
                        // with a line break.
                        process.OutputDataReceived += (sender, e) =>
                       {
                           if (e.Data == null)
                           {
                               outputWaitHandle.Set();
                           }
                           else
                           {
                               l_StringBuilderOutput.AppendLine(e.Data);
                           }
                       };

                        process.StartInfo = startInfo;
                        process.Start();
                        // BeginOutputReadLine must follow Start, and it must come before the wait
                        // so a large output cannot fill the pipe while the child is blocked
                        // writing.
                        process.BeginOutputReadLine();

                        // The child gets up to 30 s to exit, then up to 30 s more for the last
                        // output lines to arrive. If it is still running, reading ExitCode throws
                        // InvalidOperationException, and the catch below turns that into the error
                        // message.
                        if (process.WaitForExit(30000))
                        {
                            outputWaitHandle.WaitOne(30000);
                        }
                    }
                    if (process.ExitCode == 0)
                    {
                        if (!string.IsNullOrEmpty(m_stringLocalCacheDataFile))
                        {
                            //save the file
                            string stringData = l_StringBuilderOutput.ToString().Trim();
                            if (!string.IsNullOrEmpty(stringData))
                            {
                                boolResult = SaveMDMDataIntune(stringData);
                            }
                        }
                    }
                    else
                    {
                        // A non-zero exit keeps the child's whole output as the error text,
                        // replacing any earlier message.
                        m_stringErrorMessage = l_StringBuilderOutput.ToString().Trim();
                        Log("MDMBaseClass.GetDataFromMDMDataSourceIntune: return code not zero: " + m_stringErrorMessage);
                    }
                }
                catch (Exception exception)
                {
                    m_stringErrorMessage = stringThisAssembly + " " + exception.Message;
                    Log("MDMBaseClass.GetDataFromMDMDataSourceIntune: Exception: " + m_stringErrorMessage);
                }
            }
            return (boolResult);
        }
        #endregion
        #region SaveMDMDataIntune
        /// <summary>
        /// When the local cache is the Intune file, the output is split at the marker "//===Intune
        /// Data===". The part before it goes to secRMMCacheIntune.txt and the part after it goes to
        /// secRMMCacheIntune2.txt in the same directory. For example, "A\r\n//===Intune
        /// Data===\r\nC" writes "A\r\n" and "\r\nC", because the pieces themselves are not trimmed.
        /// Without the marker the whole text goes to the main file and the companion is left alone.
        /// Write failures throw to the caller's catch.
        /// </summary>
        private bool SaveMDMDataIntune(string stringData_in)
        {
            bool boolResult = true;

            if (m_stringLocalCacheDataFile.IndexOf("secRMMCacheIntune.txt") != -1)
            {
                int intDelimiter = stringData_in.IndexOf("//===Intune Data===");
                if (intDelimiter != -1)
                {
                    string stringLocalData         = stringData_in.Substring(0, intDelimiter);
                    string stringAdditionalIntuneData = stringData_in.Substring(intDelimiter + "//===Intune Data===".Length);
                    string stringAdditionalIntuneDataFile = m_stringLocalCacheDataFile.Replace("secRMMCacheIntune.txt", "secRMMCacheIntune2.txt");
                    File.WriteAllText(m_stringLocalCacheDataFile, stringLocalData);
                    File.WriteAllText(stringAdditionalIntuneDataFile, stringAdditionalIntuneData);
                    return (boolResult);
                }
                else
                {
                    File.WriteAllText(m_stringLocalCacheDataFile, stringData_in);
                    return (boolResult);
                }
            }
            else
            {
                File.WriteAllText(m_stringLocalCacheDataFile, stringData_in);
                return (boolResult);
            }
        }
        #endregion
        #region GetLocalCacheDataFile
        /// <summary>
        /// Builds the local cache path from the assembly's directory and the MDM kind. Returns true
        /// only if that file already exists. Path.GetDirectoryName turns the CodeBase URI into
        /// "file:\C:\dir", whose prefix is then removed. With Unknown MDM the path stays null and
        /// File.Exists reports false. A missing directory stores an error and leaves the earlier
        /// flag and timestamp untouched.
        /// </summary>
        private bool GetLocalCacheDataFile()
        {
            bool boolResult = false;

            Log(String.Format("MDMBaseClass.GetLocalCacheDataFile enter."));

            //get the directory this assembly is executing from
            string stringLocalPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            if (!String.IsNullOrEmpty(stringLocalPath))
            {
                if (stringLocalPath.StartsWith("file:\\", StringComparison.InvariantCultureIgnoreCase))
                {
                    stringLocalPath = stringLocalPath.Replace("file:\\", "");
                }
                if (Directory.Exists(stringLocalPath))
                {
                    // The trailing separator lets the file name be appended by plain
                    // concatenation, e.g. "C:\dir\secRMMCacheIntune.txt".
                    stringLocalPath += "\\";
                    if (m_enumMDM == _enumMDM.Intune)
                    {
                        m_stringLocalCacheDataFile = stringLocalPath + "secRMMCacheIntune.txt";
                    }
                    else if (m_enumMDM == _enumMDM.SCCM)
                    {
                        m_stringLocalCacheDataFile = stringLocalPath + "secRMMCacheSCCM.txt";
                    }
                    m_boolLocalCacheDataFileExists = File.Exists(m_stringLocalCacheDataFile);
                    if (m_boolLocalCacheDataFileExists)
                    {
                        m_DateTimeLocalCacheDataFile = File.GetLastWriteTimeUtc(m_stringLocalCacheDataFile);
                        Log(String.Format("MDMBaseClass.GetLocalCacheDataFile: Local cache file {0} exists, LastWriteTime={1}",
                                          m_stringLocalCacheDataFile, m_DateTimeLocalCacheDataFile));
                    }
                    else
                    {
                        Log(String.Format("MDMBaseClass.GetLocalCacheDataFile: Local cache file {0} does not exist, will attempt to create.", m_stringLocalCacheDataFile));
                    }
                    boolResult = m_boolLocalCacheDataFileExists;
                }
                else
                {
                    m_stringErrorMessage = String.Format("MDMBaseClass.GetLocalCacheDataFile: ERROR: Local directory {0} does not exist.", stringLocalPath);
                }
            }
            else
            {
                m_stringErrorMessage = String.Format("MDMBaseClass.GetLocalCacheDataFile: ERROR: Could not get local directory.");
            }
                
            return (boolResult);                                             
        }
        #endregion
        #region GetNetworkCacheDataFile
        /// <summary>
        /// Unlike the local lookup, this returns true whenever the directory exists, even if the
        /// cache file does not; GetDataFile relies on the existence flag, not on this result.
        /// Failures are only logged, and they leave the path null when no earlier path was set.
        /// </summary>
        private bool GetNetworkCacheDataFile()
        {
            bool boolResult = false;
            string stringError = null;

            Log(String.Format("MDMBaseClass.GetNetworkCacheDataFile enter."));

            if (!string.IsNullOrEmpty(m_stringMDMCache))
            {
                string stringMDMCache = m_stringMDMCache;
                // The trailing backslash makes GetDirectoryName return the directory itself:
                // "D:\cache" becomes "D:\cache\", which gives "D:\cache", whereas without it the
                // result would be "D:\".
                if (!(stringMDMCache.EndsWith(@"\")))
                {
                    stringMDMCache = stringMDMCache + @"\";
                }
                string stringMDMDataSource = Path.GetDirectoryName(stringMDMCache);

                if (!string.IsNullOrEmpty(stringMDMDataSource))
                {
                    if (stringMDMDataSource.StartsWith("file:\\", StringComparison.InvariantCultureIgnoreCase))
                    {
                        stringMDMDataSource = stringMDMDataSource.Replace("file:\\", "");
                    }
                    if (Directory.Exists(stringMDMDataSource))
                    {
                        stringMDMDataSource += @"\";
                        if (m_enumMDM == _enumMDM.Intune)
                        {
                            m_stringNetworkCacheDataFile = stringMDMDataSource + "secRMMCacheIntune.txt";
                        }
                        else if (m_enumMDM == _enumMDM.SCCM)
                        {
                            m_stringNetworkCacheDataFile = stringMDMDataSource + "secRMMCacheSCCM.txt";
                        }
                        m_boolNetworkCacheDataFileExists = File.Exists(m_stringNetworkCacheDataFile);
                        if (m_boolNetworkCacheDataFileExists)
                        {
                            m_DateTimeNetworkCacheDataFile = File.GetLastWriteTimeUtc(m_stringNetworkCacheDataFile);
                            Log(String.Format("MDMBaseClass.GetNetworkCacheDataFile: Network cache file {0} exists, LastWriteTime={1}",
                                          m_stringNetworkCacheDataFile, m_DateTimeNetworkCacheDataFile));
                        }
                        boolResult = true;
                    }
                    else
                    {
                        stringError = String.Format("MDMBaseClass.GetNetworkCacheDataFile: ERROR: Network directory {0} does not exist or is currently not online.", stringMDMDataSource);
                    }
                }
                else
                {
                    stringError = String.Format("MDMBaseClass.GetNetworkCacheDataFile: ERROR: Could not get network directory.");
                }
            }
            else
            {
                stringError = String.Format("MDMBaseClass.GetNetworkCacheDataFile: ERROR: MDMCache not specified.");
            }

            if (stringError != null)
            {
                Log(stringError);
            }

            return (boolResult);                                             
        }
        #endregion

        #region SetErrorMessage
        /// <summary>
        /// Appends rather than replaces. From null, "A" gives "A", and a later "B" gives "A", a
        /// newline, then "B". Direct assignments elsewhere in the class replace all of the
        /// collected text.
        /// </summary>
        public void SetErrorMessage(string stringError_in)
        {
            if (m_stringErrorMessage == null)
            {
                m_stringErrorMessage = "";
            }
            if(m_stringErrorMessage.Length != 0)
            {
                m_stringErrorMessage += Environment.NewLine;
            }
            m_stringErrorMessage += stringError_in;
        }
        #endregion
        #region Decrypt

        /// <summary>
        /// Returns the plain text from CryptographyDllWrapper.Decrypt, or null when any exception
        /// is thrown. SetIsSCCMConsoleExtension(false) is called on the wrapper before decrypting.
        /// </summary>
        protected string Decrypt(string stringEncryptedData_in)
        {
       
            string stringDeobfuscatedData = null;
            Log(String.Format("MDMBaseClass.Decrypt enter."));

            try
            {
                CryptographyDll.CryptographyDllWrapper cryptographyDllWrapper = new CryptographyDll.CryptographyDllWrapper();
                if (cryptographyDllWrapper != null)
                {
                    cryptographyDllWrapper.SetIsSCCMConsoleExtension(false);
                    stringDeobfuscatedData = cryptographyDllWrapper.Decrypt(stringEncryptedData_in);
                }
                else
                {
                    Log("Decrypt error: Could not get encryption module.");
                }
            }
            catch (Exception ex)
            {
                string stringError = ex.Message;
                Log("Decrypt error: " + stringError);
                stringDeobfuscatedData = null;
            }

            return(stringDeobfuscatedData);
        }
        #endregion
        #region AreSerialNumbersEqual
        /// <summary>
        /// Compares case-insensitively with the invariant culture, and returns false if either
        /// value is empty. The secRMM value may list several serials separated by "|". For example,
        /// "ABC" against "xyz|abc" fails the whole-string test, then matches the second entry and
        /// returns true. The loop stops at the first match.
        /// </summary>
        protected bool AreSerialNumbersEqual(string stringSerialNumberFromIntune_in, string stringSerialNumberFromSecRMM_in)
        {
            bool boolResult = false ;
            if ((!string.IsNullOrEmpty(stringSerialNumberFromIntune_in)) && (!string.IsNullOrEmpty(stringSerialNumberFromSecRMM_in)))
            {
                boolResult = String.Equals(stringSerialNumberFromIntune_in, stringSerialNumberFromSecRMM_in, StringComparison.InvariantCultureIgnoreCase);
                if ((!boolResult)  && stringSerialNumberFromSecRMM_in.Contains("|"))
                {
                    string[] stringArray = stringSerialNumberFromSecRMM_in.Split('|');
                    foreach(string stringSerialNumber in stringArray)
                    {
                        boolResult =  String.Equals(stringSerialNumberFromIntune_in, stringSerialNumber, StringComparison.InvariantCultureIgnoreCase);
                        if (boolResult)
                        {
                            break;
                        }
                    }
                }
            }
            return (boolResult);
        }
        #endregion
        #region Log
        /// <summary>
        /// Every message in this class and its subclasses goes through Program.Log.
        /// </summary>
        public void Log(string stringLogData_in)
        {
            Program.Log(String.Format("{0}", stringLogData_in));
        }

        #endregion
    }
}
