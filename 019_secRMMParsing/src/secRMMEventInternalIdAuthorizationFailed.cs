/*
 * Maps a failed internal ID authorization event onto the common columns by reading fixed lines:
 * target file at 3, source file at 4, user at 5, program at 6 and the authorized internal IDs list
 * at 7, plus the device line at the base-supplied index. No line count is checked here, so a
 * message with fewer than eight lines fails when indexed past its end. SupportsColumn first defers
 * to SupportsColumnCommon, then accepts the user, device, file, program, message and
 * AdditionalProgramInfo columns.
 */
using System;

namespace secRMMParsing
    {
    public class secRMMEventInternalIdAuthorizationFailed : secRMMEventBaseClass
        {
        const int m_intLineForTargetFile        = 3;
        const int m_intLineForSourceFile        = 4;
        const int m_intLineForUser              = 5;
        const int m_intLineForProgram           = 6;
        const int m_intLineForAuthorizedInternalIdsList= 7;

        /// <summary>
        /// This is the same text as the online internal ID class, so the event name alone does not
        /// separate the two.
        /// </summary>
        public const string m_stringEventName   = "INTERNAL ID AUTHORIZATION";

        public secRMMEventInternalIdAuthorizationFailed( long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in ) : base( longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, m_stringEventName )
            {
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override void AddUnCommonData()
            {
            ProcessUserData( m_ArrayOfMessageLines[m_intLineForUser] );
            ProcessDeviceData( m_ArrayOfMessageLines[m_intLineForDevice] );
            // The target goes first and the source second; swapping the constants would swap the
            // two file columns.
            ProcessFilesData( m_ArrayOfMessageLines[m_intLineForTargetFile], m_ArrayOfMessageLines[m_intLineForSourceFile] );
            ProcessProgramData( m_ArrayOfMessageLines[m_intLineForProgram] );
            // The authorized internal IDs line goes into the Message column unchanged, with no
            // prefix stripped.
            ProcessMessageData( m_ArrayOfMessageLines[m_intLineForAuthorizedInternalIdsList] );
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
            // listed cases give true, and any value not listed, including one outside FieldOffset,
            // gives false.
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
                    case FieldOffset.Message:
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
