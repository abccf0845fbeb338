using System;


namespace secRMMParsing
{
    public class secRMMEventWriteCompleted : secRMMEventBaseClass
    {
        // Parameter line numbers.
        private const int m_intLineForTargetFile = 3;
        private const int m_intLineForSourceFile = 4;
        private const int m_intLineForUser = 5;
        private const int m_intLineForProgram = 6;
        /// <summary>
        /// Not read directly here. The index and tag are handed to PreProcessAdditionalInfoData, so
        /// this class does no length or tag check of its own for this line.
        /// </summary>
        private const int m_intLineForAdditionalEventInfo = 7;
        
        public const string m_stringEventName = "WRITE COMPLETED";
        private const string m_stringAdditionalEventInfoTag = "Additional Event Info: "; // Available for version > 8.0.0.7
        public secRMMEventWriteCompleted(long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in)
            : base(longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, secRMMEventWriteCompleted.m_stringEventName)
        {
        }

        public override void AddUnCommonData()
        {
            string stringAdditionalEventInfo = "";

            ProcessUserData(m_ArrayOfMessageLines[m_intLineForUser]);
            ProcessDeviceData(m_ArrayOfMessageLines[m_intLineForDevice]);
            ProcessFilesData(m_ArrayOfMessageLines[m_intLineForTargetFile], m_ArrayOfMessageLines[m_intLineForSourceFile]);
            ProcessProgramData(m_ArrayOfMessageLines[m_intLineForProgram]);
            ProcessMessageData("");
            ProcessPropertyAndConfigurationData("", "", "", "", "", "");
            stringAdditionalEventInfo = PreProcessAdditionalInfoData(m_intLineForAdditionalEventInfo, m_stringAdditionalEventInfoTag );
            ProcessAdditionalInfoData(stringAdditionalEventInfo);
        }

        /// <summary>
        /// Returns true when SupportsColumnCommon does. Otherwise it returns true only for the
        /// listed columns, and false for any other value.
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
