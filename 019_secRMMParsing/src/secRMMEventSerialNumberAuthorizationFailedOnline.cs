using System;


namespace secRMMParsing
{
    public class secRMMEventSerialNumberAuthorizationFailedOnline : secRMMEventBaseClass
    {
        // Paramter line numbers.
        private const int m_intLineForUser = 3;
        private const int m_intLineForAdditionalEventInfo = 4;

        /// <summary>
        /// Same event name as secRMMEventSerialNumberAuthorizationFailedWrite, so the name alone
        /// does not tell the two classes apart.
        /// </summary>
        public const string m_stringEventName = "SERIAL # AUTHORIZATION";
        private const string m_stringAdditionalEventInfoTag = "Additional Event Info: "; // Available for version > 8.0.0.7
        public secRMMEventSerialNumberAuthorizationFailedOnline(long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in)
            : base(longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, secRMMEventSerialNumberAuthorizationFailedOnline.m_stringEventName)
        {
        }

        public override void AddUnCommonData()
        {
            string stringAdditionalEventInfo = "";

            ProcessUserData(m_ArrayOfMessageLines[m_intLineForUser]);
            ProcessDeviceData(m_ArrayOfMessageLines[m_intLineForDevice]);
            ProcessFilesData("", "");
            ProcessProgramData("");
            ProcessMessageData("");
            ProcessPropertyAndConfigurationData("", "", "", "", "", "");
            // Length >= 5 means index 4 exists. For example, a four-line message skips both tests
            // and passes the empty string.
            if (m_ArrayOfMessageLines.Length >= (m_intLineForAdditionalEventInfo + 1))
            {
                if (m_ArrayOfMessageLines[m_intLineForAdditionalEventInfo].IndexOf(m_stringAdditionalEventInfoTag, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    // Replace removes the tag wherever it occurs and keeps the rest of the line,
                    // so "Additional Event Info: x" becomes "x".
                    stringAdditionalEventInfo = m_ArrayOfMessageLines[m_intLineForAdditionalEventInfo].Replace(m_stringAdditionalEventInfoTag, "");
                }
            }
            ProcessAdditionalInfoData(stringAdditionalEventInfo);
        }

        public override bool SupportsColumn(int intColumnNumber_in)
        {
            bool bReturnValue = true;

            if (SupportsColumnCommon(intColumnNumber_in) == false)
            {

                switch ((FieldOffset)intColumnNumber_in)
                {
                    // Columns accepted in addition to SupportsColumnCommon. Anything else returns
                    // false.
                    case FieldOffset.User:
                    case FieldOffset.UserSID:
                    case FieldOffset.Drive:
                    case FieldOffset.Volume:
                    case FieldOffset.DeviceDescription:
                    case FieldOffset.SerialNumber:
                    case FieldOffset.Model:
                    case FieldOffset.InternalID:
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
