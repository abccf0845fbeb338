/*
 * Parses a write-started event by reading user, device, file and program details from fixed lines
 * of the split message, and passes empty text for the message, property, configuration and
 * additional-info fields. SupportsColumn accepts the columns that SupportsColumnCommon accepts,
 * plus the listed user, device, file and program columns.
 */
using System;

namespace secRMMParsing
{
    public class secRMMEventWriteStart : secRMMEventBaseClass
    {
        /// <summary>
        /// These are zero-based indices into m_ArrayOfMessageLines, so the message must have at
        /// least seven lines (index 6 holds the program) or the lookups below throw.
        /// </summary>
        private const int m_intLineForTargetFile = 3;
        private const int m_intLineForSourceFile = 4;
        private const int m_intLineForUser = 5;
        private const int m_intLineForProgram = 6;

        public const string m_stringEventName = "WRITE STARTED";

        public secRMMEventWriteStart(long longInstanceId_in,
            DateTime DateTimeGenerated_in,
            string stringMachineName_in,
            string stringMessage_in)
            : base(longInstanceId_in,
            DateTimeGenerated_in,
            stringMachineName_in,
            stringMessage_in,
            m_stringEventName)
        {

        }
        /// <summary>
        /// Each Process call reads one fixed line, except ProcessFilesData, which gets the target
        /// line (3) and the source line (4) together.
        /// </summary>
        public override void AddUnCommonData()
        {
            // Take care of user
            ProcessUserData(m_ArrayOfMessageLines[m_intLineForUser]);

            // Device
            ProcessDeviceData(m_ArrayOfMessageLines[m_intLineForDevice]);

            // Files
            ProcessFilesData(m_ArrayOfMessageLines[m_intLineForTargetFile],
                             m_ArrayOfMessageLines[m_intLineForSourceFile]);

            // Process information
            ProcessProgramData(m_ArrayOfMessageLines[m_intLineForProgram]);

            // Message is not valid in WRITE
            ProcessMessageData("");

            // Properties and configuration info is not valid in WRITE
            ProcessPropertyAndConfigurationData("",
                "", "", "", "", "");

            // More info is not valid in WRITE
            ProcessAdditionalInfoData("");

        }

        /// <summary>
        /// Columns accepted by SupportsColumnCommon keep the initial true. Any other number is cast
        /// to FieldOffset and checked against this event's list.
        /// </summary>
        public override bool SupportsColumn(int intColumnNumber_in)
        {
            bool blnReturn = true;
            if (!SupportsColumnCommon(intColumnNumber_in))
            {
                // Casting an int to an enum does not validate it, so a number with no FieldOffset
                // member falls to default and yields false.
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
                        blnReturn = true;
                        break;
                    default:
                        blnReturn = false;
                        break;
                }
            }
            return blnReturn;
        }

    }
}
