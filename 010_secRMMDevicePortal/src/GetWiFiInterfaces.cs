/*
 * Reads a device's wireless interfaces with one GET and offers them in two forms. CallServer
 * renders indexed text lines per interface. GetJSONPayload returns the parsed object for other
 * classes, such as GetAvailableWirelessNetworks, which takes the GUIDs from it. Both paths write
 * the body into the shared m_stringServerResponse field before parsing it, and each one sends its
 * own request.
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
using System.Collections.Generic;

namespace secRMMDevicePortal
{
    internal class GetWiFiInterfaces : secRMMDevicePortalServerBaseClass, secRMMDevicePortalServerInterface
    {
        private static string m_stringUniqueRequestURI = "/api/wifi/interfaces";


        public GetWiFiInterfaces(string stringHTTPProtocol_in, string stringHostName_in) : base(stringHTTPProtocol_in, stringHostName_in)
        {
            m_stringHTTPProtocol = stringHTTPProtocol_in;
            m_stringHTTPMethod = "GET";
            m_stringHostName = stringHostName_in;

            //http(s)://<hostname>[:<port>]/api/wifi/interfaces
            m_stringRequestURI = string.Format("{0}://{1}{2}", m_stringHTTPProtocol, m_stringHostName, m_stringUniqueRequestURI);

        }

        public string CallServer()
        {
            string stringOutputText = string.Empty;


            m_stringServerResponse = HttpGetExpect200(m_stringRequestURI);



            if (!string.IsNullOrEmpty(m_stringServerResponse))
            {
                stringOutputText = ProcessServerResponse();
            }


            return stringOutputText;
        }


        /// <summary>
        /// The payload starts as a fresh empty object. An empty body therefore returns it with
        /// Interfaces null instead of returning null, and callers must check Interfaces.
        /// </summary>
        internal JSONPayload GetJSONPayload()
        {
            JSONPayload oJSONPayload = new JSONPayload();

            m_stringServerResponse = HttpGetExpect200(m_stringRequestURI);

            if (!string.IsNullOrEmpty(m_stringServerResponse))
            {
                //Deserialize m_stringServerResponse
                MemoryStream mstream = new MemoryStream(Encoding.UTF8.GetBytes(m_stringServerResponse));

                DataContractJsonSerializer json_serializer = new DataContractJsonSerializer(oJSONPayload.GetType());

                oJSONPayload = (JSONPayload)json_serializer.ReadObject(mstream);
            }


            return oJSONPayload;
        }



        private string ProcessServerResponse()
        {

            StringBuilder sbOutput = new StringBuilder();

            //Deserialize m_stringServerResponse

            JSONPayload oJSONPayload = new JSONPayload();
            MemoryStream mstream = new MemoryStream(Encoding.UTF8.GetBytes(m_stringServerResponse));
            DataContractJsonSerializer json_serializer = new DataContractJsonSerializer(oJSONPayload.GetType());
            oJSONPayload = (JSONPayload)json_serializer.ReadObject(mstream);

            //print out everything
            int intArrayIndex = 0;
            // Each interface gets a block of WiFiInterface{n} lines and then its profiles under a
            // second counter, e.g. WiFiInterface0.ProfileList1.Name is the first interface's
            // second profile.
            foreach (Interfaces oInterfaces in oJSONPayload.Interfaces)
            {
                sbOutput.Append(string.Format("WiFiInterface{0}.Desc - {1}", intArrayIndex, oInterfaces.Description));
                sbOutput.Append(Environment.NewLine);

                sbOutput.Append(string.Format("WiFiInterface{0}.GUID - {1}", intArrayIndex, oInterfaces.GUID));
                sbOutput.Append(Environment.NewLine);

                // Index is the number sent in the payload, not the position in the list.
                sbOutput.Append(string.Format("WiFiInterface{0}.Index - {1}", intArrayIndex, oInterfaces.Index.ToString()));
                sbOutput.Append(Environment.NewLine);


                // ProfilesList may be absent.
                if (oInterfaces.ProfilesList != null)
                {
                    // Profile numbering restarts at zero for each interface.
                    int intProfilesListArrayIndex = 0;
                    foreach (ProfilesList oProfilesList in oInterfaces.ProfilesList)
                    {
                        // The bools print as True or False.
                        sbOutput.Append(string.Format("WiFiInterface{0}.ProfileList{1}.GroupPolicyProfile - {2}", intArrayIndex, intProfilesListArrayIndex, oProfilesList.GroupPolicyProfile.ToString()));
                        sbOutput.Append(Environment.NewLine);

                        sbOutput.Append(string.Format("WiFiInterface{0}.ProfileList{1}.Name - {2}", intArrayIndex, intProfilesListArrayIndex, oProfilesList.Name));
                        sbOutput.Append(Environment.NewLine);

                        sbOutput.Append(string.Format("WiFiInterface{0}.ProfileList{1}.PerUserProfile - {2}", intArrayIndex, intProfilesListArrayIndex, oProfilesList.PerUserProfile.ToString()));
                        sbOutput.Append(Environment.NewLine);

                        intProfilesListArrayIndex++;
                    }
                }
                // The blank line ends one interface block before the next begins.
                sbOutput.Append(Environment.NewLine);
                intArrayIndex++;
            }

            return sbOutput.ToString();
        }

        [System.Runtime.Serialization.DataContract]
        internal class ProfilesList
        {
            [System.Runtime.Serialization.DataMember]
            internal bool GroupPolicyProfile;

            [System.Runtime.Serialization.DataMember]
            internal string Name;

            [System.Runtime.Serialization.DataMember]
            internal bool PerUserProfile;
        }


        /// <summary>
        /// GUID is kept as the raw string from the JSON, including any braces.
        /// GetAvailableWirelessNetworks strips them before using the value.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class Interfaces
        {
            [System.Runtime.Serialization.DataMember]
            internal string Description;

            [System.Runtime.Serialization.DataMember]
            internal string GUID;

            [System.Runtime.Serialization.DataMember]
            internal int Index;


            //can be empty
            [System.Runtime.Serialization.DataMember]
            internal List<ProfilesList> ProfilesList;
        }




        /// <summary>
        /// This is the root object of the response. ProcessServerResponse iterates Interfaces
        /// without a null check.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class JSONPayload
        {
            [System.Runtime.Serialization.DataMember]
            internal List<Interfaces> Interfaces;
        }


    }
}
