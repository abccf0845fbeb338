/*
 * Reads, links and unlinks Azure AD devices through Microsoft Graph. A device list is fetched page
 * by page, and each device gets a serial number taken from an open extension stored on it; that
 * extension can also be created or deleted per device. Every public method builds a Graph URL from
 * the resource URI and m_stringAPIVersion, sends a bearer-token HttpWebRequest, and maps the JSON
 * with DataContractJsonSerializer into the nested data-contract classes. Response failures are
 * caught rather than thrown. Each method clears the shared static m_stringErrorMessage at its
 * start and fills it on failure, so callers must read it right after a call, before the next call
 * overwrites it.
 */
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using secRMMAzureAuthentication;

namespace secRMMMDMIntune.MDM.Intune
{
    /// <summary>
    /// Holds no instance state; all members outside the nested data-contract types are static, and
    /// those types describe the JSON shapes read and written.
    /// </summary>
    public class DevicesInAzureAD
    {
        /// <summary>
        /// Put directly after the resource URI, so that URI must end with a slash, because the
        /// format strings add none before the version.
        /// </summary>
        public const string m_stringAPIVersion = "v1.0";

        /// <summary>
        /// Used as the last path segment in the GET and DELETE extension URLs and as extensionName
        /// in the POST body, so all three calls address the same extension.
        /// </summary>
        public const string m_stringGraphExtensionNameSecRMM = "Com.Privoria.secRMM";
        
        /// <summary>
        /// Holds the last failure text: the service's raw error body when a response came back,
        /// otherwise the exception message. It is null after a call that succeeded.
        /// </summary>
        public static string m_stringErrorMessage;

