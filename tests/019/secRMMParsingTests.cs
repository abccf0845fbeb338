/*
 * Runs message text through ProcessEventRecord with a fixed time and computer name, then checks
 * which record class is chosen, its column list, and its CSV and XML renderings. Further cases
 * cover a message with no line breaks, an unknown event ID, a message too short to parse, and
 * event 515 producing its own record class.
 */
using System;
using Xunit;

namespace Tests.Parsing
{
    public class secRMMParsingTests
    {
        /// <summary>
        /// Each line holds "Label: value" pairs, some several to a line; later tests edit this text
        /// with Replace to make their variants.
        /// </summary>
        const string Message500 =
            "secRMM: the user is not authorized to write to this device.\r\n" +
            "Drive: E:, Volume: USBVOL, Desc: SanDisk Cruzer, SerialNumber: 4C53000123, Model: Cruzer Blade, InternalID: USBSTOR\\DISK&VEN_SANDISK\r\n" +
            "Status: Blocked\r\n" +
            "Target File: E:\\reports\\q3.docx\r\n" +
            "Source File(s): C:\\work\\q3.docx, Size: 20480, LastWriteTime: 05/27/2021 05:15:05\r\n" +
            "User: CORP\\alice, SID: S-1-5-21-100-200-300-1104\r\n" +
            "Program: C:\\Windows\\explorer.exe, PID: 4321\r\n" +
            "Authorized Users List: CORP\\bob";

        /// <summary>
        /// A fixed time makes the time column exact; the expected value shows it month first with a
        /// 24-hour clock.
        /// </summary>
        static readonly DateTime Time = new DateTime(2026, 3, 4, 17, 5, 6);

        [Fact]
        public void UserAuthorizationFailedEventIsParsedAndRendered()
        {
            var record = new secRMMParsing.secRMMParsing().ProcessEventRecord(500, Time, "PC1", Message500);

            Assert.IsType<secRMMParsing.secRMMEventUserAuthorizationFailed>(record);
            // There are 25 columns: the event label, time, computer, user and SID; the six drive
            // fields; target, source, size and last write time; program and PID; the
            // authorized-users line kept whole with its label; and seven empty columns at the end.
            Assert.Equal(new[] {
                "USER AUTHORIZATION", "03/04/2026 17:05:06", "PC1", "CORP\\alice", "S-1-5-21-100-200-300-1104",
                "E:", "USBVOL", "SanDisk Cruzer", "4C53000123", "Cruzer Blade", "USBSTOR\\DISK&VEN_SANDISK",
                "E:\\reports\\q3.docx", "C:\\work\\q3.docx", "20480", "05/27/2021 05:15:05",
                "C:\\Windows\\explorer.exe", "4321", "Authorized Users List: CORP\\bob", "", "", "", "", "", "", "" },
                record.ListColumValues);

            // When no value needs quoting, the "All" CSV row is the columns joined by commas,
            // trailing empty ones included.
            Assert.Equal(string.Join(",", record.ListColumValues), record.Output("All", "csv"));
            // a value holding a comma or a quote is quoted, its quotes doubled
            var quoted = new secRMMParsing.secRMMParsing().ProcessEventRecord(500, Time, "PC1", Message500.Replace("q3.docx", "q3, \"final\".docx"));
            // Both the target and the source paths contain "q3.docx", so the Replace puts a comma
            // and quotes into both of them, and each of them is quoted.
            Assert.Contains(",USBSTOR\\DISK&VEN_SANDISK,\"E:\\reports\\q3, \"\"final\"\".docx\",\"C:\\work\\q3, \"\"final\"\".docx\",20480,", quoted.Output("All", "csv"));

            // The XML uses two-space and four-space indents and "\n" line ends, escapes "&", and
            // leaves out a Message element under "OnlyRelevantColumns".
            string xml = record.Output("OnlyRelevantColumns", "xml");
            Assert.StartsWith("  <secRMMEvent class=\"secRMMEventUserAuthorizationFailed\">\n    <Event>USER AUTHORIZATION</Event>\n", xml);
            Assert.Contains("    <InternalID>USBSTOR\\DISK&amp;VEN_SANDISK</InternalID>\n", xml);
            Assert.Contains("    <ProgramPID>4321</ProgramPID>\n", xml);
            Assert.DoesNotContain("<Message>", xml);
            Assert.EndsWith("  </secRMMEvent>\n", xml);
        }

        [Fact]
        public void MessageWithoutLineBreaksIsSplitAtItsLabels()
        {
            // With every CRLF turned into a space, the fields must still land at index 3 (the
            // user) and index 8 (the serial number).
            var record = new secRMMParsing.secRMMParsing().ProcessEventRecord(500, Time, "PC1", Message500.Replace("\r\n", " "));
            Assert.Equal("CORP\\alice", record.ListColumValues[3]);
            Assert.Equal("4C53000123", record.ListColumValues[8]);
        }

        [Fact]
        public void UnknownOrTooShortEventGivesNull()
        {
            var parser = new secRMMParsing.secRMMParsing();
            // 12345 is not an event ID the parser handles.
            Assert.Null(parser.ProcessEventRecord(12345, Time, "PC1", Message500));
            // A single-line message is too short for event 500.
            Assert.Null(parser.ProcessEventRecord(500, Time, "PC1", "only one line"));
        }

        [Fact]
        public void EventsFromThePowershellFolderAreCreated()
        {
            // The message text is the same as for 500; only the ID picks the record class.
            var record = new secRMMParsing.secRMMParsing().ProcessEventRecord(515, Time, "PC1", Message500);
            Assert.IsType<secRMMParsing.secRMMEventAllowRMSFilesOnly>(record);
        }
    }
}
