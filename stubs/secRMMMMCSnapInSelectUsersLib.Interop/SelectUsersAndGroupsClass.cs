// Stand-in for the product's object-picker COM wrapper (secRMMMMCSnapInSelectUsersLib), which shows the
// Windows directory object picker. Here a small Windows Forms dialog lets the user type names (';'-separated)
// or pick this machine's computer or user name. There is no directory, so every ADS path is empty.
using System;
using System.Linq;
using System.Windows.Forms;

namespace secRMMMMCSnapInSelectUsersLib.Interop
{
    public class SelectUsersAndGroupsClass
    {
        public string SelectedObject { get; private set; }
        public string SelectedObjectADSPath { get; private set; }
        // -1 when the user pressed Cancel, 0 otherwise.
        public short UserPressedCancelButton { get; private set; }

        public void SelectComputers(IntPtr hwndParent)
        {
            Pick(hwndParent, "Select Computer", Environment.MachineName);
        }

        public void SelectUsersAndGroups(IntPtr hwndParent, int purpose)
        {
            Pick(hwndParent, "Select Users or Groups", Environment.UserName);
        }

        public void buttonDialogHelper_Click_AllowedUsers(IntPtr hwndParent, int purpose)
        {
            SelectUsersAndGroups(hwndParent, purpose);
        }

        void Pick(IntPtr hwndParent, string title, string localName)
        {
            SelectedObject = null;
            SelectedObjectADSPath = null;
            using (Form form = new Form())
            {
                TextBox textBox = new TextBox { Name = "textBoxNames", Dock = DockStyle.Top };
                ListBox listBox = new ListBox { Dock = DockStyle.Fill };
                listBox.Items.Add(localName);
                listBox.DoubleClick += (s, e) =>
                    textBox.Text = (textBox.Text.Trim().Length == 0 ? "" : textBox.Text.Trim() + ";") + listBox.SelectedItem;
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                form.Text = title;
                form.Controls.AddRange(new Control[] { listBox, textBox, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                bool boolOk = form.ShowDialog(Control.FromHandle(hwndParent)) == DialogResult.OK;
                string[] names = textBox.Text.Split(';').Select(s => s.Trim()).Where(s => s.Length != 0).ToArray();
                UserPressedCancelButton = (short)(boolOk ? 0 : -1);
                if (boolOk && names.Length != 0)
                {
                    SelectedObject = string.Join(";", names);
                    SelectedObjectADSPath = string.Join(";", names.Select(n => ""));
                }
            }
        }
    }
}
