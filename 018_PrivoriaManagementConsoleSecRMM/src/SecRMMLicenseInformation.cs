/*
 * Runs a licence-report utility from an AdminUtils folder beside the executing assembly, captures
 * its console output and parses it line by line into licence mode, state, licence file,
 * installation directory and install date. Freeware lines go to a lazily created
 * SecRMMLicenseTypeFreeware, which keeps the vendor name and trial toggle.
 * GetSecRMMLicenseInformation must run first. Before it does, the mode is uninitialized and the
 * state is Uninitialized, so the feature methods return true and the warning method returns false.
 * Afterwards, those checks combine the parsed state with the freeware object's vendor match and
 * toggle.
 */
using System;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Management;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Text;

namespace Privoria.ManagementConsole.SecRMM
{
    public class SecRMMLicenseInformation
    {
        /// <summary>
        /// uninitialized is pinned to -1, so the remaining values count up from computer = 0 to
        /// unknown = 4.
        /// </summary>
        public enum m_enumLicenseMode {
            uninitialized = -1,
            computer,
            domain,
            forest,
            freeware,
            unknown
        };

        /// <summary>
        /// Uninitialized is the first value, 0, so it is what an unassigned m_LicenseState field
        /// holds.
        /// </summary>
        public enum m_enumLicenseState {
            Uninitialized,
            Trial,
            NotInstalled,
            Invalid,
            Valid,
            Freeware,
            Unknown
        };

        // Member variables
        private m_enumLicenseMode m_LicenseMode = m_enumLicenseMode.uninitialized;

        //  Properties
        public m_enumLicenseMode LicenseMode
        {
            get {
                return m_LicenseMode;
            }
            // The private setter has an empty body, so any assignment through this property is
            // discarded; only the parsers change the value, by writing the backing field directly.
            private set { }
        }

        /// <summary>
        /// No initializer, so the state stays Uninitialized until a state line is parsed.
        /// </summary>
        private m_enumLicenseState m_LicenseState;
        public m_enumLicenseState LicenseState
        {
            get
            {
                return m_LicenseState;
            }
            private set { }
        }

        private string m_stringLicenseFileName;
        public string stringLicenseFileName
        {
            get
            {
                return m_stringLicenseFileName;
            }

            private set { }
        }

        private string m_stringSecRMMInstallationDirectory;
        public string stringSecRMMInstallationDirectory
        {
            get
            {
                return m_stringSecRMMInstallationDirectory;
            }

            private set { }
        }

        private string m_stringSecRMMInstallationDate;
        public string stringSecRMMInstallationDate
        {
            get
            {
                return m_stringSecRMMInstallationDate;
            }

            private set { }
        }

        private SecRMMLicenseTypeFreeware m_SecRMMLicenseTypeFreeware = null;
        public SecRMMLicenseTypeFreeware _SecRMMLicenseTypeFreeware
        {
            // Created on first access and then reused, so the vendor name set while parsing is
            // still there for the later feature and warning checks.
            get
            {
                if (m_SecRMMLicenseTypeFreeware == null)
                {
                    m_SecRMMLicenseTypeFreeware = new SecRMMLicenseTypeFreeware();
                }

                return m_SecRMMLicenseTypeFreeware;
            }

            private set { }
        }

        /*
         * 
         * Public Methods
         * 
         */
        public bool EnableAllSecRMMMMCActionsBasedOnLicense()
        {
            // Shares its decision with EnableAllSecRMMMMCPropertiesBasedOnLicense; both return
            // whatever SetFeaturesBasedOnLicense computes.
            bool boolEnableToggle = SetFeaturesBasedOnLicense();

            return boolEnableToggle;
        }

        public bool EnableAllSecRMMMMCPropertiesBasedOnLicense()
        {
            bool boolEnableToggle = SetFeaturesBasedOnLicense();

            return boolEnableToggle;
        }

        /// <summary>
        /// Features stay enabled unless the vendor name matches a freeware vendor and either the
        /// state is Freeware or the state is Trial with the trial toggle true. For example, Trial
        /// with a matched vendor and the toggle false still returns true.
        /// </summary>
        private bool SetFeaturesBasedOnLicense()
        {
            bool boolEnableToggle = true;
            if (LicenseState == m_enumLicenseState.Trial)
            {
                if (_SecRMMLicenseTypeFreeware.boolIsVendorFreeware)
                {
                    if (_SecRMMLicenseTypeFreeware.boolLicenseTypeFreewareTrialToggleState)
                    {
                        // We are in FREEWARE mode
                        boolEnableToggle = false;
                    }
                }
            }
            else if (LicenseState == m_enumLicenseState.Freeware)
            {
                if (_SecRMMLicenseTypeFreeware.boolIsVendorFreeware)
                {
                    boolEnableToggle = false;
                }
            }

            return boolEnableToggle;
        }

