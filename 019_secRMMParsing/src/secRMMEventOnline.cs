using System;

namespace secRMMParsing
    {
    public class secRMMEventOnline : secRMMEventBaseClass
        {
        const int m_intLineForUser              = 3;
        const int m_intLineForAdditionalInfo    = 4;

        public const string m_stringEventName   = "ONLINE";

        /// <summary>
        /// These markers are searched anywhere in the line, ignoring case, not only at its start.
        /// </summary>
        public const string m_stringAdditionalSmartPhoneInfoPrefix = "Additional SmartPhone Info:";
        public const string m_stringAdditionalBitLockerInfo = "BitLocker";
        public const string m_stringAdditionalCdDvdInfoPrefix = "Additional CD/DVD Info:";
        public const string m_stringAdditionalHypervisorPrefix = "Hypervisor:";
        public const string m_stringAdditionalDeviceMountedOnPrefix = "Device mounted on:";

        public secRMMEventOnline( long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in ) : base( longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, m_stringEventName )
            {
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override void AddUnCommonData()
            {
            string  stringAdditionalInfo = "";

            ProcessUserData( m_ArrayOfMessageLines[m_intLineForUser] );
            ProcessDeviceData( m_ArrayOfMessageLines[m_intLineForDevice] );
            ProcessFilesData( "", "" );
            ProcessProgramData( "" );
            ProcessMessageData( "" );
            ProcessPropertyAndConfigurationData( "", "", "", "", "", "" );
            if( (m_ArrayOfMessageLines.Length >= m_intLineForAdditionalInfo + 1) )
                {
                // The tests run in order and the first match wins; a line with none of the markers
                // leaves the extra info empty.
                if( m_ArrayOfMessageLines[m_intLineForAdditionalInfo].IndexOf(m_stringAdditionalSmartPhoneInfoPrefix, StringComparison.CurrentCultureIgnoreCase) != -1 )
                {
                    // Only the SmartPhone marker is cut out, and because it has no trailing space,
                    // "Additional SmartPhone Info: abc" becomes " abc" with a leading space.
                    // Replace is case-sensitive, so a different casing keeps the marker.
                    stringAdditionalInfo = m_ArrayOfMessageLines[m_intLineForAdditionalInfo].Replace(m_stringAdditionalSmartPhoneInfoPrefix, "");
                }
                else if (m_ArrayOfMessageLines[m_intLineForAdditionalInfo].IndexOf(m_stringAdditionalBitLockerInfo, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    // The BitLocker, CD/DVD, hypervisor and mount cases all keep the whole line,
                    // marker included.
                    stringAdditionalInfo = m_ArrayOfMessageLines[m_intLineForAdditionalInfo];
                }
                else if (m_ArrayOfMessageLines[m_intLineForAdditionalInfo].IndexOf(m_stringAdditionalCdDvdInfoPrefix, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    stringAdditionalInfo = m_ArrayOfMessageLines[m_intLineForAdditionalInfo];
                }
                else if (m_ArrayOfMessageLines[m_intLineForAdditionalInfo].IndexOf(m_stringAdditionalHypervisorPrefix, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    stringAdditionalInfo = m_ArrayOfMessageLines[m_intLineForAdditionalInfo];
                }
                else if (m_ArrayOfMessageLines[m_intLineForAdditionalInfo].IndexOf(m_stringAdditionalDeviceMountedOnPrefix, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    stringAdditionalInfo = m_ArrayOfMessageLines[m_intLineForAdditionalInfo];
                }
            }

            // This runs after the line-4 checks, so a BitLocker mention on the user line overrides
            // whatever was picked above.
            int x = m_ArrayOfMessageLines[m_intLineForUser].IndexOf(m_stringAdditionalBitLockerInfo, StringComparison.CurrentCultureIgnoreCase);
            if (x != -1)
            {
                // Substring keeps the text from the first case-insensitive match to the end, so
                // for "name BitLocker on" the extra info becomes "BitLocker on".
                stringAdditionalInfo = m_ArrayOfMessageLines[m_intLineForUser].Substring(x);
            }

            ProcessAdditionalInfoData( stringAdditionalInfo );
            
            return;
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override bool SupportsColumn( int intColumnNumber_in )
            {
            bool    boolSupportedData = true;

            // Columns that SupportsColumnCommon accepts return true at once. Otherwise only the
            // user and device columns give true, and any other value gives false.
            if( SupportsColumnCommon( intColumnNumber_in ) == false )
                {
                switch( (FieldOffset)(intColumnNumber_in) )
                    {
                    case FieldOffset.User:
                    case FieldOffset.UserSID:
                    case FieldOffset.Drive:
                    case FieldOffset.Volume:
                    case FieldOffset.DeviceDescription:
                    case FieldOffset.SerialNumber:
                    case FieldOffset.Model:
                    case FieldOffset.InternalID:                boolSupportedData = true;   break;

                    default:                                    boolSupportedData = false;  break;
                    }
                }

            return( boolSupportedData );
            }
        //--------------------------------------------------
        //--------------------------------------------------
        }
    }
