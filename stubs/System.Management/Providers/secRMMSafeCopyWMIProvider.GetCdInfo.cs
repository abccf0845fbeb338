// Part of the WMI stand-in: the SafeCopy provider's GetCdInfo request, and the CD/DVD/Blu-ray drive that the CD
// requests and the CD tool stand-ins (stubs/CdTools) work on. A drive is an instance of
// root/CIMV2/Win32_CDROMDrive.xml: Drive ("E:") and its information as GetCdInfo.ps1 reports it, one property a
// key (MediaLoaded, SpaceFree, SpaceTotal, CurrentMediaStatus, FileSystem, CurrentPhysicalMediaType…). The disc's
// files are the drive's folder (on Linux "E:" in the working folder). Each script's results are the files
// <output folder>/<script>.ps1.out (<Objects><Object Key=… Value=…/>…</Objects>) and <script>.ps1.err (the error).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Management.Providers
{
    public static partial class secRMMSafeCopyWMIProvider
    {
        // GetCdInfo~drive~user~output folder~debug -> "" (GetCdInfo.ps1.out written).
        static string Request_GetCdInfo(string[] fields, ProviderCall call)
        {
            WriteCdInfo(fields[1], Path.Combine(fields[3], "GetCdInfo.ps1"));
            return "";
        }

        // GetCdInfo.ps1's output for the drive: DriveLetter and the drive's properties; empty when there is no such drive.
        public static void WriteCdInfo(string drive, string outputPrefix)
        {
            var cd = CdDrive(drive, out _);
            if (cd == null) { WriteCdOutput(outputPrefix, null); return; }
            var values = new Dictionary<string, object>(cd, StringComparer.OrdinalIgnoreCase) { ["DriveLetter"] = cd["Drive"] };
            values.Remove("Drive");
            WriteCdOutput(outputPrefix, values);
        }

        // The instance of the drive (null when none), and all the drives (to write them back).
        public static Dictionary<string, object> CdDrive(string drive, out List<Dictionary<string, object>> drives)
        {
            drives = WmiRepository.ReadInstances(Namespace, "Win32_CDROMDrive");
            string letter = (drive ?? "").TrimEnd('\\', '/');
            return drives.FirstOrDefault(d => d.TryGetValue("Drive", out object v) && string.Equals(Convert.ToString(v), letter, StringComparison.OrdinalIgnoreCase));
        }

        // Starts a script's results afresh: <prefix>.out holds the values (empty file for null), no <prefix>.err.
        public static void WriteCdOutput(string outputPrefix, IDictionary<string, object> values)
        {
            File.Delete(outputPrefix + ".err");
            File.WriteAllText(outputPrefix + ".out", values == null ? "" : new XElement("Objects", values.Select(kv =>
                new XElement("Object", new XAttribute("Key", kv.Key), new XAttribute("Value", Convert.ToString(kv.Value ?? "", Globalization.CultureInfo.InvariantCulture))))).ToString());
        }

        public static void WriteCdError(string outputPrefix, string message)
        {
            File.Delete(outputPrefix + ".out");
            File.WriteAllText(outputPrefix + ".err", message);
        }
    }
}
