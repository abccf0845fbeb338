// Part of the WMI stand-in: the SafeCopy provider's UnlockEncryptedCd request, and the unlocking that the
// UnlockEncryptedCd.exe stand-in (stubs/CdTools) does too: EncryptedData.VHD (see the CreateCd part) is decrypted
// with the password and "mounted": its files are unpacked into the mount folder. A drive letter for it has no place
// on Linux, so the letter asked for is the folder of that name in the working folder, reported by its full path
// as MountOrAccessPoint (UnlockEncryptedCd.ps1.out, with CdDriveLetter and VhdCompleteFilePath).
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace System.Management.Providers
{
    public static partial class secRMMSafeCopyWMIProvider
    {
        // UnlockEncryptedCd~password~vhd~drive letter for it~folder for it~user~output folder~temp folder~debug
        static string Request_UnlockEncryptedCd(string[] f, ProviderCall call)
        {
            UnlockCd(f[1], f[2], f[3], f[4], f[6]);
            return "";
        }

        // Returns the error written to UnlockEncryptedCd.ps1.err, null when unlocked.
        public static string UnlockCd(string password, string vhd, string driveForVhd, string folderForVhd, string outputFolder)
        {
            string prefix = Path.Combine(outputFolder, "UnlockEncryptedCd.ps1"), error = null;
            string mount = Path.GetFullPath(string.IsNullOrEmpty(folderForVhd) ? driveForVhd : folderForVhd);
            try
            {
                byte[] zip = CdCrypt(File.ReadAllBytes(vhd), password, false);
                if (Directory.Exists(mount)) Directory.Delete(mount, true);
                using (var archive = new ZipArchive(new MemoryStream(zip)))
                    archive.ExtractToDirectory(mount);
            }
            catch (FileNotFoundException) { error = "ERROR: " + vhd + " not found."; }
            catch (Exception e) when (e is System.Security.Cryptography.CryptographicException || e is InvalidDataException) { error = "ERROR: Wrong password."; }
            if (error != null) WriteCdError(prefix, error);
            else WriteCdOutput(prefix, new Dictionary<string, object> { ["CdDriveLetter"] = vhd.Substring(0, 2), [CdMountKey] = mount, ["VhdCompleteFilePath"] = vhd });
            return error;
        }

        public const string CdMountKey = "MountOrAccessPoint";
    }
}
