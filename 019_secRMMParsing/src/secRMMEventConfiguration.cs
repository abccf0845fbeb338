using System;

namespace secRMMParsing
    {
    public class secRMMEventConfiguration : secRMMEventBaseClass
        {
        const int m_intLineForUser                              = 1;
        const int m_intLineForConfigurationAction               = 2;
        const int m_intLineForConfigurationName                 = 3;
        int       m_intLineForConfigurationStatus               = 4;
        int       m_intLineForAdditionalEventInfo               = 5;

        public const string m_stringEventName                   = "Configuration change";
        //---
        const string m_stringConfigurationNameKeyword           = "Configuration name: ";
        const string m_stringConfigurationActionKeyword         = "Action: secRMM Configuration ";
        const string m_stringConfigurationOperationStatusKeyword = "Status: ";
        const string m_stringAdditionalEventInfoTag             = "Additional Event Info: ";

        public secRMMEventConfiguration( long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in ) : base( longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, m_stringEventName )
            {
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override void AddUnCommonData()
            {
            ProcessUserData( m_ArrayOfMessageLines[m_intLineForUser] );
            ProcessDeviceData( "" );
            ProcessFilesData( "", "" );
            ProcessProgramData( "" );
            ProcessMessageData( "" );
            ProcessConfigurationData();
            if( m_ArrayOfMessageLines.Length >= m_intLineForAdditionalEventInfo + 1 )
                {
                // No tag check is made here: Replace on a line without the tag leaves the whole
                // line as extra info.
                ProcessAdditionalInfoData( m_ArrayOfMessageLines[m_intLineForAdditionalEventInfo].Replace( m_stringAdditionalEventInfoTag, "" ) );
                }

            return;
            }
        //--------------------------------------------------
        //--------------------------------------------------
        private void ProcessConfigurationData()
            {
            // Each Replace removes every exact, case-sensitive occurrence of its keyword. For
            // example, a line "Status: X" becomes "X", and a line lacking the keyword passes
            // through unchanged.
            string  stringConfigurationName   = m_ArrayOfMessageLines[m_intLineForConfigurationName].Replace( m_stringConfigurationNameKeyword, "" );
            string  stringConfigurationAction = m_ArrayOfMessageLines[m_intLineForConfigurationAction].Replace( m_stringConfigurationActionKeyword, "" );
            string  stringConfigurationStatus = m_ArrayOfMessageLines[m_intLineForConfigurationStatus].Replace( m_stringConfigurationOperationStatusKeyword, "" );

            // Action, name and status fill the second, fifth and sixth positions; the first, third
            // and fourth stay empty.
            ProcessPropertyAndConfigurationData( "", stringConfigurationAction, "", "", stringConfigurationName, stringConfigurationStatus );
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override bool SupportsColumn( int intColumnNumber_in )
            {
            bool    boolSupportedData = true;

            // Columns that SupportsColumnCommon accepts return true at once. Otherwise only the
            // user and property or configuration columns give true, and every other value,
            // including one outside FieldOffset, gives false.
            if( SupportsColumnCommon( intColumnNumber_in ) == false )
                {
                switch( (FieldOffset)(intColumnNumber_in) )
                    {
                    case FieldOffset.User:
                    case FieldOffset.UserSID:
                    case FieldOffset.PropertyName:
                    case FieldOffset.PropertyAction:
                    case FieldOffset.PropertyValue:
                    case FieldOffset.PreviousPropertyValue:
                    case FieldOffset.ConfigurationTarget:
                    case FieldOffset.PropertyOperationStatus:   boolSupportedData = true;   break;

                    default:                                    boolSupportedData = false;  break;
                    }
                }

            return( boolSupportedData );
            }
        //--------------------------------------------------
        //--------------------------------------------------
        }
    }
