/*
 * Removes every installed package whose full name starts with a given text, with case ignored. The
 * constructor stores that text and builds the DELETE address for the package-manager endpoint.
 * CallServer first calls GetPackageFullName, which uses a separate GetInstalledApps request
 * against the same protocol and host to read the current package list and collect the matching
 * names. It then sends one DELETE per non-empty match through the inherited HttpDeleteExpect200
 * helper, passing the name as the "package" argument. Every response overwrites
 * m_stringServerResponse, so only the last one is kept, and CallServer returns an empty string
 * whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Principal;

namespace secRMMDevicePortal
{
    internal class UninstallApp : secRMMDevicePortalServerBaseClass, secRMMDevicePortalServerInterface
    {
        #region Class member variables
        private string m_stringPackagePartialName;
        static string m_stringUniqueRequestURI = @"/api/app/packagemanager/package";
        #endregion
        #region constructors

        public UninstallApp(string stringHTTPProtocol_in, string stringHostName_in, string stringPackageFullName_in)
            : base(stringHTTPProtocol_in, stringHostName_in)
        {
            m_stringHTTPProtocol = stringHTTPProtocol_in;
            m_stringHTTPMethod = @"DELETE";
            m_stringHostName = stringHostName_in;
            // Although the parameter is called a full name, it is used only as a prefix in
            // GetPackageFullName.
            m_stringPackagePartialName = stringPackageFullName_in;
            // Like the other requests, this address uses the protocol and host given.
            m_stringRequestURI = string.Format(@"{0}://{1}{2}", m_stringHTTPProtocol, m_stringHostName, m_stringUniqueRequestURI);
        }
        #endregion
        #region Implementation of secRMMDevicePortalServerInterface
        public string CallServer()
        {
            string stringReturn = string.Empty;

            // Several packages can match one prefix, and each of them is deleted in turn; an empty
            // list sends no request.
            List<string> lstPackages = GetPackageFullName();
            foreach (string stringPackage in lstPackages)
            {
                if (!string.IsNullOrEmpty(stringPackage))
                {
                    Dictionary<string, string> dictionaryArguments = new Dictionary<string, string>();
                    dictionaryArguments.Add("package", stringPackage);
                    
                    // Each DELETE replaces the previous response, so after the loop only the
                    // response for the last matched package remains.
                    m_stringServerResponse = HttpDeleteExpect200(m_stringRequestURI, dictionaryArguments);
                }
            }
            // stringReturn is not changed after it is initialised, so callers always receive an
            // empty string here.
            return stringReturn;
        }

        /// <summary>
        /// Reads the device's installed packages and returns the trimmed full names that begin with
        /// the stored prefix. A null payload or a null package list produces an empty list and a
        /// trace message.
        /// </summary>
        private List<string> GetPackageFullName()
        {
            List<string> lstReturn = new List<string>(); ;

            GetInstalledApps objGetInstalledApps = new GetInstalledApps(m_stringHTTPProtocol, m_stringHostName);
            GetInstalledApps.JSONPayload installedApps = objGetInstalledApps.GetJSONPayload();

            if (installedApps != null)
	        {
                if (installedApps.InstalledPackages != null)
                {

                    string stringPackageProvided = m_stringPackagePartialName.Trim().ToUpper();
                    System.Diagnostics.Trace.WriteLine(string.Format("secRMMDevicePortal: UninstallApp, GetPackageFullName, looking for {0}", stringPackageProvided));

                    foreach (GetInstalledApps.InstalledPackagesClass installedPackage in installedApps.InstalledPackages)
                    {
                        string stringPackageInstalled = installedPackage.PackageFullName.Trim().ToUpper();
                        System.Diagnostics.Trace.WriteLine(string.Format("secRMMDevicePortal: UninstallApp, GetPackageFullName, {0}", stringPackageInstalled));

                        if (stringPackageInstalled.StartsWith( stringPackageProvided ))
                        {
                            // The name added keeps its original case and is only trimmed, not the
                            // uppercased copy used for matching.
                            lstReturn.Add(installedPackage.PackageFullName.Trim());
                            System.Diagnostics.Trace.WriteLine(string.Format("secRMMDevicePortal: UninstallApp, GetPackageFullName, {0} matched.", stringPackageInstalled));
                        }
                    }
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("secRMMDevicePortal: UninstallApp, GetPackageFullName, JSONPayload.InstalledPackages is null"));
                }
	        }
            else
            {
                System.Diagnostics.Trace.WriteLine(string.Format("secRMMDevicePortal: UninstallApp, GetPackageFullName, JSONPayload is null"));
            }
            return lstReturn;
        }
        #endregion

        #region nested class
        /// <summary>
        /// Data contract with a single Reason field.
        /// </summary>
        [DataContract]
        internal class JSONPayload
        {
            #region public methods
            [DataMember]
            internal string Reason;
            #endregion
        }
        #endregion
    }
}
