/*
 * Requests a verifiable credentials QR code from the hosted verified ID REST service, then reads
 * the scan outcome back from a results web page. A caller builds the issuance or presentation
 * subclass and calls GetQrCode with an access token and the name of an embedded JSON template.
 * GetJsonRequestPayload fills that template with tenant, DID, manifest, a random PIN, a new state
 * GUID and the Windows user's name, and a 201 response is deserialized into the success model.
 * GetQrCodeBitmap, GetQrCodeBitmapImage and GetRequestId depend on that success, while GetStateId
 * and GetPin return what the payload step generated. The results class fetches JSON by state id,
 * reads its requestStatus, and rereads the same bytes as an error or presentation model; both
 * classes report failures through public message fields instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Linq;
using System.Net;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Globalization;

/// <summary>
/// Name:CallAzureRequestServiceRestApiToGetQrCodeImage
/// Description: This class will call verifiable credentials service
/// </summary>

namespace secRMMGetAzureVC.AzureActiveDirectoryVerifiableCredentials
{
    //-------------------------------------------------
    /// <summary>
    /// Requests a verifiable credentials QR code.
    /// </summary>
    public class CallAzureRequestServiceRestApiToGetQrCodeImage
    {
        /// <summary>
        /// Inserted into the template in place of the IssuanceType placeholder, for both the
        /// issuance and the presentation request.
        /// </summary>
        public const string m_stringIssuanceType = "VerifiedCredentialSecRMM";
        /// <summary>
        /// Set only when GetQrCode gets a 201 response; GetQrCodeBitmap dereferences it without a
        /// null check, so it must follow a successful GetQrCode.
        /// </summary>
        protected VerifiableCredentialsGetQrCodeResponseSuccess m_VerifiableCredentialsGetQrCodeResponse = null;
        protected VerifiableCredentialsGetQrCodeResponseError m_VerifiableCredentialsGetQrCodeResponseError = null;
        protected string m_stringURLSuffix;
        /// <summary>
        /// Overwritten by a failed request, but also set when reading the user's name fails, so it
        /// can hold text even after GetQrCode returns true.
        /// </summary>
        public string m_stringErrorMessage = "";
        /// <summary>
        /// Filled by GetJsonRequestPayload on each non-empty template; stays empty if the template
        /// is missing or empty.
        /// </summary>
        protected string m_stringPIN = "";
        protected string m_stringGuidState = "";

        /// <summary>
        /// The suffix picks the service endpoint; the two subclasses below pass
        /// createIssuanceRequest or createPresentationRequest.
        /// </summary>
        public CallAzureRequestServiceRestApiToGetQrCodeImage(string stringURLSuffix_in)
        {
            m_stringURLSuffix = stringURLSuffix_in;
        }

        public bool GetQrCode(string stringAccessToken_in, string stringTemplateFileName_in)
        {
            bool fSuccess = false;
            // For the issuance subclass this gives
            // .../verifiablecredentials/createIssuanceRequest.
            string stringURL = string.Format("https://verifiedid.did.msidentity.com/v1.0/verifiablecredentials/{0}", m_stringURLSuffix);
            string stringDataFromServer = string.Empty;

            try
            {
                //create http request
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(stringURL);
                httpWebRequest.Method = "POST";
                // The token is the value GetApiAccessToken obtains, sent as an OAuth bearer
                // credential.
                httpWebRequest.Headers.Add("Authorization", string.Format(CultureInfo.InvariantCulture, "Bearer {0}", stringAccessToken_in));

                //create web request payload
                string stringJsonPayload = GetJsonRequestPayload(stringTemplateFileName_in);
                Log(string.Format("Sending\n{0}\nto URL\n{1}", stringJsonPayload, stringURL));
                // UTF-8 encoding keeps any non-ASCII character in the filled template, such as an
                // accented user name. ContentLength below must match this byte count,
                // not the string length.
                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(stringJsonPayload);
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.ContentLength = byteArray.Length;

                // write payload
                System.IO.Stream stream = httpWebRequest.GetRequestStream();
                stream.Write(byteArray, 0, byteArray.Length);
                stream.Close();

                // read create webapi response.
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    stringDataFromServer = streamReader.ReadToEnd();
                    // The body is re-encoded into a stream because DataContractJsonSerializer
                    // reads from a stream, not a string.
                    MemoryStream memoryStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringDataFromServer));
                    // Only 201 Created counts as success; a 200 or other non-error status is
                    // parsed with the error model instead.
                    if (httpWebResponse.StatusCode == HttpStatusCode.Created)
                    {
                        m_VerifiableCredentialsGetQrCodeResponse = new VerifiableCredentialsGetQrCodeResponseSuccess();
                        System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(m_VerifiableCredentialsGetQrCodeResponse.GetType());
                        m_VerifiableCredentialsGetQrCodeResponse = (VerifiableCredentialsGetQrCodeResponseSuccess)ser.ReadObject(memoryStream);
                        fSuccess = true;
                    }
                    else
                    {
                        m_VerifiableCredentialsGetQrCodeResponseError = new VerifiableCredentialsGetQrCodeResponseError();
                        System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(m_VerifiableCredentialsGetQrCodeResponseError.GetType());
                        m_VerifiableCredentialsGetQrCodeResponseError = (VerifiableCredentialsGetQrCodeResponseError)ser.ReadObject(memoryStream);
                        // The code is concatenated into the format string and the server message
                        // fills {0}, giving "... code=X, message".
                        m_stringErrorMessage = string.Format("CallRequestServiceRestApi.GetQrCode: Server Error: code=" + m_VerifiableCredentialsGetQrCodeResponseError.error.code + ", {0}",
                            m_VerifiableCredentialsGetQrCodeResponseError.error.message);
                    }
                }
                httpWebResponse.Close();
                httpWebResponse.Dispose();
            }
            catch (Exception Dump)
            {
                // Any failure, including a missing template resource or unparseable JSON, ends
                // here and the method returns false.
                m_stringErrorMessage = string.Format("CallRequestServiceRestApi.GetQrCode: Exception: " + Dump.Message);
            }

            return fSuccess;
        }

        /// <summary>
        /// Reads the json template from the resources and fills in its values.
        /// </summary>
        /// <param name="stringTemplateFileName_in"></param>
        /// <returns></returns>
        protected string GetJsonRequestPayload(string stringTemplateFileName_in)
        {
            string stringRequestPayload = "";

            //create web request payload
            string stringJson = null;
            // The argument is a manifest resource name; if no resource matches, the stream is null
            // and the StreamReader constructor throws, which GetQrCode's catch reports.
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(stringTemplateFileName_in))
            using (StreamReader chkreader = new StreamReader(stream))
            {
                stringJson = chkreader.ReadToEnd();
            }

            // apply settings to payload.
            if (!string.IsNullOrEmpty(stringJson))
            {
                string stringUrlCallback = "https://www.privoriatechnologies.com/Products/secRMM/Vendors/Microsoft/secRMM_MicrosoftVerifiableCredentialsGetQrCodeCallback.aspx";
                // DID, manifest and tenant come from settings held on the running App object.
                string stringDID = ((App)Application.Current).m_stringDID;
                string stringManifest = ((App)Application.Current).m_stringManifest;

                //get current user attributes
                string stringUserGivenName = "";
                string stringUserSurname = "";
                try
                {
                    NTAccount ntaccount = new NTAccount(WindowsIdentity.GetCurrent().Name);
                    UserPrincipal currentUserPrincipal = null;
                    // Reads the directory entry of the current Windows user; on a machine not
                    // joined to a domain this can throw, which is caught so the request still
                    // proceeds.
                    currentUserPrincipal = UserPrincipal.Current;
                    stringUserGivenName = currentUserPrincipal.GivenName;
                    stringUserSurname = currentUserPrincipal.Surname;
                    // Fallback order for the first name is GivenName, then SamAccountName, then
                    // "unknown".
                    if (string.IsNullOrEmpty(stringUserGivenName))
                    {
                        if (!string.IsNullOrEmpty(currentUserPrincipal.SamAccountName))
                        {
                            stringUserGivenName = currentUserPrincipal.SamAccountName;
                        }
                        else
                        {
                            stringUserGivenName = "unknown";
                        }
                    }
                }
                catch (Exception Dump)
                {
                    // The error text is kept even though processing continues.
                    m_stringErrorMessage = Dump.Message;
                    Log("Error getting user information, will contine though:" + m_stringErrorMessage);
                }

                string strVCClientUser = "unknown";
                // Covers the exception path, where the names are still empty, and a missing
                // Surname, so neither placeholder is ever replaced with an empty string.
                if (string.IsNullOrEmpty(stringUserGivenName))
                {
                    stringUserGivenName = strVCClientUser;
                }
                if (string.IsNullOrEmpty(stringUserSurname))
                {
                    stringUserSurname = strVCClientUser;
                }

                // provide PIN
                int intMin = 1000;
                int intMax = 9999;
                byte[] byteArrayRandom = new byte[4];
                using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    rng.GetBytes(byteArrayRandom);
                }
                // The four random bytes form a uint, which is reduced modulo 8999 and offset by
                // 1000, giving 1000 to 9998. For example, a uint of 10000 gives 10000 % 8999 =
                // 1001, so the PIN is 2001.
                int iRandomPin = intMin + (int)(BitConverter.ToUInt32(byteArrayRandom, 0) % (uint)(intMax - intMin));
                m_stringPIN = iRandomPin.ToString();

                // generate unique state.
                Guid guid = Guid.NewGuid();
                // A new GUID per payload identifies this request; GetStateId returns it, and
                // GetResultFromJson takes a state id as its lookup key.
                m_stringGuidState = guid.ToString();

                // replace template "~~~xyz~~~"
                stringJson = stringJson.Replace("~~~TENANTID~~~", ((App)Application.Current).m_stringTenantId);
                stringJson = stringJson.Replace("~~~UrlCallback~~~", stringUrlCallback);
                stringJson = stringJson.Replace("~~~State~~~", m_stringGuidState);
                stringJson = stringJson.Replace("~~~DID1~~~", stringDID);
                // The same DID fills two separate placeholders in the template.
                stringJson = stringJson.Replace("~~~DID2~~~", stringDID);
                stringJson = stringJson.Replace("~~~IssuanceType~~~", m_stringIssuanceType);
                stringJson = stringJson.Replace("~~~IssuanceManifest~~~", stringManifest);
                stringJson = stringJson.Replace("~~~PIN~~~", m_stringPIN);
                stringJson = stringJson.Replace("~~~FirstName~~~", stringUserGivenName);
                stringJson = stringJson.Replace("~~~LastName~~~", stringUserSurname);

                // assign json data string
                stringRequestPayload = stringJson;
            }

            return stringRequestPayload;
        }

        /// <summary>
        /// Converts the GDI+ QR bitmap into a WPF image source for display.
        /// </summary>
        public BitmapImage GetQrCodeBitmapImage()
        {
            Bitmap bitmap = GetQrCodeBitmap();
            using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
            {
                // Saving as BMP re-encodes the pixels into a stream that BitmapImage can decode.
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                // The stream must be rewound after Save, or BitmapImage would read from its end
                // and find no data.
                memory.Position = 0;
                BitmapImage bitmapimage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                // OnLoad makes EndInit read the whole stream at once, so the image stays usable
                // after the using block disposes the memory stream.
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();
                return bitmapimage;
            }
        }

        public Bitmap GetQrCodeBitmap()
        {
            Bitmap bitmap = null;
            // The qrCode value is a data URI such as "data:image/png;base64,AAAA"; the lazy type
            // group stops at the first comma ("png;base64"), and the data group takes the Base64
            // text after it, which is decoded to image bytes.
            using (System.IO.MemoryStream memory = new System.IO.MemoryStream(Convert.FromBase64String(Regex.Match(m_VerifiableCredentialsGetQrCodeResponse.qrCode, "data:image/(?<type>.+?),(?<data>.+)").Groups["data"].Value)))
            {
                // GDI+ may need a source stream for the image's lifetime, so the decoded image
                // is copied into a Bitmap that does not depend on the stream disposed right after.
                using (Bitmap bitmapSource = new Bitmap(memory))
                {
                    bitmap = new Bitmap(bitmapSource);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Returns an empty string until a successful GetQrCode has stored a response with a
        /// requestId.
        /// </summary>
        public string GetRequestId()
        {
            string strRequestId = "";
            if (m_VerifiableCredentialsGetQrCodeResponse != null && !string.IsNullOrEmpty(m_VerifiableCredentialsGetQrCodeResponse.requestId))
            {
                strRequestId = m_VerifiableCredentialsGetQrCodeResponse.requestId;
            }
            return strRequestId;
        }

        public string GetStateId()
        {
            return m_stringGuidState;
        }

        public string GetPin()
        {
            return m_stringPIN;
        }

        /// <summary>
        /// Prefixes each line so its source can be told apart in the shared App log.
        /// </summary>
        public static void Log(string stringLogData_in)
        {
            App.Log(string.Format("CallAzureRequestServiceRestApiToGetQrCodeImageBase: {0}", stringLogData_in));
        }
    }
    /// <summary>
    /// Issuance variant: posts to the createIssuanceRequest endpoint.
    /// </summary>
    class CallAzureRequestServiceRestApiToGetQrCodeImageIssuance : CallAzureRequestServiceRestApiToGetQrCodeImage
    {
        public const string m_stringURLSuffixIssuance = "createIssuanceRequest";
        public CallAzureRequestServiceRestApiToGetQrCodeImageIssuance() : 
            base(CallAzureRequestServiceRestApiToGetQrCodeImageIssuance.m_stringURLSuffixIssuance)
        {
        }
    }
    /// <summary>
    /// Presentation variant: posts to the createPresentationRequest endpoint.
    /// </summary>
    class CallAzureRequestServiceRestApiToGetQrCodeImagePresentation : CallAzureRequestServiceRestApiToGetQrCodeImage
    {
        public const string m_stringURLSuffixPresentation = "createPresentationRequest";
        public CallAzureRequestServiceRestApiToGetQrCodeImagePresentation() :
            base(CallAzureRequestServiceRestApiToGetQrCodeImagePresentation.m_stringURLSuffixPresentation)
        {
        }
    }
    //-------------------------------------------------
    /// <summary>
    /// server model
    /// </summary>
    [DataContract]
    public class VerifiableCredentialsGetQrCodeResponseError1_2_1
    {
        /// <summary>
        /// Inside the error object its code is read from requestStatus, which GetErrorFromJson uses
        /// as the error code.
        /// </summary>
        [DataMember]
        public string requestStatus { get; set; }
        [DataMember]
        public string message { get; set; }
    }

    //-------------------------------------------------
    /// <summary>
    /// server 1.2 model
    /// </summary>
    [DataContract]
    public class VerifiableCredentialsGetQrCodeResponseError1_2
    { 
        [DataMember]
        public string requestId { get; set; }
        [DataMember]
        public string requestStatus { get; set; }
        [DataMember]
        public string state { get; set; }
        /// <summary>
        /// Absent from the JSON means null here, which GetErrorFromJson checks before reading.
        /// </summary>
        [DataMember]
        public VerifiableCredentialsGetQrCodeResponseError1_2_1 error { get; set; }
    }

    //-------------------------------------------------
    /// <summary>
    /// server 1.2 model
    /// </summary>
    [DataContract]
    public class VerifiableCredentialsGetQrCodeResponse
    {
        /// <summary>
        /// Minimal model used first to read only requestStatus; the serializer ignores JSON members
        /// it has no property for.
        /// </summary>
        [DataMember]
        public string requestId { get; set; }
        [DataMember]
        public string requestStatus { get; set; }
        [DataMember]
        public string state { get; set; }
    }

    //-------------------------------------------------
    /// <summary>
    /// server 1.2 model
    /// </summary>
    [DataContract]
    public class verifiedCredentialsDataCredentialState
    {
        [DataMember]
        public string revocationStatus { get; set; }
    }

    //-------------------------------------------------
    /// <summary>
    /// server 1.2 model
    /// </summary>
    [DataContract]
    public class verifiedCredentialsDataClaims
    {
        [DataMember]
        public string givenName { get; set; }
        [DataMember]
        public string familyName { get; set; }
    }

    //-------------------------------------------------
    /// <summary>
    /// server 1.2 model
    /// </summary>
    [DataContract]
    public class verifiedCredentialsDataTypeClass
    {
        [DataMember]
        public string VerifiableCredential { get; set; }
    }

    //-------------------------------------------------
    /// <summary>
    /// server 1.2 model
    /// https://docs.microsoft.com/en-us/azure/active-directory/verifiable-credentials/how-to-use-quickstart
    /// </summary>
    [DataContract]
    public class verifiedCredentialsDataClass
    {
        /// <summary>
        /// Only claims is read by GetPresentationVerifiedFromJson; issuer and credentialState are
        /// deserialized but not consulted.
        /// </summary>
        [DataMember]
        public string issuer { get; set; }
        [DataMember]
        public verifiedCredentialsDataClaims claims { get; set; }
        [DataMember]
        public verifiedCredentialsDataCredentialState credentialState { get; set; }
    }

    //-------------------------------------------------
    /// <summary>
    /// server 1.2 model
    /// </summary>
    [DataContract]
    public class VerifiableCredentialsGetQrCodeResponsePresentation
    {
        [DataMember]
        public string requestId { get; set; }
        [DataMember]
        public string requestStatus { get; set; }
        [DataMember]
        public string state { get; set; }
        /// <summary>
        /// The explicit Name ties the list to the verifiedCredentialsData JSON key.
        /// </summary>
        [DataMember(Name = "verifiedCredentialsData")]
        public IList<verifiedCredentialsDataClass> verifiedCredentialsData { get; set; }
        [DataMember]
        public string subject { get; set; }
    }

    //-------------------------------------------------
    class CallPrivoriaWebSiteToGetJsonResult
    {
        /// <summary>
        /// Returns true for any requestStatus except issuance_error, setting m_stringMessage; on
        /// issuance_error or a failed request it returns false and sets m_stringErrorMessage.
        /// </summary>
        public bool GetResultFromJson(string stringStateId_in)
        {
            bool fSuccess = false;

            Log("GetResultFromJson: stateId=" + stringStateId_in);
            
            string stringPrivoriaWebsite = "https://www.privoriatechnologies.com";
            string stringLocation = "Products/secRMM/Vendors/Microsoft/secRMM_MicrosoftVerifiableCredentialsGetQrCodeScanResults.aspx?stateId=";
            string stringbase = string.Format("{0}/{1}", stringPrivoriaWebsite, stringLocation);

            // The state id is appended unencoded to the query string.
            string stringURL = string.Format("{0}{1}", stringbase, stringStateId_in);
            Log("GetResultFromJson: URL=" + stringURL);

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(stringURL);
                httpWebRequest.Method = "GET";
                // Timeout is in milliseconds; 180 * 1000 is three minutes for the GET to receive a
                // response.
                httpWebRequest.Timeout = 180 * 1000; // 3 minutes
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                Log("GetResultFromJson: response received from " + stringURL);
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    string stringDataFromServer = streamReader.ReadToEnd();
                    MemoryStream memoryStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringDataFromServer));
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(VerifiableCredentialsGetQrCodeResponse));
                    // Parsing into the small model first chooses which richer model to parse next.
                    VerifiableCredentialsGetQrCodeResponse objDataPayload = (VerifiableCredentialsGetQrCodeResponse)ser.ReadObject(memoryStream);
                    if (objDataPayload != null)
                    {
                        Log(string.Format("Received\n{0}\nfrom URL\n{1}", stringDataFromServer, stringURL));

                        if (objDataPayload.requestStatus == "issuance_error")
                        {
                            // -----------------------------
                            // look for error in json
                            memoryStream.Seek(0, SeekOrigin.Begin);
                            GetErrorFromJson(memoryStream);
                        }
                        else
                        {
                            // set message
                            m_stringMessage = "";

                            // For a verified presentation the name is prefixed, so the message
                            // reads for example "First Last: presentation_verified"; for other
                            // statuses it is just the status.
                            if (objDataPayload.requestStatus == "presentation_verified")
                            {
                                // -----------------------------
                                // look for presentation in json
                                memoryStream.Seek(0, SeekOrigin.Begin);
                                m_stringMessage = GetPresentationVerifiedFromJson(memoryStream);
                            }

                            // set message to requestStatus
                            m_stringMessage += objDataPayload.requestStatus;
                            fSuccess = true;
                        }
                    }
                }
                httpWebResponse.Close();
                httpWebResponse.Dispose();
            }
            catch (WebException Dump)
            {
                // An error status carries a Response that is read here; timeouts and connection
                // failures have a null Response and take the else branch.
                if (Dump.Response != null)
                {
                    using (Stream stream = Dump.Response.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            string stringServerError = sr.ReadToEnd();
                            m_stringErrorMessage = string.Format("CallPrivoriaWebSiteToGetJsonResult.GetJsonResult: WebException: " + Dump.Message, stringServerError);
                        }
                    }
                }
                else
                {
                    m_stringErrorMessage = string.Format("CallPrivoriaWebSiteToGetJsonResult.GetJsonResult: WebException: " + Dump.Message);
                }
            }
            catch (Exception Dump)
            {
                m_stringErrorMessage = string.Format("CallPrivoriaWebSiteToGetJsonResult.GetJsonResult: Exception: " + Dump.Message);
            }

            return fSuccess;

        }
        /// <summary>
        /// Gets the verified name from the presentation json.
        /// </summary>
        /// <param name="MemoryStream_in"></param>
        /// <returns></returns>
        private string GetPresentationVerifiedFromJson(MemoryStream MemoryStream_in)
        {
            string stringPresentationVerifiedName = "";

            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(VerifiableCredentialsGetQrCodeResponsePresentation));
                VerifiableCredentialsGetQrCodeResponsePresentation objDataPayload = (VerifiableCredentialsGetQrCodeResponsePresentation)ser.ReadObject(MemoryStream_in);
                if (objDataPayload != null)
                {
                    // A missing verifiedCredentialsData list or claims object throws here; the
                    // catch logs it and the method returns an empty string.
                    if (objDataPayload.verifiedCredentialsData.Count > 0)
                    {
                        // there may be multiple, get first element.
                        string stringGivenName = objDataPayload.verifiedCredentialsData[0].claims.givenName;
                        string stringSurname = objDataPayload.verifiedCredentialsData[0].claims.familyName;
                        stringPresentationVerifiedName = string.Format("{0} {1}: ", stringGivenName, stringSurname);
                    }
                }
            }
            catch (Exception Dump)
            {
                Log("Error: GetPresentationVerifiedFromJson " + Dump.Message);
            }

            return stringPresentationVerifiedName;
        }


        /// <summary>
        /// Sets the error message from the error json.
        /// </summary>
        /// <param name="MemoryStream_in"></param>
        private void GetErrorFromJson(MemoryStream MemoryStream_in)
        {
            string stringErrorCode = "";
            string stringErrorMessage = "";

            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(VerifiableCredentialsGetQrCodeResponseError1_2));
                VerifiableCredentialsGetQrCodeResponseError1_2 objDataPayload = (VerifiableCredentialsGetQrCodeResponseError1_2)ser.ReadObject(MemoryStream_in);

                if (objDataPayload.error != null)
                { 
                    if (objDataPayload.error.requestStatus != null)
                    {
                        stringErrorCode = objDataPayload.error.requestStatus;
                    }
                    if (objDataPayload.error.message != null)
                    {
                        stringErrorMessage = objDataPayload.error.message;
                    }
                }
            }
            catch (Exception Dump)
            {
                stringErrorMessage = Dump.Message;
            }

            m_stringErrorMessage = string.Format("error: {0}:{1}", stringErrorCode, stringErrorMessage);
        }
        //-----------------------
        // public vars
        public string m_stringMessage = "";
        public string m_stringErrorMessage = "";

        //-----------------------
        // Log info
        public static void Log(string stringLogData_in)
        {
            // Prefixes each line so its source can be told apart in the shared App log.
            App.Log(string.Format("CallPrivoriaWebSiteToGetJsonResult: {0}", stringLogData_in));
        }
    }

    //-------------------------------------------------
    /// <summary>
    /// server model
    /// </summary>
    [DataContract]
    public class VerifiableCredentialsGetQrCodeResponseSuccess
    {
        /// <summary>
        /// Property names match the JSON keys the service returns on success; qrCode carries the
        /// data URI that GetQrCodeBitmap decodes.
        /// </summary>
        [DataMember]
        public string requestId { get; set; }
        [DataMember]
        public string url { get; set; }
        [DataMember]
        public string expiry { get; set; }
        [DataMember]
        public string qrCode { get; set; }
    }

    //-------------------------------------------------
    /// <summary>
    /// server model
    /// </summary>
    [DataContract]
    public class VerifiableCredentialsGetQrCodeResponseError1
    {
        [DataMember]
        public string code { get; set; }
        [DataMember]
        public string message { get; set; }
    }

    //-------------------------------------------------
    /// <summary>
    /// server model
    /// </summary>
    [DataContract]
    public class VerifiableCredentialsGetQrCodeResponseError
    {
        [DataMember]
        public string requestId { get; set; }
        [DataMember]
        public string date { get; set; }
        /// <summary>
        /// Read by GetQrCode for its code and message when the response is not 201.
        /// </summary>
        [DataMember]
        public VerifiableCredentialsGetQrCodeResponseError1 error { get; set; }
    }
}
