using System;

namespace secRMMParsing
    {
    public class secRMMEventBlockProgramsOnDevice : secRMMEventBaseClass
        {
        const int m_intLineForUser              = 3;
        const int m_intLineForProgram           = 4;

        public const string m_stringEventNameProgram    = "BLOCK PROGRAMS ON DEVICE ACTIVE";
        public const string m_stringEventNameMacro      = "BLOCK MACROS ON DEVICE ACTIVE";

        //---
        //---
        private static string GetEventName( string stringMessage_in )
            {
            string  stringEventName = null;

            if ( stringMessage_in.IndexOf( m_stringEventNameMacro, StringComparison.CurrentCultureIgnoreCase ) == -1 )
                {
                stringEventName = m_stringEventNameProgram;
                }
            else
                {
                stringEventName = m_stringEventNameMacro;
                }

            return ( stringEventName );
            }

        public secRMMEventBlockProgramsOnDevice( long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in ) : base( longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, GetEventName( stringMessage_in ) )
            {
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override void AddUnCommonData()
            {
            ProcessUserData( m_ArrayOfMessageLines[m_intLineForUser] );
            ProcessDeviceData( m_ArrayOfMessageLines[m_intLineForDevice] );
            ProcessFilesData( "", "" );
            ProcessProgramData( m_ArrayOfMessageLines[m_intLineForProgram] );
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

            // Columns that SupportsColumnCommon accepts return true at once. Otherwise only the
            // listed user, device and program cases give true, and every other value falls to
            // default and gives false.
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
                    case FieldOffset.ProgramName:
                    case FieldOffset.AdditionalProgramInfo:     boolSupportedData = true;   break;

                    default:                                    boolSupportedData = false;  break;
                    }
                }

            return( boolSupportedData );
            }
        //--------------------------------------------------
        //--------------------------------------------------
        }
    }
