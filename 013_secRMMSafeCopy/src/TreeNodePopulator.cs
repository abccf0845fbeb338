/*
 * Builds the nodes of the form's tree views for local drives, network shares and removable media,
 * and filters what the user sees by a policy XML that the form's WMI proxy supplies.
 * FillRemovableMediaDevices parses that XML into allowed users, programs, serial numbers, internal
 * ids, directories and file extensions, gathers WMI facts for each listed device through
 * GetDeviceInfo, and adds a node only for devices that pass every check. The parsed directory and
 * extension lists stay in fields, and later directory and file fills read them. Until a policy has
 * been parsed those lists are null, so every directory and extension passes. Nodes are turned back
 * into disk paths by GetDiskPathFromTreeNodePath, while WPD nodes are listed through the form's
 * WPD helper, using ids that are stored in structTreeNodeTag objects up the tree.
 */
using System;
using System.IO;
using System.Drawing;
using System.Net;
using System.Xml;
using System.Collections;                   // For ArrayList
using System.Collections.Generic;
using System.Security.Principal;            // For Windows Identity
using System.Windows.Forms;
using System.Management;                    // For ManagementObjectSearcher
using ShellDll;
using System.Web;                           // For UrlDecode()


namespace secRMMSafeCopy
{
    /// <summary>
    /// Each instance is bound to the Form1 given to its constructor. It keeps the policy parsed by
    /// the last FillRemovableMediaDevices call and an icon manager that writes into the form's
    /// image list, so the image indexes it returns are valid for the form's tree views.
    /// </summary>
    class TreeNodePopulator
    {
        /// <summary>
        /// The owning form. Its imageList1, m_secRMMShell, m_secRMMWMIProxy and m_secRMMWPD members
        /// are read or set directly by the methods below.
        /// </summary>
        private Form1           m_Form1 = null;
        /// <summary>
        /// Adds icons for files, devices and WPD objects into the tree view image list and returns
        /// their indexes. The constructor creates it with large icons.
        /// </summary>
        private IconListManager m_IconListManager = null;
        /// <summary>
        /// The same ImageList instance as the form's imageList1. Fixed indexes 3 and 4, and the
        /// "SymbolicLink.ico" key, are read from it when icons for WPD nodes are chosen.
        /// </summary>
        private ImageList       m_ImageListOfTreeView = null;
        /// <summary>
        /// Full path of the running assembly. It is searched for inside each AllowedPrograms
        /// element with a case-insensitive substring test.
        /// </summary>
        private string          m_stringSafeCopyFullProgramName = null;
        /// <summary>
        /// Allowed directory entries from the last parsed policy. When the list is null or empty,
        /// every directory check passes. AdjustAllowedDirectoriesForNetworkShare can append
        /// host-name and address variants of UNC entries to it.
        /// </summary>
        private ArrayList       m_ArrayListOfAllowedDirectories = null;
        /// <summary>
        /// Allowed file extensions from the last parsed policy. When the list is null or empty,
        /// IsFileExtensionAllowed lets every file through.
        /// </summary>
        private ArrayList       m_ArrayListOfAllowedFileExtensions = null;
        /// <summary>
        /// Starts true, so devices are not blocked by this flag before any policy has been parsed.
        /// FillRemovableMediaDevices sets it to true again before it re-checks the AllowedUsers
        /// elements.
        /// </summary>
        private bool            m_boolUserIsInAllowedUsersList = true;
        /// <summary>
        /// Same rule as the users flag, for the AllowedPrograms elements. Either flag being false
        /// makes FillRemovableMediaDevices return "Not Authorized."
        /// </summary>
        private bool            m_boolSafeCopyIsInAllowedProgramsList = true;
        /// <summary>
        /// Marker text that is removed from each AllowedInternalIds entry before the entry is
        /// matched against a device's VID/PID text.
        /// </summary>
        private const string    m_stringEnforceWhenPluggedIn = "[EnforceWhenPluggedIn]";

        // PreApproved SafeCopy
        private string      m_stringInstallDateTime = null;
        /// <summary>
        /// Trimmed text of the last Version element. It keeps its earlier value when a later policy
        /// has no such element.
        /// </summary>
        private string      m_stringVersion = null;
        /// <summary>
        /// Filled by FillRemovableMediaDevices. It is cleared at the start of each call,
        /// overwritten by each device that fails a check, and overwritten again at the end by a
        /// program or user failure.
        /// </summary>
        private string      m_stringNotAuthorizedReason = null;
        /// <summary>
        /// Changed only when a non-empty PreApproveSafeCopy element is parsed. It becomes true only
        /// for the exact text "-1", and any other non-empty text makes it false.
        /// </summary>
        private bool        m_boolPreApproveSafeCopy = false;
        /// <summary>
        /// Raw policy XML from the last FillRemovableMediaDevices call, exactly as the WMI proxy
        /// returned it. It is null when the proxy returned null.
        /// </summary>
        private string      m_stringSafeCopyXML = null;

        // The dictionary of known removable media that should be unique
        Dictionary<string, string> m_DictionaryRemovableMedia = new Dictionary<string, string>();
        /// <summary>
        /// Maps each removable media id that was added to the tree to its hardware id text. Logical
        /// drive ids carry a trailing backslash, such as "E:\", so they match DriveInfo.Name.
        /// FillLocalDrivesUsingDotNetAPI skips drives found here.
        /// </summary>
        public Dictionary<string, string> DictionaryRemovableMedia
        {
            get
            {
                return m_DictionaryRemovableMedia;
            }
            // This setter and the ones below discard the value. Only the class's own field
            // assignments change what these properties return.
            private set
            { }
        }

        // PreApproved SafeCopy
        public string stringInstallDateTime
        {
            get
            {
                return m_stringInstallDateTime;
            }
            private set
            { }
        }

        /// <summary>
        /// Exposes the Version text parsed from the policy XML.
        /// </summary>
        public string stringVersion
        {
            get
            {
                return m_stringVersion;
            }
            private set
            { }
        }

        /// <summary>
        /// The reason shown for a refused authorization. When both the program and the user checks
        /// fail, the user message wins because it is assigned last.
        /// </summary>
        public string stringNotAuthorizedReason
        {
            get
            {
                return m_stringNotAuthorizedReason;
            }
            private set
            { }
        }

        /// <summary>
        /// Pre-approval flag parsed from the policy. It is read-only to callers.
        /// </summary>
        public bool boolPreApproveSafeCopy
        {
            get
            {
                return m_boolPreApproveSafeCopy;
            }
            private set
            { }
        }

        /// <summary>
        /// Gives callers the raw XML that the current tree and the policy fields were built from.
        /// </summary>
        public string stringSafeCopyXML
        {
            get
            {
                return m_stringSafeCopyXML;
            }
            private set
            { }
        }

        /// <summary>
        /// Shares the form's image list with the icon manager, so that icon indexes stored on nodes
        /// point into the list the tree views display.
        /// </summary>
        public TreeNodePopulator(Form1 Form1_in)
        {
            this.m_Form1 = Form1_in;
            this.m_ImageListOfTreeView = m_Form1.imageList1;
            // The icon manager appends to m_ImageListOfTreeView, and that is the same object as
            // Form1.imageList1, so both see the same indexes.
            this.m_IconListManager = new IconListManager(this.m_ImageListOfTreeView, IconReader.IconSize.Large);

            // Location is the file path the assembly was loaded from. The AllowedPrograms check
            // only passes when the policy text contains this exact path, apart from case.
            this.m_stringSafeCopyFullProgramName = System.Reflection.Assembly.GetExecutingAssembly().Location.ToString();
        }

        #region Fill Device Drives methods
        /// <summary>
        /// Fill Device Drives using the Shell Method.
        /// </summary>
        /// <param name="TreeNode_in"></param>
        public void FillLocalDrives(TreeNode TreeNode_in)
        {
            // Only the shell-based fill is used here. The DriveInfo-based variant is not called
            // from this method.
            this.FillLocalDrivesUsingShell(TreeNode_in);
        }

        /// <summary>
        /// Fill Device Drives using the Shell Method.
        /// </summary>
        /// <param name="TreeNode_in"></param>
        private void FillLocalDrivesUsingShell(TreeNode TreeNode_in)
        {
            // The shell wrapper is created on first use and kept on the form, so later calls reuse
            // the same instance.
            if (this.m_Form1.m_secRMMShell == null)
            {
                this.m_Form1.m_secRMMShell = new secRMMShell(this.m_Form1);
            }

            // Returns a holder node whose children are the drive nodes. Each child is cleared,
            // moved under TreeNode_in and filled one level deep.
            TreeNode treeViewOfDrives = this.m_Form1.m_secRMMShell.GetDrivesFromShell();

            // Initialize treeView with all the root nodes only:
            foreach (TreeNode treeNode in treeViewOfDrives.Nodes)
            {
                // Drive icons are cached in imageList1 under the node's Name. A drive seen before
                // reuses its image instead of adding a duplicate, and a new icon is keyed with
                // that Name so the next lookup finds it.
                if (m_Form1.imageList1.Images.ContainsKey(treeNode.Name) == false)
                {
                    // Get icon of root node
                    Icon icon = ShellImageList.GetIcon(treeNode.ImageIndex, true);

                    // Add to imagelist
                    m_Form1.imageList1.Images.Add(icon);

                    // Name image index after root node path, so the lookup succeeds
                    m_Form1.imageList1.Images.SetKeyName(m_Form1.imageList1.Images.Count - 1, treeNode.Name);

                    // Index of icon in the image list will have changed to...
                    treeNode.ImageIndex = m_Form1.imageList1.Images.Count - 1;
                }
                else
                {
                    // Set the node image indicies.
                    treeNode.ImageIndex = m_Form1.imageList1.Images.IndexOfKey(treeNode.Name);
                }

                // Add blank sub that will be populated on first enter.
                treeNode.Nodes.Clear();
                // The node is added under the caller's node before it is filled, so its children
                // appear as soon as FillLocalDrivesChildren adds them.
                TreeNode_in.Nodes.Add(treeNode);

                // Drive nodes from the shell wrapper carry a ShellItem in Tag. Its Path is the
                // drive root used for greying out the drive and for listing its contents.
                ShellItem item = (ShellItem)treeNode.Tag;
                // Fills directories and files right away, so each drive is listed one level deep
                // at startup, with allowed-directory and extension filtering applied.
                this.FillLocalDrivesChildren(treeNode, item.Path);
            }
        }

        /// <summary>
        /// Fill Device Drives using .Net API.
        /// </summary>
        /// <param name="TreeNode_in"></param>
        private void FillLocalDrivesUsingDotNetAPI(TreeNode TreeNode_in)
        {
            // Add all the local logical drives
            DriveInfo[] arrayOfDrives = System.IO.DriveInfo.GetDrives();
            // Only ready drives that are neither network nor removable are added, and drives
            // already recorded as removable media are skipped, because FillRemovableMediaDevices
            // lists those.
            foreach (DriveInfo Drive in arrayOfDrives)
            {
                // Exclude the System Reserved partition
                if ((Drive.DriveType != DriveType.Network) &&
                    (Drive.DriveType != DriveType.Removable) &&
                    (Drive.IsReady) &&
                    (!this.m_DictionaryRemovableMedia.ContainsKey(Drive.Name)))
                {
                    TreeNode treeNode = new TreeNode(Drive.Name);
                    // A drive root is not a file, so GetIcon returns index 0 here.
                    treeNode.ImageIndex = this.GetIcon(Drive.Name, WPDState.NotWPD);
                    TreeNode_in.Nodes.Add(treeNode);
                    // Drive.Name, such as "C:\", is passed as the drive path, which GreyOutDrive
                    // uses for its permission check.
                    this.FillLocalDrivesChildren(treeNode, Drive.Name);
                }
            }
        }

        /// <summary>
        /// Fill Child nodes for a local drive.
        /// </summary>
        /// <param name="TreeNode_in">Drive TreeNode</param>
        /// <param name="stringDriveName_in">Disk Device name</param>
        private void FillLocalDrivesChildren(TreeNode TreeNode_in, string stringDriveName_in)
        {
            // Grey out the drive?
            if (this.GreyOutDrive(TreeNode_in, stringDriveName_in))
            {
                // A greyed drive is still filled with children below. Only its text colour
                // changes.
                TreeNode_in.ForeColor = SystemColors.GrayText;
            }

            // Child Directories
            this.FillChildDirectoryNodes(TreeNode_in, false, true, WPDState.NotWPD);

            // Child Files
            DirectoryInfo DirectoryInfo = new DirectoryInfo(this.GetDiskPathFromTreeNodePath(TreeNode_in));
            // The directory is rebuilt from the node itself, which uses the ShellItem path when
            // there is one, and its files are listed with the treeview1 filters on.
            this.FillChildFileNodes(TreeNode_in, DirectoryInfo, true, WPDState.NotWPD);
        }

