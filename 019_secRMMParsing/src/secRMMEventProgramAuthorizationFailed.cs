using System;



namespace secRMMParsing
{
    public class secRMMEventProgramAuthorizationFailed : secRMMEventBaseClass
    {
        // Parameter line numbers.
        private const int m_intLineForTargetFile = 3;
        private const int m_intLineForSourceFile = 4;
        private const int m_intLineForUser = 5;
        private const int m_intLineForProgram = 6;
        private const int m_intLineForAuthorizedProgramsList = 7;

        /// <summary>
        /// Given to the base constructor as the name of every object of this class.
        /// </summary>
        public const string m_stringEventName = "PROGRAM AUTHORIZATION";


        public secRMMEventProgramAuthorizationFailed(long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in)
            : base(longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, secRMMEventProgramAuthorizationFailed.m_stringEventName)
        {
        }

        public override void AddUnCommonData()
        {
            ProcessUserData(m_ArrayOfMessageLines[m_intLineForUser]);
            ProcessDeviceData(m_ArrayOfMessageLines[m_intLineForDevice]);
            ProcessFilesData(m_ArrayOfMessageLines[m_intLineForTargetFile], m_ArrayOfMessageLines[m_intLineForSourceFile]);
            ProcessProgramData(m_ArrayOfMessageLines[m_intLineForProgram]);
            ProcessMessageData(m_ArrayOfMessageLines[m_intLineForAuthorizedProgramsList]);
            ProcessPropertyAndConfigurationData("", "", "", "", "", "");
            ProcessAdditionalInfoData("");
        }

        /// <summary>
        /// Returns true when SupportsColumnCommon accepts the column. Otherwise it returns true
        /// only for the user, device, file and program columns listed below.
        /// </summary>
        public override bool SupportsColumn(int intColumnNumber_in)
        {
            bool bReturnValue = true;

            if (SupportsColumnCommon(intColumnNumber_in) == false)
            {

                // An int that matches no FieldOffset member, or any member not listed, falls to
                // default and yields false.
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