        /// <summary>
        /// True only in the Trial state with a matched freeware vendor; the trial toggle is not
        /// consulted here.
        /// </summary>
        public bool ShowFreewareWarningDialog()
        {
            bool boolEnableToggle = false;

            if (LicenseState == m_enumLicenseState.Trial)
            {
                boolEnableToggle = _SecRMMLicenseTypeFreeware.boolIsVendorFreeware;
            }

            return boolEnableToggle;
        }

        /// <summary>
        /// Returns null when the folder or the executable is absent. Otherwise it returns the
        /// trimmed captured output, which may be empty, and parses only non-empty output.
        /// </summary>
        public string GetSecRMMLicenseInformation()
        {
            string value = null;

            // The folder path is built by string concatenation, so it ends with a backslash and
            // the executable name is appended directly.
            string stringSecRMMAdminUtilsPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\AdminUtils\\";
            string stringSecRMMLicenseInfoExe = "GetSecRMMLicenseInfo.exe";

            if (Directory.Exists(stringSecRMMAdminUtilsPath))
            {
                string stringSecRMMLicenseInfoPath = stringSecRMMAdminUtilsPath + stringSecRMMLicenseInfoExe;
                if (File.Exists(stringSecRMMLicenseInfoPath))
                {
                    Process process = new Process();
                    ProcessStartInfo processInfo = new ProcessStartInfo();
                    processInfo.CreateNoWindow = true;
                    // Shell execute must be off for standard output to be redirected.
                    processInfo.UseShellExecute = false;
                    processInfo.RedirectStandardOutput = true;
                    processInfo.FileName = stringSecRMMLicenseInfoPath;
                    processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    processInfo.Arguments = "-w";

                    // Use this StringBuilder to capture the console stream
                    StringBuilder l_StringBuilderOutput = new StringBuilder();

                    using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                    {
                        // A null Data value marks the end of the output stream and releases the
                        // wait handle; every other line is appended.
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

                        // We're ready to run the utility
                        process.StartInfo = processInfo;
                        process.Start();

                        // We will capture the output of the console stream
                        process.BeginOutputReadLine();

                        // Waits up to 5 seconds for the process to exit and, if it does, up to 5
                        // more for the end-of-stream signal. If it does not exit in time, the
                        // output that has arrived so far is used.
                        if (process.WaitForExit(5000))
                        {
                            // Process completed. Wait for the remaining output.
                            outputWaitHandle.WaitOne(5000);
                        }

                        value = l_StringBuilderOutput.ToString().Trim();

                        if (!string.IsNullOrEmpty(value))
                        {
                            ParseLicenseInformation(value);
                        }
                    }
                }
            }

            return value;
        }

        /*
         * 
         * Private Methods
         * 
         */
        private void ParseLicenseInformation(string stringLicenseInformation_in)
        {
            // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, which the per-line
            // Trim removes.
            string[] tokens = stringLicenseInformation_in.Split('\n');

            // Parsers are tried in a fixed order, and the first one whose prefix appears in the
            // line consumes it. Lines that match no prefix are ignored, and a repeated line
            // overwrites the earlier value.
            foreach (string token in tokens)
            {
                string stringTokenTrimmed = token.Trim();
                if (stringTokenTrimmed.Length == 0)
                {
                    continue;
                }

                // LICENSE MODE
                if (ParseLicenseModeLine(stringTokenTrimmed)) continue;

                // LICENSE STATE
                if (ParseLicenseStateLine(stringTokenTrimmed)) continue;

                // FREEWARE type of license?
                if (ParseFreewareLicenseLine(stringTokenTrimmed)) continue;

                // License File
                if (ParseLicenseFileLine(stringTokenTrimmed)) continue;

                // Install Directory
                if (ParseInstallDirLine(stringTokenTrimmed)) continue;

                // Install Date
                if (ParseInstallDateLine(stringTokenTrimmed)) continue;

                // Did not find an exact match
            }
        }

