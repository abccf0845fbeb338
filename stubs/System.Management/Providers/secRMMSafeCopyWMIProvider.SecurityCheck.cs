// Part of the WMI stand-in: the SafeCopy provider's SecurityCheck request, also asked by the WPD SDK stand-in
// (stubs/secRMMWPDApiCOMLib) before each copy to a device.
// SecurityCheck~<source>~<target>~<disk>~<device>~<user>~<pid> -> "1" when the policy lets the source file be
// copied, else the refusal text. The policy is the machine's (StateFolder/Default.xml, which
// GetRemovableMediaDevices serves for Mono's empty SID): a file whose extension AllowedFileExtensions
// (";"-separated, e.g. ".txt;.jpg") does not name is refused; an empty or missing list lets every file pass.
using System.IO;
using System.Linq;
using System.Xml;

namespace System.Management.Providers
{
    public static partial class secRMMSafeCopyWMIProvider
    {
        static string Request_SecurityCheck(string[] fields, ProviderCall call)
        {
            return SecurityCheck(fields.Length > 1 ? fields[1] : "");
        }

        public static string SecurityCheck(string source)
        {
            string dir = WmiRepository.NamespaceFolder(Namespace + @"\secRMMSafeCopyWMIProvider");
            string policy = dir == null ? null : Path.Combine(dir, "Default.xml");
            if (policy == null || !File.Exists(policy)) return "1";
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(policy);
            XmlNode allowed = doc.GetElementsByTagName("AllowedFileExtensions").Cast<XmlNode>().LastOrDefault();
            string[] extensions = (allowed?.InnerText ?? "").Split(';').Select(e => e.Trim().TrimStart('.')).Where(e => e.Length != 0).ToArray();
            string extension = Path.GetExtension(source.Replace('\\', '/')).TrimStart('.');
            if (extensions.Length == 0 || extensions.Contains(extension, StringComparer.OrdinalIgnoreCase)) return "1";
            return "Blocked by policy: the file type ." + extension + " of " + source + " is not in AllowedFileExtensions (" + allowed.InnerText.Trim() + ").";
        }
    }
}
