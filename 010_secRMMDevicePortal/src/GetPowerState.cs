/*
 * Asks a device, with one GET, whether a low-power state is available and renders the answer as
 * one "LowPowerStateAvailable : True/False" line. The constructor builds the URI. CallServer
 * stores the body in the shared m_stringServerResponse field, and ProcessServerResponse parses
 * that field, so the parse must run after the fetch.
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
    internal class GetPowerState : secRMMDevicePortalServerBaseClass, secRMMDevicePortalServerInterface
    {
        private static string m_stringUniqueRequestURI = "/api/power/state";


        public GetPowerState(string stringHTTPProtocol_in, string stringHostName_in) : base(stringHTTPProtocol_in, stringHostName_in)
        {
            m_stringHTTPProtocol = stringHTTPProtocol_in;
            m_stringHTTPMethod = "GET";
            m_stringHostName = stringHostName_in;

            //http(s)://<hostname>[:<port>]/api/power/state
            m_stringRequestURI = string.Format("{0}://{1}{2}", m_stringHTTPProtocol, m_stringHostName, m_stringUniqueRequestURI);

        }

        public string CallServer()
        {
            string stringOutputText = string.Empty;


            m_stringServerResponse = HttpGetExpect200(m_stringRequestURI);



            // With no body nothing is parsed, and the result is an empty string rather than a
            // False line.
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
            // A missing key leaves the bool false, which prints the same as a real false.
            oJSONPayload = (JSONPayload)json_serializer.ReadObject(mstream);

            //print out everything
            sbOutput.Append("LowPowerStateAvailable : " + oJSONPayload.LowPowerStateAvailable.ToString());
            sbOutput.Append(Environment.NewLine);

            return sbOutput.ToString();
        }

        [System.Runtime.Serialization.DataContract]
        internal class JSONPayload
        {
            [System.Runtime.Serialization.DataMember]
            internal bool LowPowerStateAvailable;
        }

    }
}
