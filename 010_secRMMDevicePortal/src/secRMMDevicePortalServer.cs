/*
 * Public entry point that callers use to talk to a device portal, always over "http".
 * IsSecurityPinRequired is the only method that stores the host in m_stringHostName. Every query,
 * install and uninstall method checks that field and returns an empty string until it is set, so
 * IsSecurityPinRequired must first be called with a non-empty host. ConnectToDevice takes its own
 * host and does not store it. Each method creates a new request object for its endpoint and
 * returns that object's CallServer text.
 */
using System;
using System.IO;
using System.Text;

namespace secRMMDevicePortal
{
    public class secRMMDevicePortalServer
    {
        #region Class member variables
        private string m_stringHostName;
        /// <summary>
        /// No setter is shown, so every request this class creates uses "http".
        /// </summary>
        private string m_stringHTTPProtocol = @"http";
        #endregion
        #region constructor
        public secRMMDevicePortalServer()
        {
        }
        #endregion

        #region methods
        /// <summary>
        /// Defaults to true; an empty or null host returns true without contacting the device and
        /// leaves the stored host unchanged.
        /// </summary>
        public Boolean IsSecurityPinRequired( string stringHostName_in )
        {
            Boolean boolReturn = true;

            if (!string.IsNullOrEmpty(stringHostName_in))
            {
                secRMMDevicePortalIsPairRequired objIsPairRequired = new secRMMDevicePortalIsPairRequired(m_stringHTTPProtocol, stringHostName_in);
                // The host is stored before the request is sent, so it stays set even if
                // CallServer throws, and later calls use it.
                m_stringHostName = stringHostName_in;
                objIsPairRequired.CallServer();
                boolReturn = objIsPairRequired.m_boolServerIsAskingForSecurityPIN;
            }
            return boolReturn;
        }
        /// <summary>
        /// Pairs using the host passed in but never stores it, so calling only this method leaves
        /// every Get method returning empty.
        /// </summary>
        public string ConnectToDevice(string stringHostName_in, string stringPIN_in, Boolean boolRememberComputer_in)
        {
            string stringReturn = string.Empty;
            secRMMDevicePortalPairToDevice objPairToDevice = new secRMMDevicePortalPairToDevice(m_stringHTTPProtocol , stringHostName_in, stringPIN_in, boolRememberComputer_in );

            stringReturn = objPairToDevice.CallServer();

            return stringReturn;
        }
        /// <summary>
        /// Concatenates nine sections in a fixed order, and each one makes its own request. A
        /// section that returns empty adds nothing, and with no stored host the result is an empty
        /// string.
        /// </summary>
        public string GetMachineProperties()
        {
            string stringReturn = string.Empty;
            StringBuilder sbReturn = new StringBuilder();

            if (!string.IsNullOrEmpty(m_stringHostName))
	        {
                sbReturn.Append( GetOSInfo() );
                sbReturn.Append(GetDeviceType());
                sbReturn.Append(GetUserInfo());
                sbReturn.Append(GetBatteryState());
                sbReturn.Append(GetActivePowerScheme());
                sbReturn.Append(GetPowerState());
                sbReturn.Append(GetIPConfiguration());
                sbReturn.Append(GetWiFiInterfaces());
                sbReturn.Append(GetAvailableWirelessNetworks());
            }
            return sbReturn.ToString();
        }
        public string GetOSInfo()
        {
            string stringReturn = string.Empty;
            if (!string.IsNullOrEmpty(m_stringHostName))
            {
                // Inside this method, the name in the new expression resolves to the request
                // class, not to this method. The same holds for the similar methods below.
                GetOSInfo objGetOSInfo = new GetOSInfo(m_stringHTTPProtocol, m_stringHostName);
                stringReturn = objGetOSInfo.CallServer();
            }
            return stringReturn;
        }
        public string GetDeviceType()
        {
            string stringReturn = string.Empty;
            if (!string.IsNullOrEmpty(m_stringHostName))
            {
                GetDeviceType objServerCall = new GetDeviceType(m_stringHTTPProtocol, m_stringHostName);
                stringReturn = objServerCall.CallServer();
            }
            return stringReturn;
        }
        public string GetUserInfo()
        {
            string stringReturn = string.Empty;
            if (!string.IsNullOrEmpty(m_stringHostName))
            {
                GetUserInfo objServerCall = new GetUserInfo(m_stringHTTPProtocol, m_stringHostName);
                stringReturn = objServerCall.CallServer();
            }
            return stringReturn;
        }
        public string GetBatteryState()
        {
            string stringReturn = string.Empty;
            if (!string.IsNullOrEmpty(m_stringHostName))
            {
                GetBatteryState objServerCall = new GetBatteryState(m_stringHTTPProtocol, m_stringHostName);
                stringReturn = objServerCall.CallServer();
            }
            return stringReturn;
        }
        public string GetActivePowerScheme()
        {
            string stringReturn = string.Empty;
            if (!string.IsNullOrEmpty(m_stringHostName))
            {
                GetActivePowerScheme objServerCall = new GetActivePowerScheme(m_stringHTTPProtocol, m_stringHostName);
                stringReturn = objServerCall.CallServer();
            }
            return stringReturn;
        }
        public string GetPowerState()
        {
            string stringReturn = string.Empty;
            if (!string.IsNullOrEmpty(m_stringHostName))
            {
                GetPowerState objServerCall = new GetPowerState(m_stringHTTPProtocol, m_stringHostName);
                stringReturn = objServerCall.CallServer();
            }
            return stringReturn;
        }
        public string GetIPConfiguration()
        {
            string stringReturn = string.Empty;
            if (!string.IsNullOrEmpty(m_stringHostName))
            {
                GetIPConfiguration objServerCall = new GetIPConfiguration(m_stringHTTPProtocol, m_stringHostName);
                stringReturn = objServerCall.CallServer();
            }
            return stringReturn;
        }
        public string GetWiFiInterfaces()
        {
            string stringReturn = string.Empty;
            if (!string.IsNullOrEmpty(m_stringHostName))
            {
                GetWiFiInterfaces objGetWiFiInterfaces = new GetWiFiInterfaces(m_stringHTTPProtocol, m_stringHostName);
                stringReturn = objGetWiFiInterfaces.CallServer();
            }
            return stringReturn;
        }
        public string GetAvailableWirelessNetworks()
        {
            string stringReturn = string.Empty;
            if (!string.IsNullOrEmpty(m_stringHostName))
            {
                GetAvailableWirelessNetworks objGetAvailableWirelessNetworks = new GetAvailableWirelessNetworks(m_stringHTTPProtocol, m_stringHostName);
                stringReturn = objGetAvailableWirelessNetworks.CallServer();
            }
            return stringReturn;
        }
        /// <summary>
        /// Returns the text form of the installed package list; UninstallApp makes its own
        /// GetInstalledApps request and does not reuse this result.
        /// </summary>
        public string GetInstalledApps()
        {
            string stringReturn = string.Empty;
            if (!string.IsNullOrEmpty(m_stringHostName))
            {
                GetInstalledApps objGetInstalledApps = new GetInstalledApps(m_stringHTTPProtocol, m_stringHostName);
                stringReturn = objGetInstalledApps.CallServer();
            }
            return stringReturn;
        }
        /// <summary>
        /// The .appx path must name a file that exists locally at the time of the call; otherwise
        /// the method returns empty without contacting the device.
        /// </summary>
        public string InstallApp(string stringAppxFileName_in)
        {
            string stringReturn = string.Empty;
            if (!string.IsNullOrEmpty(m_stringHostName) && 
                !string.IsNullOrEmpty(stringAppxFileName_in) && File.Exists(stringAppxFileName_in))
            {
                InstallApp objInstallApp = new InstallApp(m_stringHTTPProtocol, m_stringHostName, stringAppxFileName_in);
                stringReturn = objInstallApp.CallServer();
            }
            return stringReturn;
        }
        /// <summary>
        /// The argument works as a case-insensitive prefix, so it can remove several packages. The
        /// returned string is always empty, because UninstallApp.CallServer returns an empty
        /// string.
        /// </summary>
        public string UninstallApp( string stringPackageFullName_in )
        {
            string stringReturn = string.Empty;
            if (!string.IsNullOrEmpty(m_stringHostName) &&
                !string.IsNullOrEmpty(stringPackageFullName_in))
            {
                UninstallApp objUninstallApp = new UninstallApp(m_stringHTTPProtocol, m_stringHostName, stringPackageFullName_in);
                stringReturn = objUninstallApp.CallServer();
            }
            return stringReturn;
        }
        #endregion
    }
}
