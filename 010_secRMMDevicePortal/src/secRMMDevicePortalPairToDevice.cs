/*
 * Sends the pairing PIN to the portal's authorize endpoint as a POST, with the PIN and a
 * persistence flag in the query string. For example, PIN 123456 with boolRememberComputer_in true
 * gives pin=123456&persistent=1, and false gives persistent=0. After the call it saves the
 * CSRF-Token and WMID cookies the reply set, so later instances can load them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace secRMMDevicePortal
{
    internal class secRMMDevicePortalPairToDevice:secRMMDevicePortalServerBaseClass,secRMMDevicePortalServerInterface
    {
        public secRMMDevicePortalPairToDevice(string stringHTTPProtocol_in, string stringHostName_in, string stringPIN_in, bool boolRememberComputer_in)
            : base(stringHTTPProtocol_in, stringHostName_in)
        {
            //CPI use case arguments
            List<string> listString = new List<string>();
            listString.Add(String.Format("-h={0}", stringHostName_in));
            listString.Add("pair");
            listString.Add(String.Format("{0}", stringPIN_in));
            m_stringArguments = listString.ToArray();

            m_stringHTTPProtocol = stringHTTPProtocol_in;
            m_stringHTTPMethod = "POST";
            m_stringHostName = stringHostName_in;
            // create variationrequesturi
            m_stringRequestURI = String.Format("{0}://{1}/api/authorize/pair?pin={2}&persistent={3}", m_stringHTTPProtocol, m_stringHostName, stringPIN_in, boolRememberComputer_in ? "1" : "0");
        }
        public string CallServer()
        {
            // A null dictionary adds nothing to the URI, which already carries its own query; POST
            // sends an empty body.
            m_stringServerResponse = this.HttpPostExpect200(m_stringRequestURI, null);
            // save persistent data
            m_secRMMDevicePortalPersistentData.SavePersistentData(m_stringRequestURI, this.CookieContainer);
            // The reply is empty when paired; a failed pairing answers its error.
            return String.IsNullOrEmpty(m_stringErrorMessage) ? m_stringServerResponse : m_stringErrorMessage;
        }
   }
}
