using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests.P009
{
    public class CertPickerTests
    {
        // A private Mono user store (XDG_CONFIG_HOME/.mono/certs/MY) holding certificates with serials 0A1B and 0C2D.
        static readonly string ConfigHome = MakeStore();

        static string MakeStore()
        {
            string home = Run.TempDir(), my = Path.Combine(home, ".mono", "certs", "MY");
            Directory.CreateDirectory(my);
            foreach (var (cn, serial) in new[] { ("Alice", "0x0A1B"), ("Bob", "0x0C2D") })
                using (var p = Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout /dev/null -days 30 -subj /CN=" + cn +
                    " -set_serial " + serial + " -outform DER -out " + Path.Combine(my, cn + ".cer")) { UseShellExecute = false, RedirectStandardError = true }))
                { p.StandardError.ReadToEnd(); p.WaitForExit(); }
            return home;
        }

        // Mono keeps the user store path once read, so each pick runs in its own AppDomain pointed at the private store.
        public class Picker : MarshalByRefObject
        {
            // Returns "<serials listed in the dialog, or 'no dialog'>|<picker result>"; the dialog is answered with OK or Cancel.
            public string Pick(string configHome, string input, bool ok)
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
                string listed = "no dialog";
                bool done = false;
                var forms = Application.OpenForms;   // Windows Forms must start on the dialog's thread, not the user's
                var user = new Thread(() =>
                {
                    Form form = null;
                    while (!done && form == null) { Thread.Sleep(100); form = forms.Cast<Form>().FirstOrDefault(f => f.Visible); }
                    form?.Invoke((Action)(() =>
                    {
                        var list = form.Controls.OfType<ListView>().Single();
                        listed = string.Join(",", list.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));
                        list.Items[0].Selected = true;
                        ((Button)(ok ? form.AcceptButton : form.CancelButton)).PerformClick();
                    }));
                });
                user.Start();
                string result = new secRMM28.secRMMSmartCardCertPicker().CallX509Certificate2UISelectFromCollection(input);
                done = true;
                user.Join();
                return listed + "|" + result;
            }
        }

        // One domain for every pick: Windows Forms starts once in it, and it stays pointed at the private store.
        static readonly Lazy<Picker> Domain = new Lazy<Picker>(() =>
        {
            var domain = AppDomain.CreateDomain("picker", null, AppDomain.CurrentDomain.SetupInformation);
            return (Picker)domain.CreateInstanceAndUnwrap(typeof(Picker).Assembly.FullName, typeof(Picker).FullName);
        });

        static string Pick(string input, bool ok)
        {
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            try { return Domain.Value.Pick(ConfigHome, input, ok); }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config); }
        }

        [Fact]
        public void Ok_ReturnsTheSelectedMatchingSerial()
        {
            Assert.Equal("0A1B|0A1B", Pick("0a1b~ffff", true));
        }

        [Fact]
        public void CancelOrNoMatch_EjectsDevice()
        {
            Assert.Equal("0A1B|EjectDevice: User did not select a certificate.", Pick("0a1b~ffff", false));
            Assert.Equal("no dialog|EjectDevice: No certificates matched from the certificate store MY", Pick("ffff", true));
        }
    }
}
