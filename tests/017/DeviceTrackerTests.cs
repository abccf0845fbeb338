// 017 DeviceTracker: the form (run in this process, under Xvfb) lists the devices the SafeCopy provider reports and
// shows the tracker record of the one picked, against a WMI repository made here. Message boxes are closed and kept.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Tests.DeviceTracker017
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own repository from the
    /// constructor. Its Devices list holds E:, a portable storage joined to PhoneId and "bogus";
    /// the listing test expects only two items.
    /// </summary>
    public class DeviceTrackerTests : IDisposable
    {
        /// <summary>
        /// "&amp;amp;" is written because the id goes into XML text, where the parser reads it back
        /// as "&amp;"; both files carry the same text, so the ids match.
        /// </summary>
        const string PhoneId = @"\\?\usb#vid_04e8&amp;pid_6860#R58M#{6ac27878-a6fa-4155-ba85-f98f491d4f33}";
        readonly string m_dir = Run.TempDir();
        readonly string m_storage;
        readonly string m_cwd = Environment.CurrentDirectory;
        readonly List<string> m_messages = new List<string>();

        public DeviceTrackerTests()
        {
            string ns = Path.Combine(m_dir, "root", "CIMV2");
            // The folder that stands for the device's storage; the tracker file and a.bin are
            // written into it.
            m_storage = Path.Combine(ns, "Win32ext_WPD", "My Phone", "Internal Storage");
            Directory.CreateDirectory(m_storage);
            Directory.CreateDirectory(Path.Combine(ns, "secRMMSafeCopyWMIProvider"));
            File.WriteAllText(Path.Combine(ns, "secRMMSafeCopyWMIProvider", "Default.xml"),
                "<SafeCopy><Devices>E:;Internal Storage" + PhoneId + ";bogus;</Devices></SafeCopy>");
            File.WriteAllText(Path.Combine(ns, "Win32_LogicalDisk.xml"),
                "<Instances><Instance><P N=\"DeviceID\">E:</P><P N=\"Description\">Removable Disk</P><P N=\"VolumeSerialNumber\">1A2B3C4D</P></Instance></Instances>");
            File.WriteAllText(Path.Combine(ns, "Win32ext_WPD", "My Phone", "device.xml"),
                "<Instances><Instance><P N=\"strId\">" + PhoneId + "</P><P N=\"strDisk1Name\">Internal Storage</P>" +
                "<P N=\"strDisk1Description\">Phone storage</P><P N=\"strDisk1SerialNumber\">R58M12345</P></Instance></Instances>");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", m_dir);
            // Relative paths such as "E:" and "E:/..." in these tests resolve inside m_dir from
            // here on.
            Environment.CurrentDirectory = m_dir;   // drive E: is the folder "E:" here (see the README)
            Directory.CreateDirectory("E:");
        }

        public void Dispose() { Environment.CurrentDirectory = m_cwd; }

        // Runs the action while a timer closes every message box, keeping its text.
        void Closing(Action action)
        {
            // The 50 ms timer ticks on this thread while action pumps messages, such as inside a
            // modal box; using disposes it, so no later box is collected for this call.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        m_messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
                };
                timer.Start();
                action();
            }
        }

        /// <summary>
        /// Reads a private field by name; GetField returns null for a name not found, so a wrong
        /// name fails with an exception.
        /// </summary>
        static T Control<T>(Form form, string name) => (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        DeviceTracker.Form1 Open()
        {
            var form = new DeviceTracker.Form1();
            // Show runs inside Closing so that boxes raised while the form loads are closed and
            // kept.
            Closing(form.Show);
            return form;
        }

        string[] Track(DeviceTracker.Form1 form, int device)
        {
            // The index follows the order of the listing test: 0 is E:, 1 is the phone storage.
            Control<ComboBox>(form, "comboBoxDevice").SelectedIndex = device;
            Closing(Control<Button>(form, "buttonTrack").PerformClick);
            // Each grid row becomes "name=value" from its first two cells.
            return Control<DataGridView>(form, "dataGridView1").Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "=" + r.Cells[1].Value).ToArray();
        }

        /// <summary>
        /// Ten lines, encrypted as one string: the leading "Copy" gives no row, the next eight give
        /// Drive through Date/Time, and the Track element gives File and Size.
        /// </summary>
        static string Record(string drive) => new CryptographyDll.CryptographyDllWrapper().Encrypt(string.Join(Environment.NewLine,
            "Copy", drive, "Removable Disk", "1A2B3C4D", @"CORP\alice", "PC-17", @"CORP\bob", "Approved", "12/14/2026 09:30:00",
            "<Track><File>report.docx</File><Size>20480</Size></Track>"));

        [Fact]
        public void ListsTheDrivesAndPortableDevicesTheProviderReports()
        {
            using (var form = Open())
                Assert.Equal(new[] { "E: 1A2B3C4D", @"My Phone\Internal Storage R58M12345" },
                    Control<ComboBox>(form, "comboBoxDevice").Items.Cast<object>().Select(i => i.ToString()));
            Assert.Empty(m_messages);
        }

        [Fact]
        public void TrackShowsTheRecordOfThePortableDeviceAndOfTheDrive()
        {
            // Written as UTF-16, the same encoding as the drive's file below.
            File.WriteAllText(Path.Combine(m_storage, "secRMMDeviceTracker.bin"), Record(@"My Phone\Internal Storage"), Encoding.Unicode);
            File.WriteAllText("E:/secRMMDeviceTracker.bin", Record("E:"), Encoding.Unicode);
            // Adds a link whose name holds a backslash, so a path built as
            // "E:\secRMMDeviceTracker.bin" also finds the drive's file.
            Process.Start("ln", "-s E:/secRMMDeviceTracker.bin \"E:\\secRMMDeviceTracker.bin\"").WaitForExit();
            using (var form = Open())
            {
                string[] rest = { "Description=Removable Disk", "Serial Number=1A2B3C4D", @"User=CORP\alice", "Computer=PC-17",
                    @"Approver=CORP\bob", "Approval=Approved", "Date/Time=12/14/2026 09:30:00", "File=report.docx", "Size=20480" };
                // The two records differ only in the drive line, so the remaining rows are shared.
                Assert.Equal(new[] { @"Drive=My Phone\Internal Storage" }.Concat(rest), Track(form, 1));
                Assert.Equal(new[] { "Drive=E:" }.Concat(rest), Track(form, 0));
            }
            Assert.Empty(m_messages);
        }

        [Fact]
        public void ADriveWithoutTrackerFileIsReported()
        {
            // With no tracker file the grid stays empty and the one message is the only report.
            using (var form = Open())
                Assert.Empty(Track(form, 0));
            Assert.Equal(new[] { "No secRMM Device Tracker file found." }, m_messages);
        }

        [Fact]
        public void CopyFromDeviceSucceedsOnlyWhenTheFileWasCopied()
        {
            File.WriteAllText(Path.Combine(m_storage, "a.bin"), "x");
            string local = Path.Combine(m_dir, "copy.tmp");
            var wpd = new secRMMSafeCopy.secRMMWPD(null);
            Assert.False(wpd.CopyFileFromDevice(@"My Phone\Internal Storage\missing.bin", local));
            // A missing source returns false; an existing one returns true and its content lands
            // in the local file.
            Assert.True(wpd.CopyFileFromDevice(@"My Phone\Internal Storage\a.bin", local));
            Assert.Equal("x", File.ReadAllText(local));
        }
    }
}
