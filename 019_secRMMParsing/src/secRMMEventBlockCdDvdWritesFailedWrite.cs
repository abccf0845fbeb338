/*
 * Maps a failed CD/DVD write event onto the common columns by reading fixed lines: target file at
 * 3, source file at 4, user at 5, program at 6 and the authorized serial numbers list at 7, plus
 * the device line at the base-supplied index. No line count is checked here, so a message with
 * fewer than eight lines fails when indexed past its end. SupportsColumn first defers to
 * SupportsColumnCommon, then accepts the user, device, file, program, message and
 * AdditionalProgramInfo columns.
 */
using System;

namespace secRMMParsing
    {
    public class secRMMEventBlockCdDvdWritesFailedWrite : secRMMEventBaseClass
        {
        const int m_intLineForTargetFile        = 3;
        const int m_intLineForSourceFile        = 4;
        const int m_intLineForUser              = 5;
        const int m_intLineForProgram           = 6;
        const int m_intLineForAuthorizedSerialNumbersList   = 7;

        /// <summary>
        /// This is the same text as the online blocked CD/DVD event, so the event name alone does
        /// not separate the two classes.
        /// </summary>
        public const string m_stringEventName   = "BLOCK CD/DVD WRITES ACTIVE";
        //---
        const string m_stringAdditionalEventInfoTag             = "Additional CD/DVD Info: ";

        public secRMMEventBlockCdDvdWritesFailedWrite( long longInstanceId_in, DateTime DateTimeGenerated_in, string stringMachineName_in, string stringMessage_in ) : base( longInstanceId_in, DateTimeGenerated_in, stringMachineName_in, stringMessage_in, m_stringEventName )
            {
            }
        //--------------------------------------------------
        //--------------------------------------------------
        public override void AddUnCommonData()
            {
            ProcessUserData( m_ArrayOfMessageLines[m_intLineForUser] );
            ProcessDeviceData( m_ArrayOfMessageLines[m_intLineForDevice] );
            // The target goes first and the source second; swapping the two constants would swap
            // the two file columns.
            ProcessFilesData( m_ArrayOfMessageLines[m_intLineForTargetFile], m_ArrayOfMessageLines[m_intLineForSourceFile] );
            ProcessProgramData( m_ArrayOfMessageLines[m_intLineForProgram] );
            // The authorized serial numbers line goes into the Message column as it stands, with
            // no prefix stripped.
            ProcessMessageData( m_ArrayOfMessageLines[m_intLineForAuthorizedSerialNumbersList] );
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
            // listed cases give true, and any other value, including one outside FieldOffset,
            // falls to default and gives false.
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
                    case FieldOffset.AdditionalProgramInfo:
                    case FieldOffset.Message:                   boolSupportedData = true;   break;

                    default:                                    boolSupportedData = false;  break;
                    }
                }

            return( boolSupportedData );
            }
        //--------------------------------------------------
        //--------------------------------------------------
        }
    }
