/*
 * Turns one event record (an id, a time, a machine name and a message text) into an ordered list
 * of column values, and renders that list as CSV, XML or HTML. CreateEventRecord picks a subclass
 * by event id. The constructor stores the raw data, adds the event name and splits the message
 * into lines. AddCommonData then adds time and computer, and the subclass's AddUnCommonData adds
 * the rest, for which the protected Process helpers append values in FieldOffset order. Output,
 * GetColumnName and GetHTMLColor find a column only by its position in ListColumValues, so that
 * position must equal its FieldOffset.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Collections.Generic;
using System.Security;

namespace secRMMParsing
{
    /// <summary>
    /// Abstract base for every event type built by CreateEventRecord; subclasses supply
    /// AddUnCommonData and SupportsColumn, while the base keeps the column list, the split message
    /// lines and all output code.
    /// </summary>
    public abstract class secRMMEventBaseClass : secRMMEventInterface
    {
        /// <summary>
        /// One-based column positions: Event is 1 and each later member is one more, up to
        /// AdditionalProgramInfo at 25. A member's value is both the index Output passes to
        /// GetColumnName and SupportsColumn, and the list count expected once AddValue has stored
        /// it, so inserting or reordering members shifts every later column.
        /// </summary>
        public enum FieldOffset
        {
            // Common
            Event = 1, // 1 based offset
            Time,
            Computer,

             // Device
            User,
            UserSID,
            Drive,
            Volume,
            DeviceDescription,
            SerialNumber,
            Model,
            InternalID,

             // File
            TargetFile,
            SourceFile,
            SourceFileSize,
            SourceFileLastWrite,

            // Program
            ProgramName,
            ProgramPID,

            // Additional
            Message,

            // Properties
            PropertyName,
            PropertyAction,
            PropertyValue,
            PreviousPropertyValue,
            ConfigurationTarget,
            PropertyOperationStatus,
            AdditionalProgramInfo
        }


        /// <summary>
        /// Column values in FieldOffset order, so the value for offset n sits at index n - 1. The
        /// capacity of 5 is only a starting size; the list grows as values are added.
        /// </summary>
        private List<String> m_ListColumValues = new List<String>(5);
        /// <summary>
        /// The setter replaces the whole list; AddValue and Output go through this property while
        /// GetHTMLColor reads the backing field, so both see a replacement.
        /// </summary>
        public List<String> ListColumValues
        {
            get { return m_ListColumValues; }
            set { m_ListColumValues= value; }
        }

        /// <summary>
        /// Event id given to the constructor; ProcessProgramData uses it to decide whether to
        /// gather zip lines, and GetHTMLColor uses it to pick the header colour.
        /// </summary>
        public long m_longInstanceId;
        protected DateTime m_DateTimeGenerated;
        protected String m_stringMachineName;
        protected String m_stringMessage;
        /// <summary>
        /// Filled by the constructor with carriage returns removed; the helpers index it by
        /// zero-based line number.
        /// </summary>
        protected String[] m_ArrayOfMessageLines; // Line number

        protected const int m_intLineForDevice = 1; // backwards compatability, newer versions specify these themselves

        /// <summary>
        /// Zero-based, so 7 is the eighth message line, the one ProcessProgramData checks for the
        /// zip keyword.
        /// </summary>
        private const int m_intLineForZipData = 7; // for program con
        
        /// <summary>
        /// Each keyword starts with its comma and space, so when IndexOf finds it, the text before
        /// it comes out without a trailing comma.
        /// </summary>
        private const String m_stringSIDKeyword = ", SID: ";
        private const String m_stringDriveKeyword = "Drive";
        private const String m_stringVolumeKeyword = "Volume";
        private const String m_stringDescriptionKeyword = "Desc";
        private const String m_stringSerialNumberKeyword = "SerialNumber";
        private const String m_stringModelKeyword = "Model";
        private const String m_stringInternalIDKeyword = "InternalID";
        /// <summary>
        /// Six capture groups: a single drive character followed by a colon, then volume,
        /// description, serial number, model and internal id. Each lazy group stops at the next ',
        /// Keyword: ' separator and the last group runs to the end of the text.
        /// </summary>
        private const String m_stringDeviceRegExPatternLogicalDisk = @"^Drive\:\s(.)\:\,\sVolume\:\s(.*?)\,\sDesc\:\s(.*?)\,\sSerialNumber\:\s(.*?)\,\sModel\:\s(.*?)\,\sInternalID\:\s(.*?)$";
        /// <summary>
        /// Same as the logical disk pattern except that the drive group is any text with no colon
        /// required; it is tried only when the logical disk pattern fails.
        /// </summary>
        private const String m_stringDeviceRegExPatternWPD = @"^Drive\:\s(.*)\,\sVolume\:\s(.*?)\,\sDesc\:\s(.*?)\,\sSerialNumber\:\s(.*?)\,\sModel\:\s(.*?)\,\sInternalID\:\s(.*?)$";
        /// <summary>
        /// Five groups with no InternalID part; it is tried last, and on a match the caller sets
        /// InternalID to an empty string.
        /// </summary>
        private const String m_stringDeviceRegExPatternPreVersion3_1 = @"^Drive\:\s(.)\:\,\sVolume\:\s(.*?)\,\sDesc\:\s(.*?)\,\sSerialNumber\:\s(.*?)\,\sModel\:\s(.*?)$";
        private const String m_stringSourceFileSizeKeyword = ", Size: ";
        private const String m_stringSourceFileLastWriteTimeKeyword = ", LastWriteTime: ";
        private const String m_stringPIDKeyword = ", PID: ";
        /// <summary>
        /// Public, so code outside this class can look for the same marker; ProcessProgramData
        /// searches the zip line for it.
        /// </summary>
        public const String m_stringZipKeyword = "Zip Contents";

        /// <summary>
        /// Set by ProcessProgramData and read by ProcessAdditionalInfoData; it stays null until the
        /// former runs, and the latter treats null as empty.
        /// </summary>
        private String m_stringProgramAdditionalInfo;

        /// <summary>
        /// Created anew by each Output call and appended to by OutputCsv, OutputXml and OutputHtml,
        /// so those helpers only work during an Output call.
        /// </summary>
        private StringBuilder m_StringBuilder;

        // Message Split/Processing
        static readonly String[] m_MessageSplitFields = new String[] {
            "Authorized Users List: ", 
            "Authorized Programs List: ", 
            "Authorized Serial Numbers List: ", 
            "Authorized Source Directories List: ", 
            "Authorized File Extensions List: ", 
            "Drive: ", 
            "Status: ", 
            "Target File: ", 
            "Source File(s): ", 
            "User(s): ", 
            "User: ", 
            "Program: ", 
            "Action: ", 
            "Administrator: ", 
            "Property name: ", 
            "New property value: ", 
            "Property value: ", 
            "Previous property value: ", 
            "Property set for: ", 
            "Additional Event Info: ", 
            "Additional SmartPhone Info: ", 
            "Additional CD/DVD Info: ", 
            "Zip Contents:", 
            "Zip Contents (", 
            ".  Please contact your Administrator to retrieve.", 
            "Removable Media Security Application: " 
        };

        /// <summary>
        /// Stores the raw event, adds the event name as column 1 and splits the message into lines.
        /// Only Event is added here: Time and Computer come from AddCommonData, which
        /// CreateEventRecord calls after construction. Being the base constructor, it runs before
        /// any subclass constructor body, so the lines are ready for subclass parsing.
        /// </summary>
        public secRMMEventBaseClass( // Constructor
             long longInstanceId_in,
            DateTime DateTimeGenerated_in,
            String stringMachineName_in,
            String stringMessage_in,
            String stringEventName_in)
        {
            // Set values

            m_longInstanceId = longInstanceId_in;
            m_DateTimeGenerated = DateTimeGenerated_in;
            m_stringMachineName = stringMachineName_in;
            m_stringMessage = stringMessage_in;

            // Must be the first value added so that it lands at position 1. stringMessage_in must
            // not be null, since Split is called on the stored message next.
            AddValue(stringEventName_in, FieldOffset.Event);

            // Split apart the message

            m_ArrayOfMessageLines = m_stringMessage.Split('\n');
            // A message with no line feed is one long line; PerformMessageSplit then rebuilds the
            // lines by breaking at the known field markers.
            if (m_ArrayOfMessageLines.Length == 1)
            {
                PerformMessageSplit();
            }

            // Runs on both paths. For CRLF text, splitting on '\n' leaves a '\r' at the end of
            // each line, which would otherwise end up in parsed values; Replace then removes every
            // '\r' in such a line.
            for (int i = 0; i < m_ArrayOfMessageLines.Length; i++)
            {
                if (m_ArrayOfMessageLines[i].EndsWith("\r"))
                {
                    m_ArrayOfMessageLines[i] = m_ArrayOfMessageLines[i].Replace("\r", "");
                }
            }
        }

        /// <summary>
        /// Inserts a line feed before each marker in m_MessageSplitFields except the last, after
        /// the last, and then splits again. String.Replace matches ordinally and case-sensitively,
        /// one marker at a time in array order. Example: 'User: a Drive: b' becomes '\nUser: a
        /// \nDrive: b', giving the lines '', 'User: a' and 'Drive: b' once trailing spaces are
        /// trimmed. A message that starts with a marker therefore gets an empty first line.
        /// </summary>
        private void PerformMessageSplit()
        {
            for (int i = 0; i < m_MessageSplitFields.Length - 1; i++)
            {
                m_stringMessage = m_stringMessage.Replace(m_MessageSplitFields[i], "\n" + m_MessageSplitFields[i]);
            }
            // The last marker gets its line feed after it, so whatever follows it starts a new
            // line.
            m_stringMessage = m_stringMessage.Replace(m_MessageSplitFields[m_MessageSplitFields.Length - 1], m_MessageSplitFields[m_MessageSplitFields.Length - 1] + "\n");

            m_ArrayOfMessageLines = m_stringMessage.Split('\n');

            for (int i = 0; i < m_ArrayOfMessageLines.Length; i++)
            {
                // TrimEnd with an empty character array removes trailing white space, including
                // the space each marker left before its inserted line feed.
                m_ArrayOfMessageLines[i] = m_ArrayOfMessageLines[i].TrimEnd(new char[] { });
            }
        }

        /// <summary>
        /// Appends the value at the end of the list whatever the offset says, and always returns
        /// true. Callers keep the columns aligned only by adding values in FieldOffset order with
        /// no gaps; a missing or extra call shifts every later column name in Output.
        /// </summary>
        protected bool AddValue(String stringValue_in, FieldOffset FieldOffset_in)
        {
            // Review:  Trip wire everthing
            ListColumValues.Add(stringValue_in);

            if (m_ListColumValues.Count != (int)FieldOffset_in)
            {
                String.Concat("stop at ", stringValue_in);
            }

            return true;
        }

        /// <summary>
        /// Adds columns 2 and 3, so it must run right after the constructor and before any other
        /// value is added; CreateEventRecord calls it in that order.
        /// </summary>
        public void AddCommonData()
        {
            // In a custom format '/' stands for the current culture's date separator and ':' for
            // its time separator, so the text depends on culture; HH gives a 24-hour clock.
            AddValue(String.Format("{0:MM/dd/yyyy HH:mm:ss}", m_DateTimeGenerated).Trim(), FieldOffset.Time);
            AddValue(m_stringMachineName, FieldOffset.Computer);
        }

        protected void ProcessUserData(String stringData_in)
        {
            // User: DOMAIN\user, SID: S-1-5-21-...

            String stringUser = stringData_in.Replace("User: ", "").Replace("User(s): ", "").Replace("Administrator: ", ""); 
            String stringUserSID = null;

            int intIndexOfSid = stringUser.IndexOf(m_stringSIDKeyword);
            if (intIndexOfSid != -1)
            {
                stringUserSID = stringUser.Substring(intIndexOfSid + m_stringSIDKeyword.Length);
                stringUser = stringUser.Substring(0, intIndexOfSid);
            }
            else
            {
                stringUserSID = "";
            }

            // Remove any BitLocker text
            int intIndexOfBL = stringUser.IndexOf("BitLocker");         
            // Runs after the SID split, so only the user part is cut from its first 'BitLocker'
            // onward; text that follows the SID stays in the SID column.
            if (intIndexOfBL != -1)
            {
                stringUser = stringUser.Substring(0, intIndexOfBL);
            }

            // Exactly two values are added even when the input has neither part, so later columns
            // keep their positions.
            AddValue(stringUser, FieldOffset.User);
            AddValue(stringUserSID, FieldOffset.UserSID);
        }

        /// <summary>
        /// Parses one device line into six columns by trying three patterns in turn: logical disk,
        /// then any drive text, then the older layout with no InternalID. Example: 'Drive: E:,
        /// Volume: USB, Desc: d, SerialNumber: s, Model: m, InternalID: i' matches the first
        /// pattern with drive 'E', which becomes 'E:' below. Whichever branch runs, exactly six
        /// values are added, all empty when no pattern matches.
        /// </summary>
        protected void ProcessDeviceData(string stringData_in)
        {
            // Drive: Z:, Volume: Removable, Desc: EMC DataDomain NFS Client, SerialNumber: Volume{21f44e6b-f059-4253-8f5e-da14ec87e522}, Model: Customer, InternalID: _.EMC\1D5E03C1\C2B1_DF6F_407D_B4FA\0000

            // This one is for logical disks
            Match match = Regex.Match(stringData_in, m_stringDeviceRegExPatternLogicalDisk);

            // These start null, but every branch below assigns all six, so none is null when
            // added.
            String stringDriveLetter = null;
            String stringVolume = null;
            String stringDescription = null;
            String stringSerialNumber = null;
            String stringMake = null;
            String stringInternalID = null;

            if (match.Success)
            {
                int index = 1;
                stringDriveLetter = match.Groups[index++].ToString();
                stringVolume = match.Groups[index++].ToString();
                // Drops a comma left at the end of the volume text; for example 'USB,' becomes
                // 'USB'.
                if (stringVolume.Trim().EndsWith(","))
                {
                    stringVolume = stringVolume.Trim().Substring(0, stringVolume.Length - 1);
                }
                stringDescription = match.Groups[index++].ToString();
                stringSerialNumber = match.Groups[index++].ToString();
                stringMake = match.Groups[index++].ToString();
                stringInternalID = match.Groups[index++].ToString();
            }
            else // WPD
            {
                // Reached when the drive text is not a single character plus colon; the drive
                // group is greedy, so it takes the longest prefix that still lets the rest of the
                // pattern match.
                match = Regex.Match(stringData_in, m_stringDeviceRegExPatternWPD);
                if (match.Success)
                {
                    int index = 1;
                    stringDriveLetter = match.Groups[index++].ToString();
                    stringVolume = match.Groups[index++].ToString();
                    if (stringVolume.Trim().EndsWith(","))
                    {
                        stringVolume = stringVolume.Trim().Substring(0, stringVolume.Length - 1);
                    }
                    stringDescription = match.Groups[index++].ToString();
                    stringSerialNumber = match.Groups[index++].ToString();
                    stringMake = match.Groups[index++].ToString();
                    stringInternalID = match.Groups[index++].ToString();
                }
                else
                {
                    // This is a version 2 log format
                    match = Regex.Match(stringData_in, m_stringDeviceRegExPatternPreVersion3_1);
                    if (match.Success)
                    {
                        int index = 1;
                        stringDriveLetter = match.Groups[index++].ToString();
                        stringVolume = match.Groups[index++].ToString();
                        if (stringVolume.Trim().EndsWith(","))
                        {
                            stringVolume = stringVolume.Trim().Substring(0, stringVolume.Length - 1);
                        }
                        stringDescription = match.Groups[index++].ToString();
                        stringSerialNumber = match.Groups[index++].ToString();
                        stringMake = match.Groups[index++].ToString();
                        // The older layout has no InternalID, so an empty value keeps column 11 in
                        // place.
                        stringInternalID = "";
                    }
                    else
                    {
                        // Unknow pattern

                        stringDriveLetter = "";
                        stringVolume = "";
                        stringDescription = "";
                        stringSerialNumber = "";
                        stringMake = "";
                        stringInternalID = "";
                    }
                }
            }

            // M12.1: Make sure a colon is appended on the end of the drive letter, this is to
            // maintain compatability with older reports.
            stringDriveLetter = stringDriveLetter.Trim();
            // Puts back the colon that the logical disk pattern consumed, so 'E' becomes 'E:';
            // drive text from the other patterns gets one too if it lacks it, and an empty drive
            // stays empty.
            if (stringDriveLetter.Length != 0 && !stringDriveLetter.EndsWith(":"))
            {
                stringDriveLetter = stringDriveLetter + ":";
            }

            AddValue(stringDriveLetter, FieldOffset.Drive);
            AddValue(stringVolume, FieldOffset.Volume);
            AddValue(stringDescription, FieldOffset.DeviceDescription);
            AddValue(stringSerialNumber, FieldOffset.SerialNumber);
            AddValue(stringMake, FieldOffset.Model);
            AddValue(stringInternalID, FieldOffset.InternalID);
        }

        /// <summary>
        /// Takes the target line and the source line and adds four columns. Example source 'Source
        /// File(s): C:\a.txt, Size: 160, LastWriteTime: T': the size starts right after ', Size: '
        /// and runs up to ', LastWriteTime: ', giving '160'; the time is everything after its
        /// keyword, 'T'; the path is the text before ', Size: ', 'C:\a.txt'.
        /// </summary>
        protected void ProcessFilesData(String stringTargetFile_in, String stringSourceFile_in)
        {
            // Target File: F:\folder with a long name\notepad.exe
            // Source File(s): C:\folder\notepad.exe, Size: 162816, LastWriteTime: 05/27/2011 05:15:05

            string stringTargetFile = stringTargetFile_in.Replace("Target File: ", "");

            string stringSourceFile = stringSourceFile_in.Replace("Source File(s): ", "");
            string stringSize = null;
            int intIndexOfSizeKeyword = stringSourceFile.IndexOf(m_stringSourceFileSizeKeyword);
            String stringTimeWritten = null;
            int intIndexOfLastWriteTimeKeyword = stringSourceFile.IndexOf(m_stringSourceFileLastWriteTimeKeyword);

            // Size and time are taken only when both keywords appear; otherwise both are empty and
            // the source text is kept whole, including any keyword that was found.
            if (intIndexOfSizeKeyword != -1 && intIndexOfLastWriteTimeKeyword != -1)
            {
                stringSize = stringSourceFile.Substring(intIndexOfSizeKeyword + m_stringSourceFileSizeKeyword.Length, intIndexOfLastWriteTimeKeyword - (intIndexOfSizeKeyword + m_stringSourceFileSizeKeyword.Length));
                stringTimeWritten = stringSourceFile.Substring(intIndexOfLastWriteTimeKeyword + m_stringSourceFileLastWriteTimeKeyword.Length);
                stringSourceFile = stringSourceFile.Substring(0, intIndexOfSizeKeyword);
            }
            else
            {
                stringSize = "";
                stringTimeWritten = "";
            }

            AddValue(stringTargetFile, FieldOffset.TargetFile);
            AddValue(stringSourceFile, FieldOffset.SourceFile);
            AddValue(stringSize, FieldOffset.SourceFileSize);
            AddValue(stringTimeWritten, FieldOffset.SourceFileLastWrite);
        }

        /// <summary>
        /// Parses the program line into ProgramName and ProgramPID, and leaves any extra program
        /// text in m_stringProgramAdditionalInfo for ProcessAdditionalInfoData. The PID is cut off
        /// first, then the first ', ' in what remains splits the name from the extra text. Example:
        /// 'Program: C:\x.exe, TSCLIENT, PID: 7' gives PID '7', name 'C:\x.exe' and extra text
        /// 'TSCLIENT'. A path that itself holds ', ' is split there too.
        /// </summary>
        protected void ProcessProgramData(String stringData_in)
        {
            // Program: C:\render.exe, PID: 19816

            // Program could be one or mmore line:
            // Example 2 lines:
            // Program: C:\PROGRA~1\RDPCli~1.4.0\mstsc.exe, PID: 3972
            // Additional Program Info: TSCLIENT\C$ Other

            // Example 3 lines:
            //Program: C:\Program Files\7-Zip\7zG.exe, PID: 11968
            //Source File(s): C:\Temp\foo.zip, Size: 160, LastWriteTime: 06/03/2011 10:50:26
            //Zip Contents:
            //\1.txt

            String stringName = stringData_in.Replace("Program: ", "");
            String stringPID = null;
            int intIndexOfPidKeyword = stringName.IndexOf(m_stringPIDKeyword);

            if (intIndexOfPidKeyword != -1)
            {
                stringPID = stringName.Substring(intIndexOfPidKeyword + m_stringPIDKeyword.Length);
                stringName = stringName.Substring(0, intIndexOfPidKeyword);
            }
            else
            {
                stringPID = "";
            }

            int intIndexOfComma = stringName.IndexOf(", "); // Indicates an Additional Program Info, don't confuse with the Additional Event Info
            if (intIndexOfComma != -1)
            {
                m_stringProgramAdditionalInfo = stringName.Substring(intIndexOfComma + 2);
                stringName = stringName.Substring(0, intIndexOfComma);
            }
            else
            {
                m_stringProgramAdditionalInfo = "";
            }

            if (m_longInstanceId == 401 || m_longInstanceId == 402) // if copied or moved, check for zip
            {
                // The length test comes first, so index 7 is read only when the message has at
                // least eight lines.
                if (m_ArrayOfMessageLines.Length - 1 >= m_intLineForZipData && m_ArrayOfMessageLines[m_intLineForZipData].IndexOf(m_stringZipKeyword) != -1) // if there is at least 8 lines and then check the 8th
                {
                    for (int i = m_intLineForZipData; i < m_ArrayOfMessageLines.Length; i++) // smush all remaining lines
                    {
                        m_stringProgramAdditionalInfo = m_stringProgramAdditionalInfo + "\n" + m_ArrayOfMessageLines[i];
                    }
                }
            }

            // Always two values, so ProgramName and ProgramPID keep positions 16 and 17 whatever
            // the input held.
            AddValue(stringName, FieldOffset.ProgramName);
            AddValue(stringPID, FieldOffset.ProgramPID);
        }

        /// <summary>
        /// Adds the text unchanged as column 18.
        /// </summary>
        protected void ProcessMessageData(String stringData_in)
        {
            AddValue(stringData_in, FieldOffset.Message);
        }

        /// <summary>
        /// Adds columns 19 to 24 in the order given; the values are stored unchanged, nulls
        /// included, and the output helpers write a null as empty text.
        /// </summary>
        protected void ProcessPropertyAndConfigurationData(string stringPropertyName_in,
                                                           string stringPropertyAction_in,
                                                           string stringPropertyValue_in,
                                                           string stringPreviousPropertyValue_in,
                                                           string stringPropertyTarget_in,
                                                           string stringPropertyOperationStatus_in)
        {
            AddValue(stringPropertyName_in, FieldOffset.PropertyName);
            AddValue(stringPropertyAction_in, FieldOffset.PropertyAction);
            AddValue(stringPropertyValue_in, FieldOffset.PropertyValue);
            AddValue(stringPreviousPropertyValue_in, FieldOffset.PreviousPropertyValue);
            AddValue(stringPropertyTarget_in, FieldOffset.ConfigurationTarget);
            AddValue(stringPropertyOperationStatus_in, FieldOffset.PropertyOperationStatus);
        }

        /// <summary>
        /// Joins the message from a given zero-based line onward into one text. The tag is removed
        /// from the start line when that line contains it, then each later non-empty line is
        /// appended after a line feed. Example: the lines 'x', 'Additional Event Info: A', '' and
        /// 'B', with index 1, give 'A\nB'. Returns null when the index is at or past the line
        /// count, or when the start line lacks the tag and no later line has text.
        /// </summary>
        protected String PreProcessAdditionalInfoData(int intLineForAdditionalEventInfo_in,
                                                      String stringAdditionalEventInfoTag_in)
        {
            String stringCombinedInfo = null;
            if (intLineForAdditionalEventInfo_in < m_ArrayOfMessageLines.Length)
            {
                if (m_ArrayOfMessageLines[intLineForAdditionalEventInfo_in].IndexOf(stringAdditionalEventInfoTag_in, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    stringCombinedInfo = m_ArrayOfMessageLines[intLineForAdditionalEventInfo_in].Replace(stringAdditionalEventInfoTag_in, "");
                }

                // When the start line lacks the tag, the result is still null here; appending to
                // null treats it as empty, so the text then begins with a line feed.
                for (int intLine = intLineForAdditionalEventInfo_in + 1; intLine < m_ArrayOfMessageLines.Length; intLine++)
                {
                    if (m_ArrayOfMessageLines[intLine].Length > 0)
                    {
                        stringCombinedInfo += "\n";
                        stringCombinedInfo += m_ArrayOfMessageLines[intLine];
                    }
                }
            }
            return stringCombinedInfo;
        }

        /// <summary>
        /// Builds column 25 from the program's extra text and the given text, putting ', ' between
        /// them only when both are non-empty. Example: 'TSCLIENT' and 'A' give 'TSCLIENT, A', ''
        /// and 'A' give 'A', and a null argument leaves the program text alone. ProcessProgramData
        /// must run first for its extra text to be included.
        /// </summary>
        protected void ProcessAdditionalInfoData(String stringData_in)
        { 
            string str = m_stringProgramAdditionalInfo;
            if (str == null)
            {
                str = "";
            }

            if (stringData_in != null)
            {
                if (str.Length != 0 && stringData_in.Length != 0)
                {
                    str += ", ";
                }
                str += stringData_in;
            }

            AddValue(str, FieldOffset.AdditionalProgramInfo);
        }

        // Covers CSV, XML and HTML
        public String Output(string stringColumns_in, String stringFormat_in)
        {
            // Renders the column list in a format matched case-insensitively. 'csv' gives one
            // comma-separated line with no line ending, 'xml' a secRMMEvent element with a class
            // attribute and one child per column, and 'html' a coloured header row followed by one
            // row per column; any other format gives an empty string. With stringColumns_in equal
            // to 'OnlyRelevantColumns' in any case, columns for which SupportsColumn is false are
            // skipped; any other value writes them all.
            int intColumnIndex = 1;
            String stringOutputRootName = "secRMMEvent";



            bool bIsCsvFormat = stringFormat_in.Equals("csv", StringComparison.CurrentCultureIgnoreCase);
            bool bIsXmlFormat = stringFormat_in.Equals("xml", StringComparison.CurrentCultureIgnoreCase);
            bool bIsHtmlFormat = stringFormat_in.Equals("html", StringComparison.CurrentCultureIgnoreCase);

            // A fresh builder for each call, so repeated calls don't pile up text; OutputCsv
            // relies on it starting empty to leave out the comma before the first field.
            m_StringBuilder = new StringBuilder("");

            if (bIsXmlFormat)
            {
                String stringClassName = this.GetClassName();
                m_StringBuilder.AppendFormat("  <{0} {1}=\"{2}\">\n", stringOutputRootName, "class", stringClassName);
            }
            else if (bIsHtmlFormat)
            {
                // For id 400 GetHTMLColor reads column 25, so HTML output of such an event needs
                // all 25 values in the list.
                String stringColor = this.GetHTMLColor();
                String stringClassName = this.GetClassName();

                // Review: Header
                m_StringBuilder.AppendFormat("<tr>\n");
                m_StringBuilder.AppendFormat("<th colspan=\"2\" bgcolor=\"{0}\">", stringColor);
                m_StringBuilder.AppendFormat("{0}", stringClassName);
                m_StringBuilder.AppendFormat("</th>\n");
                m_StringBuilder.AppendFormat("</tr>\n");
            }

            foreach (String stringOutputField in ListColumValues)
            {
                bool bIsValid = true;

                if (stringColumns_in.Equals("OnlyRelevantColumns", StringComparison.CurrentCultureIgnoreCase))
                {
                    bIsValid = SupportsColumn(intColumnIndex);
                }

                if (bIsValid)
                {
                    if (bIsCsvFormat)
                    {
                        OutputCsv(stringOutputField);
                    }
                    else if (bIsXmlFormat)
                    {
                        OutputXml(stringOutputField, intColumnIndex);
                    }
                    else if (bIsHtmlFormat)
                    {
                        OutputHtml(stringOutputField, intColumnIndex);
                    }
                }
                // Counts every column, skipped or not, so the index passed to GetColumnName and
                // SupportsColumn always equals the value's FieldOffset.
                intColumnIndex++;
            }


            if (bIsXmlFormat)
            {
                m_StringBuilder.AppendFormat("  </{0}>\n", stringOutputRootName);
            }

            return m_StringBuilder.ToString();
        }

        private void OutputCsv(String stringColumnValue_in)
        {


            // The first field is written without a leading comma. A value holding a comma, quote or
            // line break is quoted, with its quotes doubled.
            if (m_StringBuilder.Length != 0)
            {
                m_StringBuilder.Append(",");
            }
            // Example: the value a"b,c is written as "a""b,c".
            if ((stringColumnValue_in != null) && (stringColumnValue_in.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) != -1))
            {
                stringColumnValue_in = "\"" + stringColumnValue_in.Replace("\"", "\"\"") + "\"";
            }

            // A null value adds nothing, since composite formatting writes a null argument as
            // empty text.
            m_StringBuilder.AppendFormat("{0}", stringColumnValue_in);
        }

        /// <summary>
        /// Writes one child element named by GetColumnName; SecurityElement.Escape replaces &lt;,
        /// &gt;, &amp;, double quote and apostrophe with entity references, and a null value yields
        /// an empty element.
        /// </summary>
        private void OutputXml(String stringColumnValue_in, int intColumnIndex_in)
        {
            String stringColumnName = GetColumnName(intColumnIndex_in);

            m_StringBuilder.AppendFormat("    <{0}>{1}</{0}>\n",
                stringColumnName,
                SecurityElement.Escape(stringColumnValue_in));
        }

        /// <summary>
        /// Writes one table row holding the column name and the escaped value; neither this method
        /// nor Output writes the enclosing table element.
        /// </summary>
        private void OutputHtml(String stringColumnValue_in, int intColumnIndex_in)
        {
            String stringColumnName = GetColumnName(intColumnIndex_in);

            m_StringBuilder.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>\n",
            stringColumnName,
            SecurityElement.Escape(stringColumnValue_in));
        }

        /// <summary>
        /// True only for Event, Time and Computer (1 to 3), the columns the constructor and
        /// AddCommonData add to every record; subclasses can use it inside SupportsColumn.
        /// </summary>
        protected bool SupportsColumnCommon(int intColumnNumber_in)
        {
            bool bIsValid = false;

            switch ((FieldOffset)intColumnNumber_in)
            {
                case FieldOffset.Event:
                case FieldOffset.Time:
                case FieldOffset.Computer:
                    bIsValid = true;
                    break;
            }

            return bIsValid;
        }

        /// <summary>
        /// Maps a one-based column number to its output name; Drive, Volume, SerialNumber, Model
        /// and InternalID reuse the parser keyword constants, and numbers outside 1 to 25 give
        /// 'ERROR'. The names become XML element names in OutputXml, so each must stay a valid XML
        /// name.
        /// </summary>
        protected String GetColumnName(int intColumnNumber_in)
        {
            String stringColumnName = null;

            switch ((FieldOffset)intColumnNumber_in)
            {
                // Common
                case FieldOffset.Event:
                    stringColumnName = "Event";
                    break;

                case FieldOffset.Time:
                    stringColumnName = "Time";
                    break;

                case FieldOffset.Computer:
                    stringColumnName = "Computer";
                    break;

                // Device

                case FieldOffset.User:
                    stringColumnName = "User";
                    break;

                case FieldOffset.UserSID:
                    stringColumnName = "UserSID";
                    break;

                case FieldOffset.Drive:
                    stringColumnName = m_stringDriveKeyword;
                    break;

                case FieldOffset.Volume:
                    stringColumnName = m_stringVolumeKeyword;
                    break;

                case FieldOffset.DeviceDescription:
                    stringColumnName = "DeviceDescription";
                    break;

                case FieldOffset.SerialNumber:
                    stringColumnName = m_stringSerialNumberKeyword;
                    break;

                case FieldOffset.Model:
                    stringColumnName = m_stringModelKeyword;
                    break;

                case FieldOffset.InternalID:
                    stringColumnName = m_stringInternalIDKeyword;
                    break;

                // File

                case FieldOffset.TargetFile:
                    stringColumnName = "TargetFile";
                    break;

                case FieldOffset.SourceFile:
                    stringColumnName = "SourceFile";
                    break;

                case FieldOffset.SourceFileSize:
                    stringColumnName = "SourceFileSize";
                    break;

                case FieldOffset.SourceFileLastWrite:
                    stringColumnName = "SourceFileLastWrite";
                    break;


                // Program

                case FieldOffset.ProgramName:
                    stringColumnName = "ProgramName";
                    break;

                case FieldOffset.ProgramPID:
                    stringColumnName = "ProgramPID";
                    break;

                // Additional

                case FieldOffset.Message:
                    stringColumnName = "Message";
                    break;

                case FieldOffset.PropertyName:
                    stringColumnName = "PropertyName";
                    break;
                case FieldOffset.PropertyAction:
                    stringColumnName = "PropertyAction";
                    break;
                case FieldOffset.PropertyValue:
                    stringColumnName = "PropertyValue";
                    break;
                case FieldOffset.PreviousPropertyValue:
                    stringColumnName = "PreviousPropertyValue";
                    break;
                case FieldOffset.ConfigurationTarget:
                    stringColumnName = "ConfigurationTarget";
                    break;
                case FieldOffset.PropertyOperationStatus:
                    stringColumnName = "PropertyOperationStatus";
                    break;
                case FieldOffset.AdditionalProgramInfo:
                    stringColumnName = "AdditionalProgramInfo";
                    break;

                default:
                    stringColumnName = "ERROR";
                    break;
            }


            return stringColumnName;
        }

        /// <summary>
        /// Returns the short name of the runtime type, that is, the subclass CreateEventRecord
        /// built; Output uses it as the XML class attribute and the HTML header text.
        /// </summary>
        public String GetClassName()
        {
            return this.GetType().Name;
        }

        /// <summary>
        /// Adds every column after Computer; CreateEventRecord calls it once, right after
        /// AddCommonData.
        /// </summary>
        abstract public void AddUnCommonData();

        /// <summary>
        /// Takes a one-based column number and decides whether Output writes that column when only
        /// relevant columns are asked for.
        /// </summary>
        abstract public bool SupportsColumn(int intColumnNumber_in);

        // Static methods
        public static secRMMEventBaseClass CreateEventRecord(
            long longId_in,
            DateTime DateTimeCreated_in,
            String stringMachineName_in,
            String stringMessage_in)
        {
            // Builds the subclass for an event id, then fills its columns: the constructor adds
            // Event, AddCommonData adds Time and Computer, and AddUnCommonData adds the rest. Ids
            // with no case, such as 0 or 516, return null with nothing parsed, so the caller must
            // check for null.
            secRMMEventBaseClass secRMMEventRecord = null;
            switch (longId_in)
            {
                // External
                case 300:
                case 301:
                case 302:
                case 303:
                case 304:
                case 305:
                case 306:
                case 307:
                case 308:
                case 309:
                    secRMMEventRecord = new secRMMEventExternal(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                // Online
                case 400:
                    secRMMEventRecord = new secRMMEventOnline(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 401:
                    secRMMEventRecord = new secRMMEventWriteStart(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 402:
                    secRMMEventRecord = new secRMMEventWriteCompleted(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 403:
                    secRMMEventRecord = new secRMMEventOffline(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;


                // Write Failure
                case 500:
                // Maps to the same class as id 500.
                case 0xC0000134:
                    secRMMEventRecord = new secRMMEventUserAuthorizationFailed(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 501:
                    secRMMEventRecord = new secRMMEventProgramAuthorizationFailed(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 502:
                    secRMMEventRecord = new secRMMEventSerialNumberAuthorizationFailedWrite(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 503:
                    secRMMEventRecord = new secRMMEventUnknownSourceFailed(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 504:
                    secRMMEventRecord = new secRMMEventSourceDirectoryAuthorizationFailed(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 505:
                    secRMMEventRecord = new secRMMEventSourceFileExtensionAuthorizationFailed(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 506:
                    secRMMEventRecord = new secRMMEventInternalIdAuthorizationFailed(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 507:
                    secRMMEventRecord = new secRMMEventSerialNumberAuthorizationFailedOnline(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 508:
                    secRMMEventRecord = new secRMMEventInternalIdAuthorizationFailedOnline(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 509:
                    secRMMEventRecord = new secRMMEventUserIdAuthorizationFailedOnline(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 510:
                    secRMMEventRecord = new secRMMEventBlockCdDvdWritesFailedOnline(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 511:
                    secRMMEventRecord = new secRMMEventBlockCdDvdWritesFailedWrite(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 512:
                    secRMMEventRecord = new secRMMEventAllowBitLockerOnlyAuthorizationFailedOnline(
                            longId_in,
                            DateTimeCreated_in,
                            stringMachineName_in,
                            stringMessage_in);
                    break;

                case 513:
                    secRMMEventRecord = new secRMMEventAllowBitLockerOnlyAuthorizationFailedWrite(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 514:
                    secRMMEventRecord = new secRMMEventBlockProgramsOnDevice(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 515:
                    secRMMEventRecord = new secRMMEventAllowRMSFilesOnly(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                // Licensing
                case 600:
                case 601:
                    secRMMEventRecord = new secRMMEventLicensing(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                // Property and Configuration Events
                case 700:
                    secRMMEventRecord = new secRMMEventSetProperty(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                case 701:
                    secRMMEventRecord = new secRMMEventConfiguration(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                // Safe Copy Event
                case 800:
                case 801:
                case 802:
                case 803:
                case 804:
                case 805:
                case 806:
                case 807:
                case 808:
                case 809:
                case 810:
                case 811:
                case 812:
                case 813:
                    secRMMEventRecord = new secRMMEventSafeCopy(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                // MDM Application Install Events
                case 900:
                    secRMMEventRecord = new secRMMEventMDMApplicationInstalled(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;

                // MDM Application UnInstall Events
                case 901:
                    secRMMEventRecord = new secRMMEventMDMApplicationUnInstalled(
                        longId_in,
                        DateTimeCreated_in,
                        stringMachineName_in,
                        stringMessage_in);
                    break;
            }

            // Common data first keeps Time and Computer at positions 2 and 3, right after the
            // Event value the constructor added.
            if (null != secRMMEventRecord)
            {
                // M11.1 beta 1 - Separated this into common vs. uncommon to facilitate
                // in order output
                secRMMEventRecord.AddCommonData();
                secRMMEventRecord.AddUnCommonData();
            }

            return secRMMEventRecord;
        }

        /// <summary>
        /// Chooses the HTML header colour from the event id and returns it as text through
        /// ColorTranslator.ToHtml. Ids with no case, such as 812, 813, 900 and 901, keep the
        /// default white.
        /// </summary>
        protected String GetHTMLColor()
        {
            Color color = Color.White;

            switch (m_longInstanceId)
            {
                // External

                case 300:
                case 301:
                case 302:
                case 303:
                case 304:
                case 305:
                case 306:
                case 307:
                case 308:
                case 309:
                    color = Color.Yellow;
                    break;

                // Online

                case 400:
                    color = Color.Green;

                    // Index 24 is column 25, AdditionalProgramInfo; the list must already hold all
                    // 25 values or the indexer throws, and a null value there would throw on
                    // Length.
                    String stringAdditionalInfo = this.m_ListColumValues[(int)FieldOffset.AdditionalProgramInfo - 1];
                    if (stringAdditionalInfo.Length > 0)
                    {
                        bool bIsPhone = stringAdditionalInfo.IndexOf("Phone", StringComparison.CurrentCultureIgnoreCase) != -1;
                        bool bIsBitLocker = stringAdditionalInfo.IndexOf("BitLocker", StringComparison.CurrentCultureIgnoreCase) != -1;


                        // Phone text turns the row red only when it contains 'NOT PERFORMED' or
                        // 'failed'. Otherwise BitLocker text turns it red unless it contains
                        // 'succeeded. ' with the period and space: 'BitLocker unlock succeeded.
                        // more' stays green, but 'BitLocker unlock succeeded' at the very end
                        // turns red. All these matches ignore case.
                        if (bIsPhone)
                        {
                            if (stringAdditionalInfo.IndexOf("NOT PERFORMED", StringComparison.CurrentCultureIgnoreCase) != -1 ||
                                stringAdditionalInfo.IndexOf("failed", StringComparison.CurrentCultureIgnoreCase) != -1)
                            {
                                color = Color.Red;
                            }
                        }
                        else if (bIsBitLocker && stringAdditionalInfo.IndexOf("succeeded. ", StringComparison.CurrentCultureIgnoreCase) == -1)
                        {
                            color = Color.Red;
                        }           
                    }
                    break;

                case 401:
                case 402:
                    color = Color.White;
                    break;

                case 403:
                    color = Color.Blue;
                    break;

                // Failure
                case 500:
                case 501:
                case 502:
                case 503:
                case 504:
                case 505:
                case 506:
                case 507:
                case 508:
                case 509:
                case 510:
                case 511:
                case 512:
                case 513:
                case 514:
                case 515:
                case 0xC0000134:
                    color = Color.Red;
                    break;

                // Licensing

                case 600:
                    color = Color.Yellow;
                    break;

                case 601:
                    color = Color.Red;
                    break;
                
                // Configuration

                case 700:
                    color = Color.Yellow;
                    break;

                case 701:
                    color = Color.Yellow;
                    break;

                // Safe Copy

                case 803:
                // Safe Copy ids split three ways: these are red, 800 to 802 and 805 to 808 are
                // orange-red, and 812 and 813 fall through to white.
                case 804:
                case 809: 
                case 810:
                case 811:
                    color = Color.Red;
                    break;
                case 800:
                case 801:
                case 802:
                case 805:
                case 806:
                case 807:
                case 808:
                    color = Color.OrangeRed;
                    break;
            }

            // The colour text from ColorTranslator.ToHtml goes straight into the bgcolor attribute
            // of the header cell that Output writes.
            return ColorTranslator.ToHtml(color);

        }
    }
}
