/*
 * Builds temporary action folders and task stores, runs the scheduled-task registration program
 * against them with TASK_SCHEDULER_ROOT set to the store, and checks which task XML files appear
 * in the store's secRMM folder. ActionDir decides which action files exist, Add runs the program,
 * and Registered reads back the task names, so each test calls them in that order. The full-set
 * test also inspects one task's XML and checks that a second run leaves every file's text
 * unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class AddSecRMMScheduledTaskTests
    {
        /// <summary>
        /// These are the six task names expected when every action file exists; the test sorts them
        /// before comparing, because Registered returns sorted names.
        /// </summary>
        public static readonly string[] AllTasks = { "secRMM", "secRMMSCCMEvents", "secRMMSCCMUserConfiguration", "secRMMRDP", "secRMMEmailEvents", "secRMMSyslogEvents" };

        // An action directory with the loader and, when scripts is true, the four script files.
        public static string ActionDir(bool scripts)
        {
            string dir = Run.TempDir();
            var files = new List<string> { "LoadSecRMM.exe" };
            if (scripts) files.AddRange(new[] { "SCCM/secRMMSCCMInterface.vbs", "SCCM/secRMMSCCMUserConfiguration.vbs", "secRMMSendEmail.cmd", "Syslog/secRMMSendSyslog.cmd" });
            foreach (string f in files)
            {
                // Two of the scripts sit in the SCCM and Syslog subfolders, so each file's parent
                // folder is created before the empty file is written.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f)));
                File.WriteAllText(Path.Combine(dir, f), "");
            }
            return dir;
        }

        public static (int Code, string Output) Add(string store, string dir) =>
            Run.Mono(Run.Exe("001_AddSecRMMScheduledTask", "AddSecRMMScheduledTask.exe"), "\"" + dir + "\"",
                new Dictionary<string, string> { ["TASK_SCHEDULER_ROOT"] = store });

        /// <summary>
        /// Returns the file names without .xml, sorted. Directory.GetFiles throws if the run never
        /// created the secRMM folder.
        /// </summary>
        static string[] Registered(string store) =>
            Directory.GetFiles(Path.Combine(store, "secRMM"), "*.xml").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToArray();

        [Fact]
        public void RegistersAllSixTasksOnceInTheSecRMMFolder()
        {
            string store = Run.TempDir(), dir = ActionDir(true);
            Assert.Equal(0, Add(store, dir).Code);
            Assert.Equal(AllTasks.OrderBy(n => n), Registered(store));

            var email = XElement.Load(Path.Combine(store, "secRMM", "secRMMEmailEvents.xml"));
            Assert.Equal("false", email.Element("Settings").Element("Enabled").Value);
            string subscription = email.Element("Triggers").Element("EventTrigger").Element("Subscription").Value;
            // The subscription query is text inside the element, so its comparisons stay escaped
            // as &gt; and &lt;. It selects event IDs 300 through 900.
            Assert.Contains("<Select Path='secRMM'>*[System[((EventID &gt;= 300 and EventID &lt;= 900))]]</Select>", subscription);
            var exec = email.Element("Actions").Element("ExecAction");
            Assert.Equal("C:\\Windows\\System32\\cmd.exe", exec.Element("Path").Value);
            Assert.Equal(" /c \"" + dir + "\\secRMMSendEmail.cmd\" ScheduledTask $(eventID) $(eventRecordID)", exec.Element("Arguments").Value);

            // This maps each path to its text before a second run. That run is given the loader's
            // own path instead of the folder and must leave every task file unchanged.
            var before = Directory.GetFiles(Path.Combine(store, "secRMM")).ToDictionary(f => f, File.ReadAllText);
            Assert.Equal(0, Add(store, Path.Combine(dir, "LoadSecRMM.exe")).Code);
            Assert.Equal(before, Directory.GetFiles(Path.Combine(store, "secRMM")).ToDictionary(f => f, File.ReadAllText));
        }

        [Fact]
        public void RegistersOnlyTasksWhoseActionFileExists()
        {
            string store = Run.TempDir();
            Assert.Equal(0, Add(store, ActionDir(false)).Code);
            // With only LoadSecRMM.exe present, just these two of the six tasks are written.
            Assert.Equal(new[] { "secRMM", "secRMMRDP" }, Registered(store));
        }
    }
}
