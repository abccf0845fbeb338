using System;


namespace secRMMParsing
{
    public class secRMMEventSerialNumberAuthorizationFailedWrite : secRMMEventBaseClass
    {
        // Parameter line numbers.
        private const int m_intLineForTargetFile = 3;
        private const int m_intLineForSourceFile = 4;
        private const int m_intLineForUser = 5;
        private const int m_intLineForProgram = 6;
        private const int m_intLineForAuthorizedSerialNumbersList = 7;

        /// <summary>
        /// Same event name as secRMMEventSerialNumberAuthorizationFailedOnline, so the name alone
        /// does not tell the two classes apart.
        /// </summary>
        public const string m_stringEventName = "SERIAL # AUTHORIZATION";


        public secRMMEventSerialNumberAuthorizationFailedWrite(long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in)
            : base(longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, secRMMEventSerialNumberAuthorizationFailedWrite.m_stringEventName)
        {
        }

        /// <summary>
        /// All five indexes are read without a length check. A message shorter than eight lines
        /// throws IndexOutOfRangeException at the first missing index, after the earlier Process*
        /// calls have already run.
        /// </summary>
        public override void AddUnCommonData()
        {
            ProcessUserData(m_ArrayOfMessageLines[m_intLineForUser]);
            ProcessDeviceData(m_ArrayOfMessageLines[m_intLineForDevice]);
            ProcessFilesData(m_ArrayOfMessageLines[m_intLineForTargetFile], m_ArrayOfMessageLines[m_intLineForSourceFile]);
            ProcessProgramData(m_ArrayOfMessageLines[m_intLineForProgram]);
            ProcessMessageData(m_ArrayOfMessageLines[m_intLineForAuthorizedSerialNumbersList]);
            ProcessPropertyAndConfigurationData("", "", "", "", "", "");
            ProcessAdditionalInfoData("");
        }

        /// <summary>
        /// Returns true for anything SupportsColumnCommon accepts. Otherwise it returns true only
        /// for the listed columns; any unlisted or out-of-range value returns false.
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
