// Stand-in for MMC (mmc.exe) here: loads a snap-in assembly, creates the class that carries SnapInSettingsAttribute,
// shows its root node's list view and actions in a window, and runs an action when its button is pressed.
// Without a window: --print writes the node, its rows and actions; --run <row|-> <action> [answer] first runs one
// action (on the selected row, or "-" for the node), typing the answer into a dialog the action opens.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.ManagementConsole;
using Action = Microsoft.ManagementConsole.Action;

namespace MmcHost
{
    static class Program
    {
        static ScopeNode root;
        static MmcListView view;

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0) { Console.Error.WriteLine("usage: MmcHost.exe <snap-in.dll> [--print] [--run <row|-> <action> [answer]]"); return 2; }
            Type type = Assembly.LoadFrom(args[0]).GetTypes().First(t => t.GetCustomAttribute<SnapInSettingsAttribute>() != null);
            root = ((SnapIn)Activator.CreateInstance(type)).RootNode;
            if (root == null) { Console.WriteLine("The snap-in set no root node."); return 1; }
            // Only the node's first view description is used, and it must be a list view, since
            // any other view type fails the cast. MMC offers each description as a view the user
            // can switch to, and it also shows the node's children, which this host never does.
            view = (MmcListView)Activator.CreateInstance(root.ViewDescriptions[0].ViewType);
            view.Initialize(root);

            int run = Array.IndexOf(args, "--run");
            if (run > 0)
            {
                view.Select(view.ResultNodes.FirstOrDefault(r => r.DisplayName == args[run + 1]));
                Action action = Actions().First(a => a.DisplayName == args[run + 2]);
                // MMC runs no disabled action.
                if (!action.Enabled) { Console.WriteLine("The action " + action.DisplayName + " is disabled."); return 1; }
                if (args.Length > run + 3) AnswerNextDialog(args[run + 3]);
                RunAction(action);
            }
            if (run > 0 || args.Contains("--print"))
            {
                Console.WriteLine(root.DisplayName);
                foreach (ResultNode r in view.ResultNodes) Console.WriteLine("  " + r.DisplayName + " = " + string.Join(" | ", r.SubItemDisplayNames.Cast<string>()));
                view.Select(null);
                foreach (Action a in Actions()) Console.WriteLine("  [" + (a.Enabled ? "enabled" : "disabled") + "] " + a.DisplayName);
                return 0;
            }
            Application.EnableVisualStyles();
            Application.Run(MainWindow());
            return 0;
        }

        static Action[] Actions() => root.ActionsPaneItems.Concat(view.SelectionData.ActionsPaneItems).ToArray();

        static void RunAction(Action action)
        {
            if (root.ActionsPaneItems.Contains(action)) root.RunAction(action);
            else view.RunSelectionAction(action);
        }

        static void AnswerNextDialog(string answer)
        {
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.AcceptButton != null);
                if (dialog == null) return;
                timer.Stop();
                TextBox box = dialog.Controls.OfType<TextBox>().FirstOrDefault();
                if (box != null) box.Text = answer;
                ((Button)dialog.AcceptButton).PerformClick();
            };
            timer.Start();
        }

        static Form MainWindow()
        {
            Form form = new Form { Text = root.DisplayName, Width = 700, Height = 500 };
            // Selection here is always single, whatever the list view's Options say. MMC's list
            // view allows several rows to be selected unless SingleSelect is set.
            ListView list = new ListView { View = System.Windows.Forms.View.Details, Dock = DockStyle.Fill, FullRowSelect = true, MultiSelect = false };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 180, FlowDirection = FlowDirection.TopDown };
            foreach (MmcListViewColumn c in view.Columns) list.Columns.Add(c.Title, c.Width);
            System.Action fill = null, showActions = () =>
            {
                actions.Controls.Clear();
                foreach (Action a in Actions())
                {
                    Button b = new Button { Text = a.DisplayName, Enabled = a.Enabled, Width = 170 };
                    b.Click += (s, e) => { RunAction(a); fill(); };
                    actions.Controls.Add(b);
                }
            };
            fill = () =>
            {
                list.Items.Clear();
                foreach (ResultNode r in view.ResultNodes)
                    list.Items.Add(new ListViewItem(new[] { r.DisplayName }.Concat(r.SubItemDisplayNames.Cast<string>()).ToArray()) { Tag = r });
                view.Select(null);
                showActions();
            };
            list.SelectedIndexChanged += (s, e) =>
            {
                view.Select(list.SelectedItems.Count == 0 ? null : (ResultNode)list.SelectedItems[0].Tag);
                showActions();
            };
            form.Controls.Add(list);
            form.Controls.Add(actions);
            fill();
            return form;
        }
    }
}
