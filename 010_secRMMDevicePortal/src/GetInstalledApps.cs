using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Diagnostics;

namespace secRMMDevicePortal
{
    /// <summary>
    /// Lists installed packages. CallServer gives one text line per package; GetJSONPayload gives
    /// the parsed object instead.
    /// </summary>
    internal class GetInstalledApps:secRMMDevicePortalServerBaseClass,secRMMDevicePortalServerInterface
    {
        // uniquefixedsegment
        private static string m_stringUniqueRequestURI = "/api/app/packagemanager/packages";

        public GetInstalledApps(string stringHTTPProtocol_in, string stringHostName_in)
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
            m_stringServerResponse = this.HttpGetExpect200(m_stringRequestURI);
            // An empty reply, including one from a failed request, skips parsing and yields an
            // empty string.
            if (!String.IsNullOrEmpty(m_stringServerResponse))
                stringResults = this.ProcessServerResponse();
            // return computed results
            return stringResults;
        }

        // GetInstalledApps JSON interface is specified in "http://msdn.microsoft.com/library/windows/apps/dn263642.aspx"
        [DataContract]
        internal class VersionClass
        {
            [DataMember]
            // Build property contains the build number of the specified installed package.
            internal Int32 Build;
            [DataMember]
            // Specifies the major version number of the specified installed package.
            internal Int32 Major;
            [DataMember]
            // Specifies the minor version number of the specified installed package.
            internal Int32 Minor;
            [DataMember]
            // Specifies the revision number of the specified installed package.
            internal Int32 Revision;
        }
        [DataContract]
        internal class RegisteredUsersClass
        {
            [DataMember]
            internal String UserDisplayName;
            [DataMember]
            internal String UserSID;
        }
        [DataContract]
        internal class InstalledPackagesClass
        {
            // The InstalledPackages object contains AppListEntry, CanUninstall, IsXAP, Name, PackageFamilyName, PackageFullName, PackageOrigin, PackageRelativeId, Publisher, UninstallDeniedReason, Version and RegisteredUsers properties that specify the installation status of the installed package.
            [DataMember]
            // AppListEntry specifies whether to display the installed package in the Application list in Settings, and can be Show, Hide, or ShowWithNoUI.
            internal Int32 AppListEntry;
            [DataMember]
            // CanUninstall specifies whether the package can be uninstalled.
            internal Boolean CanUninstall;
            [DataMember]
            // Specifies whether the installed package is packaged in XAP format.
            internal Boolean IsXAP;
            [DataMember]
            // Specifies the name of the installed package.
            internal String Name;
            [DataMember]
            // Specifies the package family name of the installed package.
            internal String PackageFamilyName;
            [DataMember]
            // Specifies the full name of the installed package.
            internal String PackageFullName;
            /// <summary>
            /// This is read as an integer, so the JSON must carry a number here; a string value
            /// makes ReadObject throw.
            /// </summary>
            [DataMember]
            // Specifies the installed package's origin, and can have a value of unknown, unsigned, inbox, ondeviceink, updatedinbox, temporary, developerunsigned, deviceinteropfirst, deviceinteropsecond, or licensed.
            internal Int32 PackageOrigin;
            [DataMember]
            // Specifies the package's relative identifier.
            internal String PackageRelativeId;
            [DataMember]
            // Specifies the publisher of the installed package.
            internal String Publisher;
            [DataMember]
            // UninstallDeniedReason specifies the reason why the package cannot be uninstalled.
            internal String UninstallDeniedReason;
            [DataMember]
            // Specifies the version of the installed package.
            internal VersionClass Version;
            [DataMember]
            // RegisteredUsers contains an array of one or more sets of RegisteredUserDisplayName and RegisteredUserSID values to identify other users with whom the package is registered.
            internal List<RegisteredUsersClass> RegisteredUsers;
        }
        /// <summary>
        /// Root of the reply. InstalledPackages stays null when the key is missing from the JSON.
        /// </summary>
        [DataContract]
        internal class JSONPayload
        {
            [DataMember]
            // Gets the collection of installed packages.
            internal List<InstalledPackagesClass> InstalledPackages;
        }
        /// <summary>
        /// This sends its own request and does not reuse CallServer's response. On an empty or
        /// failed reply it returns a new payload whose InstalledPackages is null, so callers must
        /// check it before iterating.
        /// </summary>
        internal JSONPayload GetJSONPayload()
        {
            JSONPayload jsonPayload = new JSONPayload();
            m_stringServerResponse = this.HttpGetExpect200(m_stringRequestURI);
            if (!String.IsNullOrEmpty(m_stringServerResponse))
            {
                // The base class decoded the body as UTF-8, so re-encoding with UTF-8 hands the
                // serializer the same bytes it received.
                MemoryStream streamResponse = new MemoryStream(Encoding.UTF8.GetBytes(m_stringServerResponse));
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(jsonPayload.GetType());
                jsonPayload = (JSONPayload)serializer.ReadObject(streamResponse);
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(String.Format("secRMMDevicePortal: GetInstalledApps, GetJSONPayload is null"));
            }
            return jsonPayload;
        }
        private string ProcessServerResponse()
        {
            // create JSON deserialized response
                StringBuilder stringBuilder = new StringBuilder();
                JSONPayload jsonPayload = new JSONPayload();
                MemoryStream streamResponse = new MemoryStream(Encoding.UTF8.GetBytes(m_stringServerResponse));
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(jsonPayload.GetType());
                // retrieve list of installed packages
                jsonPayload = (JSONPayload)serializer.ReadObject(streamResponse);
                // Assumes the reply holds InstalledPackages and that every package has a Version
                // object; if either is missing, this loop dereferences a null.
                foreach (var installedPackage in jsonPayload.InstalledPackages)
                {
                    stringBuilder.Append(String.Format("package: {0} - {1} {2}.{3}.{4}.{5}",
                        installedPackage.PackageFullName,
                        installedPackage.Name,
                        installedPackage.Version.Major,
                        installedPackage.Version.Minor,
                        installedPackage.Version.Build,
                        installedPackage.Version.Revision));
                    stringBuilder.Append(System.Environment.NewLine);
                }
                // return jsonResponse string
                return stringBuilder.ToString();
        }
    }
}
