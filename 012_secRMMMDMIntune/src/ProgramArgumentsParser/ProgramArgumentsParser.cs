/*
 * Turns the command-line arguments into a per-MDM argument set. ProgramArguments examines the
 * uppercased first argument and hands the whole array to the Intune or SCCM argument class. It
 * reports success only when that class marks both its function and its parameters valid.
 * ProgramArgumentsBaseClass holds the array and two name-keyed dictionaries of parsed values, with
 * shared helpers that read serial numbers, device ids, enrollment values and the trailing debug
 * flag by position. The debug flag is a switch on Program, so any helper that sees a non-zero flag
 * turns logging on for the whole process.
 */
using secRMMMDMIntune.ProgramArgumentsParser;
using System;
using System.Collections.Generic;
using System.Linq;

namespace secRMMMDMIntune.ProgramArgumentsParser
{
    // Program argument0 should define the MDM and the task for that mdm to do.
    // The MDM would then subsequently parse the remaining arugments.
    public class ProgramArguments : ProgramArgumentsBaseClass, ProgramArgumentsInterface
    {
        /// <summary>
        /// ParseProgramArguments sets at most one of these two; Program.DoWork picks its handler
        /// from whichever is non-null.
        /// </summary>
        public ProgramArgumentsIntune m_ProgramArgumentsIntune;
        public ProgramArgumentsSCCM m_ProgramArgumentsSCCM;

        public ProgramArguments(string[] stringArrayProgramArguments_in)
            : base(stringArrayProgramArguments_in)
        {
        }

        /// <summary>
        /// Returns false when there is no first argument or it contains neither word. The match is
        /// a substring test on the uppercased name with INTUNE checked first, so "intune_getdevice"
        /// selects Intune. The sub-parser receives the full array, first argument included.
        /// </summary>
        public bool ParseProgramArguments()
        {
            bool boolRetCode;

            boolRetCode = false;
            if (m_stringArgument0 != null)
            {
                if (m_stringArgument0.IndexOf("INTUNE") != -1)
                {
                    m_ProgramArgumentsIntune = new ProgramArgumentsIntune(m_stringArrayProgramArguments);
                    m_ProgramArgumentsIntune.ParseProgramArguments();
                    boolRetCode = (m_ProgramArgumentsIntune.m_boolValidInputFunction && m_ProgramArgumentsIntune.m_boolValidParameters);
                }
                else if (m_stringArgument0.IndexOf("SCCM") != -1)
                {
                    m_ProgramArgumentsSCCM = new ProgramArgumentsSCCM(m_stringArrayProgramArguments);
                    m_ProgramArgumentsSCCM.ParseProgramArguments();
                    boolRetCode = (m_ProgramArgumentsSCCM.m_boolValidInputFunction && m_ProgramArgumentsSCCM.m_boolValidParameters);
                }
            }
            return boolRetCode;
        }

    }

    public class ProgramArgumentsBaseClass
    {
        /// <summary>
        /// Set by the MDM-specific parsers; ProgramArguments requires both this and
        /// m_boolValidInputFunction to be true.
        /// </summary>
        public bool m_boolValidParameters;

        public bool m_boolValidInputFunction;
        public string[] m_stringArrayProgramArguments;
        /// <summary>
        /// First argument uppercased, or null when the array is empty.
        /// </summary>
        public string m_stringArgument0;
        public string m_stringErrorMessage;

        /// <summary>
        /// Parsed values by name, used through the non-generic IDictionary. Add throws on a
        /// duplicate key, so calling one of the helpers below twice on the same instance throws.
        /// Indexing a missing key returns null, and the getters avoid that by checking Contains.
        /// </summary>
        public System.Collections.IDictionary m_DictionaryBool = new System.Collections.Generic.Dictionary<string, bool>();
        public System.Collections.IDictionary m_DictionaryString = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Dictionary key under which the function name is stored and later read by Program.DoWork.
        /// </summary>
        public const string m_stringFunctionName = "TESTNAME";
        public const string m_stringMDMName = "MDMNAME";

        /// <summary>
        /// Marker stored as the enrollment value when none is given on the command line, meaning
        /// the value comes from secRMM.
        /// </summary>
        public const string m_stringGetRequireMDMEnrollmentFromSecRMM = "GetFromSecRMM";

