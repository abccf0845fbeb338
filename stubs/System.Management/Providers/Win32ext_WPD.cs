// Part of the WMI stand-in (see Management.cs): the product's portable-device provider, root\CIMV2 Win32ext_WPD.
// A portable device is a folder <namespace>/Win32ext_WPD/<friendly name>/ of the repository: its subfolders are the
// device's storages (e.g. "Internal Storage") holding the device's folders and files; its properties file
// device.xml holds one instance in the repository format (strId, strSerialNumber, strManufacturer, strDisk1Name,
// strDisk1Description, strDisk1SerialNumber, strDisk1ObjectId, strDisk2…; strFriendlyName is the folder's
// name; the class's other properties are null when absent). Each device folder is one Win32ext_WPD instance.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management.Providers
{
    public static class Win32ext_WPD
    {
        public const string Namespace = @"root\CIMV2";

        static readonly string[] s_properties = { "strId", "strSerialNumber", "strFriendlyName", "strManufacturer", "strDisk1Name", "strDisk1Description",
            "strDisk1SerialNumber", "strDisk1ObjectId", "strDisk2Name", "strDisk2Description", "strDisk2SerialNumber", "strDisk2ObjectId" };

        // The device folder of the device with this friendly name (case-insensitive), null when not connected.
        public static string DeviceFolder(string friendlyName)
        {
            string dir = WmiRepository.NamespaceFolder(Namespace + @"\Win32ext_WPD");
            return dir == null || string.IsNullOrEmpty(friendlyName) ? null
                : Directory.GetDirectories(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), friendlyName, StringComparison.OrdinalIgnoreCase));
        }

        public static IEnumerable<IDictionary<string, object>> Instances(ManagementScope scope)
        {
            string dir = WmiRepository.NamespaceFolder(Namespace + @"\Win32ext_WPD");
            if (dir == null) yield break;
            foreach (string device in Directory.GetDirectories(dir))
            {
                var props = WmiRepository.ReadInstances(Namespace + @"\Win32ext_WPD\" + Path.GetFileName(device), "device").FirstOrDefault()
                    ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                props["strFriendlyName"] = Path.GetFileName(device);
                foreach (string p in s_properties) if (!props.ContainsKey(p)) props[p] = null;
                yield return props;
            }
        }

        // CopyFileFromDevice(strObjectDeviceId: friendly name, strObjectStoragePath: storage\path\file,
        // strLocalFileName) -> "1" when copied, else the error text.
        public static void CopyFileFromDevice(ProviderCall call)
        {
            string device = (string)call.Arg("strObjectDeviceId");
            string dir = DeviceFolder(device);
            string source = dir == null ? null : Path.Combine(dir, ((string)call.Arg("strObjectStoragePath") ?? "").Replace('\\', '/'));
            if (dir == null) call.Out["ReturnValue"] = "Device " + device + " is not connected.";
            else if (!File.Exists(source)) call.Out["ReturnValue"] = "File " + call.Arg("strObjectStoragePath") + " not found on " + device + ".";
            else { File.Copy(source, (string)call.Arg("strLocalFileName"), true); call.Out["ReturnValue"] = "1"; }
        }
    }
}
