// Part of the WMI stand-in (see Management.cs): the product's SafeCopy provider, root\CIMV2 secRMMSafeCopyWMIProvider.
// SafeCopy(strData_in, uint32MessageId) -> ReturnValue. strData_in is a request encrypted with CryptographyDll;
// the provider decrypts it, splits it at "~" and answers by its first field (the verb, up to the first "~" or line
// break): Request_<Verb>(string[] fields, ProviderCall call) returns the ReturnValue. Each verb is a handler of this
// partial class; other files add theirs (Providers/secRMMSafeCopyWMIProvider.<Verb>.cs) without editing this one.
// Provider state lives in the folder <namespace>/secRMMSafeCopyWMIProvider/ of the repository (StateFolder).
using System.IO;
using System.Reflection;

namespace System.Management.Providers
{
    public static partial class secRMMSafeCopyWMIProvider
    {
        public const string Namespace = @"root\CIMV2";

        public static void SafeCopy(ProviderCall call)
        {
            string data = (string)call.Arg("strData_in");
            string request = data == null ? null : new CryptographyDll.CryptographyDllWrapper().Decrypt(data);
            if (string.IsNullOrEmpty(request)) { call.Out["ReturnValue"] = "Request could not be decrypted."; return; }
            string[] fields = request.Split('~');
            string verb = fields[0].Split('\r', '\n')[0];
            MethodInfo handler = typeof(secRMMSafeCopyWMIProvider).GetMethod("Request_" + verb, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            call.Out["ReturnValue"] = handler == null ? "Unknown request " + verb + "."
                : ((Func<string[], ProviderCall, string>)Delegate.CreateDelegate(typeof(Func<string[], ProviderCall, string>), handler))(fields, call);
        }

        // <namespace>/secRMMSafeCopyWMIProvider/, where the provider keeps its state (null when it isn't there: the
        // class exists only with its folder, as the product's exists only where it is installed).
        public static string StateFolder(ProviderCall call)
        {
            return WmiRepository.NamespaceFolder(call.Namespace + @"\secRMMSafeCopyWMIProvider");
        }

        // GetRemovableMediaDevices~<SID> -> the user's policy XML: StateFolder/<SID>.xml, else the machine's
        // StateFolder/Default.xml (also for an empty SID, as Mono gives), else "" (no policy).
        static string Request_GetRemovableMediaDevices(string[] fields, ProviderCall call)
        {
            string dir = StateFolder(call);
            if (dir == null) return "";
            string sid = fields.Length > 1 ? fields[1].Trim() : "";
            string file = Path.Combine(dir, (sid.Length == 0 ? "Default" : sid) + ".xml");
            if (!File.Exists(file)) file = Path.Combine(dir, "Default.xml");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }
}
