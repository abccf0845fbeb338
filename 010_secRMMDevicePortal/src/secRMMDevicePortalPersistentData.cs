using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;

namespace secRMMDevicePortal
{
    /// <summary>
    /// Keeps the CSRF token and WMID between runs in one file in the temp folder: the first line
    /// holds CSRF and the second holds WMID.
    /// </summary>
    public class secRMMDevicePortalPersistentData
    {
        // properties
        protected internal string m_stringPersistentDataFilePath;
        protected internal string CSRF { get; private set;}
        protected internal string WMID { get; private set; }
        protected internal Uri cleanUri { get; private set; }

        // constructor
        public secRMMDevicePortalPersistentData()
        {
            // persistent data file mumbo-jumbo
            m_stringPersistentDataFilePath = System.IO.Path.Combine(Path.GetTempPath(), m_stringPersistentDataFileName);
        }

        /// <summary>
        /// Returns true only when the file exists and the host forms a valid URI. Without the file,
        /// CSRF and WMID stay null and nothing is added to the cookies.
        /// </summary>
        protected internal bool LoadPersistentData(string stringHTTPProtocol_in, string _uri)
        {
            // main
            bool boolResult = false;
            // first retrieve existing CSRF token and WMID from the persistent data file
            if (File.Exists(m_stringPersistentDataFilePath))
            {
                string[] stringLines = File.ReadAllLines(m_stringPersistentDataFilePath);
                if (stringLines.Length >= 1)
                    CSRF = stringLines[0];
                if (stringLines.Length >= 2)
                    WMID = stringLines[1];
                boolResult = this.SetCleanUri(stringHTTPProtocol_in, _uri);
            }
            // return computed results of client state
            return boolResult;
        }
        /// <summary>
        /// Copies the CSRF-Token and WMID cookies for this URI into the properties. The file is
        /// rewritten only when a value differs from what was stored, and deleted when there is
        /// nothing left to store.
        /// </summary>
        protected internal bool SavePersistentData(string _uri, CookieContainer CookieContainer_in)
        {
            // main
            bool boolResult = false;
            // An unparsable URI throws UriFormatException here; this method does not catch it.
            Uri uriRequested = new Uri(_uri);
            // store cookies from response
            CookieCollection cookieCollecton = CookieContainer_in.GetCookies(uriRequested);
            if (cookieCollecton != null)
            {
                // get existing, compare with response, modify if necessary
                String CSRF_existing = "";
                String WMID_existing = "";
                // can we open local storage and retrieve relevant data?
                if (File.Exists(m_stringPersistentDataFilePath))
                {
                    // local storage; retrieve csrf token and wmid if available
                    string[] stringLines = File.ReadAllLines(m_stringPersistentDataFilePath);
                    if (stringLines.Length >= 1)
                        CSRF_existing = stringLines[0];
                    if (stringLines.Length >= 2)
                        WMID_existing = stringLines[1];
                }
                foreach (Cookie cookie in cookieCollecton)
                {
                    switch (cookie.Name)
                    {
                        case "CSRF-Token":
                            CSRF = cookie.Value;
                            break;
                        case "WMID":
                            WMID = cookie.Value;
                            break;
                    }
                }
                // determine if CSRF or WMID have changed, save them if changed from original
                bool boolWriteLocalStorage = true;
                // A value never set is null, but a value missing from the file reads as "". So
                // with no tokens at all this still takes the write path, which then finds nothing
                // to write.
                if (CSRF == CSRF_existing && WMID == WMID_existing)
                    boolWriteLocalStorage = false;
                if (boolWriteLocalStorage)
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    if (!String.IsNullOrEmpty(CSRF))
                        stringBuilder.AppendLine(CSRF);
                    if (!String.IsNullOrEmpty(WMID))
                        stringBuilder.AppendLine(WMID);
                    if (!String.IsNullOrEmpty(stringBuilder.ToString()))
                        {
                        File.WriteAllText(m_stringPersistentDataFilePath, stringBuilder.ToString());
                        boolResult = true;
                    }
                    // clean up persistent data file because we didn't save anything to it
                    else if (File.Exists(m_stringPersistentDataFilePath))
                        File.Delete(m_stringPersistentDataFilePath);
                }
            }
            return boolResult;
        }

        private bool SetCleanUri(string stringHTTPProtocol_in, string stringUri_in)
        {
            // main
            bool boolResult = false;
            try
            {
                Uri uri = new Uri(stringHTTPProtocol_in + "://" + stringUri_in);
                // rebuild the Uri without its port for the cookie processing steps
                string strippedAddress = uri.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.UriEscaped);
                cleanUri = new Uri(strippedAddress);
                boolResult = true;
            }
            catch (Exception)
            {
            }
            return boolResult;
        }

        protected static string m_stringPersistentDataFileName = "secRMMSafeSyncWindowsMobile";

    }
}
