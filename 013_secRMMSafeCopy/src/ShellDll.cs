/*
 * Builds a small shell tree: Desktop, whose only child is Computer, whose children are the drives
 * DriveInfo reports. Children come from delegates run on each Expand. ShellImageList keeps shared
 * static lists that map each item type to one index and icon, used for every item's image index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ShellDll
{
    /// <summary>
    /// One item of the shell namespace (the desktop, the computer, a drive), built on managed APIs:
    /// the computer's children are the drives DriveInfo reports.
    /// </summary>
    public class ShellItem
    {
        public string Text;
        public string Type;
        public string Path;
        public int ImageIndex;
        public int SelectedImageIndex;
        public bool HasSubfolder;
        public List<ShellItem> SubFolders = new List<ShellItem>();
        private Func<List<ShellItem>> m_FuncGetSubFolders;

        public ShellItem(string text, string type, string path, Func<List<ShellItem>> getSubFolders)
        {
            Text = text;
            Type = type;
            Path = path;
            m_FuncGetSubFolders = getSubFolders;
            // Drives pass no delegate, so they are leaves; Desktop and Computer report sub
            // folders.
            HasSubfolder = getSubFolders != null;
            // The index comes from ShellImageList, which registers a type the first time it is
            // seen, so items of the same type share one index.
            ImageIndex = SelectedImageIndex = ShellImageList.GetTypeIndex(type);
        }

        /// <summary>
        /// Reads the item's sub folders again.
        /// </summary>
        public void Expand(bool boolFiles_in, bool boolFolders_in, IntPtr hwnd_in)
        {
            if (boolFolders_in && m_FuncGetSubFolders != null)
            {
                // Each call runs the delegate again and replaces the list, so a second expand
                // reflects drives added or removed since the first.
                SubFolders = m_FuncGetSubFolders();
            }
        }
    }

    public class ShellBrowser
    {
        public class UpdateConditionClass
        {
            public bool ContinueUpdate = true;
        }

        public ArrayList Browsers = new ArrayList();
        public UpdateConditionClass UpdateCondition = new UpdateConditionClass();
        public string MyComputerName = "Computer";
        public ShellItem DesktopItem;

        public ShellBrowser(secRMMSafeCopy.Form1 Form1_in)
        {
            ShellItem computer = new ShellItem(MyComputerName, "System Folder", "", GetDrives);
            // The lambda captures the one Computer item, so every expand of Desktop returns that
            // same item in a new list.
            DesktopItem = new ShellItem("Desktop", "System Folder",
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                () => new List<ShellItem> { computer });
        }

        private static List<ShellItem> GetDrives()
        {
            List<ShellItem> listDrives = new List<ShellItem>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // VolumeLabel throws for a drive that is not ready, so readiness is read once and
                // tested first in the label choice below.
                bool boolReady = drive.IsReady;
                string stringType;
                switch (drive.DriveType)
                {
                    case DriveType.Removable: stringType = "Removable Disk"; break;
                    case DriveType.CDRom: stringType = "CD Drive"; break;
                    case DriveType.Network: stringType = boolReady ? "Network Drive" : "Disconnected Network Drive"; break;
                    case DriveType.Fixed: stringType = "Local Disk"; break;
                    default: stringType = "System Folder"; break;
                }
                // Example: a ready fixed drive C:\ labelled Data becomes Data (C:); with an empty
                // label it becomes Local Disk (C:).
                string stringLabel = boolReady && drive.VolumeLabel.Length != 0 && drive.VolumeLabel != drive.Name ? drive.VolumeLabel : stringType;
                listDrives.Add(new ShellItem(stringLabel + " (" + drive.Name.TrimEnd('\\') + ")", stringType, drive.RootDirectory.FullName, null));
            }
            return listDrives;
        }
    }

    /// <summary>
    /// The icons of shell items, one per item type.
    /// </summary>
    public static class ShellImageList
    {
        private static List<string> m_ListTypes = new List<string>();
        private static List<Icon> m_ListIcons = new List<Icon>();

        public static int GetTypeIndex(string stringType_in)
        {
            int intIndex = m_ListTypes.IndexOf(stringType_in);
            if (intIndex == -1)
            {
                m_ListTypes.Add(stringType_in);
                // Both lists grow together, so an index from GetTypeIndex is valid for GetIcon;
                // every type but System Folder gets the application icon.
                m_ListIcons.Add(stringType_in == "System Folder" ? SystemIcons.WinLogo : SystemIcons.Application);
                intIndex = m_ListTypes.Count - 1;
            }
            return intIndex;
        }

        public static Icon GetIcon(int intIndex_in, bool boolSmall_in)
        {
            return m_ListIcons[intIndex_in];
        }
    }
}

namespace FileBrowser
{
    /// <summary>
    /// The tree the shell items are first laid out in.
    /// </summary>
    public class BrowserTreeView : TreeView
    {
    }
}
