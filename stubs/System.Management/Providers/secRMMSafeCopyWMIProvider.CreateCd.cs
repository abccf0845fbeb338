// Part of the WMI stand-in: the SafeCopy provider's CreateCd request, which the product's CreateCd.ps1 (FormatCd.ps1,
// EncryptCd.ps1) carries out, for the drive of Win32_CDROMDrive.xml (see the GetCdInfo part). Here the "burn" packs
// the folder's files (zip) into EncryptedData.VHD on the disc, encrypted with the password (AES, PBKDF2 key; not the
// product's BitLocker VHD), and records the disc's new state in the drive's instance. Errors go to the scripts'
// .err files, as the scripts' would; the request answers "" once it ran. The scripts' live messages (a named pipe)
// are not sent: Mono has no message-mode pipes for SafeCopy to listen on.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace System.Management.Providers
{
    public static partial class secRMMSafeCopyWMIProvider
    {
        public const string CdVhdFileName = "EncryptedData.VHD";

        // CreateCd~drive~password~folder~finalize~overwrite~user~output folder~temp folder~debug
        static string Request_CreateCd(string[] f, ProviderCall call)
        {
            string drive = f[1], folder = f[3], output = f[7];
            foreach (string script in new[] { "FormatCd.ps1", "EncryptCd.ps1", "CreateCd.ps1" })
            {
                File.Delete(Path.Combine(output, script + ".err"));
                File.Delete(Path.Combine(output, script + ".out"));
            }
            var cd = CdDrive(drive, out var drives);
            string status = cd == null ? "" : Convert.ToString(cd.TryGetValue("CurrentMediaStatus", out object s) ? s : "");
            string vhd = drive + @"\" + CdVhdFileName;
            string error = cd == null ? "ERROR: No Cd/Dvd/Blu-ray drive " + drive + "."
                : !Convert.ToBoolean(cd.TryGetValue("MediaLoaded", out object loaded) ? loaded : false) ? "ERROR: No disc in drive " + drive + "."
                : status.Contains("FINALIZED") || status.Contains("WRITE_PROTECTED") ? "ERROR: The disc in drive " + drive + " cannot be written."
                : null;
            if (error != null) { WriteCdError(Path.Combine(output, "FormatCd.ps1"), error); return ""; }
            if (File.Exists(Path.GetFullPath(vhd)) && f[5] != "1")
            {
                WriteCdError(Path.Combine(output, "EncryptCd.ps1"), "ERROR: Drive " + drive + " is already encrypted.");
                return "";
            }

            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                if (Directory.Exists(folder))
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                        archive.CreateEntryFromFile(file, file.Substring(folder.Length).TrimStart('/', '\\'));
            byte[] data = CdCrypt(zip.ToArray(), f[2], true);
            long free = Convert.ToInt64(cd.TryGetValue("SpaceFree", out object sf) ? sf ?? 0 : 0);
            if (data.Length > free)
            {
                WriteCdError(Path.Combine(output, "EncryptCd.ps1"), "ERROR: Not enough space on the disc in drive " + drive + ".");
                return "";
            }
            File.WriteAllBytes(vhd, data);

            cd["SpaceFree"] = free - data.Length;
            cd["SpaceUsed"] = Convert.ToInt64(cd.TryGetValue("SpaceUsed", out object su) ? su ?? 0 : 0) + data.Length;
            cd["FileSystem"] = "FsiFileSystemUDF";
            cd["CurrentMediaStatus"] = f[4] == "1" ? "IMAPI_FORMAT2_DATA_MEDIA_STATE_FINALIZED" : "IMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLE";
            cd["Finalized"] = f[4] == "1";
            cd["EncryptedDataFileExists"] = true;
            WmiRepository.WriteInstances(Namespace, "Win32_CDROMDrive", drives);
            WriteCdOutput(Path.Combine(output, "EncryptCd.ps1"), new Dictionary<string, object> { ["CdDriveLetter"] = drive, ["VhdCompleteFilePath"] = vhd });
            return "";
        }

        // The VHD's cipher: 16 bytes of salt, then AES-CBC with key and IV from the password (PBKDF2).
        public static byte[] CdCrypt(byte[] data, string password, bool encrypt)
        {
            byte[] salt = encrypt ? Guid.NewGuid().ToByteArray() : data.Take(16).ToArray();
            using (var kdf = new Rfc2898DeriveBytes(password ?? "", salt, 10000))
            using (var aes = Aes.Create())
            {
                aes.Key = kdf.GetBytes(32);
                aes.IV = kdf.GetBytes(16);
                using (ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    return encrypt ? salt.Concat(t.TransformFinalBlock(data, 0, data.Length)).ToArray() : t.TransformFinalBlock(data, 16, data.Length - 16);
            }
        }
    }
}