        /// <summary>
        /// Returns true for shell items whose Type text is exactly "CD Drive" or "Disconnected
        /// Network Drive", and for drives that lie under no allowed directory prefix.
        /// </summary>
        private bool GreyOutDrive(TreeNode TreeNode_in, string stringDriveName_in)
        {
            bool boolGreyOut = false;

            // CD Drive or disconnected network Drive?
            if (TreeNode_in != null)
            {
                // A node without a ShellItem tag, such as one built from DriveInfo, skips the type
                // test and goes straight to the permission check.
                ShellDll.ShellItem shellItem = this.GetTreeNodeTagAsShellItem(TreeNode_in);
                if(shellItem != null) 
                {
                    // The Type strings are compared with ==, so case and wording must match
                    // exactly.
                    if (shellItem.Type == "CD Drive")
                    {
                        boolGreyOut = true;
                    }
                    else if (shellItem.Type == "Disconnected Network Drive")
                    {
                        boolGreyOut = true;
                    }
                }
            }

            // Can use view this drive
            if (!boolGreyOut)
            {
                // If DirectoryInfo construction fails, the exception is swallowed and the drive
                // keeps its earlier decision, which is false at this point.
                try
                {
                    DirectoryInfo DirectoryInfo = new DirectoryInfo(stringDriveName_in);
                    // CanUserCheckDirectory returns true when no allowed directories exist, so
                    // without a policy only CD and disconnected drives are greyed.
                    if (!this.CanUserCheckDirectory(DirectoryInfo))
                    {
                        boolGreyOut = true;
                    }
                }
                catch (Exception)
                { }
            }

            // False means the drive is drawn normally. Its contents are filled in either case.
            return boolGreyOut;
        }
        #endregion

