using System;


namespace secRMMParsing
{
    public class secRMMEventUnknownSourceFailed : secRMMEventBaseClass
    {
        // Parameter line numbers.
        private const int m_intLineForTargetFile = 3;
        private const int m_intLineForSourceFile = 4;
        private const int m_intLineForUser = 5;
        /// <summary>
        /// The only optional line; AddUnCommonData checks that it exists before reading it.
        /// </summary>
        private const int m_intLineForProgram = 6;

        public const string m_stringEventName = "UNKNOWN SOURCE";


        public secRMMEventUnknownSourceFailed(long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in)
            : base(longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, secRMMEventUnknownSourceFailed.m_stringEventName)
        {
        }
        public override void AddUnCommonData()
        {
            ProcessUserData(m_ArrayOfMessageLines[m_intLineForUser]);
            ProcessDeviceData(m_ArrayOfMessageLines[m_intLineForDevice]);
            ProcessFilesData(m_ArrayOfMessageLines[m_intLineForTargetFile], m_ArrayOfMessageLines[m_intLineForSourceFile]);

            if ((m_intLineForProgram + 1) <= m_ArrayOfMessageLines.Length)
            {
                ProcessProgramData(m_ArrayOfMessageLines[m_intLineForProgram]);
            }
            else
            {
                ProcessProgramData("");
            }
            ProcessMessageData("");
            ProcessPropertyAndConfigurationData("", "", "", "", "", "");
            ProcessAdditionalInfoData("");
        }

        /// <summary>
        /// Returns true when SupportsColumnCommon does. Otherwise it returns true only for the
        /// columns listed below, and false for anything else.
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
