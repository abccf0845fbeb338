/*
 * Reads a device's IP configuration with one GET and flattens it into indexed text lines, one
 * block per adapter. CallServer stores the body in the shared m_stringServerResponse field.
 * ProcessServerResponse deserializes that field into the nested contract classes below, so the
 * fetch must come first. For each adapter it prints the fixed fields, then any IP addresses,
 * gateways and WINS entries, each checked for null first, and ends the block with a blank line.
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
    internal class GetIPConfiguration : secRMMDevicePortalServerBaseClass, secRMMDevicePortalServerInterface
    {
        private static string m_stringUniqueRequestURI = "/api/networking/ipconfig";


        public GetIPConfiguration(string stringHTTPProtocol_in, string stringHostName_in) : base(stringHTTPProtocol_in, stringHostName_in)
        {
            m_stringHTTPProtocol = stringHTTPProtocol_in;
            m_stringHTTPMethod = "GET";
            m_stringHostName = stringHostName_in;

            //http(s)://<hostname>[:<port>]/api/networking/ipconfig
            m_stringRequestURI = string.Format("{0}://{1}{2}", m_stringHTTPProtocol, m_stringHostName, m_stringUniqueRequestURI);

        }

        public string CallServer()
        {
            string stringOutputText = string.Empty;


            m_stringServerResponse = HttpGetExpect200(m_stringRequestURI);



            // A null or empty body skips parsing and returns an empty string.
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
            // Nested objects and arrays map onto the contract classes by exact key name. Anything
            // absent comes back null, which is why the optional sections below are checked before
            // use.
            oJSONPayload = (JSONPayload)json_serializer.ReadObject(mstream);


            //print out everything
            int intArrayIndex = 0;
            // intArrayIndex numbers adapters from zero in response order, so the second adapter's
            // lines start with Adapter1.
            foreach (Adapters oAdapters in oJSONPayload.Adapters)
            {
                sbOutput.Append(string.Format("Adapter{0}.Name - {1}", intArrayIndex, oAdapters.Name));
                sbOutput.Append(Environment.NewLine);

                sbOutput.Append(string.Format("Adapter{0}.Type - {1}", intArrayIndex, oAdapters.Type));
                sbOutput.Append(Environment.NewLine);

                sbOutput.Append(string.Format("Adapter{0}.Desc - {1}", intArrayIndex, oAdapters.Description));
                sbOutput.Append(Environment.NewLine);

                sbOutput.Append(string.Format("Adapter{0}.HardwareAddress - {1}", intArrayIndex, oAdapters.HardwareAddress));
                sbOutput.Append(Environment.NewLine);

                // Index is the adapter's own number from the payload and can differ from the
                // position number in the line prefix.
                sbOutput.Append(string.Format("Adapter{0}.Index - {1}", intArrayIndex, oAdapters.Index.ToString()));
                sbOutput.Append(Environment.NewLine);

                // The bool prints as True or False.
                sbOutput.Append(string.Format("Adapter{0}.DDNSEnabled - {1}", intArrayIndex, oAdapters.DDNSEnabled.ToString()));
                sbOutput.Append(Environment.NewLine);


                // IpAddresses may be absent.
                if (oAdapters.IpAddresses != null)
                {
                    // Addresses get their own zero-based counter, which gives pairs such as
                    // Adapter0.IpAddress1 and Adapter0.IpAddressMask1 for the second address.
                    int intIpAddressArrayIndex = 0;
                    foreach (IpAddresses oIpAddresses in oAdapters.IpAddresses)
                    {
                        sbOutput.Append(string.Format("Adapter{0}.IpAddress{1} - {2}", intArrayIndex, intIpAddressArrayIndex, oIpAddresses.IpAddress));
                        sbOutput.Append(Environment.NewLine);

                        sbOutput.Append(string.Format("Adapter{0}.IpAddressMask{1} - {2}", intArrayIndex, intIpAddressArrayIndex, oIpAddresses.Mask));
                        sbOutput.Append(Environment.NewLine);

                        intIpAddressArrayIndex++;
                    }
                }



                if (oAdapters.Gateways != null)
                {
                    // Gateways are paired the same way but counted separately from addresses, so
                    // Gateway0 and IpAddress0 can both appear.
                    int intGateWaysArrayIndex = 0;
                    foreach (Gateways oGateWays in oAdapters.Gateways)
                    {
                        sbOutput.Append(string.Format("Adapter{0}.Gateway{1} - {2}", intArrayIndex, intGateWaysArrayIndex, oGateWays.IpAddress));
                        sbOutput.Append(Environment.NewLine);

                        sbOutput.Append(string.Format("Adapter{0}.GatewayMask{1} - {2}", intArrayIndex, intGateWaysArrayIndex, oGateWays.Mask));
                        sbOutput.Append(Environment.NewLine);

                        intGateWaysArrayIndex++;
                    }

                }




                //WINS is optional !!!!
                if (oAdapters.WINS != null)
                {

                    // Primary and Secondary are each optional inside WINS and are printed only
                    // when present. Neither carries an index, since there is at most one of each.
                    if (oAdapters.WINS.Primary != null)
                    {
                        sbOutput.Append(string.Format("Adapter{0}.WINSPrimaryIpAddress - {1}", intArrayIndex, oAdapters.WINS.Primary.IpAddress));
                        sbOutput.Append(Environment.NewLine);

                        sbOutput.Append(string.Format("Adapter{0}.WINSPrimaryMask - {1}", intArrayIndex, oAdapters.WINS.Primary.Mask));
                        sbOutput.Append(Environment.NewLine);
                    }

                    if (oAdapters.WINS.Secondary != null)
                    {
                        sbOutput.Append(string.Format("Adapter{0}.WINSSecondaryIpAddress - {1}", intArrayIndex, oAdapters.WINS.Secondary.IpAddress));
                        sbOutput.Append(Environment.NewLine);

                        sbOutput.Append(string.Format("Adapter{0}.WINSSecondaryMask - {1}", intArrayIndex, oAdapters.WINS.Secondary.Mask));
                        sbOutput.Append(Environment.NewLine);
                    }
                }



                // The blank line separates one adapter block from the next.
                sbOutput.Append(Environment.NewLine);
                intArrayIndex++;
            }




            return sbOutput.ToString();
        }





        /// <summary>
        /// Address is used only as the nested address object inside DHCP.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class Address
        {
            [System.Runtime.Serialization.DataMember]
            internal string IpAddress;

            [System.Runtime.Serialization.DataMember]
            internal string Mask;
        }

        /// <summary>
        /// The lease times are held as 64-bit values. The whole DHCP object stays null when the key
        /// is absent.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class DHCP
        {
            [System.Runtime.Serialization.DataMember]
            internal long LeaseExpires;

            [System.Runtime.Serialization.DataMember]
            internal long LeaseObtained;

            [System.Runtime.Serialization.DataMember]
            internal Address Address;
        }


        [System.Runtime.Serialization.DataContract]
        internal class Primary
        {
            [System.Runtime.Serialization.DataMember]
            internal string IpAddress;

            [System.Runtime.Serialization.DataMember]
            internal string Mask;
        }


        [System.Runtime.Serialization.DataContract]
        internal class Secondary
        {
            [System.Runtime.Serialization.DataMember]
            internal string IpAddress;

            [System.Runtime.Serialization.DataMember]
            internal string Mask;
        }


        [System.Runtime.Serialization.DataContract]
        internal class WINS
        {
            [System.Runtime.Serialization.DataMember]
            internal Primary Primary;

            [System.Runtime.Serialization.DataMember]
            internal Primary Secondary;
        }


        [System.Runtime.Serialization.DataContract]
        internal class Gateways
        {
            [System.Runtime.Serialization.DataMember]
            internal string IpAddress;

            [System.Runtime.Serialization.DataMember]
            internal string Mask;
        }


        [System.Runtime.Serialization.DataContract]
        internal class IpAddresses
        {
            [System.Runtime.Serialization.DataMember]
            internal string IpAddress;

            [System.Runtime.Serialization.DataMember]
            internal string Mask;
        }



        /// <summary>
        /// Field names must match the JSON keys exactly. When a key is missing, DDNSEnabled stays
        /// false and Index stays 0.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class Adapters
        {
            [System.Runtime.Serialization.DataMember]
            internal bool DDNSEnabled;

            [System.Runtime.Serialization.DataMember]
            internal string Description;

            [System.Runtime.Serialization.DataMember]
            internal string HardwareAddress;

            [System.Runtime.Serialization.DataMember]
            internal int Index;

            [System.Runtime.Serialization.DataMember]
            internal string Name;

            [System.Runtime.Serialization.DataMember]
            internal string Type;


            //OPTIONAL
            [System.Runtime.Serialization.DataMember]
            internal DHCP DHCP;


            //OPTIONAL
            [System.Runtime.Serialization.DataMember]
            internal WINS WINS;

            //OPTIONAL ARRAY
            [System.Runtime.Serialization.DataMember]
            internal List<Gateways> Gateways;

            /// <summary>
            /// IpAddresses, like Gateways, stays null when the key is missing.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal List<IpAddresses> IpAddresses;
        }




        /// <summary>
        /// This is the root object of the response. Adapters is iterated without a null check, so a
        /// response without that key cannot be rendered.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        internal class JSONPayload
        {
            [System.Runtime.Serialization.DataMember]
            internal List<Adapters> Adapters;
        }


    }
}