        public ProgramArgumentsBaseClass(string[] stringArrayProgramArguments_in)
        {
            m_stringArrayProgramArguments = stringArrayProgramArguments_in;

            if (m_stringArrayProgramArguments.Length > 0)
            {
                m_stringArgument0 = m_stringArrayProgramArguments[0].ToString().ToUpper();
            }
        }

        /// <summary>
        /// Reads arguments 1 and 2 uppercased and stores them according to the two flags. With both
        /// flags true, both arguments must be non-empty. With only the serial flag, argument 2 acts
        /// as the debug flag. With only the device-id flag, argument 1 is stored as AzureADDeviceId
        /// and argument 2 is the debug flag. Both false returns false. Example: "INTUNE_ADDLINK sn1
        /// abc 1" stores SN1 and ABC and turns debugging on.
        /// </summary>
        public bool ParseProgramArguments1(bool boolDeviceSerialNumber_in, bool boolAzureADDeviceId_in)
        {
            bool boolRetCode = false;
            string stringSecRMMSerialNumber = null;
            string stringAzureADDeviceId = null;

            if (m_stringArrayProgramArguments.Length > 1)
            {
                stringSecRMMSerialNumber = m_stringArrayProgramArguments[1].ToString().ToUpper();
            }

            if (m_stringArrayProgramArguments.Length > 2)
            {
                stringAzureADDeviceId = m_stringArrayProgramArguments[2].ToString().ToUpper();
            }

            // Argument 3 is a debug flag in every mode; any value other than "0" turns logging on.
            if (m_stringArrayProgramArguments.Length > 3)
            {
                if (m_stringArrayProgramArguments[3] != "0")
                {
                    SetDebugFlag(true);
                }
            }

            if ((boolDeviceSerialNumber_in == true) && (boolAzureADDeviceId_in != false))
            {
                if (
                    (!string.IsNullOrEmpty(stringSecRMMSerialNumber))
                    && (!string.IsNullOrEmpty(stringAzureADDeviceId))
                    )
                {
                    boolRetCode = true;
                    m_DictionaryString.Add("secRMMSerialNumber", stringSecRMMSerialNumber);
                    m_DictionaryString.Add("AzureADDeviceId", stringAzureADDeviceId);
                }
            }
            else if ((boolDeviceSerialNumber_in == true) && (boolAzureADDeviceId_in == false))
            {
                if (!string.IsNullOrEmpty(stringSecRMMSerialNumber))
                {
                    boolRetCode = true;
                    m_DictionaryString.Add("secRMMSerialNumber", stringSecRMMSerialNumber);
                }

                if (!string.IsNullOrEmpty(stringAzureADDeviceId))
                {
                    if (stringAzureADDeviceId != "0")
                    {
                        SetDebugFlag(true);
                    }
                }
            }
            else if (boolDeviceSerialNumber_in == false)
            {
                if (boolAzureADDeviceId_in == true)
                {
                    if (!string.IsNullOrEmpty(stringSecRMMSerialNumber))
                    {
                        boolRetCode = true;
                        m_DictionaryString.Add("AzureADDeviceId", stringSecRMMSerialNumber);

                        if (!string.IsNullOrEmpty(stringAzureADDeviceId))
                        {
                            if (stringAzureADDeviceId != "0")
                            {
                                SetDebugFlag(true);
                            }
                        }
                    }
                }
            }
            return boolRetCode;
        }