        /// <summary>
        /// The prefix may appear anywhere in the line and is matched case-sensitively. The text
        /// after it is compared against each name in turn, ignoring case, and the first name it
        /// contains wins. If none match, the mode is unchanged but the line still counts as
        /// consumed.
        /// </summary>
        private bool ParseLicenseModeLine(string stringLine_in)
        {
            bool boolMatchFound = false;
            int stringIndex;
            string qryMode = "secRMM license mode is ";
            stringIndex = stringLine_in.IndexOf(qryMode);
            if (stringIndex != -1)
            {
                string res = stringLine_in.Substring(stringIndex + qryMode.Length).Trim();
                if (res.IndexOf("Uninitialized", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseMode = m_enumLicenseMode.uninitialized;
                }
                else if (res.IndexOf("Computer", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseMode = m_enumLicenseMode.computer;
                }
                else if (res.IndexOf("Domain", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseMode = m_enumLicenseMode.domain;
                }
                else if (res.IndexOf("Forest", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseMode = m_enumLicenseMode.forest;
                }
                else if (res.IndexOf("Freeware", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseMode = m_enumLicenseMode.freeware;
                }
                else if (res.IndexOf("UNKNOWN", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseMode = m_enumLicenseMode.unknown;
                }

                boolMatchFound = true;
            }

            return boolMatchFound;
        }

        /// <summary>
        /// Invalid is tested before Valid because "Invalid" also contains "valid" when case is
        /// ignored. With the order reversed, a trailing "Invalid" would be stored as Valid.
        /// Unmatched text leaves the state unchanged but still consumes the line.
        /// </summary>
        private bool ParseLicenseStateLine(string stringLine_in)
        {
            bool boolMatchFound = false;
            int stringIndex;
            string qryState = "secRMM license state is ";
            stringIndex = stringLine_in.IndexOf(qryState);
            if (stringIndex != -1)
            {
                string res = stringLine_in.Substring(stringIndex + qryState.Length).Trim();
                if (res.IndexOf("Uninitialized", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseState = m_enumLicenseState.Uninitialized;
                }
                else if (res.IndexOf("Trial", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseState = m_enumLicenseState.Trial;
                }
                else if (res.IndexOf("NotInstalled", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseState = m_enumLicenseState.NotInstalled;
                }
                else if (res.IndexOf("Invalid", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseState = m_enumLicenseState.Invalid;
                }
                else if (res.IndexOf("Valid", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseState = m_enumLicenseState.Valid;
                }
                else if (res.IndexOf("Freeware", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseState = m_enumLicenseState.Freeware;
                }
                else if (res.IndexOf("UNKNOWN", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    m_LicenseState = m_enumLicenseState.Unknown;
                }

                boolMatchFound = true;
            }

            return boolMatchFound;
        }

        /// <summary>
        /// Goes through the lazy property, so this call is what creates the freeware object if
        /// nothing touched it earlier; that object may set its vendor name and freeware mode.
        /// </summary>
        private bool ParseFreewareLicenseLine(string stringLine_in)
        {
            return _SecRMMLicenseTypeFreeware.ParseFreewareLicenseLine(stringLine_in);
        }

        /// <summary>
        /// The licence file name is stored as the trimmed text after the prefix, without any check
        /// that the file exists.
        /// </summary>
        private bool ParseLicenseFileLine(string stringLine_in)
        {
            bool boolMatchFound = false;
            int stringIndex;
            string qryLicFile = "secRMM license file is ";
            stringIndex = stringLine_in.IndexOf(qryLicFile);
            if (stringIndex != -1)
            {
                m_stringLicenseFileName = stringLine_in.Substring(stringIndex + qryLicFile.Length).Trim();
                boolMatchFound = true;
            }

            return boolMatchFound;
        }
        
        /// <summary>
        /// The directory is kept as raw trimmed text and is not checked against the file system.
        /// </summary>
        private bool ParseInstallDirLine(string stringLine_in)
        {
            bool boolMatchFound = false;
            int stringIndex;
            string qryInstallDir = "secRMM installation directory is ";
            stringIndex = stringLine_in.IndexOf(qryInstallDir);
            if (stringIndex != -1)
            {
                m_stringSecRMMInstallationDirectory = stringLine_in.Substring(stringIndex + qryInstallDir.Length).Trim();
                boolMatchFound = true;
            }
            
            return boolMatchFound;
        }

        /// <summary>
        /// The install date is kept as text and not parsed into a date, so any format the utility
        /// prints passes through unchanged.
        /// </summary>
        private bool ParseInstallDateLine(string stringLine_in)
        {
            bool boolMatchFound = false;
            int stringIndex;
            string qryInstallDate = "secRMM install date is ";
            stringIndex = stringLine_in.IndexOf(qryInstallDate);
            if (stringIndex != -1)
            {
                m_stringSecRMMInstallationDate = stringLine_in.Substring(stringIndex + qryInstallDate.Length).Trim();
                boolMatchFound = true;
            }
            
            return boolMatchFound;
        }
    }
}
