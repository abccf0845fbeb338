/*
 * Probes the portal root with a GET to learn whether the server wants a pairing PIN. The
 * constructor records an argument list (host switch, then the IsPairRequired verb) and a URI of
 * just protocol and host. CallServer fetches the page, scans it for a fixed prompt sentence to set
 * the flag, saves any CSRF-Token and WMID cookies the reply left in the container, and returns the
 * raw body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace secRMMDevicePortal
{
    internal class secRMMDevicePortalIsPairRequired:secRMMDevicePortalServerBaseClass,secRMMDevicePortalServerInterface
    {
        public secRMMDevicePortalIsPairRequired(string stringHTTPProtocol_in, string stringHostName_in)
            : base(stringHTTPProtocol_in, stringHostName_in)
        {
            //CPI use case arguments
            List<string> listString = new List<string>();
            listString.Add(String.Format("-h={0}", stringHostName_in));
            listString.Add("IsPairRequired");
            m_stringArguments = listString.ToArray();

            m_stringHTTPProtocol = stringHTTPProtocol_in;
            m_stringHTTPMethod = "GET";
            m_stringHostName = stringHostName_in;
            // create variationrequesturi
            m_stringRequestURI = String.Format("{0}://{1}", m_stringHTTPProtocol, m_stringHostName);
        }
        public string CallServer()
        {
            m_stringServerResponse = this.HttpGetExpect200(m_stringRequestURI);
            this.ProcessServerResponse();
            return m_stringServerResponse;
        }

        private void ProcessServerResponse()
        {
            // After a failed GET the response is an empty string, so the flag stays false;
            // Contains is exact and case-sensitive, so any change in the server's wording also
            // leaves it false.
            if (m_stringServerResponse.Contains(m_stringServerIsAskingForSecurityPIN))
                _boolServerIsAskingForSecurityPIN = true;
            // save persistent data
            m_secRMMDevicePortalPersistentData.SavePersistentData(m_stringRequestURI, this.CookieContainer);
        }
        private static string m_stringServerIsAskingForSecurityPIN = "Enter the 6 character PIN shown into the box below.";

        /// <summary>
        /// Only ever set to true and never reset, so once one CallServer on this instance sees the
        /// prompt it keeps reporting true.
        /// </summary>
        private bool _boolServerIsAskingForSecurityPIN;
        // readonly/ private derived properties
        public bool m_boolServerIsAskingForSecurityPIN 
        { 
            get { return _boolServerIsAskingForSecurityPIN; }
        }
    }
}
