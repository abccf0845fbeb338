using System;



namespace secRMMParsing
{
    public class secRMMEventSafeCopy : secRMMEventBaseClass
    {
        // Parameter line numbers.
        private const int m_intLineForMessage = 1;
        private const int m_intLineForUser = 2;
        private const int m_intLineForProgram = 3;


        public const string m_stringEventName = "SAFECOPY";


        public secRMMEventSafeCopy(long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in)
            : base(longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, secRMMEventSafeCopy.m_stringEventName)
        {
        }

        /// <summary>
        /// Indexes 1 to 3 are read without a length check, so the message needs at least four
        /// lines.
        /// </summary>
        public override void AddUnCommonData()
        {
            ProcessUserData(m_ArrayOfMessageLines[m_intLineForUser]);
            ProcessDeviceData("");
            ProcessFilesData("", "");
            ProcessProgramData(m_ArrayOfMessageLines[m_intLineForProgram]);
            ProcessMessageData(m_ArrayOfMessageLines[m_intLineForMessage]);
            ProcessPropertyAndConfigurationData("", "", "", "", "", "");
            ProcessAdditionalInfoData("");
        }

        public override bool SupportsColumn(int intColumnNumber_in)
        {
            bool bReturnValue = true;

            if (SupportsColumnCommon(intColumnNumber_in) == false)
            {

                // A column refused by SupportsColumnCommon comes back true here only if it is
                // Message.
                switch ((FieldOffset)intColumnNumber_in)
                {
                    case FieldOffset.Message:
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
