using System.Linq;
using secRMMAzureAuthentication;
using System.Windows;

/// <summary>
/// Name:GetApiAccessToken
/// Description: This class will obtain an access token for the verifiable credentials service.
/// </summary>

namespace secRMMGetAzureVC.AzureActiveDirectoryVerifiableCredentials
{
    class GetApiAccessToken
    {
        //-----------------------
        // public
        public string m_stringAccessToken = "";
        public string m_stringErrorMessage = "";

        private const string m_stringVerifiableCredentialsTag = "VerifiableCredentials";
        /// <summary>
        /// The token is stored under the first tag but read back under this second key, so the two
        /// must match how AzureAuthentication caches tokens.
        /// </summary>
        private const string m_stringVerifiableCredentialsTag2 = "3db474b9-6a0c-4840-96ac-1fceb342124f"; // AAD Verifiable Credentials Tag

        //-------------------------------------------------
        /// <summary>
        /// Request access token from AAD.
        /// </summary>
        /// <returns></returns>
        public bool RequestApiAccessToken()
        {
            bool fSuccess = false;

            //--------------------------
            // Using the application secret, get the access token for the scope of the application.
            fSuccess = AzureAuthentication.RequestAccessUsingApplicationSecret(m_stringVerifiableCredentialsTag,
                ((App)Application.Current).m_stringTenantId,
                ((App)Application.Current).m_stringApplicationId,
                ((App)Application.Current).m_stringUserId,
                ((App)Application.Current).m_stringPassword,
                ((App)Application.Current).m_stringRedirectURI);
            // success, get the access token.
            if (fSuccess)
            {
                m_stringAccessToken = AzureAuthentication.GetAccessToken(m_stringVerifiableCredentialsTag2);
                Log("Access token received.");
                return fSuccess;

            }
            else // failed, keep the error.
            {
                m_stringErrorMessage = AzureAuthentication.m_stringErrorMessage;
                return fSuccess;
            }
        }

        public static void Log(string stringLogData_in)
        {
            App.Log(string.Format("GetApiAccessToken: {0}", stringLogData_in));
        }
    }
}
