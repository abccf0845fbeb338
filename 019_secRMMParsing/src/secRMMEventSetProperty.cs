using System;


namespace secRMMParsing
{
    public class secRMMEventSetProperty: secRMMEventBaseClass
    {
        // Parameter line numbers.
        private const int m_intLineForUser = 1;
        private const int m_intLineForPropertyAction = 2;
        private const int m_intLineForPropertyName = 3;
        private const int m_intLineForPropertyValue = 4;
        /// <summary>
        /// These are instance fields rather than constants because ProcessPropertyData2 decrements
        /// them for actions with fewer value lines. The lowered values stay on the object
        /// afterwards.
        /// </summary>
        private int m_intLineForPreviousPropertyValue = 5;
        private int m_intLineForPropertySetFor = 6;
        private int m_intLineForPropertyOperationStatus = 7;
        private int m_intLineForAdditionalEventInfo = 8;
        
        public const string m_stringEventName = "Property change"; // Avoid "Property set for: change" situation.
        private const string m_stringPropertyNameKeyword = "Property name: ";
        private const string m_stringPropertyActionKeyword = "Action: secRMM Property ";
        private const string m_stringPropertyNewPropertyValueKeyword = "New property value: "; 
        private const string m_stringPropertyPropertyValueKeyword = "Property value: ";
        private const string m_stringPropertyPreviousPropertyValueKeyword = "Previous property value: ";
        private const string m_stringPropertySetFor = "Property set for: "; // Contains Action and Target: Example: BIOS (computer)
        private const string m_stringPropertyOperationStatusKeyword = "Status: ";
        private const string m_stringAdditionalEventInfoTag = "Additional Event Info: "; // Available for version > 8.0.0.7

        public secRMMEventSetProperty(long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in)
            : base(longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, secRMMEventSetProperty.m_stringEventName)
        {
        }

        /// <summary>
        /// Unlike the other event classes, ProcessPropertyAndConfigurationData gets real values
        /// here, passed from inside ProcessPropertyData2.
        /// </summary>
        public override void AddUnCommonData()
        {
            ProcessUserData(m_ArrayOfMessageLines[m_intLineForUser]);

            ProcessDeviceData("");
            ProcessFilesData("", "");
            ProcessProgramData("");
            ProcessMessageData("");
            ProcessPropertyData2(); // Latest version with respect to old variants (without "Property set for:" and "Status:"
            // Uses the index as shifted by ProcessPropertyData2. For cleared it is 7, so an
            // eight-line message is enough. If the line is missing, ProcessAdditionalInfoData is
            // not called.
            if (m_ArrayOfMessageLines.Length >= (m_intLineForAdditionalEventInfo + 1)) // Not all the items were available in the early versions.
            {
                ProcessAdditionalInfoData(m_ArrayOfMessageLines[m_intLineForAdditionalEventInfo].Replace(m_stringAdditionalEventInfoTag, ""));
            }
        }

        /// <summary>
        /// Reads the name and action, picks the value lines that action carries, then reads set-for
        /// and status from the adjusted indexes. It passes all six strings to
        /// ProcessPropertyAndConfigurationData. A line without its keyword is kept whole, because
        /// Replace only removes text it finds.
        /// </summary>
        private void ProcessPropertyData2()
        {
            string stringPropertyName = m_ArrayOfMessageLines[m_intLineForPropertyName].Replace(m_stringPropertyNameKeyword, "");
            string stringPropertyAction = m_ArrayOfMessageLines[m_intLineForPropertyAction].Replace(m_stringPropertyActionKeyword, "");
            // Null marks that no current-value line was read; it is turned into an empty string
            // below.
            string stringCurrentPropertyValue = null;
            string stringPreviousPropertyValue = "";
            string stringPropertySetFor = "";
            string stringPropertyOperationStatus = "";

            // Exact, case-sensitive match on the stripped action. For changed: value 4, previous
            // 5, set-for 6, status 7, info 8. For unchanged and created there is no previous line,
            // so set-for is 5, status 6, info 7. For cleared there is no current value and
            // previous drops to 4, giving set-for 5, status 6, info 7.
            switch(stringPropertyAction)
            {
                case "changed":
                    stringCurrentPropertyValue = m_ArrayOfMessageLines[m_intLineForPropertyValue];
                    break;
                case "unchanged":
                    stringCurrentPropertyValue = m_ArrayOfMessageLines[m_intLineForPropertyValue];
                    m_intLineForPropertyOperationStatus--;
                    m_intLineForPropertySetFor--;
                    m_intLineForAdditionalEventInfo--;
                    break;
                case "created":
                    stringCurrentPropertyValue = m_ArrayOfMessageLines[m_intLineForPropertyValue];
                    m_intLineForPropertyOperationStatus--;
                    m_intLineForPropertySetFor--;
                    m_intLineForAdditionalEventInfo--;
                    break;
                case "cleared":
                    m_intLineForPreviousPropertyValue--;
                    m_intLineForPropertyOperationStatus--;
                    m_intLineForPropertySetFor--;
                    m_intLineForAdditionalEventInfo--;
                    break;
                // This label and any unrecognised action carry neither value line. Set-for is 4,
                // status 5 and info 6, and the current and previous values stay empty.
                case "unchanged, cleared":
                default:
                    m_intLineForPropertyOperationStatus-=2;
                    m_intLineForPropertySetFor-=2;
                    m_intLineForAdditionalEventInfo-=2;
                    break;
            }
            if (stringCurrentPropertyValue != null)
            {
                // Strips whichever of the two value keywords the line starts with, leaving the
                // bare value.
                stringCurrentPropertyValue = stringCurrentPropertyValue.Replace(m_stringPropertyNewPropertyValueKeyword, "").Replace(m_stringPropertyPropertyValueKeyword, "");
            }
            else
            {
                stringCurrentPropertyValue = "";
            }
            // Only these two actions have a previous-value line. For cleared, its index was
            // lowered to 4 above.
            if (stringPropertyAction == "changed" || stringPropertyAction == "cleared")
            {
                stringPreviousPropertyValue = m_ArrayOfMessageLines[m_intLineForPreviousPropertyValue].Replace(m_stringPropertyPreviousPropertyValueKeyword, "");
            }
            // Read without a length check. A message too short for the shifted index throws
            // IndexOutOfRangeException.
            stringPropertySetFor = m_ArrayOfMessageLines[m_intLineForPropertySetFor].Replace(m_stringPropertySetFor, "");
            stringPropertyOperationStatus = m_ArrayOfMessageLines[m_intLineForPropertyOperationStatus].Replace(m_stringPropertyOperationStatusKeyword, "");
            
            ProcessPropertyAndConfigurationData(stringPropertyName, stringPropertyAction, stringCurrentPropertyValue, stringPreviousPropertyValue, stringPropertySetFor, stringPropertyOperationStatus);

        }

        /// <summary>
        /// Accepts the common columns plus the user and property columns. The device, file and
        /// program columns return false.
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
                    case FieldOffset.PropertyName:
                    case FieldOffset.PropertyAction:
                    case FieldOffset.PropertyValue:
                    case FieldOffset.PreviousPropertyValue:
                    case FieldOffset.ConfigurationTarget:
                    case FieldOffset.PropertyOperationStatus:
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
