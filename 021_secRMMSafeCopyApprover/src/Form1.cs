/*
 * Lets an approver decide a SafeCopy request from another computer over TCP. Connect opens a
 * socket to the named computer, sends the current Windows user name encrypted, then reads one
 * encrypted, '~'-separated request. ProcessReceivedData and ProcessReceivedData2 check the request
 * and fill in the form. Accept or Reject then calls SendResponse, which sends the encrypted answer
 * with two flags on the same socket and closes it, so a successful Connect must come before either
 * button. Helpers pick a computer through a COM interop dialog loaded by reflection, open listed
 * paths in Explorer through the remote drive share, and show the help file.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using CryptographyDll;
using System.Text;
using System.Security.Principal;
using System.Reflection;
using System.IO;
using System.Diagnostics;
namespace secRMMSafeCopyApprover
{
    /// <summary>
    /// Summary description for Form1.
    /// </summary>
    public class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Port used both to connect and in the connection-failure message.
        /// </summary>
        const int m_intTcpIpPort = 38865; 
        /// <summary>
        /// Replaced on each connect attempt and set to null when Connect throws; SendResponse sends
        /// on this socket and closes it.
        /// </summary>
        Socket m_Socket=null;
        /// <summary>
        /// Decrypted request text; ProcessReceivedData splits it on '~' into
        /// m_stringArraySafeGuiInfo.
        /// </summary>
        string m_stringSafeCopyInfo;
        /// <summary>
        /// Index 0 is the request kind, 1 the user, 2 the program and 3 the PID; for copy requests,
        /// index 5 onward holds the listed entries.
        /// </summary>
        string[] m_stringArraySafeGuiInfo;
        /// <summary>
        /// Trimmed computer name from the constructor, copied into the text box when the form
        /// loads.
        /// </summary>
        string m_stringComputer = "";
 
        /// <summary>
        /// The short height hides the copies group, which starts at y=268; the max height is used
        /// only while a copy request is shown.
        /// </summary>
        const int  m_intShortHeight=308;
        const int m_intMaxHeight=426;

        private System.Windows.Forms.Button buttonConnect;
        private System.Windows.Forms.Button buttonAccept;
        private System.Windows.Forms.Button buttonReject;
        private System.Windows.Forms.GroupBox groupBoxComputer;
        private System.Windows.Forms.Button buttonDialogHelper;
        private System.Windows.Forms.TextBox textBoxComputer;
        private System.Windows.Forms.Label labelUserLabel;
        private System.Windows.Forms.Label labelProgramLabel;
        private System.Windows.Forms.Label labelPIDLabel;
        private System.Windows.Forms.Label labelUser;
        private System.Windows.Forms.Label labelProgram;
        private System.Windows.Forms.Label labelPID;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        private System.Windows.Forms.CheckBox checkBoxSetSecRMMLockdownMode;
        private System.Windows.Forms.CheckBox checkBoxRequireApprovalOnCopyOperations;
        private System.Windows.Forms.GroupBox groupBoxCopies;
        private System.Windows.Forms.ListBox listBoxRequestingCopies;
        private System.Windows.Forms.Label labelDoubleClickMessage;
        private System.Windows.Forms.Button buttonHelp;
        
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// stringComputer_in must not be null, because Trim is called on it.
        /// </summary>
        public Form1(string stringComputer_in)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Starts short, so the hidden copies group is off the visible area until a copy
            // request arrives.
            this.Height = m_intShortHeight;

            m_stringComputer=stringComputer_in.Trim();

        }
 
        private void Form1_Load(object sender, System.EventArgs e)
        {
            textBoxComputer.Text=m_stringComputer;
            if(textBoxComputer.Text.Length!=0)
            {
                // Selecting a prefilled name lets typing replace it at once.
                textBoxComputer.SelectAll();
            }
        }
        
        /// <summary>
        /// Reads ApplicationBase under HKLM; an empty machine name makes OpenRemoteBaseKey open the
        /// local registry. A missing key or value, or any other failure, ends in the catch and
        /// returns null, and both callers then fall back to the executable's folder.
        /// </summary>
        private string GetSecRMMBaseInstallDirectory()
        {
            string stringBaseDirectory=null;

            try
            {
                string stringKeyName = @"SOFTWARE\Microsoft\MMC\SnapIns\FX:{4bbd4ebc-d808-4efc-b0a6-83c62e4ac931}";
                string stringValueName = @"ApplicationBase";
                
                Microsoft.Win32.RegistryKey regKeySecRMMRoot = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, "");
                Microsoft.Win32.RegistryKey regKey = regKeySecRMMRoot.OpenSubKey(stringKeyName);
                stringBaseDirectory=(string)(regKey.GetValue(stringValueName));
            }
            catch
            {
                stringBaseDirectory=null;
            }
            return stringBaseDirectory;
        }
        
        private void buttonDialogHelper_Click(object sender, System.EventArgs e)
        {
            Object objSelectUsersAndGroups_Instance = null;
            try
            {
                
                // If the install directory is unknown, the interop DLL is looked for next to this
                // executable.
                string stringBaseInstallDirectory=GetSecRMMBaseInstallDirectory();
                
                if (stringBaseInstallDirectory==null)
                {
                    //Get folder application is executing from.
                    stringBaseInstallDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                
                string stringFileName = stringBaseInstallDirectory + @"\secRMMMMCSnapInSelectUsersLib.Interop.dll";
                
                // The assembly is loaded by path and used only through reflection, so a missing
                // DLL, type, constructor or member shows up as an exception here, not at build
                // time.
                Assembly secRMMMMCSnapInSelectUsersLib_Interop_assembly = Assembly.LoadFrom(stringFileName);
                
                Type typeSelectUsersAndGroups = secRMMMMCSnapInSelectUsersLib_Interop_assembly.GetType("secRMMMMCSnapInSelectUsersLib.Interop.SelectUsersAndGroupsClass");
                
                var constructor = typeSelectUsersAndGroups.GetConstructor(Type.EmptyTypes);
                objSelectUsersAndGroups_Instance=constructor.Invoke(null);//This uses the default constructor

                
                // This process's main window handle is passed to SelectComputers as its only
                // argument.
                IntPtr intPtrHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                
                object[] parametersArray = new object[] { intPtrHandle };
                
                var method = typeSelectUsersAndGroups.GetMethod("SelectComputers");
                method.Invoke(objSelectUsersAndGroups_Instance, parametersArray);

                
                // SelectedObject is read after the dialog returns; null leaves the text box
                // unchanged.
                var propInfo = typeSelectUsersAndGroups.GetProperty("SelectedObject");
                var getter = propInfo.GetGetMethod();
                string stringSelectedObject = (string)getter.Invoke(objSelectUsersAndGroups_Instance, null);

                if (stringSelectedObject != null)
                {
                    
                    // Only the first of the semicolon-separated names is kept, e.g. "PC1;PC2"
                    // gives "PC1".
                    string[] stringArraySelected = stringSelectedObject.Split(new char[]{';'});
                    //We should only get 1
                    textBoxComputer.Text = stringArraySelected[0];
                }

                // Removes the error icon that textBoxComputer_Validating set, once a name is
                // present.
                if(textBoxComputer.Text.Trim().Length!=0)
                {
                    errorProvider1.SetError(textBoxComputer,"");
                    errorProvider1.Clear();
                }
            }
            catch(Exception exc)
            {
                // Any failure in loading or calling the dialog ends the handler with no message to
                // the user.
                string stringMessage=exc.Message;
                return;
            }
            finally
            {
                objSelectUsersAndGroups_Instance=null;
            }
        }
        
        private void buttonConnect_Click(object sender, System.EventArgs e)
        {
            // An empty name does nothing; Connect is disabled only after a successful exchange, so
            // a failed attempt can be retried.
            if(textBoxComputer.Text.Trim().Length!= 0)
            {
                if(ConnectToComputerRunningSafeCopy()==true)  
                {
                    buttonConnect.Enabled=false;
                }
            }
        }

        /// <summary>
        /// Connects, sends the encrypted user name, receives and decrypts one request, and hands it
        /// to ProcessReceivedData. Returns true only when that call accepts the request. Send and
        /// receive failures are gathered in stringError and shown once at the end, after the cursor
        /// is restored.
        /// </summary>
        private bool ConnectToComputerRunningSafeCopy()
        {
            bool bReturn=false;
            string stringError="";
            this.Cursor=Cursors.WaitCursor;

            m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
            // One request may use at most this 1 MiB buffer.
            Byte[] receiveBytes = new Byte[1048576]; //Setting buffer to 1mb

            //Activity initiated by client -> connect
            try
            {
                m_Socket.Connect(textBoxComputer.Text.Trim(), m_intTcpIpPort );
            }
            catch (SocketException eSocket)
            {
                // The text lists likely causes; the port number is appended to the third one.
                stringError = string.Format("{0}\n{1}\n{2}\n{3}\n{4}{5}{6}","" + eSocket.Message,
                    "Possible scenarios:",
                    "1.  The end-user may have already canceled out of SafeCopy",
                    "2.  You may have selected the wrong computer",
                    "3.  The TCP/IP port number ",m_intTcpIpPort," is blocked");
                
                // A null socket tells the next block to skip sending and receiving.
                m_Socket=null;
            }
            
            if(m_Socket!=null)
            {

                //Activity initiated by client -> send userid
                CryptographyDll.CryptographyDllWrapper cCrypt = new CryptographyDll.CryptographyDllWrapper();
                try
                {
                    //Send userid of person who requested activity to be approved.
                    string stringEncryptedMessage = null;
                    stringEncryptedMessage = cCrypt.Encrypt(WindowsIdentity.GetCurrent().Name);
                    Byte[] bytesSent = Encoding.UTF8.GetBytes(stringEncryptedMessage);
                    // A partial send counts as an error, so nothing is received.
                    if (m_Socket.Send(bytesSent) != bytesSent.Length)
                    {
                        stringError = "Did not send complete buffer for userid.";
                    }
                }
                catch (ArgumentNullException eArguementNull)
                {
                    stringError = "Send: " + eArguementNull.Message;
                }
                catch (SocketException eSocket)
                {
                    stringError = "Send: " + eSocket.Message;
                }
                catch (ObjectDisposedException eObjectDisposed)
                {
                    stringError = "Send: " + eObjectDisposed.Message;
                }

                if(stringError.Length==0)
                {
                    int intBytesReceived=0;
                    try
                    {
                        // The first Receive blocks until data arrives; it returns 0 when the peer
                        // closes without sending.
                        intBytesReceived=m_Socket.Receive(receiveBytes);
                        // A long request may arrive in several pieces: what follows within half a
                        // second is read on into the buffer.
                        while((intBytesReceived!=0) && (intBytesReceived<receiveBytes.Length) &&
                              m_Socket.Poll(500000, SelectMode.SelectRead) && (m_Socket.Available!=0))
                        {
                            // Each read appends at the current count, so bytes already received
                            // stay in place.
                            intBytesReceived+=m_Socket.Receive(receiveBytes,intBytesReceived,receiveBytes.Length-intBytesReceived,SocketFlags.None);
                        }
                    }
                    catch (ArgumentNullException eArguementNull)
                    {
                        stringError = "Receive: " + eArguementNull.Message;
                    }
                    catch (SocketException eSocket)
                    {
                        stringError = "Receive: " + eSocket.Message;
                    }
                    catch (ObjectDisposedException eObjectDisposed)
                    {
                        stringError = "Receive: " + eObjectDisposed.Message;
                    }
                    catch (System.Security.SecurityException eSecurity)
                    {
                        stringError = "Receive: " + eSecurity.Message;
                    }

                    // Zero bytes (peer closed, or the first Receive threw) gives "Connect
                    // failed."; any stringError is also shown afterwards.
                    if(intBytesReceived!=0)
                    {
                        // A request that fills the whole 1048576-byte buffer is refused,
                        // because the message may have been cut off. For example, 1048575 bytes
                        // are decrypted, while 1048576 bytes trigger the "too much data" message.
                        if(intBytesReceived< 1048576)//bytes
                        {
                            // Only the received byte count is decoded, not the whole buffer.
                            string stringEncryptedReceivedMessage = Encoding.UTF8.GetString(receiveBytes,0,intBytesReceived);
                            // A null result from Decrypt is treated as no packet and closes the
                            // socket.
                            m_stringSafeCopyInfo=cCrypt.Decrypt(stringEncryptedReceivedMessage); 
                            if(m_stringSafeCopyInfo!=null)
                            {
                                // The computer field is locked even when ProcessReceivedData
                                // returns false, because Reject is enabled either way and the
                                // request can still be rejected.
                                bReturn=ProcessReceivedData();
                                groupBoxComputer.Text="Connected to computer:";
                                textBoxComputer.Enabled=false;
                            }
                            else
                            {
                                MessageBox.Show("Did not get data packet.");
                                // The socket is closed but m_Socket keeps its reference.
                                m_Socket.Close();
                            }
                        }
                        else
                        {
                            MessageBox.Show("Too much data sent from SafeCopy.\nHave end-user make copy operation smaller\nand retry copy.");
                            m_Socket.Close();
                        }
                    }
                    else              
                    {
                        MessageBox.Show("Connect failed.");
                    }
                }
            }
            // The cursor is restored before any message box is shown.
            this.Cursor=Cursors.Default;
            if(stringError.Length!=0)
            {
                MessageBox.Show(stringError,"SafeCopy Approver");
            }
            return bReturn;
        }

        /// <summary>
        /// Splits the request on '~' and enables Reject before checking anything, so every request
        /// that reaches here can be rejected. A launch request must have exactly 5 fields; a copy
        /// request lists fields from index 5 onward. Example:
        /// "GetApprovalToPerformCopy~u~p~12~x~file C:\a.txt" lists one entry. Any other kind
        /// returns false.
        /// </summary>
        private bool ProcessReceivedData()
        {
            bool bReturn=false;
            m_stringArraySafeGuiInfo=m_stringSafeCopyInfo.Split(new char[]{'~'});
            buttonReject.Visible=true;
            buttonReject.Enabled=true;

            if(m_stringArraySafeGuiInfo.Length==5 &&
                m_stringArraySafeGuiInfo[0]=="GetApprovalToLaunchSafeCopy")
            {
                bReturn=ProcessReceivedData2();
            }
            else if(m_stringArraySafeGuiInfo[0]=="GetApprovalToPerformCopy")
            {
                bReturn=ProcessReceivedData2();
                // Clearing first keeps entries from an earlier request out of the list.
                listBoxRequestingCopies.Items.Clear();
                for(int i=5;i<m_stringArraySafeGuiInfo.Length;i++)
                {
                    listBoxRequestingCopies.Items.Add(m_stringArraySafeGuiInfo[i]);
                }
            }
            else
            {
                MessageBox.Show("Improper request.  You must reject this request.");
            }
            return bReturn;
        }

        /// <summary>
        /// Shows user, program and PID, offers Accept only when the requester differs from the
        /// current Windows user, and lays out the form for the request kind. Always returns true.
        /// </summary>
        private bool ProcessReceivedData2()
        {
            labelUser.Text=m_stringArraySafeGuiInfo[1];
            labelProgram.Text=m_stringArraySafeGuiInfo[2];
            labelPID.Text=m_stringArraySafeGuiInfo[3];

            // Exact, case-sensitive string comparison of account names; when they match, only
            // Reject remains available.
            if(WindowsIdentity.GetCurrent().Name==labelUser.Text)
            {
                MessageBox.Show("You cannot approve yourself.\nYou must reject this approval.");
            }
            else
            {
                buttonAccept.Visible=true;
                buttonAccept.Enabled=true;
            }

            checkBoxSetSecRMMLockdownMode.Visible=true;
            checkBoxRequireApprovalOnCopyOperations.Visible=true;
            // For launch requests both checkboxes can be changed and the copy list stays hidden.
            if(m_stringArraySafeGuiInfo[0]=="GetApprovalToLaunchSafeCopy")
            {
                checkBoxSetSecRMMLockdownMode.Enabled=true;
                checkBoxRequireApprovalOnCopyOperations.Enabled=true;
                this.Height=m_intShortHeight;
                groupBoxCopies.Visible=false;
                listBoxRequestingCopies.Visible=false;
                labelDoubleClickMessage.Visible=false;

                groupBoxCopies.Enabled=false;
                listBoxRequestingCopies.Enabled=false;
                labelDoubleClickMessage.Enabled=false;
                
            }
            else if(m_stringArraySafeGuiInfo[0]=="GetApprovalToPerformCopy")
            {
                // For copy requests the checkboxes are visible but disabled, so SendResponse sends
                // their current checked states unchanged.
                checkBoxSetSecRMMLockdownMode.Enabled=false;
                checkBoxRequireApprovalOnCopyOperations.Enabled=false;
                groupBoxCopies.Visible=true;
                listBoxRequestingCopies.Visible=true;
                labelDoubleClickMessage.Visible=true;

                groupBoxCopies.Enabled=true;
                listBoxRequestingCopies.Enabled=true;
                labelDoubleClickMessage.Enabled=true;
                this.Height=m_intMaxHeight;
            }
            
            return true;
        }

        private void buttonAccept_Click(object sender, System.EventArgs e)
        {
            SendResponse("Approved.");
        }
        
        
        private void buttonReject_Click(object sender, System.EventArgs e)
        {
            SendResponse("Rejected.");
        }

        /// <summary>
        /// Builds "&lt;lockdown flag&gt;&lt;response&gt;~&lt;approval flag&gt;" with each flag "1"
        /// or "0"; e.g. both checked and Accept gives "1Approved.~1". The reply is encrypted, sent
        /// and the socket closed. The form is reset for a new Connect whether or not sending
        /// failed.
        /// </summary>
        private void SendResponse(string stringResponse_in)
        {
            string stringError="";
            //Activity initiated by client -> send response back
            try
            {
                string stringEncryptedMessage = null;

                string stringResponse = string.Format("{0}{1}~{2}",
                    (checkBoxSetSecRMMLockdownMode.Checked ? "1" : "0"),
                    stringResponse_in,//result value of approval.
                    (checkBoxRequireApprovalOnCopyOperations.Checked? "1" : "0")
                    );
                CryptographyDll.CryptographyDllWrapper cCrypt = new CryptographyDll.CryptographyDllWrapper();
                stringEncryptedMessage = cCrypt.Encrypt(stringResponse);
                Byte[] bytesSent = Encoding.UTF8.GetBytes(stringEncryptedMessage);
                // A partial send is reported, but the socket is still closed.
                if (m_Socket.Send(bytesSent) != bytesSent.Length)
                {
                    stringError = "Did not send complete buffer for response.";
                }

                // If Send throws, this Close is skipped.
                m_Socket.Close();
            }
            catch (ArgumentNullException eArguementNull)
            {
                stringError = "Send: " + eArguementNull.Message;
            }
            catch (SocketException eSocket)
            {
                stringError = "Send: " + eSocket.Message;
            }
            catch (ObjectDisposedException eObjectDisposed)
            {
                stringError = "Send: " + eObjectDisposed.Message;
            }

            if(stringError.Length!=0)
            {
                MessageBox.Show(stringError,"SafeCopy Approver");
            }

            // Accept and Reject stay visible but disabled until the next request re-enables them.
            buttonConnect.Enabled=true;
            buttonAccept.Enabled=false;
            buttonReject.Enabled=false;
            checkBoxSetSecRMMLockdownMode.Enabled=false;
            checkBoxRequireApprovalOnCopyOperations.Enabled=false;

            groupBoxComputer.Text="Connect to computer:";
            textBoxComputer.Enabled=true;
            
        }
        
        /// <summary>
        /// Only shows an error icon; e.Cancel is not set, so focus can still leave the empty box.
        /// </summary>
        private void textBoxComputer_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if(textBoxComputer.Text.Trim().Length==0)
            {
                errorProvider1.SetError(textBoxComputer , "Please specify a computer.");
            }
        }
        
        private void listBoxRequestingCopies_DoubleClick(object sender, System.EventArgs e)
        {
            if(listBoxRequestingCopies.SelectedItem!=null)
            {
                if(listBoxRequestingCopies.SelectedIndex!=-1)
                {
                    // GetItemRectangle is given the selected index and its result is kept in
                    // rectangle.
                    System.Drawing.Rectangle rectangle= listBoxRequestingCopies.GetItemRectangle(listBoxRequestingCopies.SelectedIndex);
                    string stringName=listBoxRequestingCopies.SelectedItem.ToString();
                    if(stringName.Length!=0)
                    {
                        // Entries are expected to read "file <path>" or "directory <path>".
                        ViewFileOrDirectory(stringName);
                    }
                }
            }
        }

        /// <summary>
        /// Strips the "file " or "directory " prefix and turns a drive path into a path on the
        /// connected computer's drive share; e.g. with PC1, "file C:\data\a.txt" becomes
        /// "\\PC1\C$\data\a.txt". Slashes become backslashes, and the path is opened in Explorer
        /// only if it is a UNC path that exists.
        /// </summary>
        private void ViewFileOrDirectory(string stringLine_in)
        {
            string stringPathWithoutClientPrefix=null;
            if(stringLine_in.Substring(0,5) == "file ")
            {
                stringPathWithoutClientPrefix=stringLine_in.Replace("file ","");
            }
            else
            {
                stringPathWithoutClientPrefix=stringLine_in.Replace("directory ","");
            }
            
            // Paths of two characters or fewer are ignored without a message.
            if(stringPathWithoutClientPrefix.Length>2)
            {
                // A colon as the second character marks a drive-letter path.
                if(stringPathWithoutClientPrefix.Substring(1,1) == ":")
                {
                    stringPathWithoutClientPrefix=stringPathWithoutClientPrefix.Replace(":","$");
                    stringPathWithoutClientPrefix="\\\\" + textBoxComputer.Text.Trim() + "\\" + stringPathWithoutClientPrefix;
                }
                while(stringPathWithoutClientPrefix.IndexOf("/")!=-1)
                {
                    stringPathWithoutClientPrefix=stringPathWithoutClientPrefix.Replace("/","\\");
                }

                try
                {
                    Uri uriPath;
                    // Anything that does not parse as an absolute UNC URI, such as a relative
                    // path, is refused here.
                    if(!Uri.TryCreate(stringPathWithoutClientPrefix, UriKind.Absolute, out uriPath) || !uriPath.IsUnc)
                    {
                        MessageBox.Show("Cannot view: " + stringPathWithoutClientPrefix);
                    }
                    else if(Directory.Exists(stringPathWithoutClientPrefix))
                    {
                        // The path is quoted so names with spaces reach Explorer as a single
                        // argument.
                        ProcessStartInfo startInfoDirectory = new ProcessStartInfo("explorer.exe", "\"" + stringPathWithoutClientPrefix + "\"");
                        startInfoDirectory.UseShellExecute = false;
                        System.Diagnostics.Process.Start(startInfoDirectory);
                    }
                    else if(File.Exists(stringPathWithoutClientPrefix))
                    {
                        // For a file, /select opens the containing folder with the file
                        // highlighted.
                        ProcessStartInfo startInfoFile = new ProcessStartInfo("explorer.exe", "/select,\"" + stringPathWithoutClientPrefix + "\"");
                        startInfoFile.UseShellExecute = false;
                        System.Diagnostics.Process.Start(startInfoFile);
                    }
                    else
                    {
                        MessageBox.Show("Could not find: " + stringPathWithoutClientPrefix);
                    }
                }
                catch(Exception e)
                {
                    // Failures, for example a share the approver cannot access, are shown as the
                    // exception message.
                    MessageBox.Show(e.Message);
                }
            }
        }

        /// <summary>
        /// Clears any computer-name error, then opens the SafeCopyApprover topic of the secRMM CHM
        /// from the install directory or, failing that, this executable's folder.
        /// </summary>
        private void buttonHelp_Click(object sender, System.EventArgs e)
        {
            errorProvider1.SetError(textBoxComputer,"");
            errorProvider1.Clear();

            string stringHelpFile = GetSecRMMBaseInstallDirectory();
            if (stringHelpFile==null)
            {
                //Get folder application is executing from.
                stringHelpFile = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            bool bFoundHelpFile = false;
            string stringChmFileName = null;
            // GetDirectoryName can itself return null, so the fallback is checked too.
            if(stringHelpFile != null)
            {
                stringChmFileName = 
                    System.IO.Path.Combine(stringHelpFile,"secRMMMMCSnapIn.chm");
                if(System.IO.File.Exists(stringChmFileName)==true)
                {
                    bFoundHelpFile=true;
                }
            }
            if(bFoundHelpFile==true)
            {
                Help.ShowHelp(this,stringChmFileName,HelpNavigator.Topic , "SafeCopyApprover.htm");
            }
            else
            {
                MessageBox.Show("Could not find secRMM Help file.","secRMM");
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components holds the ErrorProvider created by the designer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.buttonConnect = new System.Windows.Forms.Button();
            this.buttonAccept = new System.Windows.Forms.Button();
            this.buttonReject = new System.Windows.Forms.Button();
            this.groupBoxComputer = new System.Windows.Forms.GroupBox();
            this.buttonDialogHelper = new System.Windows.Forms.Button();
            this.textBoxComputer = new System.Windows.Forms.TextBox();
            this.labelUserLabel = new System.Windows.Forms.Label();
            this.labelProgramLabel = new System.Windows.Forms.Label();
            this.labelPIDLabel = new System.Windows.Forms.Label();
            this.labelUser = new System.Windows.Forms.Label();
            this.labelProgram = new System.Windows.Forms.Label();
            this.labelPID = new System.Windows.Forms.Label();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.checkBoxSetSecRMMLockdownMode = new System.Windows.Forms.CheckBox();
            this.checkBoxRequireApprovalOnCopyOperations = new System.Windows.Forms.CheckBox();
            this.groupBoxCopies = new System.Windows.Forms.GroupBox();
            this.labelDoubleClickMessage = new System.Windows.Forms.Label();
            this.listBoxRequestingCopies = new System.Windows.Forms.ListBox();
            this.buttonHelp = new System.Windows.Forms.Button();
            this.groupBoxComputer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.groupBoxCopies.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonConnect
            // 
            this.buttonConnect.Location = new System.Drawing.Point(128, 46);
            this.buttonConnect.Name = "buttonConnect";
            this.buttonConnect.Size = new System.Drawing.Size(75, 23);
            this.buttonConnect.TabIndex = 0;
            this.buttonConnect.Text = "Connect";
            this.buttonConnect.UseVisualStyleBackColor = true;
            this.buttonConnect.Click += new System.EventHandler(this.buttonConnect_Click);
            // 
            // buttonAccept
            // 
            this.buttonAccept.Enabled = false;
            this.buttonAccept.Location = new System.Drawing.Point(147, 193);
            this.buttonAccept.Name = "buttonAccept";
            this.buttonAccept.Size = new System.Drawing.Size(75, 23);
            this.buttonAccept.TabIndex = 2;
            this.buttonAccept.Text = "Accept";
            this.buttonAccept.UseVisualStyleBackColor = true;
            this.buttonAccept.Visible = false;
            this.buttonAccept.Click += new System.EventHandler(this.buttonAccept_Click);
            // 
            // buttonReject
            // 
            this.buttonReject.Enabled = false;
            this.buttonReject.Location = new System.Drawing.Point(239, 192);
            this.buttonReject.Name = "buttonReject";
            this.buttonReject.Size = new System.Drawing.Size(75, 23);
            this.buttonReject.TabIndex = 3;
            this.buttonReject.Text = "Reject";
            this.buttonReject.UseVisualStyleBackColor = true;
            this.buttonReject.Visible = false;
            this.buttonReject.Click += new System.EventHandler(this.buttonReject_Click);
            // 
            // groupBoxComputer
            // 
            this.groupBoxComputer.Controls.Add(this.buttonDialogHelper);
            this.groupBoxComputer.Controls.Add(this.textBoxComputer);
            this.groupBoxComputer.Controls.Add(this.buttonConnect);
            this.groupBoxComputer.Location = new System.Drawing.Point(19, 13);
            this.groupBoxComputer.Name = "groupBoxComputer";
            this.groupBoxComputer.Size = new System.Drawing.Size(364, 80);
            this.groupBoxComputer.TabIndex = 4;
            this.groupBoxComputer.TabStop = false;
            this.groupBoxComputer.Text = "Connect to computer:";
            // 
            // buttonDialogHelper
            // 
            this.buttonDialogHelper.Location = new System.Drawing.Point(328, 20);
            this.buttonDialogHelper.Name = "buttonDialogHelper";
            this.buttonDialogHelper.Size = new System.Drawing.Size(32, 23);
            this.buttonDialogHelper.TabIndex = 6;
            this.buttonDialogHelper.Text = "...";
            this.buttonDialogHelper.Click += new System.EventHandler(this.buttonDialogHelper_Click);
            // 
            // textBoxComputer
            // 
            this.textBoxComputer.Location = new System.Drawing.Point(7, 20);
            this.textBoxComputer.Name = "textBoxComputer";
            this.textBoxComputer.Size = new System.Drawing.Size(300, 20);
            this.textBoxComputer.TabIndex = 0;
            this.textBoxComputer.Validating += new System.ComponentModel.CancelEventHandler(this.textBoxComputer_Validating);
            // 
            // labelUserLabel
            // 
            this.labelUserLabel.AutoSize = true;
            this.labelUserLabel.Location = new System.Drawing.Point(16, 100);
            this.labelUserLabel.Name = "labelUserLabel";
            this.labelUserLabel.Size = new System.Drawing.Size(32, 13);
            this.labelUserLabel.TabIndex = 5;
            this.labelUserLabel.Text = "User:";
            // 
            // labelProgramLabel
            // 
            this.labelProgramLabel.AutoSize = true;
            this.labelProgramLabel.Location = new System.Drawing.Point(16, 123);
            this.labelProgramLabel.Name = "labelProgramLabel";
            this.labelProgramLabel.Size = new System.Drawing.Size(49, 13);
            this.labelProgramLabel.TabIndex = 6;
            this.labelProgramLabel.Text = "Program:";
            // 
            // labelPIDLabel
            // 
            this.labelPIDLabel.AutoSize = true;
            this.labelPIDLabel.Location = new System.Drawing.Point(16, 146);
            this.labelPIDLabel.Name = "labelPIDLabel";
            this.labelPIDLabel.Size = new System.Drawing.Size(28, 13);
            this.labelPIDLabel.TabIndex = 7;
            this.labelPIDLabel.Text = "PID:";
            // 
            // labelUser
            // 
            this.labelUser.AutoSize = true;
            this.labelUser.Location = new System.Drawing.Point(71, 100);
            this.labelUser.Name = "labelUser";
            this.labelUser.Size = new System.Drawing.Size(13, 13);
            this.labelUser.TabIndex = 8;
            this.labelUser.Text = "?";
            // 
            // labelProgram
            // 
            this.labelProgram.AutoSize = true;
            this.labelProgram.Location = new System.Drawing.Point(71, 123);
            this.labelProgram.Name = "labelProgram";
            this.labelProgram.Size = new System.Drawing.Size(13, 13);
            this.labelProgram.TabIndex = 9;
            this.labelProgram.Text = "?";
            // 
            // labelPID
            // 
            this.labelPID.AutoSize = true;
            this.labelPID.Location = new System.Drawing.Point(71, 146);
            this.labelPID.Name = "labelPID";
            this.labelPID.Size = new System.Drawing.Size(13, 13);
            this.labelPID.TabIndex = 10;
            this.labelPID.Text = "?";
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // checkBoxSetSecRMMLockdownMode
            // 
            this.checkBoxSetSecRMMLockdownMode.AutoSize = true;
            this.checkBoxSetSecRMMLockdownMode.Checked = true;
            this.checkBoxSetSecRMMLockdownMode.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSetSecRMMLockdownMode.Location = new System.Drawing.Point(77, 222);
            this.checkBoxSetSecRMMLockdownMode.Name = "checkBoxSetSecRMMLockdownMode";
            this.checkBoxSetSecRMMLockdownMode.Size = new System.Drawing.Size(306, 17);
            this.checkBoxSetSecRMMLockdownMode.TabIndex = 11;
            this.checkBoxSetSecRMMLockdownMode.Text = "Put secRMM in Lockdown mode when user exits SafeCopy";
            this.checkBoxSetSecRMMLockdownMode.UseVisualStyleBackColor = true;
            this.checkBoxSetSecRMMLockdownMode.Visible = false;
            // 
            // checkBoxRequireApprovalOnCopyOperations
            // 
            this.checkBoxRequireApprovalOnCopyOperations.AutoSize = true;
            this.checkBoxRequireApprovalOnCopyOperations.Checked = true;
            this.checkBoxRequireApprovalOnCopyOperations.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxRequireApprovalOnCopyOperations.Location = new System.Drawing.Point(77, 245);
            this.checkBoxRequireApprovalOnCopyOperations.Name = "checkBoxRequireApprovalOnCopyOperations";
            this.checkBoxRequireApprovalOnCopyOperations.Size = new System.Drawing.Size(200, 17);
            this.checkBoxRequireApprovalOnCopyOperations.TabIndex = 12;
            this.checkBoxRequireApprovalOnCopyOperations.Text = "Require approval on copy operations";
            this.checkBoxRequireApprovalOnCopyOperations.UseVisualStyleBackColor = true;
            this.checkBoxRequireApprovalOnCopyOperations.Visible = false;
            // 
            // groupBoxCopies
            // 
            this.groupBoxCopies.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxCopies.Controls.Add(this.labelDoubleClickMessage);
            this.groupBoxCopies.Controls.Add(this.listBoxRequestingCopies);
            this.groupBoxCopies.Location = new System.Drawing.Point(19, 268);
            this.groupBoxCopies.Name = "groupBoxCopies";
            this.groupBoxCopies.Size = new System.Drawing.Size(439, 111);
            this.groupBoxCopies.TabIndex = 13;
            this.groupBoxCopies.TabStop = false;
            this.groupBoxCopies.Text = "Requesting copies:";
            this.groupBoxCopies.Visible = false;
            // 
            // labelDoubleClickMessage
            // 
            this.labelDoubleClickMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelDoubleClickMessage.AutoSize = true;
            this.labelDoubleClickMessage.Location = new System.Drawing.Point(8, 91);
            this.labelDoubleClickMessage.Name = "labelDoubleClickMessage";
            this.labelDoubleClickMessage.Size = new System.Drawing.Size(282, 13);
            this.labelDoubleClickMessage.TabIndex = 1;
            this.labelDoubleClickMessage.Text = "Double click row to view (note: proper permission required)";
            this.labelDoubleClickMessage.Visible = false;
            // 
            // listBoxRequestingCopies
            // 
            this.listBoxRequestingCopies.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listBoxRequestingCopies.FormattingEnabled = true;
            this.listBoxRequestingCopies.HorizontalScrollbar = true;
            this.listBoxRequestingCopies.Location = new System.Drawing.Point(7, 15);
            this.listBoxRequestingCopies.Name = "listBoxRequestingCopies";
            this.listBoxRequestingCopies.Size = new System.Drawing.Size(426, 69);
            this.listBoxRequestingCopies.TabIndex = 0;
            this.listBoxRequestingCopies.Visible = false;
            this.listBoxRequestingCopies.DoubleClick += new System.EventHandler(this.listBoxRequestingCopies_DoubleClick);
            // 
            // buttonHelp
            // 
            this.buttonHelp.Location = new System.Drawing.Point(392, 21);
            this.buttonHelp.Name = "buttonHelp";
            this.buttonHelp.Size = new System.Drawing.Size(75, 23);
            this.buttonHelp.TabIndex = 14;
            this.buttonHelp.Text = "Help";
            this.buttonHelp.UseVisualStyleBackColor = true;
            this.buttonHelp.Click += new System.EventHandler(this.buttonHelp_Click);
            // 
            // Form1
            // 
            this.AcceptButton = this.buttonConnect;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(479, 388);
            this.Controls.Add(this.buttonHelp);
            this.Controls.Add(this.groupBoxCopies);
            this.Controls.Add(this.checkBoxRequireApprovalOnCopyOperations);
            this.Controls.Add(this.checkBoxSetSecRMMLockdownMode);
            this.Controls.Add(this.labelPID);
            this.Controls.Add(this.labelProgram);
            this.Controls.Add(this.labelUser);
            this.Controls.Add(this.labelPIDLabel);
            this.Controls.Add(this.labelProgramLabel);
            this.Controls.Add(this.labelUserLabel);
            this.Controls.Add(this.groupBoxComputer);
            this.Controls.Add(this.buttonReject);
            this.Controls.Add(this.buttonAccept);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.Text = "secRMM SafeCopy Approver";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.groupBoxComputer.ResumeLayout(false);
            this.groupBoxComputer.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.groupBoxCopies.ResumeLayout(false);
            this.groupBoxCopies.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
