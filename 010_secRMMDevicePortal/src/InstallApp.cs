/*
 * Installs a package on a device by POSTing the file named at construction to the package manager
 * endpoint, then returns a one-line result. CallServer passes InstallPackage a form field named
 * package, holding only the file name, plus a one-entry file list with the full path. A non-empty
 * reply is parsed for its Reason text. Otherwise the base class's m_stringErrorMessage is returned
 * when it is set.
 */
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
    internal class InstallApp : secRMMDevicePortalServerBaseClass, secRMMDevicePortalServerInterface
    {
        private string m_stringAppxFileName;

        private static string m_stringUniqueRequestURI = "/api/app/packagemanager/package";


        public InstallApp(string stringHTTPProtocol_in, string stringHostName_in, string stringAppxFileName_in) : base(stringHTTPProtocol_in, stringHostName_in)
        {
            m_stringHTTPProtocol = stringHTTPProtocol_in;
            m_stringHTTPMethod = "POST";
            m_stringHostName = stringHostName_in;
            m_stringAppxFileName = stringAppxFileName_in;

            //http(s)://<hostname>[:<port>]/api/app/packagemanager/package
            m_stringRequestURI = string.Format("{0}://{1}{2}", m_stringHTTPProtocol, m_stringHostName, m_stringUniqueRequestURI);

        }

        public string CallServer()
        {
            string stringOutputText = string.Empty;


            Dictionary<string, string> nvcPostVariables = new Dictionary<string, string>();
            // Path.GetFileName drops the directory, e.g. a path ending in pkgs\app.appx gives
            // app.appx. The full path is what goes into the file list.
            nvcPostVariables.Add("package", Path.GetFileName(m_stringAppxFileName));


            List<string> fileList = new List<string>(1);

            fileList.Add(m_stringAppxFileName);



            m_stringServerResponse = InstallPackage(m_stringRequestURI, nvcPostVariables, fileList);




            if (!string.IsNullOrEmpty(m_stringServerResponse))
            {
                //Deserialize m_stringServerResponse
                StringBuilder sbOutput = new StringBuilder();

                JSONPayload oJSONPayload = new JSONPayload();
                MemoryStream mstream = new MemoryStream(Encoding.UTF8.GetBytes(m_stringServerResponse));
                DataContractJsonSerializer json_serializer = new DataContractJsonSerializer(oJSONPayload.GetType());
                // If the reply has no Reason key, the result is null rather than an empty string.
                stringOutputText = ((JSONPayload)json_serializer.ReadObject(mstream)).Reason;

            }
            else
            {
                // With neither a body nor an error message, the caller gets an empty string.
                if (!string.IsNullOrEmpty(m_stringErrorMessage))
                {
                    stringOutputText = m_stringErrorMessage;
                }
            }

            return stringOutputText;
        }





        [System.Runtime.Serialization.DataContract]
        internal class JSONPayload
        {
            [System.Runtime.Serialization.DataMember]
            internal string Reason;
        }

    }
}