        /// <summary>
        /// Needs argument 1 (serial, uppercased) and argument 2 (enrollment value, case kept). With
        /// fewer than three arguments it returns false and stores nothing. Argument 3, when
        /// present, is the debug flag; "SCCM_GETDEVICE ab12 1 0" stores AB12 and "1" with logging
        /// left unchanged.
        /// </summary>
        public bool GetDeviceProgramArguments()
        {
            bool boolRetCode = false;
            string stringSecRMMSerialNumber = null;
            string stringRequireMDMEnrollmentValue = null;

            if (m_stringArrayProgramArguments.Length > 1)
            {
                stringSecRMMSerialNumber = m_stringArrayProgramArguments[1].ToString().ToUpper();

                if (m_stringArrayProgramArguments.Length > 2)
                {
                    stringRequireMDMEnrollmentValue = m_stringArrayProgramArguments[2].ToString();
                    boolRetCode = true;

                    if (m_stringArrayProgramArguments.Length > 3)
                    {
                        if (m_stringArrayProgramArguments[3] != "0")
                        {
                            SetDebugFlag(true);
                        }
                    }
                }

                if (
                    (!string.IsNullOrEmpty(stringSecRMMSerialNumber))
                    && (!string.IsNullOrEmpty(stringRequireMDMEnrollmentValue))
                    )
                {
                    m_DictionaryString.Add("secRMMSerialNumber", stringSecRMMSerialNumber);
                    m_DictionaryString.Add("RequireMDMEnrollmentValue", stringRequireMDMEnrollmentValue);
                    boolRetCode = true;
                }
            }

            return boolRetCode;
        }


        /// <summary>
        /// Accepts zero, one or two values after the function name. With no value it stores the
        /// GetFromSecRMM marker. With two, it stores argument 1 and treats argument 2 as the debug
        /// flag.
        /// </summary>
        public bool GetAllProgramArguments()
        {
            bool boolRetCode = false;
            string stringRequireMDMEnrollmentValue = null;

            if (m_stringArrayProgramArguments.Length > 1)
            {
                stringRequireMDMEnrollmentValue = m_stringArrayProgramArguments[1].ToString();
                if (m_stringArrayProgramArguments.Length > 2)
                {
                    m_DictionaryString.Add("RequireMDMEnrollmentValue", stringRequireMDMEnrollmentValue);
                    boolRetCode = true;

                    if (m_stringArrayProgramArguments[2] != "0")
                    {
                        SetDebugFlag(true);
                    }
                }
                else
                {
                    // no value for debug flag specified then is second parameter the debug flag or requiremdment flag
                    if ((stringRequireMDMEnrollmentValue == "0") || (stringRequireMDMEnrollmentValue == "1"))
                    {
                        // A lone "0" or "1" is taken as the debug flag, not an enrollment value.
                        // For example, "INTUNE_GETALL 1" turns logging on and takes the value from
                        // secRMM.
                        if (stringRequireMDMEnrollmentValue != "0")
                        {
                            SetDebugFlag(true);
                        }

                        // Get value from secRMM
                        m_DictionaryString.Add("RequireMDMEnrollmentValue", m_stringGetRequireMDMEnrollmentFromSecRMM);
                        boolRetCode = true;
                    }
                    else
                    {
                        // second parameter is requirmdm flag
                        m_DictionaryString.Add("RequireMDMEnrollmentValue", stringRequireMDMEnrollmentValue);
                        boolRetCode = true;
                    }
                }
            }
            else
            {
                // Get value from secRMM
                m_DictionaryString.Add("RequireMDMEnrollmentValue", m_stringGetRequireMDMEnrollmentFromSecRMM);
                boolRetCode = true;
            }
            return boolRetCode;
        }

        /// <summary>
        /// Returns false for an empty or unknown name instead of throwing.
        /// </summary>
        public bool GetBoolProperty(string stringName_in)
        {
            bool boolRetCode = false;

            if (
                (!string.IsNullOrEmpty(stringName_in))
                && (m_DictionaryBool.Contains(stringName_in))
                )
            {
                boolRetCode = (bool)m_DictionaryBool[stringName_in];
            }

            return boolRetCode;
        }

        /// <summary>
        /// Returns string.Empty rather than null for an empty or unknown name.
        /// </summary>
        public string GetStringProperty(string stringName_in)
        {
            string stringRetCode = string.Empty;

            if (
                (!string.IsNullOrEmpty(stringName_in))
                && (m_DictionaryString.Contains(stringName_in))
                )
            {
                stringRetCode = (string)m_DictionaryString[stringName_in];
            }

            return stringRetCode;
        }

        /// <summary>
        /// Writes the process-wide flag on Program, so it affects logging everywhere, not only in
        /// this parser.
        /// </summary>
        public void SetDebugFlag(bool boolOn_in)
        {
            Program.m_boolDebug = boolOn_in;
        }

        public void Log(string stringLogData_in)
        {
            Program.Log(String.Format("{0}", stringLogData_in));
        }
    }


}
