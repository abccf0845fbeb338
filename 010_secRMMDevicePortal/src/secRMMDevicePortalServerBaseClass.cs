/*
 * Shared HTTP plumbing for the portal request classes: it holds per-request state (host, protocol,
 * method, URI, arguments, last body) and performs GET, POST, DELETE and multipart upload calls.
 * Construction loads the CSRF token and WMID saved in a temp file and seeds a CookieContainer with
 * them, and each request also copies them into headers. GET, POST and DELETE catch WebException,
 * and InstallPackage catches any exception. When a call fails this way it returns an empty string
 * and leaves the failure text in m_stringErrorMessage, which is cleared at the start of every
 * call. Derived classes set their URI in their constructor, call one of these methods, then save
 * the cookies back.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Collections.Generic;
using System.Web;
using System.Runtime.Serialization.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace secRMMDevicePortal
{
    /// <summary>
    /// Abstract, so only derived request classes are created; each derived class shown pairs it
    /// with secRMMDevicePortalServerInterface and supplies its own CallServer.
    /// </summary>
    public abstract class secRMMDevicePortalServerBaseClass
    {
        // CPI use case persistence bag properties (s/get bases used by derived classes)
        private string _stringHostName;
        private string[] _stringArguments;
        private string _stringRequestURI;
        private string _stringHTTPProtocol;
        private string _stringHTTPMethod;
        private string _stringServerResponse;
        /// <summary>
        /// Scratch buffer for the body of the request in progress; each request method creates it,
        /// decodes it, then closes it and sets it back to null, so it is null between successful
        /// calls.
        /// </summary>
        private MemoryStream _MemoryStream;
        /// <summary>
        /// Created once per instance and handed to every request, so cookies the portal sets on one
        /// call go out on the next call of the same instance; the private setter keeps derived
        /// classes from replacing it.
        /// </summary>
        protected internal CookieContainer CookieContainer 
        {
            get; private set; 
        }
        /// <summary>
        /// Static, so every request object shares one set; Credentials selects the Basic-auth
        /// branch in GET, POST and DELETE, while InstallPackage builds its Basic header from
        /// Username and Password instead.
        /// </summary>
        internal static string Username { get; private set; }
        internal static string Password { get; private set; }
        internal static NetworkCredential Credentials { get; private set; }

        // custom encapsulated error messaging
        protected internal string m_stringErrorMessage { get; private set; }

        // constructor
        public secRMMDevicePortalServerBaseClass(string stringHTTPProtocol_in, string stringHostName_in)
        {
            // Created first so the saved token and WMID are loaded before the container is seeded
            // and before any request builds its headers.
            m_secRMMDevicePortalPersistentData = new secRMMDevicePortalPersistentData();
            _stringHTTPProtocol = stringHTTPProtocol_in;
            _stringHostName = stringHostName_in;
            // False when the temp file is missing (CSRF and WMID then stay null) or when protocol
            // and host do not form a valid URI; either way no cookies are seeded below.
            bool boolSuccess = m_secRMMDevicePortalPersistentData.LoadPersistentData(_stringHTTPProtocol, _stringHostName);
            CookieContainer = new CookieContainer();
            if (boolSuccess)
            {
                // Cookies are added under cleanUri, the host URI rebuilt without its port, using
                // the same cookie names the portal sets, so the container offers them back on
                // requests to that host.
                if (!String.IsNullOrEmpty(m_secRMMDevicePortalPersistentData.WMID))
                    CookieContainer.Add(m_secRMMDevicePortalPersistentData.cleanUri, new Cookie("WMID", m_secRMMDevicePortalPersistentData.WMID));
                if (!String.IsNullOrEmpty(m_secRMMDevicePortalPersistentData.CSRF))
                    CookieContainer.Add(m_secRMMDevicePortalPersistentData.cleanUri, new Cookie("CSRF-Token", m_secRMMDevicePortalPersistentData.CSRF));
            }
        }

        // exposed properties
        public string m_stringHostName { get { return _stringHostName; } set { _stringHostName = value; } }
        public string[] m_stringArguments { get { return _stringArguments; } set { _stringArguments = value; } }
        public string m_stringRequestURI { get { return _stringRequestURI; } set { _stringRequestURI = value; } }
        public string m_stringHTTPProtocol { get { return _stringHTTPProtocol; } set { _stringHTTPProtocol = value; } }
        public string m_stringHTTPMethod { get { return _stringHTTPMethod; } set { _stringHTTPMethod = value; } }
        /// <summary>
        /// Holds whatever body a derived class last stored; the request methods return the body but
        /// do not write it here themselves.
        /// </summary>
        public string m_stringServerResponse { get { return _stringServerResponse; } set { _stringServerResponse = value; } }
        protected MemoryStream m_MemoryStream { get { return _MemoryStream; } set { _MemoryStream = value; } }

        // GET
        public string HttpGetExpect200(string _uri)
        {
            // specify request properties
            // request payload buffer size
            int bufferLength = 10240;
            string stringPayload = String.Empty;
            // Cleared on every call so the message describes only this request; callers tell a
            // failed request from an empty body by testing it for emptiness.
            m_stringErrorMessage = String.Empty;
            try
            {
                // The full URI, query included, is written to the trace.
                System.Diagnostics.Trace.WriteLine(String.Format("secRMMDevicePortal: HttpGetExpect200 WebRequest {0}", _uri));
                // create the web request
                HttpWebRequest httpWebRequest = WebRequest.Create(_uri) as HttpWebRequest;

                // add default ssl server validation accepting self-signed cert
                httpWebRequest.ServerCertificateValidationCallback += (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                {
                    // don't validate just accept
                    return true;
                };

                // populate HTTP headers
                if (Credentials != null)
               {
                    // A CredentialCache entry for this request's URI with the Basic scheme, so the
                    // credentials are offered for this address.
                    CredentialCache credentialCache = new CredentialCache();
                   credentialCache.Add(httpWebRequest.RequestUri, "Basic", Credentials);
                   httpWebRequest.Credentials = credentialCache;
                  // With credentials the CSRF token still goes out as a header but WMID does not;
                  // a seeded WMID cookie in the container can still be sent.
                  if (!String.IsNullOrEmpty(m_secRMMDevicePortalPersistentData.CSRF))
                        httpWebRequest.Headers.Add("X-CSRF-Token", m_secRMMDevicePortalPersistentData.CSRF);
                }
                else
                {
                    // Without credentials both saved values are sent as headers as well as any
                    // matching cookies.
                    if (!String.IsNullOrEmpty(m_secRMMDevicePortalPersistentData.CSRF))
                        httpWebRequest.Headers.Add("X-CSRF-Token", m_secRMMDevicePortalPersistentData.CSRF);
                    if (!String.IsNullOrEmpty(m_secRMMDevicePortalPersistentData.WMID))
                        httpWebRequest.Headers.Add("WMID", m_secRMMDevicePortalPersistentData.WMID);
                }
                // The shared container both sends the seeded cookies and captures any the response
                // sets, which SavePersistentData later reads back from this.CookieContainer.
                httpWebRequest.CookieContainer = CookieContainer;
                httpWebRequest.Method = "GET";

                // get response and transfer payload to memory stream
                WebResponse webResponse = httpWebRequest.GetResponse();
                _MemoryStream = new MemoryStream();
                using (Stream streamResponse = webResponse.GetResponseStream())
                {
                    byte[] readBuffer = new byte[bufferLength];
                    // The body is copied in reads of at most 10240 bytes until Read returns 0; a
                    // 25000-byte body might arrive as 10240, 10240 and 4520 bytes, then 0.
                    int readBytes = streamResponse.Read(readBuffer, 0, bufferLength);
                    while (readBytes > 0)
                    {
                        _MemoryStream.Write(readBuffer, 0, readBytes);
                        readBytes = streamResponse.Read(readBuffer, 0, bufferLength);
                    }
                }
                // Decoding happens only after the whole body is gathered, so a multi-byte UTF-8
                // character split across two reads still decodes as one.
                stringPayload = Encoding.UTF8.GetString(_MemoryStream.ToArray());
                // m_MemoryStream is the property over _MemoryStream, so this closes and drops the
                // same buffer filled above.
                m_MemoryStream.Close();
                m_MemoryStream = null;
            }
            catch (System.Net.WebException webException)
            {
                // GetResponse throws a WebException for connection failures and for HTTP error
                // statuses; the full exception text is kept here and the method returns an empty
                // string, while other exception types propagate.
                m_stringErrorMessage = webException.ToString();
            }
            // operation is complete
            return stringPayload;
        }

        // POST
        public string HttpPostExpect200(string _uri, Dictionary<string, string> _header, byte[] _payload = null)
        {
            // specify request properties
            // request payload buffer size
            int bufferLength = 10240;
            string stringPayload = String.Empty;
            // Cleared per call, as in GET.
            m_stringErrorMessage = String.Empty;
            try
            {
                // summarize parameter list into uri for POST
                StringBuilder stringBuilder = new StringBuilder();
                // Entries are URL-encoded into key=value pairs and appended to the query string
                // rather than sent as HTTP headers; {a: "1 2", b: "x"} becomes a=1+2&b=x.
                if (_header != null)
                {
                    int headerIndex = 0;
                    foreach (KeyValuePair<String, String> keyValuePair in _header)
                    {
                        // The counter puts '&' only between pairs, never before the first.
                        if (headerIndex > 0)
                            stringBuilder.Append("&");
                        stringBuilder.AppendFormat("{0}={1}", HttpUtility.UrlEncode(keyValuePair.Key), HttpUtility.UrlEncode(keyValuePair.Value));
                        headerIndex++;
                    }
                }
                // Joined with '&' when the URI already has a query, as the pairing URI does, and
                // with '?' otherwise; a null or empty dictionary leaves the URI unchanged.
                if (stringBuilder.Length > 0)
                    _uri = _uri + (_uri.Contains("?") ? "&" : "?") + stringBuilder.ToString();
                // Only the part before '?' is traced, so query values such as a PIN do not reach
                // the trace.
                System.Diagnostics.Trace.WriteLine(String.Format("secRMMDevicePortal: HttpPostExpect200 WebRequest {0}", _uri.Split('?')[0]));
                // create the web request
                HttpWebRequest httpWebRequest = WebRequest.Create(_uri) as HttpWebRequest;
              // add default ssl server validation accepting self-signed cert
                httpWebRequest.ServerCertificateValidationCallback += (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                {
                    // don't validate just accept
                    return true;
                };

                // populate HTTP headers
                if (Credentials != null)
                {
                    CredentialCache credentialCache = new CredentialCache();
                    credentialCache.Add(httpWebRequest.RequestUri, "Basic", Credentials);
                    httpWebRequest.Credentials = credentialCache;
                  if (!String.IsNullOrEmpty(m_secRMMDevicePortalPersistentData.CSRF))
                      httpWebRequest.Headers.Add("X-CSRF-Token", m_secRMMDevicePortalPersistentData.CSRF);
               }
                else
                {
                    if (!String.IsNullOrEmpty(m_secRMMDevicePortalPersistentData.CSRF))
                        httpWebRequest.Headers.Add("X-CSRF-Token", m_secRMMDevicePortalPersistentData.CSRF);
                    if (!String.IsNullOrEmpty(m_secRMMDevicePortalPersistentData.WMID))
                        httpWebRequest.Headers.Add("WMID", m_secRMMDevicePortalPersistentData.WMID);
                }
                // Same shared container as GET, so cookies the POST response sets are kept for
                // SavePersistentData.
                httpWebRequest.CookieContainer = CookieContainer;
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";

                // for HTTP POST write a blank payload to request stream
                byte[] byteRequest = new byte[0];
                httpWebRequest.ContentLength = byteRequest.Length;
                // ContentLength is set before the request stream is opened; the zero-length write
                // and Close finish the body so GetResponse can send the request.
                Stream streamRequest = httpWebRequest.GetRequestStream();
                streamRequest.Write(byteRequest, 0, byteRequest.Length);
                streamRequest.Close();

                // get response and transfer payload to memory stream
                WebResponse webResponse = httpWebRequest.GetResponse();
                _MemoryStream = new MemoryStream();
                using (Stream streamResponse = webResponse.GetResponseStream())
                {
                    byte[] readBuffer = new byte[bufferLength];
                    int readBytes = streamResponse.Read(readBuffer, 0, bufferLength);
                    while (readBytes > 0)
                    {
                        _MemoryStream.Write(readBuffer, 0, readBytes);
                        readBytes = streamResponse.Read(readBuffer, 0, bufferLength);
                    }
                }
                // Same gather-then-decode and buffer release as GET.
                stringPayload = Encoding.UTF8.GetString(_MemoryStream.ToArray());
                m_MemoryStream.Close();
                m_MemoryStream = null;
            }
            catch (System.Net.WebException webException)
            {
                // Same failure handling as GET: full exception text here, empty string returned.
                m_stringErrorMessage = webException.ToString();
            }
            // operation is complete
            return stringPayload;
        }

        // DELETE
        public string HttpDeleteExpect200(string _uri, Dictionary<string, string> _parameters)
        {
            // specify request properties
            // request payload buffer size
            int bufferLength = 10240;
            string stringPayload = String.Empty;
            // Cleared per call, as in GET.
            m_stringErrorMessage = String.Empty;
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                // Parameters are URL-encoded and joined with '&' exactly as in POST.
                if (_parameters != null)
                {
                    int parameterIndex = 0;
                    foreach (KeyValuePair<String, String> keyValuePair in _parameters)
                    {
                        if (parameterIndex > 0)
                            stringBuilder.Append("&");
                        stringBuilder.AppendFormat("{0}={1}", HttpUtility.UrlEncode(keyValuePair.Key), HttpUtility.UrlEncode(keyValuePair.Value));
                        parameterIndex++;
                    }
                }
                // '?' is added unconditionally, so null or empty _parameters give a URI ending in
                // a bare '?', and {id: "5"} gives a URI ending ?id=5.
                _uri = _uri + "?" + stringBuilder.ToString();
                // Unlike POST, the whole URI including its query is traced.
                System.Diagnostics.Trace.WriteLine(String.Format("secRMMDevicePortal: HttpDeleteExpect200 WebRequest {0}", _uri));
                // create the web request
                HttpWebRequest httpWebRequest = WebRequest.Create(_uri) as HttpWebRequest;
                // add default ssl server validation accepting self-signed cert
                httpWebRequest.ServerCertificateValidationCallback += (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                {
                    // don't validate just accept
                    return true;
                };

                // populate HTTP headers
                if (Credentials != null)
                {
                    CredentialCache credentialCache = new CredentialCache();
                    credentialCache.Add(httpWebRequest.RequestUri, "Basic", Credentials);
                    httpWebRequest.Credentials = credentialCache;
                  if (!String.IsNullOrEmpty(m_secRMMDevicePortalPersistentData.CSRF))
                      httpWebRequest.Headers.Add("X-CSRF-Token", m_secRMMDevicePortalPersistentData.CSRF);
               }
                else
                {
                    if (!String.IsNullOrEmpty(m_secRMMDevicePortalPersistentData.CSRF))
                        httpWebRequest.Headers.Add("X-CSRF-Token", m_secRMMDevicePortalPersistentData.CSRF);
                    if (!String.IsNullOrEmpty(m_secRMMDevicePortalPersistentData.WMID))
                        httpWebRequest.Headers.Add("WMID", m_secRMMDevicePortalPersistentData.WMID);
                }
                httpWebRequest.CookieContainer = CookieContainer;
                httpWebRequest.Method = "DELETE";

                // get response and transfer payload to memory stream
                System.Diagnostics.Trace.WriteLine(String.Format("secRMMDevicePortal: HttpDeleteExpect200 calling HttpWebRequest.GetREsponse()"));
                // The traces on either side of GetResponse show whether a failure came from the
                // request itself or from reading the body.
                WebResponse webResponse = httpWebRequest.GetResponse();
                System.Diagnostics.Trace.WriteLine(String.Format("secRMMDevicePortal: HttpDeleteExpect200 call to HttpWebRequest.GetREsponse() succeeded."));
                _MemoryStream = new MemoryStream();
                using (Stream streamResponse = webResponse.GetResponseStream())
                {
                    byte[] readBuffer = new byte[bufferLength];
                    int readBytes = streamResponse.Read(readBuffer, 0, bufferLength);
                    while (readBytes > 0)
                    {
                        _MemoryStream.Write(readBuffer, 0, readBytes);
                        readBytes = streamResponse.Read(readBuffer, 0, bufferLength);
                    }
                }
                stringPayload = Encoding.UTF8.GetString(_MemoryStream.ToArray());
                m_MemoryStream.Close();
                m_MemoryStream = null;
            }
            catch (System.Net.WebException webException)
            {
                System.Diagnostics.Trace.WriteLine(String.Format("secRMMDevicePortal: HttpDeleteExpect200 WebException occurred."));
                WebExceptionStatus webExceptionStatus = webException.Status;
                // An HTTP error status gives "ProtocolError " followed by the server's error body;
                // other failures give just that body, or an empty string when there is no
                // response, rather than the exception text GET and POST store.
                if (webExceptionStatus == WebExceptionStatus.ProtocolError)
                {
                    m_stringErrorMessage = webExceptionStatus.ToString();
                    m_stringErrorMessage += " ";
                }
                else
                    m_stringErrorMessage = "";
                // The error response body is read to the end and appended after the status prefix.
                if (webException.Response != null)
                    m_stringErrorMessage += (new StreamReader(webException.Response.GetResponseStream())).ReadToEnd().ToString();
                System.Diagnostics.Trace.WriteLine(String.Format("secRMMDevicePortal: HttpDeleteExpect200 WebException:{0}", m_stringErrorMessage));
            }
            // operation is complete
            return stringPayload;
        }

        // POST
        public string InstallPackage(string _uri, Dictionary<string, string> _parameters, List<string> _files)
        {
            // main
            string stringResult = String.Empty;
            StringBuilder stringBuilder = new StringBuilder();

            // Cleared per call; here any exception, not only WebException, is recorded.
            m_stringErrorMessage = String.Empty;
            // append query string to base uri
            if (_parameters != null)
            {
                int headerIndex = 0;
                foreach (KeyValuePair<String, String> keyValuePair in _parameters)
                {
                    if (headerIndex > 0)
                        stringBuilder.Append("&");
                    stringBuilder.AppendFormat("{0}={1}", HttpUtility.UrlEncode(keyValuePair.Key), HttpUtility.UrlEncode(keyValuePair.Value));
                    headerIndex++;
                }
            }
            // As in DELETE, '?' is always appended, and this query building runs before the try
            // block below.
            _uri = _uri + "?" + stringBuilder.ToString();

            try
            {
                // initiate transfer of form data POST for installation of packages
                // create WebRequestHandler for CookieContainer
                WebRequestHandler webRequestHandler = new WebRequestHandler();
                // Sharing the instance's container lets the seeded CSRF-Token and WMID cookies go
                // out with the upload and keeps any cookies the reply sets.
                webRequestHandler.CookieContainer = CookieContainer;
                using (WebRequestHandler firstPartOfUsing = webRequestHandler)
                {
                    // add default ssl server validation accepting self-signed cert
                    firstPartOfUsing.ServerCertificateValidationCallback += (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                    {
                        // don't validate just accept
                        return true;
                    };

                    // open HttpClient.httpClient with webRequestHandler
                    using (HttpClient httpClient = new HttpClient(firstPartOfUsing))
                    {
                        // set HttpClient parameters
                        // disable Expect: 100-Continue
                        httpClient.DefaultRequestHeaders.ExpectContinue = false;
                        // populate HTTP headers begins
                        // add basic credentials only if set
                        if (!String.IsNullOrEmpty(Username) && !String.IsNullOrEmpty(Password))
                        {
                            // The value is Base64 of "Username:Password" in ASCII; user a with
                            // password b gives "Basic YTpi".
                            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.ASCIIEncoding.ASCII.GetBytes(String.Format("{0}:{1}", Username, Password))));
                        }
                        httpClient.DefaultRequestHeaders.Accept.Clear();
                        // boundary string
                        string boundary = Guid.NewGuid().ToString();
                        // The same GUID is passed to MultipartFormDataContent below, so the
                        // boundary named here matches the one written into the body.
                        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);
                        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
                        // The CSRF token is always sent when saved; WMID goes as a header only
                        // when Credentials is null.
                        if (!String.IsNullOrEmpty(m_secRMMDevicePortalPersistentData.CSRF))
                            httpClient.DefaultRequestHeaders.Add("X-CSRF-Token", m_secRMMDevicePortalPersistentData.CSRF);
                        // if using creds above only then don't send WMID
                        if (Credentials == null && !String.IsNullOrEmpty(m_secRMMDevicePortalPersistentData.WMID))
                            httpClient.DefaultRequestHeaders.Add("WMID", m_secRMMDevicePortalPersistentData.WMID);

                        // populate HTTP headers ends

                        // prepare to do a multipart form POST
                        using (MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent(boundary))
                        {
                        // add file streams to multipart form content
                        if (_files != null)
                            {
                                // Each path becomes one form part; the file is opened here, so a
                                // missing file throws inside the try and ends the whole upload.
                                foreach (var stringFileName in _files)
                                {
                                    var content = new StreamContent(new StreamReader(stringFileName).BaseStream, 1024);
                                    FileInfo fileInfo = new FileInfo(stringFileName);
                                    // Name and FileName carry explicit quotes, so a path ending
                                    // \app.appx gives "app.appx" for both in the
                                    // Content-Disposition header.
                                    content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"" + fileInfo.Name + "\"", FileName = "\"" + fileInfo.Name + "\"" };
                                    content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                                    multipartFormDataContent.Add(content);
                                }
                            }

                            // POST content request
                            // prepare to receive response
                            Task<System.Net.Http.HttpResponseMessage> sendPostRequestTask = httpClient.PostAsync(_uri, multipartFormDataContent);
                            // Wait blocks until the POST finishes; a failed send surfaces as an
                            // AggregateException, which the general catch below records.
                            sendPostRequestTask.Wait();

                            // process POST response
                            HttpResponseMessage httpResponseMessage = sendPostRequestTask.Result;
                            // throws on a non-success status code
                            httpResponseMessage.EnsureSuccessStatusCode();
                            // get response payload
                            stringResult = httpResponseMessage.Content.ReadAsStringAsync().Result;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure (missing file, network error, non-success status from
                // EnsureSuccessStatusCode, AggregateException from Wait) ends here with its full
                // text, and the method returns an empty string.
                m_stringErrorMessage = exception.ToString();
            }
            // The response body on success, otherwise the empty string set at the top.
            return stringResult;
        }

        // client persistent data imparted from class constructor
        protected internal secRMMDevicePortalPersistentData m_secRMMDevicePortalPersistentData;

    }
}
