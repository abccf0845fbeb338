using System;


namespace secRMMParsing
{
    public class secRMMEventUserIdAuthorizationFailedOnline : secRMMEventBaseClass
    {
        // Parameter line numbers.
        private const int m_intLineForUser = 3;
        private const int m_intLineForAdditionalEventInfo = 4;
                                                     
        /// <summary>
        /// Same event name as secRMMEventUserAuthorizationFailed, so the name alone does not tell
        /// the two classes apart.
        /// </summary>
        public const string m_stringEventName = "USER AUTHORIZATION";
        private const string m_stringAdditionalEventInfoTag = "Additional Event Info: "; // Available for version > 8.0.0.7
        public secRMMEventUserIdAuthorizationFailedOnline(long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in)
            : base(longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, secRMMEventUserIdAuthorizationFailedOnline.m_stringEventName)
        {
        }

        
        public override void AddUnCommonData()
        {
            string stringAdditionalEventInfo="";
            
            ProcessUserData(m_ArrayOfMessageLines[m_intLineForUser]);
            ProcessDeviceData(m_ArrayOfMessageLines[m_intLineForDevice]);
            ProcessFilesData("", "");
            ProcessProgramData("");
            ProcessMessageData("");
            ProcessPropertyAndConfigurationData("", "", "", "", "", "");
            // Length >= 5 means index 4 exists. A four-line message skips both tests and passes
            // "".
            if (m_ArrayOfMessageLines.Length >= (m_intLineForAdditionalEventInfo + 1))
            {
                if (m_ArrayOfMessageLines[m_intLineForAdditionalEventInfo].IndexOf(m_stringAdditionalEventInfoTag, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    // Removes the tag and keeps the rest of the line, so "Additional Event Info:
                    // x" becomes "x".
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

                // Columns accepted beyond SupportsColumnCommon. File and program columns fall to
                // default and return false.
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
