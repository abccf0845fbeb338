using System;

namespace secRMMParsing
    {
    public class secRMMEventLicensing : secRMMEventBaseClass
        {
        public const string m_stringEventName   = "LICENSING";

        public secRMMEventLicensing( long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in ) : base( longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, m_stringEventName )
            {
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override void AddUnCommonData()
            {
            ProcessUserData( "" );
            ProcessDeviceData( "" );
            ProcessFilesData( "", "" );
            ProcessProgramData( "" );
            ProcessMessageData( m_ArrayOfMessageLines[0] );
            ProcessPropertyAndConfigurationData( "", "", "", "", "", "" );
            ProcessAdditionalInfoData( "" );

            return;
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override bool SupportsColumn( int intColumnNumber_in )
            {
            bool    boolSupportedData = true;

            // Common columns return true without reaching the switch.
            if( SupportsColumnCommon( intColumnNumber_in ) == false )
                {
                switch( (FieldOffset)(intColumnNumber_in) )
                    {
                    // Any other value, including one outside FieldOffset, falls to default and
                    // gives false.
                    case FieldOffset.Message:      boolSupportedData = true;    break;

                    default:                       boolSupportedData = false;   break;
                    }
                }

            return( boolSupportedData );
            }
        //--------------------------------------------------
        //--------------------------------------------------
        }
    }
