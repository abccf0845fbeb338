/*
 * Checks a device against SCCM data: DoWork reads TESTNAME, and only for SCCM_GETDEVICE loads the
 * arguments, then runs the base GetDevice to settle on a cache file and scans that file for the
 * serial number. The base refresh does nothing for SCCM, so the file must already be present in
 * the local or network cache.
 */
using System;
using secRMMMDMIntune.ProgramArgumentsParser;
using System.IO;

namespace secRMMMDMIntune.MDM.SCCM
{
    /// <summary>
    /// Relies on the base class's public fields for the serial number, the required state, the
    /// chosen data file and the messages.
    /// </summary>
    public class SCCM : MDMBaseClass,  MDMInterface
    {
        //test name needs to be SCCM_GETDEVICE
        //to set the m_stringFunctionName state

        public const string m_stringCacheSCCMFileName = "secRMMCacheSCCM.txt";

        /// <summary>
        /// Storing the arguments here lets base methods such as SetMDMEnum and
        /// GetProgramArgumentsGETDEVICE read them.
        /// </summary>
        public SCCM(ProgramArgumentsSCCM ProgramArgumentsSCCM_in)
        {
            m_ProgramArguments = ProgramArgumentsSCCM_in;
        }

        #region public bool GetProgramArguments(string stringTestName_in)

        /// <summary>
        /// The parameter is not used; the decision rests on m_stringFunctionName, which DoWork sets
        /// before calling. Any other test name leaves the arguments unread and still returns true.
        /// </summary>
        public bool GetProgramArguments(string stringTestName_in)
        {
            bool boolResult = true;
            Log("SCCM.GetProgramArguments enter.");
            if (String.Compare(m_stringFunctionName, "SCCM_GETDEVICE") == 0)
            {
                boolResult = GetProgramArgumentsGETDEVICE();
            }
            return (boolResult);
        }
        #endregion
        #region public bool DoWork()

        /// <summary>
        /// Order matters: TESTNAME must be stored before GetProgramArguments runs, and the
        /// arguments must be loaded before GetDevice. An unknown test name returns false.
        /// </summary>
        public bool DoWork()
        {
            bool boolResult = false;

            m_stringFunctionName = m_ProgramArguments.GetStringProperty("TESTNAME");

            GetProgramArguments(m_stringFunctionName);

            if (String.Compare(m_stringFunctionName, "SCCM_GETDEVICE") == 0)
            {
                boolResult = GetDevice();
            }
            return (boolResult);
        }
        #endregion
        #region public bool GetDevice()
        /// <summary>
        /// Calls the base GetDevice first to select m_stringDataFile, and scans only if that
        /// succeeded. On a failed scan it appends a not-enrolled message naming the serial, after
        /// the messages GetDevice2 added, and clears the success message.
        /// </summary>
        public bool GetDevice()
        {
            bool boolResult = base.GetDevice();
            Log(String.Format("SCCM.GetDevice enter."));

            if (boolResult)
            {
                boolResult = GetDevice2();
                if (boolResult)
                {
                    m_stringSuccessMessage = "SCCM MDM Name: " + (m_stringAzureADDisplayName == null ? "NULL" : m_stringAzureADDisplayName) + "(" + (m_stringAzureADDeviceId == null ? "NULL" : m_stringAzureADDeviceId) + ")";
                }
                else
                {
                    SetErrorMessage(String.Format(m_stringMDMErrorFormat1, (m_stringDeviceSerialNumber == null ? "NULL" : m_stringDeviceSerialNumber), m_stringMDMErrorText1));
                    m_stringSuccessMessage = "";
                }
            }
            return (boolResult);
        }
        #endregion
        #region private bool GetDevice2()
        
        /// <summary>
        /// Reads the data file line by line. Only lines with exactly four "~" fields count: name,
        /// device id, serial and state. The first line whose serial matches ignoring case decides
        /// the result. When Compliant is required, state "1" means compliant and anything else
        /// means not compliant; otherwise any match counts as enrolled. For example, "PC1~id~S1~0"
        /// with Compliant required gives NotCompliant and false.
        /// </summary>
        private bool GetDevice2()
        {
            //file format=ComputerName~AzureADDeviceId~SerialNumber~DeviceState

            bool boolResult = false;
            Log(String.Format("SCCM.GetDevice2 enter."));

            using (StreamReader file = new StreamReader(m_stringDataFile))
            {
                string stringLine;
                // Set before the scan so that, with no matching line, the state stays NotEnrolled.
                m_enumDeviceState = _enumDeviceState.NotEnrolled;
                while ((stringLine = file.ReadLine()) != null)
                {
                    if (stringLine.IndexOf("~") != -1)
                    {
                        string[] stringArray = stringLine.Split(new string[] { "~" }, StringSplitOptions.None);
                        if (stringArray.Length == 4)
                        {
                            string stringDisplayName = stringArray[0].Trim();
                            string stringAzureADDeviceId = stringArray[1].Trim();
                            string stringCheckSerialNumber = stringArray[2].Trim();
                            string stringCheckDeviceState = stringArray[3].Trim();

                            Log(String.Format("SCCM.GetDeviceSCCM Checking {0}:{1}", stringCheckSerialNumber, m_stringDeviceSerialNumber));
                            if (String.Compare(m_stringDeviceSerialNumber, stringCheckSerialNumber, true) == 0)
                            {
                                m_stringAzureADDeviceId = stringAzureADDeviceId;
                                m_stringAzureADDisplayName = stringDisplayName;
                                Log(String.Format("SCCM.GetDeviceSCCM MATCH {0}:{1} {2}({3})", 
                                    stringCheckSerialNumber, m_stringDeviceSerialNumber, m_stringAzureADDisplayName, m_stringAzureADDeviceId));
                                if (m_enumDeviceRequiredState == _enumDeviceRequiredState.Compliant)
                                {
                                    if (stringCheckDeviceState != "1")
                                    {
                                        m_enumDeviceState = _enumDeviceState.NotCompliant;
                                    }
                                    else
                                    {
                                        m_enumDeviceState = _enumDeviceState.Compliant;
                                        boolResult = true;
                                    }
                                }
                                else
                                {
                                    m_enumDeviceState = _enumDeviceState.Enrolled;
                                    boolResult = true;
                                }
                                break;
                            }
                        }
                    }
                }
            }

            // The error text follows the required state; with an Uninitialized required state no
            // message is added here.
            if (!boolResult)
            {
                if (m_enumDeviceRequiredState == _enumDeviceRequiredState.Compliant)
                {
                    SetErrorMessage(String.Format("ERROR: Mobile device is MDM enrolled but not compliant."));
                }
                if (m_enumDeviceRequiredState == _enumDeviceRequiredState.Enrolled)
                {
                    SetErrorMessage(String.Format("ERROR: Mobile device is not MDM enrolled."));
                }
            }

            return (boolResult);
        }
        #endregion
    }
}
