using System;

namespace secRMMParsing
{
    /// <summary>
    /// Time Created,User,UserSID,Drive,Volume,Device Description,Serial Number,Model,Internal ID,Target File,Source File,Source File Last Write,Application,Process,MD5,Event Type,Event,Event Message
    ///                            Event Message    !RMS File!: File list license status: License valid to current time.
    /// </summary>
    public class secRMMEventAllowRMSFilesOnly : secRMMEventBaseClass
    {
        #region Object Constants
        /// Record Line Number of data in secRMM event message
        const int m_intLineForTargetFile = 3;
        const int m_intLineForSourceFile = 4;
        const int m_intLineForUser = 5;
        const int m_intLineForProgram = 6;
        /// <summary>
        /// The message line carries the RMS license status text.
        /// </summary>
        const int m_intLineForMessageData = 7;
        #endregion Object Constants

        #region Public Data and Methods
        public const string m_stringEventName = "ALLOW RMS FILES ONLY ACTIVE";
        #region AdditionalEventInfo
        // Additional Event Info Constants
        const string m_stringAdditionalEventInfoTag = "Additional Event Info: ";
        #endregion AdditionalEventInfo

        public secRMMEventAllowRMSFilesOnly(long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in) : 
            base(longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, m_stringEventName)
        {
        }

        #endregion Public Data and Methods

        #region Private and Protected Data and Methods

        /// <summary>
        /// Every line index here is read directly, so a message shorter than eight lines throws.
        /// </summary>
        public override void AddUnCommonData()
        {
            // User data
            ProcessUserData(m_ArrayOfMessageLines[m_intLineForUser]);

            // Device data
            ProcessDeviceData(m_ArrayOfMessageLines[m_intLineForDevice]);

            // Files
            ProcessFilesData(m_ArrayOfMessageLines[m_intLineForTargetFile], m_ArrayOfMessageLines[m_intLineForSourceFile]);

            // Program
            ProcessProgramData(m_ArrayOfMessageLines[m_intLineForProgram]);

            // Message
            ProcessMessageData(m_ArrayOfMessageLines[m_intLineForMessageData]);

            // No property and Configuration data
            ProcessPropertyAndConfigurationData("", "", "", "", "", "");

            // No AdditionalEventInfo
            ProcessAdditionalInfoData("");
        }

        /// <summary>
        /// Given a field, return whether or not it is supported.
        /// </summary>
        public override bool SupportsColumn(int intColumnNumber_in)
        {
            Boolean boolSuccess = true;
            if (!SupportsColumnCommon(intColumnNumber_in))
            {
                switch ((FieldOffset)intColumnNumber_in)
                {
                    case FieldOffset.User:
                    case FieldOffset.UserSID:
                    case FieldOffset.Drive:
                    case FieldOffset.Volume:
                    case FieldOffset.DeviceDescription:
                    case FieldOffset.SerialNumber:
                    case FieldOffset.Model:
                    case FieldOffset.InternalID:
                    case FieldOffset.TargetFile:
                    case FieldOffset.SourceFile:
                    case FieldOffset.SourceFileSize:
                    case FieldOffset.SourceFileLastWrite:
                    case FieldOffset.ProgramName:
                    case FieldOffset.ProgramPID:
                    case FieldOffset.AdditionalProgramInfo:
                        // secRMM event has support for this field
                        boolSuccess = true;
                        break;
                    default:
                        boolSuccess = false;
                        break;
                }
            }
            return (boolSuccess);
        }
        #endregion Private and Protected Data and Methods
    }

}
