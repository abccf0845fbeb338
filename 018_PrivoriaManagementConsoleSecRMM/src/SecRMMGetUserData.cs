/*
 * Lets the console pick users or groups and turns the picks into account names.
 * buttonDialogHelper_Click_AllowedUsers loads a picker class by reflection from an interop
 * assembly beside this one, then shows it. It reads back the cancel flag and two parallel
 * semicolon-separated lists, names and directory paths, and hands them to ParseUsers. For each
 * entry ParseUsers prefers the account resolved by ParseUserByPath, then the raw path if it holds
 * CN=, then the typed name qualified with a machine name.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.Windows.Forms;
using System.Security.Principal;
using System.Reflection;
using System.IO;
using System.Text;

namespace Privoria.ManagementConsole.SecRMM
{
    class SecRMMGetUserData
    {

        public enum _enumPurpose {AllowedUsers, Configuration};
        /// <summary>
        /// Set by each dialog call so callers can tell a cancel from an empty pick, since both
        /// return null.
        /// </summary>
        private bool m_boolUserPressedCancelButton;
        private _enumPurpose m_enumPurpose;

        public SecRMMGetUserData(_enumPurpose enumPurpose_in)
        {
            m_enumPurpose = enumPurpose_in;
        }
        public bool boolUserPressedCancelButton
        { get { return m_boolUserPressedCancelButton; } set { m_boolUserPressedCancelButton = value; } }

        /// <summary>
        /// Returns the string form of the account's SID, or null when the name cannot be
        /// translated.
        /// </summary>
        public string GetUserSID(string stringUserId_in)
        {
            string stringReturn = null;
            try 
            {
                SecurityIdentifier p = (SecurityIdentifier)(new NTAccount(stringUserId_in)).Translate(typeof(SecurityIdentifier));
                stringReturn = p.ToString();
            }
            catch (Exception) { }
            return stringReturn;
        }


        public string buttonDialogHelper_Click_AllowedUsers(bool boolUserCanOnlySelectOneUser_in)
        {
            string stringReturn = null;
            
            MethodInfo DynMethod = null;
            object instance = null;
            Type DynClass = null;

            try
            {

                // The interop DLL must sit in the executing assembly's folder. Any failure to
                // load, look up or invoke lands in the catch, which shows the message and returns
                // null.
                Assembly assembly = Assembly.LoadFrom(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) +
                    "\\secRMMMMCSnapInSelectUsersLib.Interop.dll"
                );
                Type type = assembly.GetType("secRMMMMCSnapInSelectUsersLib.Interop.SelectUsersAndGroupsClass");
                DynClass = type;
                instance = type.GetConstructor(Type.EmptyTypes).Invoke(null);
                IntPtr hwnd = Process.GetCurrentProcess().MainWindowHandle;
                object[] args = new object[] { hwnd, m_enumPurpose };
                // Either method name is accepted; both receive the main window handle and the
                // purpose enum.
                DynMethod = type.GetMethod("buttonDialogHelper_Click_AllowedUsers");
                if (DynMethod == null)
                {
                    DynMethod = type.GetMethod("SelectUsersAndGroups");
                }

                DynMethod.Invoke(instance, args);

                // The picker reports cancel as a short; only -1 counts as pressed.
                short szReturnedCancelValue = (short)(DynClass.GetProperty("UserPressedCancelButton").GetGetMethod().Invoke(instance, null));
                boolUserPressedCancelButton = (szReturnedCancelValue == -1);
                if (!boolUserPressedCancelButton)
                {
                    // The name list and the path list are read as matching semicolon-separated
                    // lists; a null name list yields null.
                    string stringReturnedUsers = (string)(DynClass.GetProperty("SelectedObject").GetGetMethod().Invoke(instance, null));
                    string stringReturnedUserLDAPPaths = (string)(DynClass.GetProperty("SelectedObjectADSPath").GetGetMethod().Invoke(instance, null));
                    if (stringReturnedUsers != null)
                    {
                        stringReturn = ParseUsers(stringReturnedUsers, stringReturnedUserLDAPPaths, boolUserCanOnlySelectOneUser_in);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("buttonDialogHelper_Click_AllowedUsers: " + e.Message);
            }
            finally
            {
                DynMethod = null;
                instance = null;
                DynClass = null;
            }
            return stringReturn;
        }
        /// <summary>
        /// Joins one result per selected object with ';'. The path list is indexed by position in
        /// the name list, so it must have at least as many entries. A shortfall or a null path list
        /// throws, and the calling method catches and reports it.
        /// </summary>
        private string ParseUsers(string stringReturnedUsers_in, string stringReturnedUserLDAPPaths_in, bool boolUserCanOnlySelectOneUser_in)
        {
            StringBuilder sbUsers = new StringBuilder();
            string[] arrayOfStringUsers = stringReturnedUsers_in.Split(';');
            string[] arrayOfStringUserLDAPPaths = stringReturnedUserLDAPPaths_in.Split(';');
            
            // With single-user selection the warning shows once and the loop stops after the first
            // entry.
            if ((boolUserCanOnlySelectOneUser_in)&&(arrayOfStringUsers.Length > 1))
            {
                MessageBox.Show("Only one user can be selected.\nUsing first user you specified.");
            }
            for (int intArrayPos=0; intArrayPos < arrayOfStringUsers.Length; intArrayPos++)
            {
                string stringUser = arrayOfStringUsers[intArrayPos].Trim();
                string stringUserLDAPPath = arrayOfStringUserLDAPPaths[intArrayPos].Trim();
                bool boolLDAPLookupFound = false;
                // The separator precedes every entry after the first, even one that then adds no
                // text.
                if (sbUsers.Length != 0)
                {
                    sbUsers.Append(";");
                }
                // A group that ParseUserByPath cannot resolve is kept as its path when that path
                // holds a CN= component.
                if (stringUserLDAPPath.Length != 0)
                {
                    string stringParsedUserLDAPPath = ParseUserByPath(stringUserLDAPPath);
                    if (stringParsedUserLDAPPath != null)
                    {
                        sbUsers.Append(stringParsedUserLDAPPath);
                        boolLDAPLookupFound = true;
                    }
                    else if (stringUserLDAPPath.Contains("CN="))
                    {
                        sbUsers.Append(stringUserLDAPPath);
                        boolLDAPLookupFound = true;
                    }
                }
                if ((stringUser.Length != 0) && (!boolLDAPLookupFound))
                {
                    int intPos;
                    // An '@' after the first character keeps only the part before it, so
                    // name@domain becomes name. This branch works on the untrimmed entry.
                    intPos = arrayOfStringUsers[intArrayPos].IndexOf("@");
                    if (intPos > 0)
                    {
                        sbUsers.Append(arrayOfStringUsers[intArrayPos].Substring(0,intPos));
                    }
                    else
                    {
                        //Assume this is a machine user
                        intPos = arrayOfStringUsers[intArrayPos].IndexOf(@"\");
                        if (intPos == -1)
                        {
                            if ((ExtensionToComputerManagement.m_stringMachineName == string.Empty) ||
                                (ExtensionToComputerManagement.m_stringMachineName == null))
                            {
                                sbUsers.Append(System.Environment.MachineName);
                            }
                            else
                            {
                                sbUsers.Append(ExtensionToComputerManagement.m_stringMachineName);
                            }
                            sbUsers.Append(@"\");
                        }
                        sbUsers.Append(arrayOfStringUsers[intArrayPos]);
                    }
                }
                if (boolUserCanOnlySelectOneUser_in)
                {
                    break;
                }
            }
            return sbUsers.ToString();
        }

        /// <summary>
        /// Searches from the given path for a user and returns DOMAIN\name from its objectSid, or
        /// SamAccountName if the SID does not translate. Returns null for SID-form paths, for
        /// objects that are not users, and on any directory error.
        /// </summary>
        String ParseUserByPath(string stringPath_in)
        {
            string stringReturn = null;
            if (!stringPath_in.StartsWith("LDAP://<SID=", StringComparison.CurrentCultureIgnoreCase))
            {
                try
                {
                    DirectoryEntry rootEntry = new DirectoryEntry(stringPath_in);
                    DirectorySearcher mySearcher = new DirectorySearcher(rootEntry);
                    mySearcher.Filter = ("(ObjectCategory=user)");
                    SearchResult result = mySearcher.FindOne();
                    if (result != null)
                    {
                        try
                        {
                            stringReturn = ((NTAccount)(
                                            new SecurityIdentifier((byte[])(
                                            result.Properties["objectsid"][0]), 0)).Translate(typeof(NTAccount))).ToString();
                        }
                        catch (Exception) { }
                        if (stringReturn == null)
                        {
                            stringReturn = result.GetDirectoryEntry().Properties["SamAccountName"].Value.ToString();
                        }
                    }
                }
                catch (Exception) { }
            }
            return stringReturn;
        }
    }

}
