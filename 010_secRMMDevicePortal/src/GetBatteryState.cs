/*
 * Fetches a device's battery status with one GET and renders it as six "Battery... : value" lines.
 * CallServer stores the body in the shared m_stringServerResponse field, and ProcessServerResponse
 * parses that same field. Parsing therefore only makes sense right after a fetch, and an empty
 * body yields an empty string.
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
    internal class GetBatteryState : secRMMDevicePortalServerBaseClass, secRMMDevicePortalServerInterface
    {
        private static string m_stringUniqueRequestURI = "/api/power/battery";


        public GetBatteryState(string stringHTTPProtocol_in, string stringHostName_in) : base(stringHTTPProtocol_in, stringHostName_in)
        {
            m_stringHTTPProtocol = stringHTTPProtocol_in;
            m_stringHTTPMethod = "GET";
            m_stringHostName = stringHostName_in;

            //http(s)://<hostname>[:<port>]/api/power/battery
            m_stringRequestURI = string.Format("{0}://{1}{2}", m_stringHTTPProtocol, m_stringHostName, m_stringUniqueRequestURI);

        }

        public string CallServer()
        {
            string stringOutputText = string.Empty;


            m_stringServerResponse = HttpGetExpect200(m_stringRequestURI);


            // With no body there is nothing to parse, so the result stays empty.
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
            // A key that is absent from the JSON leaves its field at 0, so a missing value prints
            // as 0 rather than being skipped.
            oJSONPayload = (JSONPayload)json_serializer.ReadObject(mstream);



            //print out everything
            sbOutput.Append("BatteryAcOnline : " + oJSONPayload.AcOnline);
            sbOutput.Append(Environment.NewLine);


            // String concatenation calls ToString on each number, so values print as plain digits
            // with no unit or scaling.
            sbOutput.Append("BatteryPresent : " + oJSONPayload.BatteryPresent);
            sbOutput.Append(Environment.NewLine);

            sbOutput.Append("BatteryCharging : " + oJSONPayload.Charging);
            sbOutput.Append(Environment.NewLine);

            sbOutput.Append("BatteryEstimatedTime : " + oJSONPayload.EstimatedTime);
            sbOutput.Append(Environment.NewLine);

            sbOutput.Append("BatteryMaximumCapacity : " + oJSONPayload.MaximumCapacity);
            sbOutput.Append(Environment.NewLine);

            sbOutput.Append("BatteryRemainingCapacity : " + oJSONPayload.RemainingCapacity);
            sbOutput.Append(Environment.NewLine);



            return sbOutput.ToString();
        }

        /// <summary>
        /// Field names must match the JSON keys exactly. AcOnline, BatteryPresent and Charging are
        /// read as int. EstimatedTime, MaximumCapacity and RemainingCapacity use Int64 and can hold
        /// values beyond the int range.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class JSONPayload
        {
            [System.Runtime.Serialization.DataMember]
            internal int AcOnline;
            [System.Runtime.Serialization.DataMember]
            internal int BatteryPresent;
            [System.Runtime.Serialization.DataMember]
            internal int Charging;

            [System.Runtime.Serialization.DataMember]
            internal Int64 EstimatedTime;

            [System.Runtime.Serialization.DataMember]
            internal Int64 MaximumCapacity;
            [System.Runtime.Serialization.DataMember]
            internal Int64 RemainingCapacity;
        }
    }
}
