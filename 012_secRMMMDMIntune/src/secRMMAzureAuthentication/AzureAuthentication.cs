/*
 * Gets Azure AD access tokens through ADAL and keeps them in one static dictionary keyed by
 * resource, for callers to read back later. Each public RequestAccessUsing method only builds a
 * token-acquisition delegate for its kind of credential and passes it to RequestAccess.
 * RequestAccess picks the resource list from the tag, acquires one token per resource in order,
 * and records the tenant id and any error in static fields. Because all state is static, a later
 * call overwrites the tokens of the resources it requests and leaves the tokens of other resources
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace secRMMAzureAuthentication
{
    /// <summary>
    /// Signs in to an Azure AD tenant (application secret, user id and password, or certificate)
    /// and keeps the access token of each resource the caller's tag needs. The tokens are read back
    /// with GetAccessToken(resource). Shared by secRMMMDMIntune and secRMMGetAzureVC.
    /// </summary>
    public static class AzureAuthentication
    {
        /// <summary>
        /// Public and writable, so a caller may change it before a request; RequestAccess reads it
        /// each time it builds the list of resources for tags other than VerifiableCredentials.
        /// </summary>
        public static string m_stringIntuneTenantURIService = "https://api.manage.microsoft.com/";
        /// <summary>
        /// Set by every RequestAccess call to the tenant id it was given, even when the token
        /// requests that follow fail.
        /// </summary>
        public static string m_stringAzureTenantId;
        /// <summary>
        /// Cleared at the start of RequestAccess and set when a token request or the certificate
        /// lookup fails; otherwise it keeps its last text, so it describes the latest failure only
        /// right after a call that returned false.
        /// </summary>
        public static string m_stringErrorMessage;

        private const string m_stringAuthorityFormat = "https://login.microsoftonline.com/{0}";
        private const string m_stringResourceGraphApiURI = "https://graph.microsoft.com/";
        private const string m_stringResourceGraphApiInternalId = "00000002-0000-0000-c000-000000000000";
        private const string m_stringVerifiableCredentialsTag = "VerifiableCredentials";
        private const string m_stringResourceVerifiableCredentials = "3db474b9-6a0c-4840-96ac-1fceb342124f";

        /// <summary>
        /// Maps a resource identifier to its access token; it is shared process-wide and never
        /// cleared, so a token stays readable until a later request for the same resource replaces
        /// it.
        /// </summary>
        private static Dictionary<string, string> m_DictionaryAccessTokens = new Dictionary<string, string>();

        public static string GetResourceGraphApiURI()
        {
            return m_stringResourceGraphApiURI;
        }

        public static string GetResourceGraphApiInternalId()
        {
            return m_stringResourceGraphApiInternalId;
        }

        /// <summary>
        /// Returns null when no token was obtained for the resource.
        /// </summary>
        public static string GetAccessToken(string stringResource_in)
        {
            string stringToken = null;
            if (stringResource_in != null)
            {
                // TryGetValue leaves stringToken null when the resource has no entry, which gives
                // the documented null result.
                m_DictionaryAccessTokens.TryGetValue(stringResource_in, out stringToken);
            }
            return stringToken;
        }

        public static bool RequestAccessUsingApplicationSecret(string stringTag_in, string stringTenantId_in, string stringApplicationId_in,
                                                               string stringUserId_in, string stringSecret_in, string stringRedirectUri_in)
        {
            return RequestAccess(stringTag_in, stringTenantId_in, (context, resource) =>
                context.AcquireTokenAsync(resource, new ClientCredential(stringApplicationId_in, stringSecret_in)));
        }

        public static bool RequestAccessUsingUserIdPassword(string stringTag_in, string stringTenantId_in, string stringApplicationId_in,
                                                            string stringUserId_in, string stringPassword_in, string stringRedirectUri_in)
        {
            return RequestAccess(stringTag_in, stringTenantId_in, (context, resource) =>
                context.AcquireTokenAsync(resource, stringApplicationId_in, new UserPasswordCredential(stringUserId_in, stringPassword_in)));
        }

        /// <summary>
        /// The certificate is given by its subject ("CN=...") and taken, with its private key, from
        /// the current user's or else the machine's personal store.
        /// </summary>
        public static bool RequestAccessUsingCertificate(string stringTag_in, string stringTenantId_in, string stringApplicationId_in,
                                                         string stringUserId_in, string stringCNSubject_in, string stringRedirectUri_in)
        {
            // The ?? makes the machine store a fallback: it is searched only when the current
            // user's store yields no certificate with a private key.
            X509Certificate2 certificate = FindCertificate(StoreLocation.CurrentUser, stringCNSubject_in) ?? FindCertificate(StoreLocation.LocalMachine, stringCNSubject_in);
            if (certificate == null)
            {
                m_stringErrorMessage = String.Format("AzureAuthentication: certificate {0} not found.", stringCNSubject_in);
                return false;
            }
            return RequestAccess(stringTag_in, stringTenantId_in, (context, resource) =>
                context.AcquireTokenAsync(resource, new ClientAssertionCertificate(stringApplicationId_in, certificate)));
        }

        private static X509Certificate2 FindCertificate(StoreLocation storeLocation_in, string stringSubject_in)
        {
            X509Store store = new X509Store(StoreName.My, storeLocation_in);
            // Any exception while opening or searching is swallowed, so that store counts as
            // having no match and the caller moves on to the next store or reports not found.
            try
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so expired or untrusted matches are returned too; the first
                // match that holds a private key is taken, because the client assertion must be
                // signed with that key.
                foreach (X509Certificate2 certificate in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, stringSubject_in, false))
                {
                    if (certificate.HasPrivateKey)
                    {
                        return certificate;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every path, including the early return of a match.
                store.Close();
            }
            return null;
        }

        /// <summary>
        /// Gets a token for every resource the tag needs: 011's VerifiableCredentials needs the
        /// Verified ID service; the Intune commands need Microsoft Graph, Azure AD Graph and Intune.
        /// </summary>
        private static bool RequestAccess(string stringTag_in, string stringTenantId_in,
                                          Func<AuthenticationContext, string, Task<AuthenticationResult>> acquireToken_in)
        {
            // Only the exact, case-sensitive tag VerifiableCredentials selects the single-resource
            // list; any other tag, null included, requests the three resources.
            string[] stringArrayResources = (stringTag_in == m_stringVerifiableCredentialsTag)
                ? new string[] { m_stringResourceVerifiableCredentials }
                : new string[] { m_stringResourceGraphApiURI, m_stringResourceGraphApiInternalId, m_stringIntuneTenantURIService };

            // Cleared first so that, inside this method, a false return carries this call's
            // message and a true return leaves it null.
            m_stringErrorMessage = null;
            m_stringAzureTenantId = stringTenantId_in;
            try
            {
                // The authority is the login endpoint with the tenant id put in place of {0}.
                AuthenticationContext context = new AuthenticationContext(String.Format(m_stringAuthorityFormat, stringTenantId_in));
                foreach (string stringResource in stringArrayResources)
                {
                    // Each token is awaited synchronously before the next one is requested; if one
                    // request throws, the tokens this loop already stored stay in the dictionary
                    // and the method returns false.
                    m_DictionaryAccessTokens[stringResource] = acquireToken_in(context, stringResource).GetAwaiter().GetResult().AccessToken;
                }
                return true;
            }
            catch (Exception exception)
            {
                m_stringErrorMessage = "AzureAuthentication: " + exception.Message;
                return false;
            }
        }
    }
}
