/*
 * Maps an offline event by reading only the user line at index 3 and the device line at the
 * base-supplied index. Files, program, message, property and extra info all receive empty strings.
 * SupportsColumn accepts the user and device columns on top of those SupportsColumnCommon accepts.
 */
using System;

namespace secRMMParsing
    {
    public class secRMMEventOffline : secRMMEventBaseClass
        {
        const int m_intLineForUser              = 3;

        public const string m_stringEventName   = "OFFLINE";

        public secRMMEventOffline( long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in ) : base( longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, m_stringEventName )
            {
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override void AddUnCommonData()
            {
            // The message must have at least four lines, or this index fails.
            ProcessUserData( m_ArrayOfMessageLines[m_intLineForUser] );
            ProcessDeviceData( m_ArrayOfMessageLines[m_intLineForDevice] );
            ProcessFilesData( "", "" );
            ProcessProgramData( "" );
            ProcessMessageData( "" );
            ProcessPropertyAndConfigurationData( "", "", "", "", "", "" );
            ProcessAdditionalInfoData( "" );

            return;
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override bool SupportsColumn( int intColumnNumber_in )
            {
            bool    boolSupportedData = true;

            // Columns that SupportsColumnCommon accepts return true at once; only the rest reach
            // the switch.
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

                    // Any column not listed above, including a number outside FieldOffset, gives
                    // false.
                    default:                                    boolSupportedData = false;  break;
                    }
                }

            return( boolSupportedData );
            }
        //--------------------------------------------------
        //--------------------------------------------------
        }
    }
