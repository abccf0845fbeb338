// Stand-in for MMC 3.0's Microsoft.ManagementConsole library (not served here): only the members the 018 snap-in
// uses. MMC's own part (creating the snap-in, its views, running actions) is done by the host in stubs/MmcHost.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("MmcHost")]

namespace Microsoft.ManagementConsole
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SnapInSettingsAttribute : Attribute
    {
        public SnapInSettingsAttribute(string guid) { Guid = guid; }
        public string Guid { get; private set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// This installer is empty, so running it registers nothing. MMC's SnapInInstaller writes the
    /// snap-in's registration, which MMC reads to list and load the snap-in.
    /// </summary>
    public class SnapInInstaller : System.Configuration.Install.Installer { }

    /// <summary>
    /// Both classes are empty here. MMC's AsyncStatus also lets a snap-in report progress and
    /// completion, which nothing in this stub supports.
    /// </summary>
    public class AsyncStatus { }
    public class SyncStatus { }

    public abstract class SnapIn
    {
        public ScopeNode RootNode { get; set; }
    }

    public class Action
    {
        public Action(string displayName, string description, int imageIndex, object tag)
        {
            DisplayName = displayName; Description = description; ImageIndex = imageIndex; Tag = tag;
        }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public int ImageIndex { get; set; }
        public object Tag { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class ActionsPaneItemCollection : Collection<Action> { }

    public class ViewDescription
    {
        public string DisplayName { get; set; }
        public Type ViewType { get; set; }
    }

    [Flags]
    public enum MmcListViewOptions { Default = 0, SingleSelect = 1 }

    public class MmcListViewDescription : ViewDescription
    {
        public MmcListViewOptions Options { get; set; }
    }

    public class ViewDescriptionCollection : Collection<ViewDescription> { }

    public class ScopeNode
    {
        public string DisplayName { get; set; }
        public ActionsPaneItemCollection ActionsPaneItems { get; } = new ActionsPaneItemCollection();
        public ViewDescriptionCollection ViewDescriptions { get; } = new ViewDescriptionCollection();

        protected virtual void OnAction(Action action, AsyncStatus status) { }

        internal void RunAction(Action action) => OnAction(action, new AsyncStatus());
    }

    public class ResultNode
    {
        public string DisplayName { get; set; }
        public StringCollection SubItemDisplayNames { get; } = new StringCollection();
    }

    public class ResultNodeCollection : Collection<ResultNode> { }

    public class SelectionData
    {
        public ActionsPaneItemCollection ActionsPaneItems { get; } = new ActionsPaneItemCollection();
        public object SelectionObject { get; private set; }
        /// <summary>
        /// Only the selection object is kept. The multi-selection flag, shared data and help topic
        /// are dropped, whereas MMC's SelectionData keeps them for the current selection.
        /// </summary>
        public void Update(object selectionObject, bool multiSelection, object sharedData, object helpTopic)
        {
            SelectionObject = selectionObject;
        }
        public void Clear()
        {
            SelectionObject = null;
            ActionsPaneItems.Clear();
        }
    }

    public class MmcListViewColumn
    {
        public MmcListViewColumn(string title, int width) { Title = title; Width = width; }
        public string Title { get; set; }
        public int Width { get; set; }
    }

    public class MmcListViewColumnCollection : Collection<MmcListViewColumn> { }

    public abstract class View
    {
        public ScopeNode ScopeNode { get; private set; }
        public SelectionData SelectionData { get; } = new SelectionData();

        protected virtual void OnInitialize(AsyncStatus status) { }
        protected virtual void OnSelectionChanged(SyncStatus status) { }
        protected virtual void OnSelectionAction(Action action, AsyncStatus status) { }

        internal void Initialize(ScopeNode scopeNode)
        {
            ScopeNode = scopeNode;
            OnInitialize(new AsyncStatus());
        }
        internal void RunSelectionAction(Action action) => OnSelectionAction(action, new AsyncStatus());
        internal void SelectionChanged() => OnSelectionChanged(new SyncStatus());
    }

    public class MmcListView : View
    {
        // Like MMC's list view, it starts with the name column.
        public MmcListViewColumnCollection Columns { get; } = new MmcListViewColumnCollection { new MmcListViewColumn("Name", 200) };
        public ResultNodeCollection ResultNodes { get; } = new ResultNodeCollection();
        public ResultNodeCollection SelectedNodes { get; } = new ResultNodeCollection();

        internal void Select(ResultNode node)
        {
            SelectedNodes.Clear();
            if (node != null) SelectedNodes.Add(node);
            SelectionChanged();
        }
    }
}
