using System;
using System.Management;

namespace secRMMSafeCopy
{
    /// <summary>
    /// The four CD requests SafeCopy sends to the SafeCopy provider: each sends the method
    /// SafeCopy with the encrypted "Verb~field~..." (fields in the order of the parameters) and
    /// returns "" on success, else the provider's error.
    /// </summary>
    public static class secRMMWMIProxyCdRequests
    {
        private static string SendSafeCopyRequest(params object[] arrayOfFields_in)
        {
            try
            {
                ManagementClass managementClass = new ManagementClass(new ManagementScope(@"\\.\root\CIMV2"), new ManagementPath("secRMMSafeCopyWMIProvider"), new ObjectGetOptions());
                ManagementBaseObject inParams = managementClass.GetMethodParameters("SafeCopy");
                inParams.Properties["strData_in"].Value = new CryptographyDll.CryptographyDllWrapper().Encrypt(string.Join("~", arrayOfFields_in));
                ManagementBaseObject outParams = managementClass.InvokeMethod("SafeCopy", inParams, new InvokeMethodOptions());
                return (string)outParams.Properties["ReturnValue"].Value ?? "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        public static string CreateCd(this secRMMWMIProxy secRMMWMIProxy_in, string stringCdDriveLetter_in, string stringPassword_in, string stringFolderWithFiles_in,
            string stringFinalizeCd_in, string stringOverwriteExistingOnCd_in, string stringUserId_in, string stringOutputErrorDebugFilesFolder_in,
            string stringLoggedOnUsersTempDirectory_in, int intDebug_in)
        {
            return SendSafeCopyRequest("CreateCd", stringCdDriveLetter_in, stringPassword_in, stringFolderWithFiles_in, stringFinalizeCd_in,
                stringOverwriteExistingOnCd_in, stringUserId_in, stringOutputErrorDebugFilesFolder_in, stringLoggedOnUsersTempDirectory_in, intDebug_in);
        }

        public static string UnlockEncryptedCd(this secRMMWMIProxy secRMMWMIProxy_in, string stringPassword_in, string stringEncryptedDataFileCompletePath_in,
            string stringDriveLetter_in, string stringFolder_in, string stringUserId_in, string stringOutputErrorDebugFilesFolder_in,
            string stringLoggedOnUsersTempDirectory_in, int intDebug_in)
        {
            return SendSafeCopyRequest("UnlockEncryptedCd", stringPassword_in, stringEncryptedDataFileCompletePath_in, stringDriveLetter_in, stringFolder_in,
                stringUserId_in, stringOutputErrorDebugFilesFolder_in, stringLoggedOnUsersTempDirectory_in, intDebug_in);
        }

        public static string UnmountCd(this secRMMWMIProxy secRMMWMIProxy_in, string stringCdDriveLetter_in, string stringMountOrAccessPoint_in,
            int intSaveMountOrAccessPointBackToCd_in, int intFinalizeCd_in, string stringUserId_in, string stringOutputErrorDebugFilesFolder_in, int intDebug_in)
        {
            return SendSafeCopyRequest("UnmountCd", stringCdDriveLetter_in, stringMountOrAccessPoint_in, intSaveMountOrAccessPointBackToCd_in, intFinalizeCd_in,
                stringUserId_in, stringOutputErrorDebugFilesFolder_in, intDebug_in);
        }

        public static string GetCdInfo(this secRMMWMIProxy secRMMWMIProxy_in, string stringCdDriveLetter_in, string stringUserId_in,
            string stringOutputErrorDebugFilesFolder_in, int intDebug_in)
        {
            return SendSafeCopyRequest("GetCdInfo", stringCdDriveLetter_in, stringUserId_in, stringOutputErrorDebugFilesFolder_in, intDebug_in);
        }
    }
}
