// Stand-in for the Windows certificate picker dialog (X509Certificate2UI.SelectFromCollection of System.Security),
// which Mono leaves unimplemented: a small Windows Forms dialog listing the given certificates.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public enum X509SelectionFlag { SingleSelection = 0, MultiSelection = 1 }

    /// <summary>
    /// Only the four-argument SelectFromCollection is here; System.Security also has an overload
    /// taking a parent window handle, and DisplayCertificate.
    /// </summary>
    public static class X509Certificate2UI
    {
        // Shows the certificates (subject, issuer, serial, expiry); returns the selected ones, or none on Cancel.
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            var selected = new X509Certificate2Collection();
            using (var form = new Form { Text = title, Width = 640, Height = 320, StartPosition = FormStartPosition.CenterScreen })
            {
                var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                    MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection };
                list.Columns.Add("Subject", 180); list.Columns.Add("Issuer", 180);
                list.Columns.Add("Serial", 120); list.Columns.Add("Expires", 120);
                foreach (X509Certificate2 certificate in certificates)
                    list.Items.Add(new ListViewItem(new[] { certificate.Subject, certificate.Issuer, certificate.GetSerialNumberString(),
                        certificate.NotAfter.ToString("d") }) { Tag = certificate });
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
                form.AcceptButton = ok; form.CancelButton = cancel;
                form.Controls.Add(list);
                form.Controls.Add(new Label { Text = message, Dock = DockStyle.Top, Height = 24 });
                form.Controls.Add(buttons);
                if (form.ShowDialog() == DialogResult.OK)
                    foreach (ListViewItem item in list.SelectedItems) selected.Add((X509Certificate2)item.Tag);
            }
            return selected;
        }
    }
}
