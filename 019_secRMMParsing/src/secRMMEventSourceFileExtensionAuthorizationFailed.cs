using System;


namespace secRMMParsing
{
    public class secRMMEventSourceFileExtensionAuthorizationFailed : secRMMEventBaseClass
    {
        // Parameter line numbers.
        private const int m_intLineForTargetFile = 3;
        private const int m_intLineForSourceFile = 4;
        private const int m_intLineForUser = 5;
        private const int m_intLineForProgram = 6;
        private const int m_intLineForAuthorizedSourceFileExtensionList = 7;

        /// <summary>
        /// Handed to the base constructor as this event's name.
        /// </summary>
        public const string m_stringEventName = "SOURCE FILE EXTENSION AUTHORIZATION";


        public secRMMEventSourceFileExtensionAuthorizationFailed(long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in)
            : base(longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, secRMMEventSourceFileExtensionAuthorizationFailed.m_stringEventName)
        {
        }

        /// <summary>
        /// Reads indexes 3 to 7 without a length check, so the message needs at least eight lines.
        /// The extension list is kept as message data.
        /// </summary>
        public override void AddUnCommonData()
        {
            ProcessUserData(m_ArrayOfMessageLines[m_intLineForUser]);
            ProcessDeviceData(m_ArrayOfMessageLines[m_intLineForDevice]);
            ProcessFilesData(m_ArrayOfMessageLines[m_intLineForTargetFile], m_ArrayOfMessageLines[m_intLineForSourceFile]);
            ProcessProgramData(m_ArrayOfMessageLines[m_intLineForProgram]);
            ProcessMessageData(m_ArrayOfMessageLines[m_intLineForAuthorizedSourceFileExtensionList]);
            ProcessPropertyAndConfigurationData("", "", "", "", "", "");
            ProcessAdditionalInfoData("");
        }

        /// <summary>
        /// Returns true when SupportsColumnCommon accepts the column. Otherwise it returns true
        /// only for the listed columns, and false for any other value, including ints outside the
        /// FieldOffset members.
        /// </summary>
        public override bool SupportsColumn(int intColumnNumber_in)
        {
            bool bReturnValue = true;

            if (SupportsColumnCommon(intColumnNumber_in) == false)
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
                        bReturnValue = true;
                        break;
                    default:
                        bReturnValue = false;
                        break;
                }
            }

            return (bReturnValue);
        }
    }


}
