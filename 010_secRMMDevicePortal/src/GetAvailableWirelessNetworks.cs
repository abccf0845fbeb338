/*
 * Lists the Wi-Fi networks visible to each wireless interface of a device. CallServer first asks
 * GetWiFiInterfaces for the interface list and collects the distinct GUIDs with their braces
 * stripped. It then sends one GET per GUID to the fixed loopback URI built in the constructor and
 * appends each parsed result. Each response is written to the shared m_stringServerResponse field
 * and read back at once by ProcessServerResponse, so the fetch and the parse must stay paired
 * inside the loop. The result is empty when no interface, GUID or response is found.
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
using System.Web;
using System.Collections.Generic;



namespace secRMMDevicePortal
{
    internal class GetAvailableWirelessNetworks : secRMMDevicePortalServerBaseClass, secRMMDevicePortalServerInterface
    {
        private static string m_stringUniqueRequestURI = "/api/wifi/networks";


        /// <summary>
        /// The protocol and host passed in do not appear in this request URI. CallServer hands them
        /// on to GetWiFiInterfaces, so the interface list comes from the given host while the
        /// network scan goes to the loopback port.
        /// </summary>
        public GetAvailableWirelessNetworks(string stringHTTPProtocol_in, string stringHostName_in) : base(stringHTTPProtocol_in, stringHostName_in)
        {
            m_stringHTTPProtocol = stringHTTPProtocol_in;
            m_stringHTTPMethod = "GET";
            m_stringHostName = stringHostName_in;

            //http(s)://<hostname>[:<port>]/api/wifi/networks
            //NOTE : Windows requires this call be sent to the 127.0.0.1 interface.
            m_stringRequestURI = string.Format("{0}://{1}{2}", "https", "127.0.0.1:10443", m_stringUniqueRequestURI);

        }

        public string CallServer()
        {
            string stringOutputText = string.Empty;


            //Get the available interfaces
            GetWiFiInterfaces oGetWiFiInterfaces = new GetWiFiInterfaces(m_stringHTTPProtocol, m_stringHostName);
            // When its own request brings no body, GetJSONPayload returns a fresh payload whose
            // Interfaces list is null rather than returning null. The check below turns that case
            // into an empty result.
            GetWiFiInterfaces.JSONPayload oGetWiFiInterfacesJSONPayload = oGetWiFiInterfaces.GetJSONPayload();


            if ((oGetWiFiInterfacesJSONPayload != null) && (oGetWiFiInterfacesJSONPayload.Interfaces != null))
            {

                List<string> listGUIDs = new List<string>();

                foreach (GetWiFiInterfaces.Interfaces oInterfaces in oGetWiFiInterfacesJSONPayload.Interfaces)
                {
                    if (!string.IsNullOrEmpty(oInterfaces.GUID))  //GUID
                    {
                        // Trimming first means a GUID made only of spaces is dropped by the next
                        // test.
                        string stringGUID = oInterfaces.GUID.ToString().Trim();

                        // Braces become spaces and are trimmed away, e.g. " {1234-ABCD} " becomes
                        // "{1234-ABCD}" and then "1234-ABCD". This stripped form is what is
                        // compared for duplicates and sent in the query.
                        if (!string.IsNullOrEmpty(stringGUID))
                        {
                            //get rid of enclosing brackets
                            stringGUID = stringGUID.Replace('{', ' ').Replace('}', ' ').Trim();

                            //  check for already covered names
                            if (!listGUIDs.Contains(stringGUID))
                            {
                                // The list keeps first-seen order, and Contains compares
                                // ordinally, so two GUIDs that differ only in letter case are both
                                // kept.
                                listGUIDs.Add(stringGUID);
                            }
                        }
                    } //GUID
                }



                if (listGUIDs.Count != 0)
                {
                    StringBuilder sbOutput = new StringBuilder();


                    // Each GUID is URL-encoded into the interface query parameter, e.g. 1234-ABCD
                    // gives .../api/wifi/networks?interface=1234-ABCD.
                    foreach (string stringInterfaceName in listGUIDs)
                    {
                        //http(s)://<hostname>[:<port>]/api/wifi/networks?interface=<GUID> 
                        string stringGetAvailableWirelessNetworksServerEndPoint = string.Format("{0}?interface={1}",
                                                                                                    m_stringRequestURI,
                                                                                                    HttpUtility.UrlEncode(stringInterfaceName));



                        // The field is overwritten on every pass, so after the loop it holds only
                        // the last interface's response.
                        m_stringServerResponse = HttpGetExpect200(stringGetAvailableWirelessNetworksServerEndPoint);



                        // Empty bodies and empty renderings are both skipped, so an interface with
                        // nothing to report adds no text.
                        if (!string.IsNullOrEmpty(m_stringServerResponse))
                        {
                            string stringOutput = ProcessServerResponse();

                            if (!string.IsNullOrEmpty(stringOutput))
                            {
                                sbOutput.Append(stringOutput);
                            }

                        }
                    }


                    // If every request came back empty, the result is an empty string even though
                    // GUIDs were found.
                    stringOutputText = sbOutput.ToString();

                }
            }












            return stringOutputText;
        }

        /// <summary>
        /// Numbering restarts at zero on each call. With two interfaces the output therefore holds
        /// two separate runs that both start at AvailWiFiNetwork0, told apart only by their order.
        /// </summary>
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
            // Each network produces a block of "AvailWiFiNetwork{n}.Field - value" lines followed
            // by a blank line, e.g. the third network's SSID line starts AvailWiFiNetwork2.SSID.
            foreach (AvailableNetworks oAvailableNetwork in oJSONPayload.AvailableNetworks)
            {
                sbOutput.Append(string.Format("AvailWiFiNetwork{0}.AlreadyConnected - {1}", intArrayIndex, oAvailableNetwork.AlreadyConnected.ToString()));
                sbOutput.Append(Environment.NewLine);

                sbOutput.Append(string.Format("AvailWiFiNetwork{0}.AuthenticationAlgorithm - {1}", intArrayIndex, oAvailableNetwork.AuthenticationAlgorithm));
                sbOutput.Append(Environment.NewLine);
                sbOutput.Append(string.Format("AvailWiFiNetwork{0}.Channel - {1}", intArrayIndex, oAvailableNetwork.Channel.ToString()));
                sbOutput.Append(Environment.NewLine);
                sbOutput.Append(string.Format("AvailWiFiNetwork{0}.CipherAlgorithm - {1}", intArrayIndex, oAvailableNetwork.CipherAlgorithm));
                sbOutput.Append(Environment.NewLine);
                sbOutput.Append(string.Format("AvailWiFiNetwork{0}.Connectable - {1}", intArrayIndex, oAvailableNetwork.Connectable.ToString()));
                sbOutput.Append(Environment.NewLine);
                sbOutput.Append(string.Format("AvailWiFiNetwork{0}.InfrastructureType - {1}", intArrayIndex, oAvailableNetwork.InfrastructureType));
                sbOutput.Append(Environment.NewLine);
                sbOutput.Append(string.Format("AvailWiFiNetwork{0}.ProfileAvailable - {1}", intArrayIndex, oAvailableNetwork.ProfileAvailable.ToString()));
                sbOutput.Append(Environment.NewLine);
                sbOutput.Append(string.Format("AvailWiFiNetwork{0}.ProfileName - {1}", intArrayIndex, oAvailableNetwork.ProfileName));
                sbOutput.Append(Environment.NewLine);
                sbOutput.Append(string.Format("AvailWiFiNetwork{0}.SSID - {1}", intArrayIndex, oAvailableNetwork.SSID));
                sbOutput.Append(Environment.NewLine);
                sbOutput.Append(string.Format("AvailWiFiNetwork{0}.SecurityEnabled - {1}", intArrayIndex, oAvailableNetwork.SecurityEnabled.ToString()));
                sbOutput.Append(Environment.NewLine);
                sbOutput.Append(string.Format("AvailWiFiNetwork{0}.SignalQuality - {1}", intArrayIndex, oAvailableNetwork.SignalQuality.ToString()));
                sbOutput.Append(Environment.NewLine);

                sbOutput.Append(string.Format("AvailWiFiNetwork{0}.SignalQuality - {1}", intArrayIndex, oAvailableNetwork.SignalQuality.ToString()));
                sbOutput.Append(Environment.NewLine);

                // BSSID and PhysicalTypes stay null when their keys are missing from the JSON,
                // which is why each list is checked first.
                if (oAvailableNetwork.BSSID != null)
                {
                    int intBSSIDArrayIndex = 0;
                    // Each BSSID entry is held as an int and printed in decimal with its own
                    // zero-based index, e.g. AvailWiFiNetwork0.BSSID1 is the first network's
                    // second entry.
                    foreach (int intBSSID in oAvailableNetwork.BSSID)
                    {
                        sbOutput.Append(string.Format("AvailWiFiNetwork{0}.BSSID{1} - {2}", intArrayIndex, intBSSIDArrayIndex, intBSSID.ToString()));
                        sbOutput.Append(Environment.NewLine);

                        intBSSIDArrayIndex++;
                    }

                }


                if (oAvailableNetwork.PhysicalTypes != null)
                {
                    int intPhysicalTypesArrayIndex = 0;
                    foreach (string stringPhysicalTypes in oAvailableNetwork.PhysicalTypes)
                    {
                        sbOutput.Append(string.Format("AvailWiFiNetwork{0}.PhysicalTypes{1} - {2}", intArrayIndex, intPhysicalTypesArrayIndex, stringPhysicalTypes));
                        sbOutput.Append(Environment.NewLine);

                        intPhysicalTypesArrayIndex++;
                    }

                }
                sbOutput.Append(Environment.NewLine);
                // The network counter only moves forward after all of one network's lines are
                // written.
                intArrayIndex++;
            }


            return sbOutput.ToString();
        }

        /// <summary>
        /// Field names must match the JSON keys exactly. A missing key leaves the default: false
        /// for bools, 0 for ints, null for strings and lists.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class AvailableNetworks
        {
            [System.Runtime.Serialization.DataMember]
            internal bool AlreadyConnected;
            [System.Runtime.Serialization.DataMember]
            internal string AuthenticationAlgorithm;
            [System.Runtime.Serialization.DataMember]
            internal int Channel;
            [System.Runtime.Serialization.DataMember]
            internal string CipherAlgorithm;
            /// <summary>
            /// Connectable and SecurityEnabled are read as numbers, not bools, and print as digits.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal int Connectable;
            [System.Runtime.Serialization.DataMember]
            internal string InfrastructureType;
            [System.Runtime.Serialization.DataMember]
            internal bool ProfileAvailable;
            [System.Runtime.Serialization.DataMember]
            internal string ProfileName;
            [System.Runtime.Serialization.DataMember]
            internal string SSID;
            [System.Runtime.Serialization.DataMember]
            internal int SecurityEnabled;
            [System.Runtime.Serialization.DataMember]
            internal int SignalQuality;


            [System.Runtime.Serialization.DataMember]
            internal List<int>      BSSID;
            [System.Runtime.Serialization.DataMember]
            internal List<string>   PhysicalTypes;

        }


        [System.Runtime.Serialization.DataContract]
        internal class JSONPayload
        {
            /// <summary>
            /// This is the root object of the response. Its list is iterated without a null check,
            /// so a response without the key cannot be rendered.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal List<AvailableNetworks> AvailableNetworks;
        }


    }
}
