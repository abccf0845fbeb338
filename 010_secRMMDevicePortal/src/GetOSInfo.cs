/*
 * Fetches operating-system details from the device's /api/os/info endpoint with an HTTP GET and
 * turns them into readable text. The constructor builds the full request address from the
 * protocol, the host and the fixed path. CallServer sends the GET through the inherited
 * HttpGetExpect200 helper and keeps the body in m_stringServerResponse. Only when that body is
 * non-empty does it call ProcessServerResponse, which deserializes the JSON into the nested OSInfo
 * contract and writes one "Label : value" line per field.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;


namespace secRMMDevicePortal
{
    internal class GetOSInfo : secRMMDevicePortalServerBaseClass, secRMMDevicePortalServerInterface
    {
        #region Class member variables
        static string m_stringUniqueRequestURI = @"/api/os/info";
        #endregion
        #region constructors

        public GetOSInfo(string stringHTTPProtocol_in, string stringHostName_in)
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
            // A null or empty body skips parsing, so the caller gets an empty string instead of
            // labels with no values.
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
            OSInfo stuff = new OSInfo();

            MemoryStream mStream = new MemoryStream(Encoding.UTF8.GetBytes(m_stringServerResponse));
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(stuff.GetType());
            // ReadObject fills the DataMember fields whose names match the JSON property names; a
            // property absent from the JSON leaves its field null, and concatenating null appends
            // nothing after the label.
            stuff = serializer.ReadObject(mStream) as OSInfo;
            sb.Append("ComputerName : " + stuff.ComputerName);
            sb.Append(Environment.NewLine);
            sb.Append("OsEdition : " + stuff.OsEdition);
            sb.Append(Environment.NewLine);
            sb.Append("OsEditionId : " + stuff.OsEditionId);
            sb.Append(Environment.NewLine);
            sb.Append("OsVersion : " + stuff.OsVersion);
            sb.Append(Environment.NewLine);
            sb.Append("Platform : " + stuff.Platform);
            sb.Append(Environment.NewLine);

            return sb.ToString();
        }
        #endregion

        #region nested class
        /// <summary>
        /// Only fields marked DataMember are read, and their names must match the JSON keys
        /// exactly, including case, so renaming a field changes which key it is filled from.
        /// </summary>
        [DataContract]
        internal class OSInfo
        {
            #region public methods
            [DataMember]
            internal string ComputerName;
            [DataMember]
            internal string OsEdition;
            [DataMember]
            internal string OsEditionId;
            [DataMember]
            internal string OsVersion;
            [DataMember]
            internal string Platform;
            #endregion
        }
        #endregion
    }
}
