/*
 * Runs the window's two-step flow on background threads. Grid_Loaded starts a worker that raises
 * an event. Its handler gets an API access token and requests a QR code, using the issuance
 * template in Issue mode and the presentation template otherwise, then hands the image and PIN to
 * the UI thread. A second event starts another worker that asks for the result using the saved
 * state id. In Live mode, results and EjectDevice-prefixed errors are written to a memory-mapped
 * file opened by the caller; other modes show them in message boxes. Every exit goes through
 * App.ShutdownApp with a code saying how the flow ended.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using static secRMMGetAzureVC.App;

namespace secRMMGetAzureVC
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created fresh by RequestApiAccessToken. The QR-code request reads its access token, so
        /// the token request must succeed first.
        /// </summary>
        private AzureActiveDirectoryVerifiableCredentials.GetApiAccessToken m_GetApiAccessToken;

        /// <summary>
        /// Event payload; both raisers set Prop1 to an empty string, and the handlers here ignore
        /// it.
        /// </summary>
        public class DataForScanQrCode
        {
            public string Prop1 { get; set; }
        }
        /// <summary>
        /// Raised on the first worker thread, so its handler runs there and must use the Dispatcher
        /// to touch any control.
        /// </summary>
        public event EventHandler<DataForScanQrCode> m_eventGetQrCodeFromAzureVerifiableCredentialsService;
        /// <summary>
        /// Raised on the same worker after a QR code has been obtained; its handler starts the
        /// second worker.
        /// </summary>
        public event EventHandler<DataForScanQrCode> m_eventWaitForUserToScanQrCode;

        /// <summary>
        /// Filled from the QR-code response; the second worker later passes the state id to fetch
        /// the result.
        /// </summary>
        private string m_stringRequestId;       // globally scoped
        private string m_stringStateId;         // globally scoped
        private string m_stringPIN = "";        // globally scoped
        private BitmapImage m_BitmapImageQrCode;    // globally scoped

        /// <summary>
        /// Prefix placed, followed by one space, before every error message sent to the caller in
        /// Live mode.
        /// </summary>
        const string g_TEXTEjectDevice = "EjectDevice";

        public MainWindow()
        {
            InitializeComponent();

            // Plain assignment makes this the only handler of the first event, while += adds to
            // the second. Both are wired before the grid loads and starts the flow.
            m_eventGetQrCodeFromAzureVerifiableCredentialsService = GetQrCodeFromAzureVerifiableCredentialsService;
            m_eventWaitForUserToScanQrCode += GetVerifyCredentialsResultEventMethod;
        }

        /// <summary>
        /// Shows the error first, then forwards it to the caller in Live mode only. MessageBox.Show
        /// is modal, so the caller is notified only after the box is closed.
        /// </summary>
        private void ProcessError( string stringError_in )
        {
            ShowError(stringError_in);
            SendErrorGetQrCodeResultsToCaller(stringError_in);
        }
        private void ShowError(string stringError_in)
        {
            MessageBoxButton buttons = MessageBoxButton.OK;
            MessageBoxImage image = MessageBoxImage.Error;
            MessageBoxResult defaultResult = MessageBoxResult.OK;

            MessageBox.Show(
                    stringError_in,
                    App.m_stringWindowTitle,
                    buttons,
                    image,
                    defaultResult);
        }
        /// <summary>
        /// Reports any failure through ProcessError before returning false, so callers only need to
        /// stop.
        /// </summary>
        private bool RequestApiAccessToken()
        {
            m_GetApiAccessToken = new AzureActiveDirectoryVerifiableCredentials.GetApiAccessToken();
            bool boolResult = m_GetApiAccessToken.RequestApiAccessToken();
            if (!boolResult)
            {
                string stringErrorMessage = $"ERROR, could not retrieve Azure Access Token\n{m_GetApiAccessToken.m_stringErrorMessage}";
                ProcessError(stringErrorMessage);
            }
            return boolResult;
        }

        private bool CallAzureRequestServiceRestApiToGetQrCodeImage()
        {
            bool boolResult = false;
            string stringPresentationRequestPayloadTemplateResourceName = null;

            AzureActiveDirectoryVerifiableCredentials.CallAzureRequestServiceRestApiToGetQrCodeImage objQrCodeRequest = null;
            // Only Issue selects the issuance template and request class; Test, Live and NotSet
            // all use presentation. The template is named as an embedded resource.
            if( (((App)Application.Current).m_enumExecutionMode == _enumExecutionMode.Issue))
            {
                stringPresentationRequestPayloadTemplateResourceName = "secRMMGetAzureVC.secRMMGetAzureVCIssuanceRequestPayloadTemplate.txt";
                objQrCodeRequest = new AzureActiveDirectoryVerifiableCredentials.CallAzureRequestServiceRestApiToGetQrCodeImageIssuance();
            }
            else
            {
                stringPresentationRequestPayloadTemplateResourceName = "secRMMGetAzureVC.secRMMGetAzureVCPresentationRequestPayloadTemplate.txt";
                objQrCodeRequest = new AzureActiveDirectoryVerifiableCredentials.CallAzureRequestServiceRestApiToGetQrCodeImagePresentation();
            }

            try
            {
                // An exception here leaves boolResult false, so the "(2)" branch below runs as
                // well and a second error is reported.
                boolResult = objQrCodeRequest.GetQrCode(m_GetApiAccessToken.m_stringAccessToken, stringPresentationRequestPayloadTemplateResourceName);
            }
            catch (Exception exception) {
                var stringErrorMessage = $"ERROR, could not retrieve QrCode from Azure(1)\n{exception.Message}";
                ProcessError(stringErrorMessage);
            }

            Log("CallAzureRequestServiceRestApiToGetQrCodeImage: 4...");
            if (boolResult)
            {
                // Saved for later steps: ShowQrCodeAndPinOnTheScreen displays the bitmap and PIN,
                // and the second worker uses the state id.
                m_stringRequestId = objQrCodeRequest.GetRequestId();
                m_stringStateId = objQrCodeRequest.GetStateId();
                m_BitmapImageQrCode = objQrCodeRequest.GetQrCodeBitmapImage();
                m_stringPIN = objQrCodeRequest.GetPin();
            }
            else
            {
                var stringErrorMessage = $"ERROR, could not retrieve QrCode from Azure(2)\n{objQrCodeRequest.m_stringErrorMessage}";
                ProcessError(stringErrorMessage);
            }
            return boolResult;
        }
        /// <summary>
        /// Looks up the parent through WMI's Win32_Process ParentProcessId, an unsigned 32-bit
        /// value, hence the cast through uint. Returns null when the query fails, finds no row, or
        /// the parent has already exited, because GetProcessById throws in that case.
        /// </summary>
        private Process GetParentProcess(Process process)
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    $"SELECT * FROM Win32_Process WHERE ProcessId={process.Id}"))
                {
                    return searcher.Get().OfType<System.Management.ManagementObject>()
                        .Select(p =>
                        {
                            return Process.GetProcessById((int)(uint)p["ParentProcessId"]);
                        })
                        .FirstOrDefault();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens a memory-mapped file that the caller must already have created, named from the
        /// caller info, this process's parent id and the SID, so all three must match on both
        /// sides. Each char is written as a two-byte UTF-16 unit from offset 0, and no length or
        /// terminator is added.
        /// </summary>
        private void SendGetQrCodeResultsToSecRMM1Wmi(string stringResults_in)
        {
            if (String.IsNullOrEmpty(stringResults_in) == false)
            {
                try
                {
                    Process currentProcess = GetParentProcess(Process.GetCurrentProcess());
                    // A null parent throws here and is caught below, so the result is shown as an
                    // error instead of written.
                    string stringCurrentProcessId = currentProcess.Id.ToString();

                    App app = (App)Application.Current;
                    var file = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(String.Format("Global\\{0}_{1}_{2}_secRMM", app.g_strCallerInfo, stringCurrentProcessId, app.g_strSid), System.IO.MemoryMappedFiles.MemoryMappedFileRights.Write);
                    var accessor = file.CreateViewAccessor();
                    char[] StringArray = stringResults_in.ToCharArray();
                    accessor.WriteArray(0, StringArray, 0, StringArray.Length);
                    accessor.Dispose();
                    file.Dispose();
                }
                catch (Exception e)
                {
                    ShowError("SendGetQrCodeResultsToCaller: ERROR: " + e.Message);
                }
            }
            else
            {
                ShowError("SendGetQrCodeResultsToCaller: ERROR: "+ $"no results.");
            }
        }
        /// <summary>
        /// Turns an error into "EjectDevice &lt;message&gt;" and sends it only in Live mode; an
        /// empty message or any other mode sends nothing.
        /// </summary>
        private void SendErrorGetQrCodeResultsToCaller(string stringResults_in)
        {
            if (String.IsNullOrEmpty(stringResults_in) == false)
            {
                string stringMessage = $"{g_TEXTEjectDevice} {stringResults_in}";
                if (((App)Application.Current).m_enumExecutionMode == _enumExecutionMode.Live)
                {
                    Log("GetVerifyCredentialsResults: sending error results to caller...");
                    SendGetQrCodeResultsToSecRMM1Wmi(stringMessage);
                }
            }
        }

        /// <summary>
        /// Worker that fetches the token and QR code; created in Grid_Loaded.
        /// </summary>
        private System.ComponentModel.BackgroundWorker m_BackgroundWorkerGetQrCode;
        /// <summary>
        /// Worker that waits for the scan result; created in GetVerifyCredentialsResults after a QR
        /// code has been obtained.
        /// </summary>
        private System.ComponentModel.BackgroundWorker m_BackgroundWorkerWaitForAuthenticatorResponse;

        /// <summary>
        /// Runs on a worker thread. Controls are changed only through Dispatcher.Invoke, while
        /// message boxes are shown directly from this thread. The return code stays 0 for a Live
        /// success, becomes -2 when a result is only displayed, and becomes -3 when no result comes
        /// back.
        /// </summary>
        private void backgroundWorker_DoWorkWaitForUserToScanQrCode(object sender, DoWorkEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                LabelPleaseScanThisQrCode.Visibility = Visibility.Visible;
            });

            AzureActiveDirectoryVerifiableCredentials.CallPrivoriaWebSiteToGetJsonResult objResultRequest =
                new AzureActiveDirectoryVerifiableCredentials.CallPrivoriaWebSiteToGetJsonResult();

            Log("GetVerifyCredentialsResults: getting results (from after user scans QrCode)...");
            // Uses the state id saved by CallAzureRequestServiceRestApiToGetQrCodeImage.
            bool boolResult = objResultRequest.GetResultFromJson(m_stringStateId);

            int l_intReturnCode = 0;
            if (boolResult)
            {
                string stringResults = objResultRequest.m_stringMessage;

                // In Live mode the result goes to the caller's memory-mapped file; in Test, Issue
                // or NotSet it is only shown to the user.
                if (((App)Application.Current).m_enumExecutionMode == _enumExecutionMode.Live )
                {
                    Log("GetVerifyCredentialsResults: sending positive results to caller...");
                    SendGetQrCodeResultsToSecRMM1Wmi(stringResults);
                }
                else
                {
                    MessageBoxButton buttons = MessageBoxButton.OK;
                    MessageBoxImage image = MessageBoxImage.Information;
                    MessageBoxResult defaultResult = MessageBoxResult.OK;

                    MessageBox.Show(
                            stringResults,
                            App.m_stringWindowTitle,
                            buttons,
                            image,
                            defaultResult);

                    l_intReturnCode = (-2);
                }
            }
            else
            {
                string stringMessage = objResultRequest.m_stringErrorMessage;
                ProcessError(stringMessage);
                l_intReturnCode = (-3);
            }
            Log("GetVerifyCredentialsResults: terminating...");
            // BeginInvoke queues the shutdown on the UI thread and lets this worker finish; the
            // delegate captures the final return code.
            this.Dispatcher.BeginInvoke((Action)delegate () { App.ShutdownApp(l_intReturnCode); });
        }
        void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                // The user canceled the operation.
                MessageBox.Show("Operation was canceled");
            }
            else if (e.Error != null)
            {
                // There was an error during the operation.
                MessageBox.Show(e.Error.Message);
            }
        }
        /// <summary>
        /// Called from the first worker. The bitmap is frozen so the UI thread can use an object
        /// created on another thread, and the PIN text is built before the delegate runs. With a
        /// null bitmap only a message box appears: nothing is sent to the caller, and the flow
        /// still goes on to wait for a result.
        /// </summary>
        private void ShowQrCodeAndPinOnTheScreen()
        {
            if (m_BitmapImageQrCode != null)
            {
                BitmapSource l_BitmapSource = m_BitmapImageQrCode;
                l_BitmapSource.Freeze();

                string l_stringPIN = "PIN: " + m_stringPIN;

                this.Dispatcher.BeginInvoke((Action)delegate ()
                {
                    LabelRetrievingQrCodeFromAzure.Visibility = Visibility.Hidden;
                    LabelPleaseScanThisQrCode.Visibility = Visibility.Visible;

                    ImageQrCode.Source = l_BitmapSource;

                    LabelPin.Content = l_stringPIN;
                    // The PIN text is always set, but its label is shown only in Issue mode.
                    if (((App)Application.Current).m_enumExecutionMode == _enumExecutionMode.Issue)
                        LabelPin.Visibility = Visibility.Visible;

                    // The first bar is reset and hidden, and the second bar shows indeterminate
                    // progress while the scan result is awaited.
                    ProgressBar1.Value = ProgressBar1.Maximum;                    
                    ProgressBar1.Value = 0;
                    ProgressBar1.Visibility = Visibility.Hidden;

                    ProgressBar2.Visibility = Visibility.Visible;
                    ProgressBar2.Value = 0;
                    ProgressBar2.IsIndeterminate = true;
                });
            }
            else
            {
                ShowError("ShowQrCode: ERROR: QrCode Bitmap is null.");
            }
        }
        /// <summary>
        /// Starts the second worker and returns at once, so the first worker ends while this one
        /// waits for the result.
        /// </summary>
        private void GetVerifyCredentialsResults()
        {
            Log("GetVerifyCredentialsResults: starting thread...");
            m_BackgroundWorkerWaitForAuthenticatorResponse = new BackgroundWorker();
            m_BackgroundWorkerWaitForAuthenticatorResponse.DoWork += new DoWorkEventHandler(backgroundWorker_DoWorkWaitForUserToScanQrCode);
            m_BackgroundWorkerWaitForAuthenticatorResponse.RunWorkerAsync();
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Starts the flow when the grid loads, so the window is already visible while the token
        /// and QR code are fetched.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Run the code on a background thread so that the window doesn't lock up.  Callback is DoWork_GetQrCode
            m_BackgroundWorkerGetQrCode = new BackgroundWorker();
            m_BackgroundWorkerGetQrCode.DoWork += new DoWorkEventHandler(DoWork_GetQrCode);
            m_BackgroundWorkerGetQrCode.RunWorkerAsync();

            // These run on the UI thread while the worker may already be running; the worker
            // changes controls only through the Dispatcher.
            ProgressBar1.Value = 0;
            ProgressBar1.IsIndeterminate = true;
            ProgressBar2.Visibility = Visibility.Hidden;
        }
        private void DoWork_GetQrCode(object sender, DoWorkEventArgs e)
        {
            // The null-conditional call does nothing if no handler is attached; the constructor
            // attaches GetQrCodeFromAzureVerifiableCredentialsService.
            m_eventGetQrCodeFromAzureVerifiableCredentialsService?.Invoke(this, new DataForScanQrCode { Prop1 = "" });
         }
        /// <summary>
        /// Runs on the first worker thread. After a token failure this method ends with the error
        /// reported and no shutdown scheduled here, while a QR-code failure schedules exit code -4.
        /// </summary>
        private void GetQrCodeFromAzureVerifiableCredentialsService(object sender, DataForScanQrCode e)
        {
            Log("GetQrCodeFromAzureVerifiableCredentialsService: calling RequestApiAccessToken");
            // Invoke waits until the labels are hidden, so they are hidden before any network
            // request starts.
            this.Dispatcher.Invoke(() =>
            {
                LabelPleaseScanThisQrCode.Visibility = Visibility.Hidden;
                LabelPin.Visibility = Visibility.Hidden;
            });
            bool boolResult = RequestApiAccessToken();
            if (boolResult)
            {
                Log("GetQrCodeFromAzureVerifiableCredentialsService: calling CallAzureRequestServiceRestApiToGetQrCodeImage");
                bool boolResult_QrCodeImage = CallAzureRequestServiceRestApiToGetQrCodeImage();
                if (boolResult_QrCodeImage)
                {
                    Log("GetQrCodeFromAzureVerifiableCredentialsService: calling ShowQrCode");
                    ShowQrCodeAndPinOnTheScreen();
                }
                if (boolResult_QrCodeImage)
                {
                    m_eventWaitForUserToScanQrCode?.Invoke(this, new DataForScanQrCode { Prop1 = "" });
                }
                else
                {
                    // Exit -4: no QR code. The error was already reported in
                    // CallAzureRequestServiceRestApiToGetQrCodeImage. Shutdown must run on the UI
                    // thread.
                    this.Dispatcher.BeginInvoke((Action)delegate () { App.ShutdownApp(-4); });
                }
            }
        }
        /// <summary>
        /// Handles the second event, still on the first worker thread.
        /// </summary>
        private void GetVerifyCredentialsResultEventMethod(object sender, DataForScanQrCode e)
        {
                GetVerifyCredentialsResults();
        }

        /// <summary>
        /// Cancel exits with -5 at any stage; it runs on the UI thread, so it calls ShutdownApp
        /// directly.
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            App.ShutdownApp(-5);
        }

        /// <summary>
        /// Prefixes entries with the class name. Inside this class, unqualified Log calls resolve
        /// here instead of to the App.Log brought in by using static.
        /// </summary>
        public static void Log(String stringLogData_in)
        {
            App.Log($"{nameof(MainWindow)}: {stringLogData_in}");
        }

    }
}
