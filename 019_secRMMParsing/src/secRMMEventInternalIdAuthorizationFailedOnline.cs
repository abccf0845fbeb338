using System;

namespace secRMMParsing
    {
    public class secRMMEventInternalIdAuthorizationFailedOnline : secRMMEventBaseClass
        {
        const int m_intLineForUser                  = 3;
        const int m_intLineForAdditionalEventInfo   = 4;

        /// <summary>
        /// This text is shared with the file-level internal ID class, so the name alone does not
        /// tell them apart.
        /// </summary>
        public const string m_stringEventName       = "INTERNAL ID AUTHORIZATION";
        //--
        const string m_stringAdditionalEventInfoTag  = "Additional Event Info: ";

        public secRMMEventInternalIdAuthorizationFailedOnline( long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in ) : base( longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, m_stringEventName )
            {
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override void AddUnCommonData()
            {
            string  stringAdditionalEventInfo = "";

            ProcessUserData( m_ArrayOfMessageLines[m_intLineForUser] );
            ProcessDeviceData( m_ArrayOfMessageLines[m_intLineForDevice] );
            ProcessFilesData( "", "" );
            ProcessProgramData( "" );
            ProcessMessageData( "" );
            ProcessPropertyAndConfigurationData( "", "", "", "", "", "" );
            if( (m_ArrayOfMessageLines.Length >= m_intLineForAdditionalEventInfo + 1) )
                {
                if( m_ArrayOfMessageLines[m_intLineForAdditionalEventInfo].IndexOf( m_stringAdditionalEventInfoTag, StringComparison.CurrentCultureIgnoreCase ) != -1 )
                    {
                    // The tag test ignores case, but Replace matches exactly, so a tag in other
                    // casing passes the test and is left in the text.
                    stringAdditionalEventInfo = m_ArrayOfMessageLines[m_intLineForAdditionalEventInfo].Replace( m_stringAdditionalEventInfoTag, "" );
                    }
                }
            ProcessAdditionalInfoData( stringAdditionalEventInfo );

            return;
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override bool SupportsColumn( int intColumnNumber_in )
            {
            bool    boolSupportedData = true;

            // Columns that SupportsColumnCommon accepts return true at once. Only the rest reach
            // the switch, where any value not listed gives false.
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
                    case FieldOffset.InternalID:
                    case FieldOffset.AdditionalProgramInfo:      boolSupportedData = true;    break;

                    default:                                    boolSupportedData = false;  break;
                    }
                }

            return( boolSupportedData );
            }
        //--------------------------------------------------
        //--------------------------------------------------
        }
    }
