/*
 * Asks the device portal which device family it is running on and turns the JSON reply into a
 * one-line text summary. The constructor builds the full request URI from protocol, host and a
 * fixed path. CallServer sends a GET through the base class and stores the body in
 * m_stringServerResponse. Only when that body is non-empty does it call ProcessServerResponse,
 * which reads the shared field rather than taking a parameter.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace secRMMDevicePortal
{
    internal class GetDeviceType:secRMMDevicePortalServerBaseClass,secRMMDevicePortalServerInterface
    {
        // uniquefixedsegment
        private static string m_stringUniqueRequestURI = "/api/os/devicefamily";

        public GetDeviceType(string stringHTTPProtocol_in, string stringHostName_in)
            : base(stringHTTPProtocol_in, stringHostName_in)
        {

            m_stringHTTPProtocol = stringHTTPProtocol_in;
            m_stringHTTPMethod = "GET";
            m_stringHostName = stringHostName_in;
            // create variationrequesturi
            m_stringRequestURI = String.Format("{0}://{1}{2}", m_stringHTTPProtocol, m_stringHostName, m_stringUniqueRequestURI);
        }
        public string CallServer()
        {
            // main
            string stringResults = String.Empty;
            // On a WebException the base class returns an empty string and keeps the failure text
            // in m_stringErrorMessage, so the emptiness check below is the only failure signal
            // this method sees.
            m_stringServerResponse = this.HttpGetExpect200(m_stringRequestURI);
            if (!String.IsNullOrEmpty(m_stringServerResponse))
                stringResults = this.ProcessServerResponse();
            // return computed results
            return stringResults;
        }

        [DataContract]
        internal class DeviceTypeInfo
        {
            /// <summary>
            /// With no Name given, the member maps to the JSON key "DeviceType" spelled exactly
            /// like the field.
            /// </summary>
            [DataMember]
            internal String DeviceType;
        }

        private string ProcessServerResponse()
        {
            // create JSON deserialized response
            StringBuilder stringBuilder = new StringBuilder();
            DeviceTypeInfo deviceTypeInfo = new DeviceTypeInfo();

            MemoryStream streamResponse = new MemoryStream(Encoding.UTF8.GetBytes(m_stringServerResponse));
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(deviceTypeInfo.GetType());
            // retrieve device type
            deviceTypeInfo = (DeviceTypeInfo)serializer.ReadObject(streamResponse);
            // A reply of {"DeviceType":"X"} yields "DeviceType : X" plus a newline; a reply
            // without that key leaves the field null and yields just "DeviceType : ".
            stringBuilder.Append("DeviceType : " + deviceTypeInfo.DeviceType);
            stringBuilder.Append(System.Environment.NewLine);
            // return jsonResponse string
            return stringBuilder.ToString();
        }
    }
}
