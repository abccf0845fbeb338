using System;

namespace secRMMParsing
    {
    public class secRMMEventMDMApplicationInstalled : secRMMEventBaseClass
        {
        const int m_intLineForSourceFile                        = 3;
        const int m_intLineForUser                              = 4;
        const int m_intLineForAdditionalEventInfo               = 5;

        public const string m_stringEventName                   = "APP INSTALLED";
        //---
        const string m_stringAdditionalEventInfoTag             = "Additional Event Info: ";

        public secRMMEventMDMApplicationInstalled( long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in ) : base( longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, m_stringEventName )
            {
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override void AddUnCommonData()
            {
            string  stringAdditionalEventInfo = "";

            ProcessUserData( m_ArrayOfMessageLines[m_intLineForUser] );
            ProcessDeviceData( m_ArrayOfMessageLines[m_intLineForDevice] );
            // The empty first argument is the target; the app line goes in the second, source,
            // position.
            ProcessFilesData( "", m_ArrayOfMessageLines[m_intLineForSourceFile] );
            ProcessProgramData( "" );
            ProcessMessageData( "" );
            ProcessPropertyAndConfigurationData( "", "", "", "", "", "" );

            // Only the line index and tag are handed over; whatever string
            // PreProcessAdditionalInfoData returns from them is what reaches
            // ProcessAdditionalInfoData.
            stringAdditionalEventInfo = PreProcessAdditionalInfoData( m_intLineForAdditionalEventInfo, m_stringAdditionalEventInfoTag );

            ProcessAdditionalInfoData( stringAdditionalEventInfo );
                
            return;
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override bool SupportsColumn( int intColumnNumber_in )
            {
            bool    boolSupportedData = true;

            // Besides the common columns, this accepts the device, user, file and program columns,
            // including ones AddUnCommonData passes empty, so a listed column does not mean this
            // event filled it.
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
                    case FieldOffset.TargetFile:
                    case FieldOffset.SourceFile:
                    case FieldOffset.SourceFileSize:
                    case FieldOffset.SourceFileLastWrite:
                    case FieldOffset.ProgramName:
                    case FieldOffset.ProgramPID:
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
