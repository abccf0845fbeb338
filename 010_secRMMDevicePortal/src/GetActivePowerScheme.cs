/*
 * Reads a device's active power scheme with one HTTP GET and turns it into a single
 * "ActivePowerScheme : value" line. The constructor builds the full request URI once. CallServer
 * fetches that URI through the base class's HttpGetExpect200 and stores the body in the shared
 * m_stringServerResponse field. Only after that does it call ProcessServerResponse, which reads
 * the same field, so the two must run in that order.
 */
using System;
using System.Security;
using System.Text;
using System.Security.Permissions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Policy;
using System.IO;
using System.Runtime.Serialization.Json;

namespace secRMMDevicePortal
{
    internal class GetActivePowerScheme : secRMMDevicePortalServerBaseClass, secRMMDevicePortalServerInterface
    {
        private static string m_stringUniqueRequestURI = "/api/power/activecfg";


        public GetActivePowerScheme(string stringHTTPProtocol_in, string stringHostName_in) : base(stringHTTPProtocol_in, stringHostName_in)
        {
            m_stringHTTPProtocol = stringHTTPProtocol_in;
            m_stringHTTPMethod = "GET";
            m_stringHostName = stringHostName_in;

            //http(s)://<hostname>[:<port>]/api/power/activecfg
            m_stringRequestURI = string.Format("{0}://{1}{2}", m_stringHTTPProtocol, m_stringHostName, m_stringUniqueRequestURI);

        }

        public string CallServer()
        {
            string stringOutputText = string.Empty;


            m_stringServerResponse = HttpGetExpect200(m_stringRequestURI);



            // A null or empty body skips parsing, and the caller gets an empty string.
            if (!string.IsNullOrEmpty(m_stringServerResponse))
            {
                stringOutputText = ProcessServerResponse();
            }


            return stringOutputText;
        }

        private string ProcessServerResponse()
        {

            StringBuilder sbOutput = new StringBuilder();

            //Deserialize m_stringServerResponse

            JSONPayload oJSONPayload = new JSONPayload();
            MemoryStream mstream = new MemoryStream(Encoding.UTF8.GetBytes(m_stringServerResponse));
            DataContractJsonSerializer json_serializer = new DataContractJsonSerializer(oJSONPayload.GetType());
            // The JSON key ActivePowerScheme must match the field name exactly. If the key is
            // missing, the field stays null and the output line ends right after the colon.
            oJSONPayload = (JSONPayload)json_serializer.ReadObject(mstream);

            //print out everything
            sbOutput.Append("ActivePowerScheme : " + oJSONPayload.ActivePowerScheme);
            sbOutput.Append(Environment.NewLine);

            return sbOutput.ToString();
        }

        [System.Runtime.Serialization.DataContract]
        internal class JSONPayload
        {
            [System.Runtime.Serialization.DataMember]
            internal string ActivePowerScheme;
        }

    }
}