        /// <summary>
        /// Returns all devices, with secRMMSerialNumber filled where the extension could be read,
        /// or null if the first request fails. One token is fetched up front and reused for every
        /// page request and every per-device extension request.
        /// </summary>
        public static AzureADDevices GetAzureADDevices()
        {
            AzureADDevices result = null;

            string stringAADAuthToken = AzureAuthentication.GetAccessToken(AzureAuthentication.GetResourceGraphApiURI());

            string stringObject = "devices";
            string stringGetAADDevicesURIGraphAPI = string.Format("{0}{1}/{2}", AzureAuthentication.GetResourceGraphApiURI(), m_stringAPIVersion, stringObject);

            m_stringErrorMessage = null;

            HttpWebRequest httpWebRequestGetAADDevicesGraphAPI = (HttpWebRequest)WebRequest.Create(stringGetAADDevicesURIGraphAPI);
            httpWebRequestGetAADDevicesGraphAPI.Method = "GET";
            httpWebRequestGetAADDevicesGraphAPI.Headers.Add("Authorization", string.Format(CultureInfo.InvariantCulture, "Bearer {0}", stringAADAuthToken));

            try
            {
                // GetResponse throws WebException for non-success status codes, so only successful
                // responses reach the parsing below.
                HttpWebResponse httpwebresponseGetAADDevicesGraphAPI = (HttpWebResponse)httpWebRequestGetAADDevicesGraphAPI.GetResponse();
                using (var streamReader = new StreamReader(httpwebresponseGetAADDevicesGraphAPI.GetResponseStream()))
                {
                    string stringResponse = streamReader.ReadToEnd();
                    var ms = new MemoryStream(Encoding.UTF8.GetBytes(stringResponse));
                    // result is set from the first page before paging starts. If a later page
                    // request fails, the devices read so far are still returned, without serial
                    // numbers, and m_stringErrorMessage is set.
                    result = (AzureADDevices)new DataContractJsonSerializer(typeof(AzureADDevices)).ReadObject(ms);
                    // Every next-page link in the response is followed so all devices are read.
                    string stringNextLink = result.ODataNextLink;
                    // An absent link deserializes to null, which ends the loop; each page's
                    // devices are appended to the first page's list.
                    while (!string.IsNullOrEmpty(stringNextLink))
                    {
                        // Page requests have no error handling of their own, so a failure jumps
                        // straight to this method's catch blocks.
                        AzureADDevices azureADDevicesPage = GetAzureADDevicesPage(stringAADAuthToken, stringNextLink);
                        result.value.AddRange(azureADDevicesPage.value);
                        stringNextLink = azureADDevicesPage.ODataNextLink;
                    }
                    // Makes one extension GET per device, so N devices cost N extra requests after
                    // paging.
                    foreach (AzureADDevice AzureADDevice in result.value)
                    {
                        AzureADDeviceExtensionSecRMM AzureADDeviceExtensionSecRMM = GetAzureADDeviceExtensionForDeviceSecRMM(stringAADAuthToken, AzureADDevice.id);

                        // A failed lookup returns null and sets the message. The else branch
                        // clears that message, so a device whose extension can't be read doesn't
                        // count as a failure of the whole listing and simply keeps a null serial
                        // number.
                        if (AzureADDeviceExtensionSecRMM != null && m_stringErrorMessage == null)
                        {
                            AzureADDevice.secRMMSerialNumber = AzureADDeviceExtensionSecRMM.secRMMserialnumber;
                        }
                        else if (m_stringErrorMessage != null) m_stringErrorMessage = null;
                    }
                }
                httpwebresponseGetAADDevicesGraphAPI.Close();
                httpwebresponseGetAADDevicesGraphAPI.Dispose();
            }
            catch (WebException webException)
            {
                // With no response, such as after a connection failure, only the exception message
                // is available; otherwise the service's error body becomes the message.
                if (webException.Response == null) m_stringErrorMessage = webException.Message;
                else
                using (var data = webException.Response.GetResponseStream())
                using (var reader = new StreamReader(data))
                {
                    m_stringErrorMessage = reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                m_stringErrorMessage = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Reads one follow-up page from a next-page URL used unchanged. Unlike the public methods
        /// it catches nothing, so its errors go to GetAzureADDevices.
        /// </summary>
        private static AzureADDevices GetAzureADDevicesPage(string stringAADAuthToken_in, string stringPageURI_in)
        {
            HttpWebRequest httpWebRequestPage = (HttpWebRequest)WebRequest.Create(stringPageURI_in);
            httpWebRequestPage.Method = "GET";
            httpWebRequestPage.Headers.Add("Authorization", string.Format(CultureInfo.InvariantCulture, "Bearer {0}", stringAADAuthToken_in));
            using (HttpWebResponse httpWebResponsePage = (HttpWebResponse)httpWebRequestPage.GetResponse())
            using (var streamReader = new StreamReader(httpWebResponsePage.GetResponseStream()))
            {
                var ms = new MemoryStream(Encoding.UTF8.GetBytes(streamReader.ReadToEnd()));
                return (AzureADDevices)new DataContractJsonSerializer(typeof(AzureADDevices)).ReadObject(ms);
            }
        }
        /// <summary>
        /// Fetches one device's extension by device id. It returns null and sets
        /// m_stringErrorMessage when the request fails. GetAzureADDevices calls it for each device
        /// with its shared token.
        /// </summary>
        public static AzureADDeviceExtensionSecRMM GetAzureADDeviceExtensionForDeviceSecRMM(string stringAADAuthToken_in, string stringAzureADDeviceId_in)
        {
            AzureADDeviceExtensionSecRMM result = null;

            string stringObject = "devices";
            string stringGetAADDeviceExtensionURIGraphAPI = string.Format("{0}{1}/{2}/{3}/extensions/{4}", AzureAuthentication.GetResourceGraphApiURI(), m_stringAPIVersion, stringObject, stringAzureADDeviceId_in, m_stringGraphExtensionNameSecRMM);

            // This reset lets a caller look at the message right after this call to tell a failed
            // lookup from a successful one.
            m_stringErrorMessage = null;

            HttpWebRequest httpWebRequestGetAADDeviceExtensionGraphAPI = (HttpWebRequest)WebRequest.Create(stringGetAADDeviceExtensionURIGraphAPI);
            httpWebRequestGetAADDeviceExtensionGraphAPI.Method = "GET";
            httpWebRequestGetAADDeviceExtensionGraphAPI.Headers.Add("Authorization", string.Format(CultureInfo.InvariantCulture, "Bearer {0}", stringAADAuthToken_in));
            try
            {
                HttpWebResponse httpwebresponseGetAADDeviceExtensionGraphAPI = (HttpWebResponse)httpWebRequestGetAADDeviceExtensionGraphAPI.GetResponse();
                using (var streamReader = new StreamReader(httpwebresponseGetAADDeviceExtensionGraphAPI.GetResponseStream()))
                {
                    string stringResponse = streamReader.ReadToEnd();
                    var ms = new MemoryStream(Encoding.UTF8.GetBytes(stringResponse));
                    result = (AzureADDeviceExtensionSecRMM)new DataContractJsonSerializer(typeof(AzureADDeviceExtensionSecRMM)).ReadObject(ms);
                }
                httpwebresponseGetAADDeviceExtensionGraphAPI.Close();
                httpwebresponseGetAADDeviceExtensionGraphAPI.Dispose();
            }
            catch (WebException webException)
            {
                if (webException.Response == null) m_stringErrorMessage = webException.Message;
                else
                using (var data = webException.Response.GetResponseStream())
                using (var reader = new StreamReader(data))
                {
                    m_stringErrorMessage = reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                m_stringErrorMessage = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Creates the extension on a device, storing the given serial number. It returns the
        /// extension as the service sends it back, or null if the response fails.
        /// </summary>
        public static AzureADDeviceExtensionSecRMM AddDeviceLink(string stringAADAuthToken_in, string stringAzureADDeviceId_in, string stringSecRMMSerialNumber_in)
        {
            AzureADDeviceExtensionSecRMM result = null;

            string stringObject = "devices";
            // The POST goes to the extensions collection without a name; the name travels in the
            // body as extensionName.
            string stringPostAADDeviceExtensionURIGraphAPI = string.Format("{0}{1}/{2}/{3}/extensions", AzureAuthentication.GetResourceGraphApiURI(), m_stringAPIVersion, stringObject, stringAzureADDeviceId_in);

            m_stringErrorMessage = null;

            HttpWebRequest httpWebRequestPostAADDeviceExtensionGraphAPI = (HttpWebRequest)WebRequest.Create(stringPostAADDeviceExtensionURIGraphAPI);
            httpWebRequestPostAADDeviceExtensionGraphAPI.Method = "POST";
            httpWebRequestPostAADDeviceExtensionGraphAPI.Headers.Add("Authorization", string.Format(CultureInfo.InvariantCulture, "Bearer {0}", stringAADAuthToken_in));
            // The object is built only to be serialized as the request body. ODataType is written
            // under its property name and renamed to the @odata.type key in the JSON text below.
            AzureADDeviceExtensionSecRMM AADDeviceExtensionSecRMM = new AzureADDeviceExtensionSecRMM();
            AADDeviceExtensionSecRMM.ODataType = "Microsoft.Graph.OpenTypeExtension";
            AADDeviceExtensionSecRMM.extensionName = m_stringGraphExtensionNameSecRMM;
            AADDeviceExtensionSecRMM.secRMMserialnumber = stringSecRMMSerialNumber_in;
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AzureADDeviceExtensionSecRMM));
            var ms = new MemoryStream();
            serializer.WriteObject(ms, AADDeviceExtensionSecRMM);
            // Rewinds the stream so the reader starts at the first byte WriteObject wrote.
            ms.Position = 0;
            string stringJson = new StreamReader(ms).ReadToEnd();
            // The serializer writes unset members as explicit nulls. These removals drop the null
            // ODataContext and id, and each pattern includes a trailing comma, so it only matches
            // while that member is not the last one in the output.
            stringJson = stringJson.Replace("\"ODataContext\":null,", "");
            // Renames the key to the @odata.type annotation name the body must carry for the
            // service to treat it as an open extension.
            stringJson = stringJson.Replace("ODataType", "@odata.type");
            stringJson = stringJson.Replace("\"id\":null,", "");

            byte[] Json = Encoding.ASCII.GetBytes(stringJson);
            httpWebRequestPostAADDeviceExtensionGraphAPI.ContentType = "application/json";
            // ContentLength is the byte count of the ASCII-encoded body, and it has to be set
            // before the request stream is opened.
            httpWebRequestPostAADDeviceExtensionGraphAPI.ContentLength = Json.Length;
            // The body is written and closed before GetResponse sends the request. These steps sit
            // outside the try, so their exceptions reach the caller.
            Stream newStream = httpWebRequestPostAADDeviceExtensionGraphAPI.GetRequestStream();
            newStream.Write(Json, 0, Json.Length);
            newStream.Close();

            try
            {
                HttpWebResponse httpwebresponsePostAADDeviceExtensionGraphAPI = (HttpWebResponse)httpWebRequestPostAADDeviceExtensionGraphAPI.GetResponse();
                using (var streamReader = new StreamReader(httpwebresponsePostAADDeviceExtensionGraphAPI.GetResponseStream()))
                {
                    string stringResponse = streamReader.ReadToEnd();
                    var ms2 = new MemoryStream(Encoding.UTF8.GetBytes(stringResponse));
                    // The response is parsed into the same type, so the returned object carries
                    // the values the service stored.
                    result = (AzureADDeviceExtensionSecRMM)new DataContractJsonSerializer(typeof(AzureADDeviceExtensionSecRMM)).ReadObject(ms2);
                }
                httpwebresponsePostAADDeviceExtensionGraphAPI.Close();
                httpwebresponsePostAADDeviceExtensionGraphAPI.Dispose();
            }
            catch (WebException webException)
            {
                if (webException.Response == null) m_stringErrorMessage = webException.Message;
                else
                using (var data = webException.Response.GetResponseStream())
                using (var reader = new StreamReader(data))
                {
                    m_stringErrorMessage = reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                m_stringErrorMessage = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Deletes the device's extension and returns the response status code. NotImplemented is
        /// the value left on any failure, with details in m_stringErrorMessage, so callers must not
        /// read it as a status the service sent.
        /// </summary>
        public static HttpStatusCode DeleteDeviceLink(string stringAADAuthToken_in, string stringAzureADDeviceId_in)
        {
            HttpStatusCode result = HttpStatusCode.NotImplemented;

            string stringObject = "devices";
            // This is the same URL as the GET in GetAzureADDeviceExtensionForDeviceSecRMM,
            // addressing the extension by its name.
            string stringDeleteAADDeviceExtensionURIGraphAPI = string.Format("{0}{1}/{2}/{3}/extensions/{4}", AzureAuthentication.GetResourceGraphApiURI(), m_stringAPIVersion, stringObject, stringAzureADDeviceId_in, m_stringGraphExtensionNameSecRMM);

            m_stringErrorMessage = null;

            HttpWebRequest httpWebRequestDeleteAADDeviceExtensionGraphAPI = (HttpWebRequest)WebRequest.Create(stringDeleteAADDeviceExtensionURIGraphAPI);
            httpWebRequestDeleteAADDeviceExtensionGraphAPI.Method = "DELETE";
            httpWebRequestDeleteAADDeviceExtensionGraphAPI.Headers.Add("Authorization", string.Format(CultureInfo.InvariantCulture, "Bearer {0}", stringAADAuthToken_in));
            try
            {
                HttpWebResponse httpwebresponseDeleteAADDeviceExtensionGraphAPI = (HttpWebResponse)httpWebRequestDeleteAADDeviceExtensionGraphAPI.GetResponse();
                // Reached only for a success status, because GetResponse throws WebException
                // otherwise.
                result = httpwebresponseDeleteAADDeviceExtensionGraphAPI.StatusCode;
                httpwebresponseDeleteAADDeviceExtensionGraphAPI.Close();
                httpwebresponseDeleteAADDeviceExtensionGraphAPI.Dispose();
            }
            catch (WebException webException)
            {
                if (webException.Response == null) m_stringErrorMessage = webException.Message;
                else
                using (var data = webException.Response.GetResponseStream())
                using (var reader = new StreamReader(data))
                {
                    m_stringErrorMessage = reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                m_stringErrorMessage = e.Message;
            }

            return result;
        }

        /// <summary>
        /// One entry of the devices collection. The first four members map JSON keys of the same
        /// names.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class AzureADDevice
        {
            [System.Runtime.Serialization.DataMember]
            public string id { get; set; }

            [System.Runtime.Serialization.DataMember]
            public string displayName { get; set; }

            [System.Runtime.Serialization.DataMember]
            public string operatingSystem { get; set; }

            [System.Runtime.Serialization.DataMember]
            public string operatingSystemVersion { get; set; }

            /// <summary>
            /// Filled by GetAzureADDevices from the extension's secRMMserialnumber after the device
            /// JSON is read.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            public string secRMMSerialNumber { get; set; }
        }

        /// <summary>
        /// One page of the devices collection: value holds that page's devices and ODataNextLink
        /// the URL of the next page.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class AzureADDevices
        {
            [System.Runtime.Serialization.DataMember]
            public List<AzureADDevice> value;

            /// <summary>
            /// Name maps the JSON key containing @ and dots, which can't be a C# identifier. A
            /// missing key leaves the property null, which ends paging.
            /// </summary>
            [System.Runtime.Serialization.DataMember(Name = "@odata.nextLink")]
            public string ODataNextLink { get; set; }

            [System.Runtime.Serialization.DataMember]
            public string ODataContext { get; set; }
        }
       
        /// <summary>
        /// Shape of the open extension both sent and read back. Member names are the JSON keys of
        /// the POST body, except where AddDeviceLink rewrites the text.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class AzureADDeviceExtensionSecRMM
        {
            [System.Runtime.Serialization.DataMember]
            public string ODataContext { get; set; }

            [System.Runtime.Serialization.DataMember]
            public string ODataType { get; set;}

            /// <summary>
            /// The casing must stay as is, because this name is the JSON key of the stored value
            /// that GetAzureADDevices copies into secRMMSerialNumber.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            public string secRMMserialnumber { get; set; }

            [System.Runtime.Serialization.DataMember]
            public string extensionName { get; set; }

            /// <summary>
            /// Stays null when AddDeviceLink builds the POST body, and that method strips the null
            /// from the JSON text.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            public string id { get; set; }
        }
    }
}
