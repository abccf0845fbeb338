// Part of the WMI stand-in: the SafeCopy provider's UnmountCd request, and the unmounting that the UnmountCd.exe
// stand-in (stubs/CdTools) does too: the unlocked data's mount folder (see the UnlockEncryptedCd part) is removed
// and UnmountCd.ps1.out names the drive and the mount point that is gone. Saving the data back to the disc
// (intSaveMountOrAccessPointBackToCd_in 1) is not done here.
using System.Collections.Generic;
using System.IO;

namespace System.Management.Providers
{
    public static partial class secRMMSafeCopyWMIProvider
    {
        // UnmountCd~drive~mount point~save~finalize~user~output folder~debug
        static string Request_UnmountCd(string[] f, ProviderCall call)
        {
            UnmountCd(f[1], f[2], f[6]);
            return "";
        }

        public static void UnmountCd(string drive, string mount, string outputFolder)
        {
            var values = new Dictionary<string, object> { ["CdDriveLetter"] = drive };
            if (!string.IsNullOrEmpty(mount))
            {
                if (Directory.Exists(mount)) Directory.Delete(mount, true);
                values[CdMountKey] = mount;
            }
            WriteCdOutput(Path.Combine(outputFolder, "UnmountCd.ps1"), values);
        }
    }
}
