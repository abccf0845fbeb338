/*
 * Turns one event's message lines into the shared field set, filling the user, device and optional
 * additional-info fields and passing empty strings for file, program, message and property data.
 * AddUnCommonData reads fixed positions in m_ArrayOfMessageLines, which secRMMEventBaseClass
 * supplies, and hands each line to the base class's Process* methods, so those positions must
 * match the event's message layout. SupportsColumn agrees with that: it defers to
 * SupportsColumnCommon and then accepts only the user, device and additional-info columns.
 */
using System;

namespace secRMMParsing
{
    /// <summary>
    /// AUTHORIZED_ONLINE_BITLOCKER event fields:
    /// Time Created,User,UserSID,Drive,Volume,Device Description,Serial Number,Model,Internal ID,Application,Process,Event Type,Event,Additional Event Info When Generated
    /// </summary>
    public class secRMMEventAllowBitLockerOnlyAuthorizationFailedOnline : secRMMEventBaseClass
    {
        #region Object Constants
        /// Record Line Number of data in secRMM event message
        const int m_intLineForUser = 3;
        /// <summary>
        /// Index 4, so this line exists only when the message has at least five lines;
        /// AddUnCommonData checks the length before reading it.
        /// </summary>
        const int m_intLineForAdditionalEventInfo = 4;

        #endregion Object Constants

        #region Public Data and Methods

        public const string m_stringEventName = "ALLOW BITLOCKER ONLY ACTIVE";
        #region AdditionalEventInfo
        // Additional Event Info Constants
        const string m_stringAdditionalEventInfoTag = "Additional Event Info: ";
        #endregion AdditionalEventInfo

        public secRMMEventAllowBitLockerOnlyAuthorizationFailedOnline(long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in) : 
            base(longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, m_stringEventName)
        {
        }

        #endregion Public Data and Methods

        #region Private and Protected Data and Methods

        /// <summary>
        /// The user line is indexed without a length check, so a message with fewer than four lines
        /// throws IndexOutOfRangeException here.
        /// </summary>
        public override void AddUnCommonData()
        {
            // Stays empty when the additional-info line is missing or has no tag, so
            // ProcessAdditionalInfoData is still called with a value.
            String stringAdditionalEventInfo = "";

            // User data
            ProcessUserData(m_ArrayOfMessageLines[m_intLineForUser]);

            // Device data
            ProcessDeviceData(m_ArrayOfMessageLines[m_intLineForDevice]);

            // No files
            ProcessFilesData("", "");

            // No program
            ProcessProgramData("");

            // No message
            ProcessMessageData("");

            // No property and Configuration data
            ProcessPropertyAndConfigurationData("", "", "", "", "", "");

            // AdditionalEventInfo
            if(m_ArrayOfMessageLines.Length > m_intLineForAdditionalEventInfo &&
                m_ArrayOfMessageLines[m_intLineForAdditionalEventInfo].IndexOf(m_stringAdditionalEventInfoTag, StringComparison.CurrentCultureIgnoreCase) != -1)
            {
                // Removes the tag text, e.g. "Additional Event Info: USB key" becomes "USB key".
                stringAdditionalEventInfo = m_ArrayOfMessageLines[m_intLineForAdditionalEventInfo].Replace(m_stringAdditionalEventInfoTag, "");
            }
            ProcessAdditionalInfoData(stringAdditionalEventInfo);
        }

        /// <summary>
        /// Given a field, return whether or not it is supported.
        /// </summary>
        public override bool SupportsColumn(int intColumnNumber_in)
        {
            Boolean boolSuccess = true;
            // Columns shared by every event are accepted by SupportsColumnCommon, and boolSuccess
            // keeps its initial true for them; only the remaining columns reach the switch.
            if (!SupportsColumnCommon(intColumnNumber_in))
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
                    case FieldOffset.AdditionalProgramInfo:
                        // secRMM event has support for this field
                        boolSuccess = true;
                        break;
                    // Any other value falls here and is reported unsupported, including the file
                    // and program columns and an int with no FieldOffset member.
                    default:
                        boolSuccess = false;
                        break;
                }
            }
            return (boolSuccess);
        }
        #endregion Private and Protected Data and Methods
    }

}
