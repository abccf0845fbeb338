/*
 * Fetches the active user from the device's /api/users/activeuser endpoint with an HTTP GET and
 * formats the display name and SID as two labelled lines. The constructor builds the request
 * address. CallServer stores the response body and parses it only when the body is non-empty.
 * ProcessServerResponse deserializes the JSON into the nested UserInfo contract.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace secRMMDevicePortal
{
    internal class GetUserInfo : secRMMDevicePortalServerBaseClass, secRMMDevicePortalServerInterface
    {
        #region Class member variables
        static string m_stringUniqueRequestURI = @"/api/users/activeuser";
        #endregion
        #region constructors

        public GetUserInfo(string stringHTTPProtocol_in, string stringHostName_in)
            : base(stringHTTPProtocol_in, stringHostName_in)
        {
            m_stringHTTPProtocol = stringHTTPProtocol_in;
            m_stringHTTPMethod = @"GET";
            m_stringHostName = stringHostName_in;
            m_stringRequestURI = string.Format(@"{0}://{1}{2}", m_stringHTTPProtocol, m_stringHostName, m_stringUniqueRequestURI);
        }
        #endregion
        #region Implementation of secRMMDevicePortalServerInterface
        public string CallServer()
        {
            string stringReturn = string.Empty;
            m_stringServerResponse = HttpGetExpect200(m_stringRequestURI);
            // An empty or null body returns an empty string and skips deserialization.
            if (!string.IsNullOrEmpty(m_stringServerResponse))
            {
                stringReturn = ProcessServerResponse();
            }
            return stringReturn;
        }
        #endregion
        #region helpers
        private string ProcessServerResponse()
        {
            StringBuilder sb = new StringBuilder();
            UserInfo stuff = new UserInfo();

            MemoryStream mStream = new MemoryStream(Encoding.UTF8.GetBytes(m_stringServerResponse));
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(stuff.GetType());
            // JSON keys must be exactly "UserDisplayName" and "UserSID" to fill these fields; the
            // display name is printed under the label "UserName".
            stuff = serializer.ReadObject(mStream) as UserInfo;
            sb.Append("UserName : " + stuff.UserDisplayName);
            sb.Append(Environment.NewLine);
            sb.Append("UserSID : " + stuff.UserSID);
            sb.Append(Environment.NewLine);

            return sb.ToString();
        }
        #endregion

        #region nested class
        [DataContract]
        internal class UserInfo
        {
            #region public methods
            [DataMember]
            internal string UserDisplayName;
            [DataMember]
            internal string UserSID;
            #endregion
        }
        #endregion
    }
}
