/*
 * For each DebugSecRMM value, writes a one-instance WMI repository, sets WMI_REPOSITORY to it and
 * calls SendEmail with empty recipients and sender, which must return false. It then checks
 * whether secRMMSendEmail.log appeared beside the loaded assembly. The log is deleted before and
 * after the call, so its presence can only come from this call.
 */
using System;
using System.IO;
using Xunit;

namespace Tests.SendEmail
{
    public class SendEmailDebugSwitchTests
    {
        // DebugSecRMM read through the secRMM WMI provider turns the log beside the assembly on ("1") or off ("0").
        [Theory]
        [InlineData("1", true)]
        [InlineData("0", false)]
        public void DebugSecRMMSwitchesTheLog(string debug, bool logged)
        {
            string repo = Run.TempDir(), ns = Path.Combine(repo, "root", "CIMV2", "secRMM");
            Directory.CreateDirectory(ns);
            File.WriteAllText(Path.Combine(ns, "secRMMProperties.xml"),
                "<Instances><Instance><P N=\"DebugSecRMM\">" + debug + "</P></Instance></Instances>");
            // CodeBase gives the assembly's load location as a URI, and LocalPath turns that into
            // a file path.
            string log = Path.Combine(Path.GetDirectoryName(new Uri(typeof(secRMMSendEmail.secRMMSendEmail).Assembly.CodeBase).LocalPath), "secRMMSendEmail.log");
            File.Delete(log);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repo);
            try
            {
                Assert.False(new secRMMSendEmail.secRMMSendEmail().SendEmail("", "", "s", "b", "localhost", "25", "", "", "false"));
                Assert.Equal(logged, File.Exists(log));
                if (logged) Assert.Contains("secRMMSendEmail entered...", File.ReadAllText(log));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
                File.Delete(log);
            }
        }
    }
}