        #region Add Network Share method
        /// <summary>
        /// Like C:\MyFolder\MyDir\MyFile.txt, the drive could be:
        /// 1) A drive letter like C:
        /// 2) A mount point to a directory like C:\MyFolder
        /// 3) A UNC path like \\somecomputer\somedirectory
        /// 
        /// Adjust the allowed directories to include also the forward DNS entries for a network share.
        /// </summary>
        /// <param name="stringNetworkShare_in"></param>
        private void AdjustAllowedDirectoriesForNetworkShare(string stringNetworkShare_in)
        {
            // Only UNC inputs such as \\server\share change the list. A drive-letter path parses
            // as a file URI whose IsUnc is false, so nothing is done for it.
            Uri uri = new Uri(stringNetworkShare_in);
            // Every name and address gathered below is used as an alternate host for allowed
            // entries that already name this host.
            if (uri.IsUnc)
            {
                // Use the ip addresses
                List<string> listOfNetworkDestinations = new List<string>();
                // Resolution failures are swallowed. The list then holds only what was resolved,
                // and may end up empty, in which case no entries are added.
                try
                {
                    // DnsSafeHost is the host part of the UNC path. Every address returned is
                    // added in its text form.
                    IPAddress[] arrayOfIPAddresses = Dns.GetHostAddresses(uri.DnsSafeHost);
                    foreach (IPAddress address in arrayOfIPAddresses)
                    {
                        listOfNetworkDestinations.Add(address.ToString());
                    }
                }
                catch (Exception)
                {
                }

                // Use the DNS hostname and machine name
                try
                {
                    // The canonical host name is added in full. Its label before the first dot is
                    // added as a short name when it is non-empty and not already listed.
                    System.Net.IPHostEntry ipHostEntry = Dns.GetHostEntry(uri.DnsSafeHost);
                    // Worked example: HostName "srv01.corp.local" has its first period at index 5,
                    // so Substring(0, 5) yields the short name "srv01".
                    int intPeriod = ipHostEntry.HostName.IndexOf('.');
                    listOfNetworkDestinations.Add(ipHostEntry.HostName);        // Long Host Name
                    if (intPeriod != -1)
                    {
                        string stringShortHostName = ipHostEntry.HostName.Substring(0, intPeriod);
                        if ((stringShortHostName.Length != 0) && (!listOfNetworkDestinations.Contains(stringShortHostName)))
                        {
                            listOfNetworkDestinations.Add(stringShortHostName);             // Short Host Name
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Find matches in allowed directories. Use these as a basis to construct new allowed directories.
                ArrayList arrayListOfMatches = new ArrayList();
                // Collects, without duplicates, the allowed entries that begin with two
                // backslashes followed by any gathered name or address, compared without regard to
                // case.
                foreach (string stringNetworkDestination in listOfNetworkDestinations)
                {
                    foreach (string stringAllowedDirectory in this.m_ArrayListOfAllowedDirectories)
                    {
                        if ((stringAllowedDirectory.IndexOf(@"\\" + stringNetworkDestination, StringComparison.CurrentCultureIgnoreCase) == 0) && (!arrayListOfMatches.Contains(stringAllowedDirectory)))
                        {
                            arrayListOfMatches.Add(stringAllowedDirectory);
                        }
                    }
                }

                // Build / add new allowed directories from these matches.
                foreach(string stringUNCAllowedDirectory in arrayListOfMatches)
                {
                    Uri uri2 = new Uri(stringUNCAllowedDirectory);
                    if (uri2.IsUnc)
                    {
                        foreach (string stringHost in listOfNetworkDestinations)
                        {
                            // AbsolutePath is the path part with forward slashes and percent
                            // escapes, such as /share/my%20dir. Slashes are turned back into
                            // backslashes, and UrlDecode then restores the escaped characters.
                            string stringDirectory = uri2.AbsolutePath;

                            int intIndex;
                            // A single Replace converts every slash, so this loop body runs at
                            // most once.
                            while ((intIndex = stringDirectory.IndexOf('/')) != -1)
                            {
                                stringDirectory = stringDirectory.Replace('/', '\\');
                            }

                            // Unescape escaped characters in string
                            string stringNewAllowedDirectory = HttpUtility.UrlDecode(@"\\" + stringHost + stringDirectory);
                            // Entries already present are not added again, so repeated calls for
                            // the same share do not grow the list.
                            if (!this.m_ArrayListOfAllowedDirectories.Contains(stringNewAllowedDirectory))
                            {
                                this.m_ArrayListOfAllowedDirectories.Add(stringNewAllowedDirectory);
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Adds a share node under TreeNode_in and fills it like a drive. When a directory policy
        /// exists, the allowed list is first widened with the share host's other names.
        /// </summary>
        public void AddNetworkShare(TreeNode TreeNode_in, string stringNetworkShare_in)
        {
            if (this.m_ArrayListOfAllowedDirectories != null)
            {
                this.AdjustAllowedDirectoriesForNetworkShare(stringNetworkShare_in);
            }

            TreeNode treeNode = new TreeNode(stringNetworkShare_in);
            // A share root is not a file, so it gets image index 0.
            treeNode.ImageIndex = this.GetIcon(stringNetworkShare_in, WPDState.NotWPD);
            // The node is attached before it is filled, so GetDiskPathFromTreeNodePath can walk up
            // from it to build the path.
            TreeNode_in.Nodes.Add(treeNode);

            // Child Directories
            this.FillChildDirectoryNodes(treeNode, false, true, WPDState.NotWPD);

            // Child Files
            DirectoryInfo DirectoryInfo = new DirectoryInfo(this.GetDiskPathFromTreeNodePath(treeNode));
            // Passing true applies both the allowed-directory and the file-extension filters to
            // the share's root files.
            this.FillChildFileNodes(treeNode, DirectoryInfo, true, WPDState.NotWPD);
        }
        #endregion

        #region Fill TreeView for Removable Media and Allowed Properties Devices methods
        /// <summary>
        /// Examine the device, nodes, and directories for which the user is allowed access.
        /// </summary>
        /// <param name="TreeNode_in">The TreeNode used to determine what part of the tree 
        /// to enumerate, or <c>Null</c> if the entire tree is to be enumerated</param>
        /// <returns>A <c>String</c> describing the result:
        /// If the user is not allowed to access any device, nodes, or directories,
        /// then the user is considered "Not Authorized".</returns>
        public string FillRemovableMediaDevices(TreeNode TreeNode_in)
        {
            // Counts the devices added and the devices refused by serial or internal id. The
            // result is "Not Authorized." when the program or user check fails, or when no device
            // was added but at least one was refused. An empty device list with passing checks
            // returns null.
            int intFoundCount = 0;
            int intProblemsCount = 0;
            string stringAuthorization = null;      // Means the user is authorized.

            // The reason is cleared first, so a stale reason from an earlier call is not reported
            // with a fresh success.
            this.m_stringNotAuthorizedReason = null;

            // When the proxy returns null, parsing is skipped entirely. The dictionary, lists and
            // flags then keep their values from the previous call, and the final check uses those
            // flags.
            this.m_stringSafeCopyXML = this.m_Form1.m_secRMMWMIProxy.GetRemovableMediaDevices();

            if (this.m_stringSafeCopyXML != null)
            {
                // Clear previous known removable media devices
                this.m_DictionaryRemovableMedia.Clear();

                // An empty string clears the device dictionary but leaves all other policy state
                // as it was.
                if (this.m_stringSafeCopyXML.Length != 0) 
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    // With no resolver, LoadXml does not fetch external DTDs or entities.
                    xmlDocument.XmlResolver = null;
                    try
                    {
                        // After a parse error the message is shown and the result is "Not
                        // Authorized.".
                        xmlDocument.LoadXml(this.m_stringSafeCopyXML);
                    }
                    catch (XmlException xmle)
                    {
                        // On a parse error the dictionary has already been cleared and nothing is
                        // added. The message is shown and kept as the reason, and no event log
                        // entry is written.
                        MessageBox.Show(xmle.Message);
                        this.m_stringNotAuthorizedReason = xmle.Message;
                        return "Not Authorized.";
                    }

                    // Every non-empty AllowedUsers element must name the current user. One element
                    // without the user makes the flag false. Empty elements set no limit.
                    this.m_boolUserIsInAllowedUsersList = true;     // Start with yes until we prove otherwise.
                    XmlNodeList nodeListAllowedUsers = xmlDocument.GetElementsByTagName("AllowedUsers");
                    for (int i = 0; i < nodeListAllowedUsers.Count; i++)
                    {
                        string stringAllowedUsers = nodeListAllowedUsers[i].InnerText.Trim();
                        if (stringAllowedUsers.Length != 0)
                        {
                            // Each separated entry is compared whole, apart from case.
                            bool boolFoundUser = false;
                            foreach (string stringAllowedUser in stringAllowedUsers.Split(new char[] { ';', ',', '|', '\r', '\n', '\t' }))
                            {
                                if (stringAllowedUser.Trim().Equals(WindowsIdentity.GetCurrent().Name, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    boolFoundUser = true;
                                    break;
                                }
                            }
                            if (!boolFoundUser)
                            {
                                this.m_boolUserIsInAllowedUsersList = false;
                                if (Form1.g_intDebugFlag != 0)
                                {
                                    MessageBox.Show("Allowed Users: " + stringAllowedUsers + "\n\n\nCurrent User: " + WindowsIdentity.GetCurrent().Name);
                                }
                            }
                        }
                    }

                    // The same node list variable is reused for each tag below. Here each
                    // non-empty element must contain the assembly path somewhere in its text.
                    this.m_boolSafeCopyIsInAllowedProgramsList = true;     // Start with yes until we prove otherwise.
                    nodeListAllowedUsers = xmlDocument.GetElementsByTagName("AllowedPrograms");
                    for (int i = 0; i < nodeListAllowedUsers.Count; i++)
                    {
                        string stringAllowedPrograms = nodeListAllowedUsers[i].InnerText.Trim();
                        if (stringAllowedPrograms.Length != 0)
                        {
                            // This is a substring test over the whole element text. It passes when
                            // the path appears anywhere in the list, whatever separators are used.
                            if (stringAllowedPrograms.IndexOf(this.m_stringSafeCopyFullProgramName, StringComparison.CurrentCultureIgnoreCase) == -1)
                            {
                                this.m_boolSafeCopyIsInAllowedProgramsList = false;
                                if (Form1.g_intDebugFlag != 0)
                                {
                                    MessageBox.Show("Allowed Programs: " + stringAllowedPrograms + "\n\n\nCurrent Program: " + this.m_stringSafeCopyFullProgramName);
                                }
                            }
                        }
                    }

                    // Only the last AllowedSerialNumbers element's trimmed text is kept. When that
                    // text is empty, no serial number limit is applied.
                    string stringAllowedSerialNumbers = "";
                    nodeListAllowedUsers = xmlDocument.GetElementsByTagName("AllowedSerialNumbers");
                    for (int i = 0; i < nodeListAllowedUsers.Count; i++)
                    {
                        stringAllowedSerialNumbers = nodeListAllowedUsers[i].InnerText.Trim();
                    }
                    // Same rule for AllowedInternalIds. When the last element's text is empty, the
                    // internal id check is skipped.
                    string stringAllowedInternalIds = "";
                    nodeListAllowedUsers = xmlDocument.GetElementsByTagName("AllowedInternalIds");
                    for (int i = 0; i < nodeListAllowedUsers.Count; i++)
                    {
                        stringAllowedInternalIds = nodeListAllowedUsers[i].InnerText.Trim();
                    }

                    // The old list is emptied in place. If no non-empty element follows, it stays
                    // empty, and every directory is then allowed again.
                    if (this.m_ArrayListOfAllowedDirectories != null)
                    {
                        this.m_ArrayListOfAllowedDirectories.Clear();
                    }
                    nodeListAllowedUsers = xmlDocument.GetElementsByTagName("AllowedDirectories");
                    for (int i = 0; i < nodeListAllowedUsers.Count; i++)
                    {
                        // Emptiness is tested on InnerXml while the list is built from InnerText,
                        // so an element with only markup inside passes this test and yields an
                        // empty list (every directory allowed).
                        string stringAllowedDirectories = nodeListAllowedUsers[i].InnerXml.Trim();
                        // InnerXml is tested for emptiness, but the entries come from InnerText in
                        // the next lines.
                        if (stringAllowedDirectories.Length != 0)
                        {
                            char[] chararrayAllowedDirectories = { ';' };
                            string[] ArrayOfAllowedDirectories = nodeListAllowedUsers[i].InnerText.Trim().Split(chararrayAllowedDirectories, StringSplitOptions.RemoveEmptyEntries);
                            // With several AllowedDirectories elements, only the last non-empty
                            // one takes effect. Empty entries (a trailing ';') are dropped. Entries
                            // are not trimmed after splitting on ';', so surrounding spaces become
                            // part of the path.
                            this.m_ArrayListOfAllowedDirectories = new ArrayList(ArrayOfAllowedDirectories);
                        }
                    }

                    // Extensions are reset the same way. Without a non-empty element the list
                    // stays empty and every extension passes.
                    if (this.m_ArrayListOfAllowedFileExtensions != null)
                    {
                        this.m_ArrayListOfAllowedFileExtensions.Clear();
                    }
                    nodeListAllowedUsers = xmlDocument.GetElementsByTagName("AllowedFileExtensions");
                    for (int i = 0; i < nodeListAllowedUsers.Count; i++)
                    {
                        string stringAllowedFileExtensions = nodeListAllowedUsers[i].InnerText.Trim();
                        if (stringAllowedFileExtensions.Length != 0)
                        {
                            char[] chararrayAllowedFileExtensions = { ';' };
                            // Split on ';' with no option set and no per-entry trimming, so
                            // entries keep any surrounding spaces. Only the last non-empty element
                            // takes effect.
                            string[] ArrayOfFileExtensions = nodeListAllowedUsers[i].InnerText.Trim().Split(chararrayAllowedFileExtensions);
                            this.m_ArrayListOfAllowedFileExtensions = new ArrayList(ArrayOfFileExtensions);
                        }
                    }

                    // PreApproved SafeCopy version 9.2.3/54 - INSTALLDATETIME, VERSION, PREAPPROVESAFECOPY
                    XmlNodeList nodeListInstallDateTime = xmlDocument.GetElementsByTagName("InstallDateTime");
                    // InstallDateTime and Version each keep the trimmed text of their last
                    // element. When the element is absent, the earlier value stays.
                    for (int i = 0; i < nodeListInstallDateTime.Count; i++)
                    {
                        this.m_stringInstallDateTime = nodeListInstallDateTime[i].InnerText.Trim();
                    }

                    XmlNodeList nodeListVersion = xmlDocument.GetElementsByTagName("Version");
                    for (int i = 0; i < nodeListVersion.Count; i++)
                    {
                        this.m_stringVersion = nodeListVersion[i].InnerText.Trim();
                    }

                    XmlNodeList nodeListPreApproveSafeCopy = xmlDocument.GetElementsByTagName("PreApproveSafeCopy");
                    for (int i = 0; i < nodeListPreApproveSafeCopy.Count; i++)
                    {
                        string stringPreApproveSafeCopy = nodeListPreApproveSafeCopy[i].InnerText.Trim();
                        if (stringPreApproveSafeCopy.Length != 0)
                        {
                            // Only "-1" counts as true, so values such as "1" or "true" make the
                            // flag false.
                            this.m_boolPreApproveSafeCopy = ((stringPreApproveSafeCopy == "-1") ? true : false);
                        }
                    }

                    // Each Devices element holds ';'-separated device ids. All Devices elements
                    // are processed, each after the previous one.
                    XmlNodeList nodeListDevices = xmlDocument.GetElementsByTagName("Devices");
                    for (int i = 0; i < nodeListDevices.Count; i++)
                    {
                        // InnerXml keeps XML escaping, so "&amp;" is turned back into "&". The
                        // loop repeats until none remain, so "&amp;amp;" becomes "&amp;" and then
                        // "&". Other entities stay escaped.
                        string stringDevices = nodeListDevices[i].InnerXml.Trim();

                        // Unescape &amp; to & as well
                        while (stringDevices.IndexOf("&amp;") != -1) 
                        {
                            stringDevices = stringDevices.Replace("&amp;","&");
                        }

                        char[] chararray1 = { ';' };
                        string[] stringarray1 = stringDevices.Split(chararray1);
                        foreach (string stringRemovableMediaDevice in stringarray1)
                        {
                            // Empty pieces from leading, trailing or doubled ';' are skipped.
                            if (stringRemovableMediaDevice.Length != 0)
                            {
                                bool boolSerialNumberIsInAllowedList = true;
                                bool boolInternalIdIsInAllowedList = true;
                                string stringDiskSerialNumber3 = null;
                                string stringVolumeSerialNumber = null;
                                string stringLogicalDiskVolumeName = null;
                                string stringManufacturer = null;
                                string stringDescription = null;
                                string stringVidPid = null;
                                string stringWPDParent = null;
                                string stringWPDParentSerialNumber = null;
                                string stringWPDObjectId = null;
                                bool boolIsWPD = false;

                                // Returns the hardware id text and fills the outputs. boolIsWPD
                                // ends true only when no Win32_LogicalDisk matched the id and a
                                // WPD record did match.
                                string stringHardwareId = this.GetDeviceInfo(stringRemovableMediaDevice, out stringDiskSerialNumber3, out stringVolumeSerialNumber, out stringLogicalDiskVolumeName, out stringManufacturer, out stringDescription, out stringVidPid, out stringWPDParent, out stringWPDParentSerialNumber, out stringWPDObjectId, out boolIsWPD);

                                // Skip the unlocker volumes of IronKey and Kingston devices.
                                if (!String.IsNullOrEmpty(stringLogicalDiskVolumeName) && (stringLogicalDiskVolumeName == "IronKey Unlocker" || stringLogicalDiskVolumeName == "KDMElite"))
                                {
                                    // These volumes are skipped before any check, so they count
                                    // neither as found nor as a problem.
                                    continue;
                                }

                                // Check serial number limit, if needed.
                                if (stringAllowedSerialNumbers.Length != 0)
                                {
                                    // The disk serial taken from the PNP id is preferred, and the
                                    // volume serial is the fallback. When neither is known, the
                                    // device passes this check.
                                    string stringDeviceSerialNumber = null;

                                    // Choose DiskSerialNumber if it exists
                                    if (!String.IsNullOrEmpty(stringDiskSerialNumber3))
                                    {
                                        stringDeviceSerialNumber = stringDiskSerialNumber3;
                                    }
                                    // Choose VolumeSerialNumber if DiskSerialNumber is not available.
                                    else if(!String.IsNullOrEmpty(stringVolumeSerialNumber))
                                    {
                                        stringDeviceSerialNumber = stringVolumeSerialNumber;
                                    }

                                    if (stringDeviceSerialNumber != null)
                                    {
                                        char[] cArraySNs = { ';' };
                                        // Entries are compared whole and untrimmed, apart from
                                        // case. For example, "ABC;DEF" matches DEF, but "ABC; DEF"
                                        // does not, because of the leading space.
                                        string[] arrayOfSerialNumbers = stringAllowedSerialNumbers.Split(cArraySNs);
                                        bool boolFoundSerialNumber = false;
                                        foreach (string stringApprovedSN in arrayOfSerialNumbers)
                                        {
                                            if (stringApprovedSN.Equals(stringDeviceSerialNumber, StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                boolFoundSerialNumber = true;
                                                break;
                                            }
                                        }
                                        if (!boolFoundSerialNumber)
                                        {
                                            boolSerialNumberIsInAllowedList = false;
                                            // A refused device is counted and not added. The
                                            // reason names the last refused device.
                                            intProblemsCount++;
                                            this.m_stringNotAuthorizedReason = "Device " + stringRemovableMediaDevice + " is not in AllowedSerialNumbers";
                                            if (Form1.g_intDebugFlag != 0)
                                            {
                                                MessageBox.Show("Allowed SerialNumbers: " + stringAllowedSerialNumbers + "\n\n\nCurrent device SerialNumber: " + stringVolumeSerialNumber);
                                            }
                                        }
                                    }
                                }

                                // Check internal ID limit, if needed.
                                if (stringAllowedInternalIds.Length != 0)
                                {
                                    // A device with no VID/PID or VEN/PROD text passes the
                                    // internal id check.
                                    if (stringVidPid != null)
                                    {
                                        char[] cArrayInternalIds = { ';' };
                                        string[] arrayOfInternalIds = stringAllowedInternalIds.Split(cArrayInternalIds);
                                        bool boolFoundInternalId = false;
                                        for (int j = 0; j < arrayOfInternalIds.Length; j++)
                                        {
                                            // A containment test: the device's PNP id only has to
                                            // contain the entry. An empty entry, for example from
                                            // a trailing ';', is skipped.
                                            string stringApprovedInternalIds = arrayOfInternalIds[j].Replace(m_stringEnforceWhenPluggedIn, "");
                                            // Example: the entry
                                            // "VID_1234&PID_5678[EnforceWhenPluggedIn]" becomes
                                            // "VID_1234&PID_5678", which is found inside a PNP id
                                            // containing "VID_1234&PID_5678", so the device is
                                            // accepted.
                                            if ((stringApprovedInternalIds.Length != 0) && (stringVidPid.IndexOf(stringApprovedInternalIds, StringComparison.CurrentCultureIgnoreCase) != -1))
                                            {
                                                boolFoundInternalId = true;
                                                break;
                                            }
                                        }
                                        if (!boolFoundInternalId)
                                        {
                                            boolInternalIdIsInAllowedList = false;
                                            intProblemsCount++;
                                            this.m_stringNotAuthorizedReason = "Device " + stringRemovableMediaDevice + " is not in AllowedInternalIds";
                                            if (Form1.g_intDebugFlag != 0)
                                            {
                                                MessageBox.Show("Allowed InternalIds: " + stringAllowedInternalIds + "\n\n\nCurrent device InternalId: " + stringVidPid);
                                            }
                                        }
                                    }
                                }

                                // Add device to tree ...
                                if (this.m_boolUserIsInAllowedUsersList && this.m_boolSafeCopyIsInAllowedProgramsList)
                                {
                                    // Devices are added only when the user and program checks
                                    // passed as well. Otherwise the per-device checks still run
                                    // and count problems, but nothing is added.
                                    if (boolSerialNumberIsInAllowedList && boolInternalIdIsInAllowedList) 
                                    {
                                        // The id is the dictionary key and the tag's first value.
                                        // A logical drive such as "E:" becomes "E:\" below.
                                        string stringRemoveableMediaDrive_Id = stringRemovableMediaDevice;
                                        TreeNode treeNodeParent = null;
                                        if (!boolIsWPD)
                                        {
                                            stringRemoveableMediaDrive_Id += @"\";
                                            treeNodeParent = TreeNode_in;
                                        }
                                        else
                                        {
                                            // A WPD storage object goes under a device node that
                                            // is found or created by its friendly name. Without a
                                            // parent name it sits directly under TreeNode_in.
                                            treeNodeParent = this.ProcessWPDStorageObject(stringRemoveableMediaDrive_Id, stringManufacturer, stringWPDParent, TreeNode_in);
                                            if(treeNodeParent == null)
                                            {
                                                treeNodeParent = TreeNode_in;
                                            }
                                        }

                                        // Remove "WPD:\\" and stuff after drive letter and slash ...
                                        string stringWPDParentSerialNumberKey = null;
                                        string stringWPDParentSerialNumberNodeText = null;
                                        // The node text is the part before the first backslash:
                                        // "E:\" gives "E:". An id that starts with "\\" keeps
                                        // everything up to the next "\\" after index 2, and an id
                                        // without a backslash is used whole.
                                        int intSlashIndex = stringRemoveableMediaDrive_Id.IndexOf(@"\");
                                        if (intSlashIndex != -1)
                                        {
                                            if (intSlashIndex == 0)
                                            {
                                                int iPos = stringRemoveableMediaDrive_Id.IndexOf(@"\\");
                                                if (iPos == 0)
                                                {
                                                    int iPos2 = stringRemoveableMediaDrive_Id.IndexOf(@"\\", 2);
                                                    // Example: "\\X\\Y" finds "\\" again at index 3, so
                                                    // the node text is "\\X".
                                                    if (iPos2 > iPos)
                                                    {
                                                        stringWPDParentSerialNumberNodeText = stringRemoveableMediaDrive_Id.Substring(0, iPos2);
                                                    }
                                                }

                                            }
                                            else
                                            {
                                                stringWPDParentSerialNumberNodeText = stringRemoveableMediaDrive_Id.Substring(0, intSlashIndex);
                                            }

                                            // For a logical drive, the bare drive text such as
                                            // "E:" becomes the device key that icons and disk
                                            // paths use.
                                            if (!boolIsWPD)
                                            {
                                                // Lookup disk serial number key
                                                stringWPDParentSerialNumberKey = stringWPDParentSerialNumberNodeText;

                                                // Add manufacturer or volume name to node text
                                                if (!String.IsNullOrEmpty(stringManufacturer))
                                                {
                                                    // Example: "E:" with the PNP entity name "USB Flash
                                                    // Disk" becomes "E: (USB Flash Disk)". The volume
                                                    // name is used only when there is no entity name.
                                                    stringWPDParentSerialNumberNodeText += " (";
                                                    stringWPDParentSerialNumberNodeText += stringManufacturer;
                                                    stringWPDParentSerialNumberNodeText += ")";
                                                }
                                                else if (!String.IsNullOrEmpty(stringLogicalDiskVolumeName))
                                                {
                                                    stringWPDParentSerialNumberNodeText += " (";
                                                    stringWPDParentSerialNumberNodeText += stringLogicalDiskVolumeName;
                                                    stringWPDParentSerialNumberNodeText += ")";
                                                }
                                            }
                                        }
                                        else
                                        {
                                            stringWPDParentSerialNumberNodeText = stringRemoveableMediaDrive_Id;
                                        }

                                        TreeNode treeNodeRemovableMediaDevice = new TreeNode(stringWPDParentSerialNumberNodeText);
                                        if (!boolIsWPD)
                                        {
                                            // The tooltip shows the volume serial. For a WPD
                                            // device it holds the storage serial, or the device
                                            // serial when no storage serial is known.
                                            treeNodeRemovableMediaDevice.ToolTipText = stringVolumeSerialNumber;
                                        }
                                        else
                                        {
                                            // The parent device's tooltip is set again for each
                                            // storage object added under it, using the
                                            // device-level serial.
                                            treeNodeParent.ToolTipText = stringWPDParentSerialNumber;
                                            treeNodeRemovableMediaDevice.ToolTipText = stringVolumeSerialNumber;
                                        }

                                        // The tag carries what later calls need: FillWPDObject and
                                        // GetDiskPathFromTreeNodePath read its device id, storage
                                        // object name and flags.
                                        structTreeNodeTag m_structTreeNodeTag = new structTreeNodeTag(stringRemoveableMediaDrive_Id, stringHardwareId, boolIsWPD);

                                        if (boolIsWPD)
                                        {
                                            // Inherit device ID from TreeNodeParent if available
                                            // (It is available if this is a catstrophic recovery condition ...)
                                            structTreeNodeTag structTreeNodeTagParent = (structTreeNodeTag)treeNodeParent.Tag;
                                            // A null Tag casts to null here, so a parent without a
                                            // tag falls through to the text fallback below.
                                            if (structTreeNodeTagParent != null)
                                            {
                                                if (structTreeNodeTagParent.m_stringDeviceId != null)
                                                {
                                                    m_structTreeNodeTag.m_stringDeviceId = structTreeNodeTagParent.m_stringDeviceId;
                                                }
                                            }
                                            // This is how wpd storage objects should handle it:
                                            if (m_structTreeNodeTag.m_stringDeviceId == null)
                                            {
                                                // When no device id came from the parent's tag, the
                                                // parent's text, which is the device friendly name,
                                                // is used as the device id.
                                                m_structTreeNodeTag.m_stringDeviceId = treeNodeParent.Text;
                                            }

                                            // The storage object name is this node's own text,
                                            // such as "E:". GetWPDPropertyFromTreeNode later uses
                                            // node texts from this level down to build enumeration
                                            // paths.
                                            m_structTreeNodeTag.m_stringWPDStorageObject = treeNodeRemovableMediaDevice.Text;
                                            m_structTreeNodeTag.m_stringWPDObjectId = stringWPDObjectId;
                                            m_structTreeNodeTag.m_boolIsFolder = true;
                                            // The manufacturer is copied from the parent device
                                            // tag, so child nodes made by FillWPDObject can read
                                            // it from their direct parent.
                                            m_structTreeNodeTag.m_stringManufacturer = ((structTreeNodeTag)treeNodeParent.Tag).m_stringManufacturer;
                                        }
                                        else
                                        {
                                            // Marked as a device, so GetDiskPathFromTreeNodePath
                                            // uses the key "E:" instead of the decorated node
                                            // text.
                                            m_structTreeNodeTag.m_boolIsDevice = true;
                                            m_structTreeNodeTag.m_stringDeviceId = stringWPDParentSerialNumberKey;
                                            // The logical disk of a CD/DVD/Blu-ray drive is a "CD-ROM Disc".
                                            m_structTreeNodeTag.m_boolIsCdDvd = (stringDescription == "CD-ROM Disc");
                                        }

                                        // Both logical drives and WPD storage objects are flagged
                                        // as disks.
                                        m_structTreeNodeTag.m_boolIsDisk = true;
                                        treeNodeRemovableMediaDevice.Tag = m_structTreeNodeTag;
                                        treeNodeRemovableMediaDevice.ImageIndex = 0;

                                        // Put the correct image on tree node
                                        if (!boolIsWPD)
                                        {
                                            // The removable disk icon is keyed by the device id,
                                            // such as "E:".
                                            treeNodeRemovableMediaDevice.ImageIndex = this.GetNonWPDRootIcon(m_structTreeNodeTag.m_stringDeviceId);
                                        }
                                        else
                                        {
                                            treeNodeRemovableMediaDevice.ImageIndex = this.GetWPDStorageObjectIcon();
                                        }

                                        // The node is attached before it is filled, because path
                                        // building walks up through its parents.
                                        treeNodeParent.Nodes.Add(treeNodeRemovableMediaDevice);

                                        // Keep track of removable media devices
                                        this.m_DictionaryRemovableMedia.Add(stringRemoveableMediaDrive_Id, stringHardwareId);

                                        // Passing false for the treeview1 flag means removable
                                        // media are listed without allowed-directory or extension
                                        // filtering.
                                        this.FillChildDirectoryNodes(treeNodeRemovableMediaDevice, false, false, boolIsWPD ? WPDState.IsWPD : WPDState.NotWPD);

                                        // Fill file nodes
                                        if (!boolIsWPD)
                                        {
                                            DirectoryInfo DirectoryInfo = new DirectoryInfo(this.GetDiskPathFromTreeNodePath(treeNodeRemovableMediaDevice));
                                            this.FillChildFileNodes(treeNodeRemovableMediaDevice, DirectoryInfo, false, WPDState.NotWPD);
                                        }
                                        else
                                        {
                                            // WPD storage has no DirectoryInfo. Its files are
                                            // listed through the device path in FillWPDObject.
                                            this.FillChildFileNodes(treeNodeRemovableMediaDevice, null, false, WPDState.IsWPD);
                                        }
                                        // Only devices actually added are counted. A zero count
                                        // with problems leads to "Not Authorized."
                                        intFoundCount++;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Check for no authorized devices condition ...
            if ((!this.m_boolSafeCopyIsInAllowedProgramsList) || (!this.m_boolUserIsInAllowedUsersList) || ((intFoundCount == 0) && (intProblemsCount != 0)))
            {
                // A failure here also writes an event log entry with the result text and the
                // reason.
                stringAuthorization = "Not Authorized.";
                if (!this.m_boolSafeCopyIsInAllowedProgramsList)
                {
                    this.m_stringNotAuthorizedReason = "SafeCopy is not in AllowedPrograms";
                }
                if (!this.m_boolUserIsInAllowedUsersList)
                {
                    // This assignment comes last, so when both checks fail the user message is the
                    // one kept.
                    this.m_stringNotAuthorizedReason = "User is not in AllowedUsers";
                }

                // Log "Safe Copy Blocked" event log entry
                this.m_Form1.m_secRMMWMIProxy.WriteToSecRMMEventLog(secRMMWMIProxy.SafeCopyMessageIds.SafeCopyAuthorizationFailed, stringAuthorization + "  " + this.m_stringNotAuthorizedReason);
            }

            // Null means authorized. Any non-null value is the refusal text.
            return (stringAuthorization);
        }
        #endregion Populate TreeView

        /// <summary>
        /// Looks only at direct children, compares Text exactly with case, and returns the first
        /// match or null.
        /// </summary>
        public TreeNode FindNode(TreeNode TreeNodeParent_in, string stringFindText_in)
        {
            TreeNode treeNodeFound = null;

            foreach(TreeNode treeNodeChild in TreeNodeParent_in.Nodes)
            {
                if(treeNodeChild.Text == stringFindText_in)
                {
                    treeNodeFound = treeNodeChild;
                    break;
                }
            }

            return treeNodeFound;
        }

        // If the parent WPD storage object does not already exist, then create it.
        private TreeNode ProcessWPDStorageObject(string stringRemoveableMediaDrive_in, string stringManufacturer_in, string stringWPDParent_in, TreeNode TreeNode_in)
        {
            // Returns null when the parent name is empty or TreeNode_in is null. The caller then
            // places the storage object directly under TreeNode_in.
            TreeNode treeNodeParent = null;

            if ((!String.IsNullOrEmpty(stringWPDParent_in)) && (TreeNode_in != null))
            {
                // An existing device node with the same friendly name is reused, so several
                // storage objects of one device share a parent.
                treeNodeParent = this.FindNode(TreeNode_in, stringWPDParent_in);
 
                // In case a WPD device is disconnected and connected
                // again, then check that the disk are the same ...
                if (treeNodeParent != null)
                {
                    if (treeNodeParent.Tag != null)
                    {
                        string stringDiskIdHolder = ((structTreeNodeTag)treeNodeParent.Tag).m_stringDiskId;
                        if (!String.IsNullOrEmpty(stringDiskIdHolder))
                        {
                            // When the existing node records a disk id and this storage id does
                            // not end with it, a separate device node with the same text is
                            // created.
                            if(!stringRemoveableMediaDrive_in.EndsWith(stringDiskIdHolder, StringComparison.CurrentCultureIgnoreCase))
                            {
                                treeNodeParent = null;
                            }
                        }
                    }
                }

                if (treeNodeParent == null)
                {
                    treeNodeParent = new TreeNode(stringWPDParent_in);

                    // Remove "WPD:\\" and stuff after drive letter and slash ...
                    string stringKey = null;
                    // The key is the id from its first backslash onward, or the whole id when
                    // there is none. For example, "E:\abc" gives "\abc".
                    int intSlashIndex = stringRemoveableMediaDrive_in.IndexOf(@"\");
 
                    if (intSlashIndex == -1)
                    {
                        intSlashIndex = 0;
                    }
                    stringKey = stringRemoveableMediaDrive_in.Substring(intSlashIndex);

                    // The last argument true marks the tag as WPD. The key also becomes the device
                    // id, and the storage objects below later inherit it.
                    structTreeNodeTag m_structTreeNodeTag = new structTreeNodeTag(stringKey, stringWPDParent_in, true); // true is isWPD
                    m_structTreeNodeTag.m_boolIsDevice = true;
                    m_structTreeNodeTag.m_stringManufacturer = stringManufacturer_in;
                    m_structTreeNodeTag.m_stringToolTip = "";
                    m_structTreeNodeTag.m_stringDeviceId = stringKey;
                    // The tag is set before the icon lookup and before the node is added, so any
                    // reader of the new node sees its device data.
                    treeNodeParent.Tag = m_structTreeNodeTag;

                    // Put the correct image on tree node
                    treeNodeParent.ImageIndex = this.GetWPDRootIcon(stringWPDParent_in, stringManufacturer_in, stringKey);

                    // Add tree node to parent
                    TreeNode_in.Nodes.Add(treeNodeParent);
                }
            }

            // May return a node that was just created and attached, or an existing one.
            return treeNodeParent;
        }

        /// <summary>
        /// Merges facts from Win32_LogicalDisk and, when no logical disk matched, from the WPD WMI
        /// records. The outputs the WPD step does not set keep their logical disk values, which are
        /// null in that case.
        /// </summary>
        private String GetDeviceInfo(string stringRemovableMediaDevice_in, out string stringDiskSerialNumber3_out, out string stringVolumeSerialNumber_out, out string stringLogicalDiskVolumeName_out, out string stringManufacturer_out, out string stringDescription_out, out string stringVidPid_out, out string stringWPDParent_out, out string stringWPDParentSerialNumber_out, out string stringWPDObjectId_out, out bool boolIsWPD_out)
        {
            string stringHardwareId = "";
            stringDescription_out = null;
            stringWPDObjectId_out = null;
            stringWPDParentSerialNumber_out = null; // Only WPD devices specify this
            stringVidPid_out = null;

            // The GetDeviceInfoLogicalDisk() method sets the isWPD flag
            // when no logical disk matches the device.
            stringHardwareId = GetDeviceInfoLogicalDisk(stringRemovableMediaDevice_in, out stringDiskSerialNumber3_out, out stringVolumeSerialNumber_out, out stringLogicalDiskVolumeName_out, out stringManufacturer_out, out stringDescription_out, out stringVidPid_out, out stringWPDParent_out, out boolIsWPD_out);

            // If Volume Serial Number is not found using standard drives, then
            // use the WPD object models.  This is for devices under the identifier
            // \\\\?\\WPD drive letters.
            if (boolIsWPD_out)
            {
                // The WPD step replaces the hardware id, volume serial, manufacturer and parent
                // outputs, and it decides the final WPD flag.
                stringHardwareId = GetDeviceInfoWPD(stringRemovableMediaDevice_in, out stringVolumeSerialNumber_out, out stringManufacturer_out, out stringWPDParent_out, out stringWPDParentSerialNumber_out, out stringWPDObjectId_out, out boolIsWPD_out);
            }

            if (stringVidPid_out == null)
            {
                // && binds tighter than ||, so the test is (VID and PID) or (VEN and PROD), all
                // without regard to case.
                if ((stringRemovableMediaDevice_in.IndexOf("VID", StringComparison.CurrentCultureIgnoreCase) != -1) && (stringRemovableMediaDevice_in.IndexOf("PID", StringComparison.CurrentCultureIgnoreCase) != -1) ||
                    (stringRemovableMediaDevice_in.IndexOf("VEN", StringComparison.CurrentCultureIgnoreCase) != -1) && (stringRemovableMediaDevice_in.IndexOf("PROD", StringComparison.CurrentCultureIgnoreCase) != -1))
                {
                    // When no PNP id supplied a VID/PID, the device id itself is used if it
                    // carries that text, so WPD devices can still be matched against
                    // AllowedInternalIds.
                    stringVidPid_out = stringRemovableMediaDevice_in;
                }
            }

            return stringHardwareId;
        }

        private String GetDeviceInfoLogicalDisk(string stringRemovableMediaDevice_in, out string stringDiskSerialNumber3_out, out string stringVolumeSerialNumber_out, out string stringLogicalDiskVolumeName_out, out string stringManufacturer_out, out string stringDescription_out, out string stringVidPid_out, out string stringWPDParent_out, out bool boolIsWPD_out)
        {
            string stringHardwareId = "";
            // Starts true, meaning nothing was found. Any Win32_LogicalDisk row sets it false, and
            // it is returned as the WPD flag.
            bool boolGotSomeInfo = true;

            string stringDescription = null;
            string stringVolumeSerialNumber = null;

            stringDiskSerialNumber3_out = null;
            stringVolumeSerialNumber_out = null;
            stringLogicalDiskVolumeName_out = null;
            stringManufacturer_out = null;
            stringDescription_out = null;
            stringWPDParent_out = null;
            stringVidPid_out = null;

            // Only two-character ids such as "E:" are looked up as logical disks. Every other id
            // is passed on as a WPD candidate.
            if (stringRemovableMediaDevice_in.Length == 2)
            {
                ManagementObjectSearcher m_ManagementObjectSearcher = null;

                try
                {
                    // The id is escaped before it is placed inside the quoted WQL literal.
                    m_ManagementObjectSearcher = new ManagementObjectSearcher("select * from Win32_LogicalDisk WHERE DeviceID = '" + this.EscapeWqlString(stringRemovableMediaDevice_in) + "'");
                }
                catch (Exception)
                {
                }

                if(m_ManagementObjectSearcher != null)
                {
                    foreach (ManagementObject m_ManagementObject in m_ManagementObjectSearcher.Get())
                    {
                        // Found a Win32_LogicalDisk, so it is definitely not WPD ...
                        boolGotSomeInfo = false;

                        object objectDescription = m_ManagementObject["Description"];
                        // Also for a disk without a volume serial number, such as a blank CD.
                        stringDescription_out = objectDescription as string;
                        object objectVolumeSerialNumber = m_ManagementObject["VolumeSerialNumber"];
                        // A disk with no VolumeSerialNumber, such as a drive with no media, gets a
                        // fixed marker as its hardware id and skips the PNP lookup, so its disk
                        // serial, entity name and VID/PID stay null.
                        if (objectVolumeSerialNumber != null)
                        {
                            if (objectDescription != null)
                            {
                                stringDescription = objectDescription.ToString();
                                // Example: description "Removable Disk" and serial "1A2B3C4D" give
                                // the hardware id "Removable Disk\r\n1A2B3C4D".
                                stringHardwareId += stringDescription + "\r\n";
                            }

                            stringVolumeSerialNumber = objectVolumeSerialNumber.ToString();
                            stringVolumeSerialNumber_out = stringVolumeSerialNumber;
                            stringHardwareId += stringVolumeSerialNumber;

                            // Look up disk serial number
                            this.GetDeviceInfoLogicalDiskPNPEntityName(stringRemovableMediaDevice_in, out stringDiskSerialNumber3_out, out stringManufacturer_out, out stringLogicalDiskVolumeName_out, out stringVidPid_out);
                        }
                        else
                        {
                            // Such a drive still counts as a logical disk, so it is not treated as
                            // WPD.
                            stringHardwareId += "*SECURITY DEVICE*";
                        }
                        m_ManagementObject.Dispose();														// Release the managementObject
                    }
                    m_ManagementObjectSearcher.Dispose();
                }
            }

            // True here sends the caller into the WPD lookup.
            boolIsWPD_out = boolGotSomeInfo;

            return stringHardwareId;
        }

        // Escape a value placed inside a quoted WQL string.
        private string EscapeWqlString(string stringValue_in)
        {
            // Null is returned unchanged.
            if (stringValue_in == null)
            {
                return stringValue_in;
            }

            // Backslashes are doubled before quotes are escaped, so the backslash added before a
            // quote is not doubled again. For example, "O'Neil" becomes "O\'Neil", and "E:" is
            // unchanged.
            return stringValue_in.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        // Also look up the disk serial number if possible
        private void GetDeviceInfoLogicalDiskPNPEntityName(string stringRemovableMediaDevice_in, out string stringDiskSerialNumber3_out, out string stringWin32_PNPEntityName_out, out string stringWin32_LogicalDiskVolumeName_out, out string stringVidPid_out)
        {
            // Walks from Win32_LogicalDisk to Win32_DiskPartition, Win32_DiskDrive and
            // Win32_PnpEntity through WMI associators. With several partitions or drives, the last
            // one visited sets each output.
            stringDiskSerialNumber3_out = null;
            stringWin32_PNPEntityName_out = null;
            stringWin32_LogicalDiskVolumeName_out = null;
            stringVidPid_out = null;

            // These association queries run without a try, so a WMI error propagates through
            // GetDeviceInfo to FillRemovableMediaDevices.
            ManagementObjectSearcher m_ManagementObjectSearcher1 = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + this.EscapeWqlString(stringRemovableMediaDevice_in) + "'} WHERE ResultClass = Win32_DiskPartition");
            ManagementObjectCollection objectCollection = m_ManagementObjectSearcher1.Get();
            foreach (ManagementObject m_ManagementObject1 in objectCollection)
            {
                // For disk serial number ...
                ManagementObjectSearcher m_ManagementObjectSearcher2 = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + m_ManagementObject1["DeviceID"] + "'} WHERE ResultClass = Win32_DiskDrive");
                ManagementObjectCollection objectCollection2 = m_ManagementObjectSearcher2.Get();
                foreach (ManagementObject m_ManagementObject2 in objectCollection2)
                {
                    // The drive's PNPDeviceID supplies both the VID/PID text for
                    // AllowedInternalIds and the disk serial.
                    string m_PnPDeviceID = m_ManagementObject2["PNPDeviceID"].ToString();
                    if (!String.IsNullOrEmpty(m_PnPDeviceID))
                    {
                        // Same VID/PID or VEN/PROD test as in GetDeviceInfo. A PNP id carrying
                        // either pair is kept whole.
                        if ((m_PnPDeviceID.IndexOf("VID", StringComparison.CurrentCultureIgnoreCase) != -1) && (m_PnPDeviceID.IndexOf("PID", StringComparison.CurrentCultureIgnoreCase) != -1) ||
                            (m_PnPDeviceID.IndexOf("VEN", StringComparison.CurrentCultureIgnoreCase) != -1) && (m_PnPDeviceID.IndexOf("PROD", StringComparison.CurrentCultureIgnoreCase) != -1))
                        {
                            stringVidPid_out = m_PnPDeviceID;
                        }

                        // The disk serial is taken from the PNP id, and the serial number check in
                        // FillRemovableMediaDevices prefers it over the volume serial.
                        stringDiskSerialNumber3_out = this.ParsePNPDeviceID(m_PnPDeviceID);
                    }

                    // For manufacturer ...
                    ManagementObjectSearcher m_ManagementObjectSearcher3 = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + m_ManagementObject2["DeviceID"] + "'} WHERE ResultClass = Win32_PnpEntity");
                    ManagementObjectCollection objectCollection3 = m_ManagementObjectSearcher3.Get();
                    foreach (ManagementObject m_ManagementObject3 in objectCollection3)
                    {
                        // The entity's Name is what callers show as the manufacturer in the node
                        // text.
                        stringWin32_PNPEntityName_out = m_ManagementObject3["Name"].ToString();
                        m_ManagementObject3.Dispose();													// Release m_ManagementObject3
                    }
                    objectCollection3.Dispose();														// Release objectCollection3

                    m_ManagementObjectSearcher3.Dispose();                                              // Release m_ManagementObjectSearcher3

                    m_ManagementObject2.Dispose();													    // Release m_ManagementObject2
                }
                objectCollection2.Dispose();														    // Release objectCollection2

                m_ManagementObjectSearcher2.Dispose();                                                  // Release m_ManagementObjectSearcher2
                m_ManagementObject1.Dispose();														    // Release m_ManagementObject1
            }

            // For volume label ...
            try
            {
                // The volume label is read separately by Name, and only the first row is used.
                // Errors are swallowed, which leaves the label null.
                ManagementObjectSearcher m_ManagementObjectSearcher4 = new ManagementObjectSearcher("Select VolumeName from Win32_LogicalDisk where Name ='" + this.EscapeWqlString(stringRemovableMediaDevice_in) + "'");
                ManagementObjectCollection objectCollection4 = m_ManagementObjectSearcher4.Get();
                foreach (ManagementObject m_ManagementObject4 in objectCollection4)
                {
                    stringWin32_LogicalDiskVolumeName_out = m_ManagementObject4["VolumeName"].ToString();
                    m_ManagementObject4.Dispose();
                    break;
                }
                objectCollection4.Dispose();
                m_ManagementObjectSearcher4.Dispose();
            }
            catch (Exception)
            {
            }
            // The outer collection and searcher are disposed only after the inner loops and the
            // label query have finished.
            objectCollection.Dispose();
            m_ManagementObjectSearcher1.Dispose();
        }

        private String ParsePNPDeviceID(string stringPNPDeviceID_in)
        {
            // Worked example: "USBSTOR\DISK&VEN_X&PROD_Y&REV_1.0\123456&0" splits on '&' into five
            // parts. The second-to-last part is "REV_1.0\123456", and the text after its last
            // backslash, "123456", is returned.
            string stringPNPDeviceID_out = null;

            // There can be multiple serial numbers embedded within PNPDeviceID.
            // The one we want is in the second-to-last section, and
            // this is usually the longest serial number available.
            char[] cArray = { '&' };
            string[] stringArray = stringPNPDeviceID_in.Split(cArray, StringSplitOptions.None);
            int l = stringArray.Length;
            // With two or fewer '&' parts no serial is derived, and null is returned.
            if (l > 2)
            {
                char[] cArray2 = { '\\' };
                string[] stringArray2 = stringArray[l - 2].Split(cArray2, StringSplitOptions.None);
                int ll = stringArray2.Length;
                // When that part has no backslash, the whole part is returned.
                stringPNPDeviceID_out = stringArray2[ll - 1];
            }

            return stringPNPDeviceID_out;
        }

        public String GetDeviceInfoWPD(string stringRemovableMediaDevice_in, out string stringVolumeSerialNumber_out, out string stringManufacturer_out, out string stringWPDParent_out, out string stringWPDParentSerialNumber_out, out string stringWPDObjectId_out, out bool boolIsWPD_out)
        {
            // All outputs start empty. The WPD flag stays false unless a Win32ext_WPD record
            // matches both the device part and the disk name.
            string stringHardwareId = "";
            stringVolumeSerialNumber_out = null;
            stringManufacturer_out = null;
            stringWPDParent_out = null;
            stringWPDParentSerialNumber_out = null;
            stringWPDObjectId_out = null;
            boolIsWPD_out = false;

            // This local identifier is prepended on WPD volumes ...
            //  Just get the device portion ...
            string stringReadableDeviceLetterNode = null;
            string stringReadableWPDDevice = null;
            // Splits the id into a leading name and a device part: "X:\abc" gives "X:" and "\abc",
            // while "\\X\\Y" gives "\\X" and "\\Y".
            int iSlashIndex = stringRemovableMediaDevice_in.IndexOf(@"\");

            if (iSlashIndex != -1)
            {
                if (iSlashIndex == 0)
                {
                    int iPos = stringRemovableMediaDevice_in.IndexOf(@"\\");
                    if (iPos == 0)
                    {
                        int iPos2 = stringRemovableMediaDevice_in.IndexOf(@"\\", 2);
                        if (iPos2 > iPos)
                        {
                            stringReadableDeviceLetterNode = stringRemovableMediaDevice_in.Substring(0, iPos2);
                            stringReadableWPDDevice = stringRemovableMediaDevice_in.Substring(iPos2);
                        }
                    }

                }
                else
                {
                    stringReadableDeviceLetterNode = stringRemovableMediaDevice_in.Substring(0, iSlashIndex);
                    stringReadableWPDDevice = stringRemovableMediaDevice_in.Substring(iSlashIndex);
                }
            }

            // Without both parts no WMI query runs, and the result stays empty and non-WPD.
            if ((stringReadableDeviceLetterNode != null) && (stringReadableWPDDevice != null))
            {
                // The query names no scope, so it runs against the default WMI namespace. Each row
                // describes one portable device.
                ManagementObjectSearcher m_ManagementObjectSearcherWPD = new ManagementObjectSearcher("select * from Win32ext_WPD");
                ManagementObjectCollection objectCollectionWPD = m_ManagementObjectSearcherWPD.Get();

                foreach (ManagementObject m_ManagementObjectWPD in objectCollectionWPD)
                {
                    string stringID = m_ManagementObjectWPD["strId"].ToString();
                    string stringWPDSerialNumber = m_ManagementObjectWPD["strSerialNumber"].ToString();

                    // Only when id matches, continue ...
                    if (stringReadableWPDDevice.Equals(stringID, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The device serial is recorded as soon as the id matches, even when
                        // neither disk name matches.
                        stringWPDParentSerialNumber_out = stringWPDSerialNumber;
                        object objectDeviceName = m_ManagementObjectWPD["strDisk1Name"];
                        String stringDeviceName = null;
                        if (objectDeviceName != null)
                        {
                            stringDeviceName = objectDeviceName.ToString();
                            // The leading name must equal strDisk1Name exactly, or else
                            // strDisk2Name. The index "1" or "2" chooses which property names
                            // GetDeviceInfoWPD2 reads.
                            if(stringReadableDeviceLetterNode == stringDeviceName)
                            {
                                // Hardware id text is appended, so several matching rows
                                // accumulate text, while each output keeps the values from the
                                // last match.
                                stringHardwareId += this.GetDeviceInfoWPD2(m_ManagementObjectWPD, stringRemovableMediaDevice_in, stringWPDSerialNumber, stringDeviceName, "1", out stringVolumeSerialNumber_out, out stringManufacturer_out, out stringWPDParent_out, out stringWPDObjectId_out);
                                boolIsWPD_out = true;
                            }
                            else
                            {
                                objectDeviceName = m_ManagementObjectWPD["strDisk2Name"];
                                if (objectDeviceName != null)
                                {
                                    stringDeviceName = objectDeviceName.ToString();
                                    if (stringReadableDeviceLetterNode == stringDeviceName)
                                    {
                                        stringHardwareId += this.GetDeviceInfoWPD2(m_ManagementObjectWPD, stringRemovableMediaDevice_in, stringWPDSerialNumber, stringDeviceName, "2", out stringVolumeSerialNumber_out, out stringManufacturer_out, out stringWPDParent_out, out stringWPDObjectId_out);
                                        boolIsWPD_out = true;
                                    }
                                }
                            }
                        }
                    }

                    m_ManagementObjectWPD.Dispose();															// Release the managementObject
                }

                objectCollectionWPD.Dispose();															// Release the objectCollectionWPD
                m_ManagementObjectSearcherWPD.Dispose();													// Release the m_ManagementObjectWPD
            }

            // If Volume Serial Number did not return nothing, then use the disk serial number
            if (String.IsNullOrEmpty(stringVolumeSerialNumber_out))
            {
                // A storage object without a serial of its own falls back to the device serial.
                if (!String.IsNullOrEmpty(stringWPDParentSerialNumber_out))
                {
                    stringVolumeSerialNumber_out = stringWPDParentSerialNumber_out;
                }
            }

            return stringHardwareId;
        }

        /// <summary>
        /// Reads the properties of one of the device's two disks and returns
        /// "description\r\nserial" as the hardware id text.
        /// </summary>
        private String GetDeviceInfoWPD2(ManagementObject ManagementObject_in, string stringRemovableMediaDevice_in, string stringWPDParentSerialNumber_in, string stringDiskName_in, string stringDiskIndex_in, out string stringVolumeSerialNumber_out, out string stringManufacturer_out, out string stringWPDParent_out, out string stringWPDObjectId_out)
        {
            string stringResult = "";
            string stringDisk = "strDisk";
            string stringDescription = "Description";
            string stringFriendlyName = "strFriendlyName";
            string stringSerialNumber = "SerialNumber";
            string stringManufacturer = "strManufacturer";
            string stringObjectId = "ObjectId";

            stringVolumeSerialNumber_out = null;
            stringManufacturer_out = null;
            stringWPDParent_out = null;
            stringWPDObjectId_out = null;

            // Property names are built from the index. Index "2" reads "strDisk2Description",
            // "strDisk2SerialNumber" and "strDisk2ObjectId", while friendly name and manufacturer
            // are device-wide.
            string stringPropertyName = stringDisk + stringDiskIndex_in + stringDescription;
            object ObjectDescription = ManagementObject_in[stringPropertyName];
            String stringDescription2 = null;
            if (ObjectDescription != null)
            {
                stringDescription2 = ObjectDescription.ToString();
            }
            else
            {
                stringDescription2 = "";
            }

            object ObjectFriendlyName = ManagementObject_in[stringFriendlyName];
            String stringFriendlyName2 = null;
            if (ObjectFriendlyName != null)
            {
                stringFriendlyName2 = ObjectFriendlyName.ToString();
                // The friendly name becomes the text of the parent device node that
                // ProcessWPDStorageObject finds or creates.
                stringWPDParent_out = stringFriendlyName2;
            }
            else
            {
                stringFriendlyName2 = "";
            }

            object ObjectManufacturer = ManagementObject_in[stringManufacturer];
            String stringManufacturer2 = null;
            if (ObjectManufacturer != null)
            {
                stringManufacturer2 = ObjectManufacturer.ToString();
            }
            else
            {
                stringManufacturer2 = "";
            }
            // A missing manufacturer is returned as an empty string, not null.
            stringManufacturer_out = stringManufacturer2;

            stringResult += stringDescription2 + "\r\n";
            stringPropertyName = stringDisk + stringDiskIndex_in + stringSerialNumber;
            object ObjectSerialNumber = ManagementObject_in[stringPropertyName];
            String stringSerialNumber2 = null;

            if (ObjectSerialNumber != null) 
            {
                // "Internal Storage" or an empty serial is replaced by the device serial, so the
                // serial check and tooltips show a device-level value instead.
                if (((string)ObjectSerialNumber == "Internal Storage") || (((string)ObjectSerialNumber).Length == 0))
                {
                    // Use higher level serial number if this is the default
                    stringSerialNumber2 = stringWPDParentSerialNumber_in;
                }
                else
                {
                    stringSerialNumber2 = ObjectSerialNumber.ToString();
                }
            }
            else
            {
                stringSerialNumber2 = stringWPDParentSerialNumber_in;
            }

            // The serial chosen here is what the AllowedSerialNumbers check sees as the volume
            // serial.
            stringVolumeSerialNumber_out = stringSerialNumber2;
            stringResult += stringSerialNumber2;

            stringPropertyName = stringDisk + stringDiskIndex_in + stringObjectId;
            object ObjectObjectId = ManagementObject_in[stringPropertyName];
            String stringObjectId2 = null;

            if (ObjectObjectId != null)
            {
                stringObjectId2 = ObjectObjectId.ToString();
                // The object id stays null when the property is absent.
                stringWPDObjectId_out = stringObjectId2;
            }

            return stringResult;
        }


        /// <summary>
        /// Chooses the logical disk or the WPD listing for the node and returns whether WPD was
        /// used. For Unknown, the flag is read from the node's structTreeNodeTag.
        /// </summary>
        public bool FillChildDirectoryNodes(TreeNode TreeNode_in, bool boolGetFiles_in, bool boolIsTreeView1_in, WPDState WPDState_in)
        {
            bool boolIsWPD = false; // assume not WPD

            try
            {
                switch (WPDState_in)
                {
                    case WPDState.Unknown:
                        if (TreeNode_in.Tag != null)
                        {
                            // The runtime type name is compared exactly, so only a
                            // structTreeNodeTag tag supplies the flag, and any other tag leaves it
                            // false.
                            if (TreeNode_in.Tag.GetType().ToString() == "secRMMSafeCopy.structTreeNodeTag")
                            {
                                boolIsWPD = ((structTreeNodeTag)TreeNode_in.Tag).m_boolIsWPD;
                            }
                        }
                        break;
                    case WPDState.IsWPD:
                        boolIsWPD = true;
                        break;
                    case WPDState.NotWPD:
                    default:
                        break;
                }

                if (!boolIsWPD)
                {
                    string stringTreeNodeFullPath = this.GetDiskPathFromTreeNodePath(TreeNode_in);
                    FillChildDirectoryNodesLogicalDisk(TreeNode_in, boolGetFiles_in, boolIsTreeView1_in, stringTreeNodeFullPath);
                }
                else
                {
                    FillChildDirectoryNodesWPDDisk(TreeNode_in, boolGetFiles_in, boolIsTreeView1_in);
                }
            }
            catch (IOException ioe)
            {
                // IO errors go to ProcessIOException, which stays silent for "device not ready"
                // and for disconnected network drives. Other errors are shown in a message box.
                this.ProcessIOException(ioe, TreeNode_in, "FillChildDirectoryNodes");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message.ToString());
            }
            // If an exception occurred, the value returned is the one reached before the failure.
            return boolIsWPD;
        }

        /// <summary>
        /// Adds one node per subdirectory, each with a "*" placeholder child so it shows as
        /// expandable before its contents are read. Files are added too when boolGetFiles_in is
        /// set.
        /// </summary>
        public void FillChildDirectoryNodesLogicalDisk(TreeNode TreeNode_in, bool boolGetFiles_in, bool boolIsTreeView1_in, string stringTreeNodeFullPath_in)
        {
            try
            {
                DirectoryInfo DirectoryInfo = new DirectoryInfo(stringTreeNodeFullPath_in);
                // A path that does not exist, such as a drive with no media, adds nothing and
                // raises no error.
                if (DirectoryInfo.Exists)
                {
                    DirectoryInfo[] arrayOfDirectoryInfo = DirectoryInfo.GetDirectories();
                    foreach (DirectoryInfo m_DirectoryInfo in arrayOfDirectoryInfo)
                    {
                        bool m_DirectoryIsAllowed = true;
                        if (boolIsTreeView1_in)
                        {
                            // Only treeview1 applies the allowed-directory list. The other tree
                            // shows every subdirectory.
                            m_DirectoryIsAllowed = this.IsDirectoryAllowedDirectoryCheck(m_DirectoryInfo);
                        }
                        if (m_DirectoryIsAllowed)
                        {
                            TreeNode TreeNodeChild = new TreeNode(m_DirectoryInfo.Name);
                            // GetIcon returns 0 for directories, because File.Exists is false for
                            // them.
                            TreeNodeChild.ImageIndex = GetIcon(m_DirectoryInfo.FullName, WPDState.NotWPD);
                            TreeNode_in.Nodes.Add(TreeNodeChild);

                            // Worked example: with the allowed entry "C:\Data\Reports", "C:\Data"
                            // passes the visibility check as an ancestor, but
                            // CanUserCheckDirectory fails because it does not start with that
                            // entry, so it is drawn grey.
                            if ((!CanUserCheckDirectory(m_DirectoryInfo)) && (boolIsTreeView1_in))
                            {
                                TreeNodeChild.ForeColor = SystemColors.GrayText;
                            }

                            TreeNodeChild.Nodes.Add("*"); // place holder directory

                        }
                    }
                    if (boolGetFiles_in)
                    {
                        // Files of this directory are listed with the same treeview1 flag, so
                        // extension filtering follows the same rule.
                        this.FillChildFileNodes(TreeNode_in, DirectoryInfo, boolIsTreeView1_in, WPDState.NotWPD);
                    }
                }
            }
            catch (IOException ioe)
            {
                this.ProcessIOException(ioe, TreeNode_in, "FillChildDirectoryNodesLogicalDisk");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message.ToString());
            }
        }

        public void FillChildDirectoryNodesWPDDisk(TreeNode TreeNode_in, bool boolGetFiles_in, bool boolIsTreeView1_in)
        {
            secRMMWPD.enumWPDDeviceObjectType enumWPDDeviceObjectType;
            // Folders alone are requested unless files were asked for too.
            if (boolGetFiles_in)
            {
                enumWPDDeviceObjectType = secRMMWPD.enumWPDDeviceObjectType.BothFolderAndFile;
            }
            else
            {
                enumWPDDeviceObjectType = secRMMWPD.enumWPDDeviceObjectType.Folder;
            }

            // The node's tag chain supplies the device and storage ids.
            this.FillWPDObject(TreeNode_in, enumWPDDeviceObjectType);
        }

        /// <summary>
        /// A directory is visible when it is an allowed drive root, lies under an allowed
        /// directory, or is an ancestor of one, so the user can navigate down to allowed folders.
        /// </summary>
        private bool IsDirectoryAllowedDirectoryCheck(DirectoryInfo DirectoryInfo_in) 
        {
            bool boolIsDirectoryAllowed = true;

            if ((this.m_ArrayListOfAllowedDirectories != null) && (this.m_ArrayListOfAllowedDirectories.Count != 0))
            {
                boolIsDirectoryAllowed = false;
                foreach (string stringAllowedDirectory in this.m_ArrayListOfAllowedDirectories)
                {
                    // Don't allow drive letter matching to UNC drives (causes directories to show
                    // up when only files are accessible in UNC drive.
                    if ((stringAllowedDirectory.Length > 1) && (stringAllowedDirectory[1] == ':') && (DirectoryInfo_in.Root.FullName.StartsWith(@"\\"))) 
                    {
                        // Drive-letter entries are ignored for directories on UNC roots.
                        continue;
                    }

                    // Don't allow UNC matching to drive letters (causes directories to show
                    // up when only files are accessible in drive letter drive.
                    if ((stringAllowedDirectory.StartsWith(@"\\")) && (DirectoryInfo_in.Root.FullName[1] == ':'))
                    {
                        // UNC entries are ignored for directories on drive-letter roots.
                        continue;
                    }

                    // Perform environment variable substitution if needed.
                    // Otherwise, proceed with the original string
                    string stringAllowedDirectoryWithSubstitution = stringAllowedDirectory;
                    if (stringAllowedDirectoryWithSubstitution.IndexOf('<') != -1)
                    {
                        // Entries with '<' have <U>, <D> or <C> replaced before matching.
                        stringAllowedDirectoryWithSubstitution = this.PerformDirectoryVariableSubstitution(stringAllowedDirectoryWithSubstitution);
                    }

                    // Check whether the allowed directory equals the root directory
                    // of the current drive, or if the current directory is permitted
                    // based on the current drive.
                    if (DirectoryInfo_in.Root.FullName.ToUpper() == stringAllowedDirectoryWithSubstitution.ToUpper())
                    {
                        // Example: the allowed entry "D:\" matches Root "D:\", so every directory
                        // on D passes.
                        boolIsDirectoryAllowed = true;
                        break;
                    }

                    // Check whether the allowed directory is inside the current directory
                    else if (stringAllowedDirectoryWithSubstitution.Length <= DirectoryInfo_in.FullName.Length)
                    {
                        // This runs when the entry is no longer than the path. For example,
                        // "C:\Data" passes "C:\Data\x" by prefix, without regard to case.
                        if (DirectoryInfo_in.FullName.StartsWith(stringAllowedDirectoryWithSubstitution, StringComparison.CurrentCultureIgnoreCase))
                        {
                            boolIsDirectoryAllowed = true;
                            break;
                        }
                    }

                    // Check whether the current directory is inside an allowed directory
                    else if (stringAllowedDirectoryWithSubstitution.StartsWith(DirectoryInfo_in.FullName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // This runs when the entry is longer than the path. For example, the
                        // directory "C:\Data" (7 characters) is a prefix of the entry
                        // "C:\Data\Reports" (15), so it passes as an ancestor.
                        boolIsDirectoryAllowed = true;
                        break;
                    }
                }
            }

            return boolIsDirectoryAllowed;
        }

        /// <summary>
        /// A prefix-only test: the directory must start with an allowed entry after trailing
        /// backslashes are removed. Ancestors of allowed entries fail here, and a null or empty
        /// list passes everything.
        /// </summary>
        public bool CanUserCheckDirectory(DirectoryInfo DirectoryInfo_in)
        {
            bool canUserCheckDirectory = false;

            if ((this.m_ArrayListOfAllowedDirectories != null) && (this.m_ArrayListOfAllowedDirectories.Count != 0))
            {
                foreach (Object objectAllowedDir in this.m_ArrayListOfAllowedDirectories)
                {
                    string stringAllowedDirectory = (string)objectAllowedDir;

                    // Remove all trailing backslashes ...
                    while (stringAllowedDirectory.EndsWith(@"\"))
                    {
                        // Example: "C:\Data\" becomes "C:\Data", and "D:\" becomes "D:", which
                        // every path on D starts with.
                        stringAllowedDirectory = stringAllowedDirectory.Substring(0, stringAllowedDirectory.Length - 1);
                    }

                    // Do variable substitution, if needed ...
                    if (stringAllowedDirectory.IndexOf('<') != -1)
                    {
                        stringAllowedDirectory = this.PerformDirectoryVariableSubstitution(stringAllowedDirectory);
                    }

                    // The comparison ignores case. For example, "c:\data\x" starts with "C:\Data".
                    if (DirectoryInfo_in.FullName.StartsWith(stringAllowedDirectory, StringComparison.CurrentCultureIgnoreCase))
                    {
                        canUserCheckDirectory = true;
                        break;
                    }
                }
            }
            else
            {
                // No directories specified, then all directories are allowed ...
                canUserCheckDirectory = true;
            }

            return canUserCheckDirectory;
        }

        /// <summary>
        /// Files are listed only in directories under an allowed entry. An ancestor of an allowed
        /// directory shows its subfolders but not its own files.
        /// </summary>
        private bool IsDirectoryAllowedFileCheck(DirectoryInfo DirectoryInfo_in)
        {
            bool m_DirectoryIsAllowed = true;

            if ((this.m_ArrayListOfAllowedDirectories != null) && (this.m_ArrayListOfAllowedDirectories.Count != 0))
            {
                m_DirectoryIsAllowed = false;
                foreach (Object objectAllowedDir in this.m_ArrayListOfAllowedDirectories)
                {
                    string stringAllowedDirectory = (string)objectAllowedDir;

                    // Remove all trailing backslashes ...
                    while (stringAllowedDirectory.EndsWith(@"\"))
                    {
                        // After trimming, the root entry "D:\" becomes "D:". It no longer equals
                        // the Root text "D:\", but the StartsWith test below still admits it.
                        stringAllowedDirectory = stringAllowedDirectory.Substring(0, stringAllowedDirectory.Length - 1);
                    }

                    // Do variable substitution, if needed ...
                    if (stringAllowedDirectory.IndexOf('<') != -1)
                    {
                        stringAllowedDirectory = this.PerformDirectoryVariableSubstitution(stringAllowedDirectory);
                    }

                    // Disallow sub-directory checking, as is the case in 
                    // directory listing. For files, you can get to the files
                    // from the drive root. This check should be an exact match ...
                    // For some reason, the easiest way to do this is to first check is the root.
                    // Then check if the allowed directory is a substring of the current.
                    if (DirectoryInfo_in.Root.FullName.ToUpper() == stringAllowedDirectory.ToUpper())
                    {
                        m_DirectoryIsAllowed = true;
                        break;
                    }
                    else if ((DirectoryInfo_in.FullName.StartsWith(stringAllowedDirectory, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        // Prefix test ignoring case. For example, the entry "C:\Data" admits the
                        // files in "C:\Data" and in all its subdirectories.
                        m_DirectoryIsAllowed = true;
                        break;
                    }
                }
            }

            return m_DirectoryIsAllowed;
        }

        /// <summary>
        /// Replaces variables written as &lt;...&gt;, choosing by their first letter: U for user, D
        /// for domain, C for computer, in either case. &lt;User&gt; and &lt;Computer&gt; therefore
        /// work as well as &lt;U&gt; and &lt;C&gt;.
        /// </summary>
        private string PerformDirectoryVariableSubstitution(string stringDirectoryWithVariables_in)
        {
            string stringDirectoryWithVariablesSubstituted = stringDirectoryWithVariables_in;

            // Check for multiple variables in a directory string ...
            while (stringDirectoryWithVariablesSubstituted.Contains("<"))
            {
                int intFirstLT = stringDirectoryWithVariablesSubstituted.IndexOf('<');
                int intFirstGT = stringDirectoryWithVariablesSubstituted.IndexOf('>');

                // Stops when the first '>' is missing or comes before the first '<', and returns
                // the string as it stands.
                if (intFirstGT <= intFirstLT)
                {
                    // Bogus directory
                    break;
                }

                // The key includes both brackets. Replace then swaps every occurrence of that key
                // at once.
                string stringSubstitutionKey = stringDirectoryWithVariablesSubstituted.Substring(intFirstLT, (intFirstGT - intFirstLT) + 1);

                // Format is like <U> or <Computer>
                string stringSubstitutionVariable = null;
                // "<>" is only two characters long, so it names no variable and ends the loop.
                if (stringSubstitutionKey.Length > 2)
                {
                    switch (stringSubstitutionKey[1])
                    {
                        case 'U':
                        case 'u': // Current user
                            stringSubstitutionVariable = WindowsIdentity.GetCurrent().Name;
                            int index = stringSubstitutionVariable.IndexOf('\\');
                            if (index != -1)
                            {
                                stringSubstitutionVariable = stringSubstitutionVariable.Substring(index + 1);
                            }
                            break;

                        case 'D':
                        case 'd':
                            stringSubstitutionVariable = Environment.UserDomainName;    // Current computer's domain
                            break;

                        case 'C':
                        case 'c':
                            stringSubstitutionVariable = Environment.MachineName;       // Current computer name
                            break;

                        default:
                            // Not recognized ...
                            break;
                    }
                }

                // An unrecognized variable ends the loop, leaving that key and everything after it
                // unchanged.
                if (stringSubstitutionVariable == null)
                {
                    // Return the original string if the named variable is not found
                    break;
                }

                stringDirectoryWithVariablesSubstituted = stringDirectoryWithVariablesSubstituted.Replace(stringSubstitutionKey, stringSubstitutionVariable);
            }

            return (stringDirectoryWithVariablesSubstituted);
        }

        /// <summary>
        /// Extension includes the leading dot. For example, a.TXT has ".TXT", where the entry
        /// ".txt" is found at index 0 ignoring case, so the file passes.
        /// </summary>
        private bool IsFileExtensionAllowed(FileInfo FileInfo_in)
        {
            bool m_FileIsAllowed = true;

            if ((this.m_ArrayListOfAllowedFileExtensions != null) && (this.m_ArrayListOfAllowedFileExtensions.Count != 0))
            {
                m_FileIsAllowed = false;
                foreach (Object objectAllowedExtension in this.m_ArrayListOfAllowedFileExtensions)
                {
                    // Do a case insensitive substring check (e.g. .txt and .TXT are similar ) ...
                    string stringAllowedFE = (string)objectAllowedExtension;
                    if (FileInfo_in.Extension.IndexOf(stringAllowedFE, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        m_FileIsAllowed = true;
                        break;
                    }
                }
            }

            return m_FileIsAllowed;
        }

        /// <summary>
        /// Build a list/array of files under the directory ...
        /// Exception is thrown if the device is disconnected ...
        /// </summary>
        public void FillChildFileNodes(TreeNode TreeNode_in, DirectoryInfo DirectoryInfo_in, bool boolIsTreeView1_in, WPDState WPDState_in)
        {
            // Routes to the logical disk or the WPD file listing. Unknown only shows a message and
            // adds nothing, so callers must pass a decided state.
            switch (WPDState_in)
            {
                case WPDState.NotWPD:
                    this.FillChildFileNodesLogicalDisk(TreeNode_in, DirectoryInfo_in, boolIsTreeView1_in);
                    break;
                case WPDState.IsWPD:
                    this.FillChildFileNodesWPD(TreeNode_in);
                    break;
                case WPDState.Unknown:
                default:
                    MessageBox.Show("TreeNodePopulator.FillChildFileNodes, WPDState.Unknown");
                    break;
            }
        }

        public void FillChildFileNodesLogicalDisk(TreeNode TreeNode_in, DirectoryInfo DirectoryInfo_in, bool boolIsTreeView1_in)
        {
            try
            {
                // If this is treeview1 specified, then don't show non-allowed directories ...
                bool m_DirectoryIsAllowed = true;
                if (boolIsTreeView1_in)
                {
                    // In treeview1, a directory outside the allowed prefixes lists no files, even
                    // though its subfolders may be shown.
                    m_DirectoryIsAllowed = this.IsDirectoryAllowedFileCheck(DirectoryInfo_in);
                }

                if ((m_DirectoryIsAllowed) && (DirectoryInfo_in.Exists))
                {
                    // Hidden files are always dropped. In treeview1, extensions are filtered as
                    // well.
                    FileInfo[] arrayOfFiles = DirectoryInfo_in.GetFiles();
                    foreach (FileInfo fileInfo in arrayOfFiles)
                    {
                        // Filter out hidden files ...
                        bool m_FileIsAllowed = ((fileInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden);

                        // TreeView1 - Filter out non-allowed extensions...
                        if ((boolIsTreeView1_in) && (m_FileIsAllowed))
                        {
                            m_FileIsAllowed = this.IsFileExtensionAllowed(fileInfo);
                        }

                        if (m_FileIsAllowed)
                        {
                            TreeNode treeNode = new TreeNode(fileInfo.Name);
                            // Both image indexes are set, so the icon stays the same when the node
                            // is selected.
                            treeNode.ImageIndex = treeNode.SelectedImageIndex = this.GetIcon(fileInfo.FullName, WPDState.NotWPD);
                            TreeNode_in.Nodes.Add(treeNode);
                        }
                    }
                }
            }
            catch (IOException ioe)
            {
                // IO errors, for example from a device that was removed, go to ProcessIOException.
                // Other exceptions are shown directly.
                this.ProcessIOException(ioe, TreeNode_in, "FillChildFileNodesLogicalDisk");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message.ToString());
            }
        }
        private void ProcessIOException(IOException ioe_in, TreeNode TreeNode_in, string stringMethodName_in)
        {
            // A message is shown only for a non-null exception and node when the text is not
            // exactly "The device is not ready.\r\n" and the node is not a disconnected network
            // drive.
            ShellDll.ShellItem shellItem = this.GetTreeNodeTagAsShellItem(TreeNode_in);
            if ((ioe_in != null) &&
                (ioe_in.Message != "The device is not ready.\r\n") &&
                (TreeNode_in != null) &&
                ((shellItem == null) || (shellItem.Type != "Disconnected Network Drive")))
            {
                MessageBox.Show(ioe_in.Message.ToString() + "\n" + stringMethodName_in);
            }
        }

        public void FillChildFileNodesWPD(TreeNode TreeNode_in)
        {
            // Asks the WPD enumeration for files only. Folders are added separately by
            // FillChildDirectoryNodesWPDDisk.
            this.FillWPDObject(TreeNode_in, secRMMWPD.enumWPDDeviceObjectType.File);
        }

        /// <summary>
        /// Lists one level of a WPD path as child nodes. Each returned entry is '@'-separated:
        /// name, object id, kind ("DIR" or "SYMLINK") and an optional extra id for the tooltip.
        /// </summary>
        private void FillWPDObject(TreeNode TreeNode_in, secRMMWPD.enumWPDDeviceObjectType enumWPDDeviceObjectType_in)
        {
            // Get the two object ID's so this application can enumerate the device and storage object
            // returning directory names and mapping them to real object IDs.
            string stringDeviceId = this.GetWPDPropertyFromTreeNode(TreeNode_in, structTreeNodeTag.WPDProperty.WPDDevice);
            // The storage object value is a path built from node texts below the storage level.
            // Both ids must be found, or nothing is listed.
            string stringWPDStorageObject = this.GetWPDPropertyFromTreeNode(TreeNode_in, structTreeNodeTag.WPDProperty.WPDStorageObject);

            if ((stringDeviceId != null) && (stringWPDStorageObject != null))
            {
                string[] m_Array = this.m_Form1.m_secRMMWPD.EnumerateDevicePath(stringDeviceId, stringWPDStorageObject, enumWPDDeviceObjectType_in);

                if (m_Array != null)
                {
                    try
                    {
                        for (int i = 0; i < m_Array.Length; i++)
                        {
                            if (!String.IsNullOrEmpty(m_Array[i]))
                            {
                                string s = m_Array[i].Trim();
                                if (s.Length != 0)
                                {
                                    string[] m_SubArray = s.Split('@');
                                    // Entries named Form1.g_stringSecRMMDeviceTracker are hidden
                                    // from the tree.
                                    if (m_SubArray[0] != Form1.g_stringSecRMMDeviceTracker)
                                    {
                                        // Create the blank tree view node ...
                                        TreeNode TreeNodeChild = new TreeNode(m_SubArray[0]);
                                        // For WPD, a name containing a dot gets the icon for that
                                        // name without touching any file. Other names get 0.
                                        TreeNodeChild.ImageIndex = TreeNodeChild.SelectedImageIndex = this.GetIcon(m_SubArray[0], WPDState.IsWPD);
                                        TreeNode_in.Nodes.Add(TreeNodeChild);

                                        // Add the tag to the blank node....
                                        structTreeNodeTag TreeNodeTag = new structTreeNodeTag(((structTreeNodeTag)TreeNode_in.Tag).m_stringDiskId, m_SubArray[0], true);
                                        // The child inherits its parent's device id and storage
                                        // path and starts as a file. The cast assumes the parent
                                        // node carries a structTreeNodeTag.
                                        TreeNodeTag.m_stringDeviceId = stringDeviceId;
                                        TreeNodeTag.m_stringWPDStorageObject = stringWPDStorageObject;
                                        TreeNodeTag.m_boolIsFolder = false;
                                        // TreeNodeChild.Parent is TreeNode_in, because the child
                                        // was just added to it.
                                        TreeNodeTag.m_stringManufacturer = ((structTreeNodeTag)TreeNodeChild.Parent.Tag).m_stringManufacturer;

                                        // No object ID when folder connection is established, but when they are
                                        // connected, then add the value ...
                                        if (m_SubArray.Length > 1)
                                        {
                                            // Example: "Music@o12@DIR" gives the node "Music" with
                                            // object id "o12". Because of the "DIR" kind it
                                            // becomes a folder with a "*" placeholder.
                                            TreeNodeTag.m_stringWPDObjectId = m_SubArray[1];
                                        }

                                        TreeNodeChild.Tag = TreeNodeTag;

                                        // Distinguish folder from file
                                        if (m_SubArray.Length > 2)
                                        {
                                            if (m_SubArray[2] == "DIR")
                                            {
                                                TreeNodeTag.m_boolIsFolder = true;
                                                TreeNodeChild.Nodes.Add("*"); // Added to all folders
                                            }
                                            else if (m_SubArray[2] == "SYMLINK")
                                            {
                                                TreeNodeTag.m_boolIsFolder = true;
                                                TreeNodeTag.m_boolIsSymbolicLink = true;
                                                TreeNodeChild.Nodes.Add("*");
                                                TreeNodeChild.ToolTipText = m_SubArray[1];
                                                // A symbolic link shows its target id as the tooltip
                                                // and the "SymbolicLink.ico" image. IndexOfKey
                                                // returns -1 when no image has that key.
                                                TreeNodeChild.ImageIndex = TreeNodeChild.SelectedImageIndex = m_ImageListOfTreeView.Images.IndexOfKey("SymbolicLink.ico");
                                            }
                                        }

                                        // Put RM object ID in tooltip text as well if it exists
                                        if(m_SubArray.Length > 3)
                                        {
                                            // A fourth field replaces the tooltip with that field
                                            // followed by the object id on a new line.
                                            TreeNodeChild.ToolTipText = m_SubArray[3] + "\n" + m_SubArray[1];
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Walks from the node toward the root and returns the first non-null value of the
        /// requested property. Nodes without a structTreeNodeTag are skipped.
        /// </summary>
        private string GetWPDPropertyFromTreeNode(TreeNode TreeNode_in, structTreeNodeTag.WPDProperty WPDProperty_in)
        {
            string stringAPropertySomewhereInTheTreeNodePath = null;

            TreeNode treeNodeProperties = TreeNode_in;

            while (treeNodeProperties != null)
            {
                if (treeNodeProperties.Tag != null)
                {
                    if (treeNodeProperties.Tag.GetType().ToString() == "secRMMSafeCopy.structTreeNodeTag")
                    {
                        structTreeNodeTag TreeNodeTag = (structTreeNodeTag)treeNodeProperties.Tag;

                        switch (WPDProperty_in)
                        {
                            case structTreeNodeTag.WPDProperty.WPDDevice:
                                stringAPropertySomewhereInTheTreeNodePath = TreeNodeTag.m_stringDeviceId;
                                break;
                            case structTreeNodeTag.WPDProperty.WPDStorageObject:
                                // Builds a path from the node texts down from Level 1. For
                                // TreeNode_in "D" at level 4 under A(1)/B(2)/C(3), it goes "D",
                                // then "C\D", then "B\C\D", and stops at A.
                                stringAPropertySomewhereInTheTreeNodePath = treeNodeProperties.Text;

                                TreeNode treeNodeParent = TreeNode_in.Parent;
                                // The Level 1 node is not included in the path. Parents above
                                // TreeNode_in are walked until that level is reached.
                                while (treeNodeParent.Level != 1) // WPDStorage Level
                                {
                                    stringAPropertySomewhereInTheTreeNodePath = treeNodeParent.Text + "\\" + stringAPropertySomewhereInTheTreeNodePath;
                                    treeNodeParent = treeNodeParent.Parent;
                                }
                                break;
                            case structTreeNodeTag.WPDProperty.ObjectId:
                                stringAPropertySomewhereInTheTreeNodePath = TreeNodeTag.m_stringWPDObjectId;
                                break;
                            default:
                                break;
                        }
                    }
                }

                // The walk stops at the first node that yields a value, so the device id comes
                // from the nearest tag that has one.
                if (stringAPropertySomewhereInTheTreeNodePath != null)
                {
                    break;
                }

                treeNodeProperties = treeNodeProperties.Parent;
            }

            return (stringAPropertySomewhereInTheTreeNodePath);
        }

        /// <summary>
        /// For a non-WPD path, only an existing file gets its own icon, while directories, drive
        /// roots and missing paths get 0. For WPD, any name containing a dot gets an icon.
        /// </summary>
        public int GetIcon(string stringFullPath_in, WPDState WPDState_in)
        {
            switch (WPDState_in)
            {
                case WPDState.NotWPD:
                    if (File.Exists(stringFullPath_in))
                    {
                        return this.m_IconListManager.AddFileIcon(stringFullPath_in);
                    }
                    break;
                case WPDState.IsWPD:
                default:
                    if (stringFullPath_in.IndexOf('.') != -1)
                    {
                        return this.m_IconListManager.AddFileIcon(stringFullPath_in);
                    }
                    break;
            }

            return 0;
        }

        public int GetNonWPDRootIcon(string stringUniqueDeviceId_in)
        {
            // The removable disk icon is keyed by the device id, such as "E:".
            return this.m_IconListManager.AddRemovableDiskIcon(this.m_Form1, stringUniqueDeviceId_in);
        }
 
        public int GetWPDRootIcon(string stringDeviceFriendlyName_in, string stringManufacturer_in, string stringUniqueDeviceId_in)
        {
            // Passes the "WPDROOT" key, the device names, and image 3 of the tree view list to the
            // icon manager.
            return this.m_IconListManager.AddWpdRootIcon(this.m_Form1, "WPDROOT", stringDeviceFriendlyName_in, stringManufacturer_in, stringUniqueDeviceId_in, this.m_ImageListOfTreeView.Images[3]);
        }

        public int GetWPDStorageObjectIcon()
		{
            // Stores image 4 of the tree view list under the "WPDStorage" key and returns its
            // index.
            return this.m_IconListManager.AddImageIcon("WPDStorage", this.m_ImageListOfTreeView.Images[4]);
		}

        // If a tree node is cast as a ShellDll.ShellItem, then return it, else return null.
        public ShellItem GetTreeNodeTagAsShellItem(TreeNode TreeNode_in)
        {
            // The runtime type name must be exactly "ShellDll.ShellItem". Any other tag, or a null
            // node or tag, gives null.
            ShellDll.ShellItem stdShellItem = null;

            if (TreeNode_in != null)
            {
                if (TreeNode_in.Tag != null)
                {
                    if (TreeNode_in.Tag.GetType().ToString() == "ShellDll.ShellItem")
                    {
                        stdShellItem = (ShellDll.ShellItem)TreeNode_in.Tag;
                    }
                }
            }

            return stdShellItem;
        }

        /// <summary>
        /// Convert a tree node to a real disk path.
        /// A tree node built from a Shell Item uses the Shell Item path.
        /// Otherwise the path is joined from the nodes up to the top level,
        /// using the device id for non WPD devices and the node text for all others.
        /// </summary>
        /// <param name="TreeNode_in"></param>
        /// <returns></returns>
        public string GetDiskPathFromTreeNodePath(TreeNode TreeNode_in)
        {
            // Returns the disk path for a node: its ShellItem path when it has one, otherwise the
            // node texts joined upward, with the device id used in place of the text on non-WPD
            // device nodes.
            string stringFullDiskPath = null;
            string stringTreeNodePath = null;

            // Maps from Shell Items to disk paths ...
            ShellDll.ShellItem stdShellItem = this.GetTreeNodeTagAsShellItem(TreeNode_in);
            if (stdShellItem != null)
            {
                // A ShellItem path is used as it is, with no walk up the tree.
                stringTreeNodePath = stdShellItem.Path;
            }
            else
            {
                TreeNode treeNode = TreeNode_in;
                stringTreeNodePath = "";
                string stringPathSeparator = @"\";
                // The walk goes up to, but not including, the level 0 root, putting each node's
                // part in front of the path built so far.
                while ((treeNode != null) && (treeNode.Level != 0))
                {
                    string m_stringNodePath = null;

                    stdShellItem = this.GetTreeNodeTagAsShellItem(treeNode);
                    if (stdShellItem != null)
                    {
                        m_stringNodePath = stdShellItem.Path;
                    }
                    else
                    {
                        bool boolUseStringDeviceId = false;

                        // The removable devices are not Shell Items; they have a structTreeNodeTag.
                        // Check if the node is a device.
                        structTreeNodeTag m_TreeNodeTag = (structTreeNodeTag)treeNode.Tag;
                        if (m_TreeNodeTag != null)
                        {
                            if (m_TreeNodeTag.m_boolIsDevice)
                            {
                                if (!m_TreeNodeTag.m_boolIsWPD)
                                {
                                    if (!String.IsNullOrEmpty(m_TreeNodeTag.m_stringDeviceId))
                                    {
                                        // The device id "E:" replaces the node text "E: (USB Flash
                                        // Disk)", so the path can be used with DirectoryInfo.
                                        m_stringNodePath = m_TreeNodeTag.m_stringDeviceId;
                                        boolUseStringDeviceId = true;
                                        // A logical disk's path is joined with the system's separator ('\' on Windows).
                                        stringPathSeparator = Path.DirectorySeparatorChar.ToString();
                                        // From this point the system separator is used for
                                        // joining, and the part built so far is converted to it.
                                        stringTreeNodePath = stringTreeNodePath.Replace('\\', Path.DirectorySeparatorChar);
                                    }
                                }
                            }
                        }

                        if (!boolUseStringDeviceId)
                        {
                            // WPD nodes and non-device nodes contribute their visible text.
                            m_stringNodePath = treeNode.Text;
                        }
                    }

                    // Add directory arc between each text node...
                    if ((stringTreeNodePath.Length != 0) && (!m_stringNodePath.EndsWith(@"\")) && (!m_stringNodePath.EndsWith("/")))
                    {
                        // A separator is added only when a tail already exists and the new part
                        // does not already end with one. For example, "E:", "Docs" and "a.txt"
                        // give "E:\Docs\a.txt".
                        stringTreeNodePath = stringPathSeparator + stringTreeNodePath;
                    }
                    stringTreeNodePath = m_stringNodePath + stringTreeNodePath;
                    // Continues with the parent until the root level is reached.
                    treeNode = treeNode.Parent;
                }
            }

            // Internal storage objects don't have a logical disk
            if (stringTreeNodePath != null)
            {
                // Remove the "Drives" and "Removable Media" parts of the path, if they exist ...
                stringFullDiskPath = stringTreeNodePath.Replace(@"Drives\", "").Replace(@"Removable Media\", "");

                // Collapse a doubled backslash after the drive letter:
                // C:\\ is not valid
                // C:\ is valid
                if(stringFullDiskPath.Length > 3)
                {
                    // Looks only at index 1 to 3. For example, "C:\\Temp" becomes "C:\Temp", while
                    // a path without a doubled backslash there is left as it is.
                    if (stringFullDiskPath.Substring(1, 3) == @":\\")
                    {
                        stringFullDiskPath = stringFullDiskPath.Replace(@":\\", @":\");
                    }
                }
            }

            // Null is returned only when the node path itself was null.
            return (stringFullDiskPath);
        }
    }
}
