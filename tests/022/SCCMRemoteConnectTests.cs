/*
 * Builds a file-based WMI repository holding the secRMM provider's SCCMConnection and an SCCM
 * site's status messages with their insertion strings, and sets WMI_REPOSITORY to it while a test
 * runs. One test reads events through secRMMGetEventFromSCCM and expects one CSV line per secRMM
 * record. The other expects Connect to throw when the connection property is absent.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.SCCM
{
    public class SCCMRemoteConnectTests
    {
        // The SCCM site server's data in the WMI stand-in's repository; the secRMM provider holds SCCMConnection.
        static string Repository(string sccmConnection)
        {
            string repo = Run.TempDir();
            // Each namespace is a folder and each class one XML file of Instance elements, whose P
            // children give the property name, an optional type and the value.
            void Write(string ns, string cls, string instances)
            {
                Directory.CreateDirectory(Path.Combine(repo, ns));
                File.WriteAllText(Path.Combine(repo, ns, cls + ".xml"), "<Instances>" + instances + "</Instances>");
            }
            // A null argument writes an instance without SCCMConnection. Otherwise the value is
            // the server, account and encrypted password joined by newlines.
            Write("root/CIMV2/secRMM", "secRMMProperties", sccmConnection == null ? "<Instance/>" : "<Instance><P N=\"SCCMConnection\">" + sccmConnection + "</P></Instance>");
            // Of the two provider locations, only sccm01 with site ABC is flagged
            // ProviderForLocalSite, and the messages are written under root/sms/site_ABC.
            Write("root/sms", "SMS_ProviderLocation",
                "<Instance><P N=\"Machine\">other</P><P N=\"SiteCode\">XYZ</P><P N=\"ProviderForLocalSite\" T=\"boolean\">false</P></Instance>" +
                "<Instance><P N=\"Machine\">sccm01</P><P N=\"SiteCode\">ABC</P><P N=\"ProviderForLocalSite\" T=\"boolean\">true</P></Instance>");
            string Message(int id, string component, string machine, int messageId, string time) =>
                "<Instance><P N=\"RecordID\" T=\"uint64\">" + id + "</P><P N=\"Component\">" + component + "</P><P N=\"MachineName\">" + machine +
                "</P><P N=\"MessageID\" T=\"uint32\">" + messageId + "</P><P N=\"Time\">" + time + "</P></Instance>";
            // Records 7 and 9 come from the secRMM component and record 8 from another one. Record
            // 9's time carries a +060 offset, so 08:00 there is 07:00 UTC.
            Write("root/sms/site_ABC", "SMS_StatusMessage", Message(7, "secRMM", "PC1", 400, "20260304170506.000000+000") +
                Message(8, "SMS_Executive", "SRV", 500, "20260304170506.000000+000") + Message(9, "secRMM", "PC2", 600, "20260305080000.000000+060"));
            string Fragment(int id, int index, string text) =>
                "<Instance><P N=\"RecordID\" T=\"uint64\">" + id + "</P><P N=\"InsStrIndex\" T=\"uint32\">" + index + "</P><P N=\"InsStrValue\">" + text + "</P></Instance>";
            // Fragments are stored interleaved across records and out of index order, so they must
            // be grouped by RecordID and joined by InsStrIndex. For example, record 9 gives
            // "licence " + "expired".
            Write("root/sms/site_ABC", "SMS_StatMsgInsStrings",
                Fragment(7, 0, "secRMM: device online.\nDrive: E:, Volume: USBVOL, Desc: SanDisk, SerialNumber: 4C53, Model: Blade, InternalID: USBSTOR\\DISK\n") +
                Fragment(9, 0, "licence ") + Fragment(7, 1, "Status: ok\nUser: CORP\\alice, SID: S-1-5-21-9") +
                Fragment(8, 0, "other") + Fragment(9, 1, "expired"));
            return repo;
        }

        /// <summary>
        /// Sets WMI_REPOSITORY for this process only while test runs, and clears it in finally so
        /// later tests see no repository even when this one throws.
        /// </summary>
        static void With(string repository, Action test)
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
            try { test(); }
            finally { Environment.SetEnvironmentVariable("WMI_REPOSITORY", null); }
        }

        /// <summary>
        /// Expected timestamps are formatted in the machine's local time zone, so the comparison
        /// holds in any zone.
        /// </summary>
        static string Local(DateTime utc) => string.Format("{0:MM/dd/yyyy HH:mm:ss}", utc.ToLocalTime());

        // As the cmdlet's -SCCM does: the join of SMS_StatusMessage and SMS_StatMsgInsStrings, one event per record.
        [Fact]
        public void StatusMessagesBecomeOneEventPerRecord()
        {
            // The connection value carries the password as encrypted by CryptographyDllWrapper,
            // not as plain text.
            string password = new CryptographyDll.CryptographyDllWrapper().Encrypt("s3cret");
            With(Repository("sccm01\nCORP\\admin\n" + password), () =>
            {
                var events = new secRMMParsingPowershell.secRMMGetEventFromSCCM().GetSecRMMEventDataFromSCCM(new secRMMParsingPowershellModule.secRMMGetEvent());
                // Record 8 yields no line, and the lines follow record order: 7, then 9.
                Assert.Equal(new[] {
                    "ONLINE," + Local(new DateTime(2026, 3, 4, 17, 5, 6, DateTimeKind.Utc)) + ",PC1,CORP\\alice,S-1-5-21-9,E:,USBVOL,SanDisk,4C53,Blade,USBSTOR\\DISK",
                    "LICENSING," + Local(new DateTime(2026, 3, 5, 7, 0, 0, DateTimeKind.Utc)) + ",PC2,licence expired" },
                    events.Select(e => e.Output("OnlyRelevantColumns", "csv")));
            });
        }

        [Fact]
        public void WithoutSCCMConnectionConnectFails()
        {
            // Assert.Throws requires exactly the base Exception type, not a subclass, and the
            // message must match word for word.
            With(Repository(null), () => Assert.Equal("Could not get the SCCM Connection properties from secRMM.",
                Assert.Throws<Exception>(() => new secRMMSCCMRemoteConnect.secRMMSCCMRemoteConnect().Connect()).Message));
        }
    }
}
