// Stand-in for the product's WPD device SDK COM class (interop assembly secRMMWPDApiCOMLib.Interop), which reaches
// phones and media players through Windows Portable Devices. A device here is the WMI stand-in's device folder
// <WMI_REPOSITORY>/root/CIMV2/Win32ext_WPD/<friendly name>/ (Win32ext_WPD.DeviceFolder, properties in its device.xml):
// its subfolders are the device's storages, their folders and files the device's objects. A device is named by its
// friendly name or by its Win32ext_WPD strId; a path is "<storage>\<folder>\...\<name>", and an object's id is its
// path. Only the members SafeCopy (013) calls; arguments and results are objects as there: "1" when done, else the
// error text. Copies to a device need a write token and pass the SafeCopy provider's SecurityCheck (the policy).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Providers;

namespace secRMMWPDApiCOMLib.Interop
{
    public class secRMMWPDApiCOM2Class
    {
        static readonly HashSet<string> s_writeTokens = new HashSet<string>();

        // The device's Win32ext_WPD instance (by friendly name or strId), null when not connected.
        static IDictionary<string, object> Device(object device)
        {
            return Win32ext_WPD.Instances(null).FirstOrDefault(d => string.Equals(d["strFriendlyName"] as string, device as string, StringComparison.OrdinalIgnoreCase)
                || string.Equals(d["strId"] as string, device as string, StringComparison.OrdinalIgnoreCase));
        }

        // The file or folder at path on the device, null when the device or the object is not there.
        static string Object(object device, object path)
        {
            var d = Device(device);
            string dir = d == null ? null : Win32ext_WPD.DeviceFolder((string)d["strFriendlyName"]);
            string p = dir == null || string.IsNullOrEmpty(path as string) ? null : Path.Combine(dir, ((string)path).Replace('\\', '/'));
            return p != null && (File.Exists(p) || Directory.Exists(p)) ? p : null;
        }

        private static string NotFound(object device, object path)
        {
            return Device(device) == null ? "Device " + device + " is not connected." : "Object " + path + " not found on " + device + ".";
        }

        // ObjectId: the path when the object exists; strObjectDeviceId: the device's strId; ALLPROPERTIES of DEVICE:
        // the device's properties as "name^value~name^value" (device.xml's, "str" dropped: SerialNumber…). Else null.
        public object GetProperty(object device, object path, object name)
        {
            var d = Device(device);
            if (d == null) return null;
            if ((string)path == "DEVICE" && (string)name == "ALLPROPERTIES")
                return string.Join("~", d.Where(kv => kv.Value != null).Select(kv => (kv.Key.StartsWith("str") ? kv.Key.Substring(3) : kv.Key) + "^" + kv.Value));
            if (Object(device, path) == null) return null;
            return (string)name == "ObjectId" ? path : (string)name == "strObjectDeviceId" ? d["strId"] : null;
        }

        // The folder's children as "name@objectId@DIR|FILE~..."; type 1 folders only, 2 files only, 0 both.
        public object EnumerateDevicePath(object device, object path, object type)
        {
            string dir = Object(device, path);
            if (dir == null || !Directory.Exists(dir)) return "";
            int t = Convert.ToInt32(type);
            // The name after the last '/' (Path.GetFileName under MONO_IOMAP would also cut at a backslash in it).
            Func<string, string, string> entry = (e, kind) => e.Substring(e.LastIndexOf('/') + 1) + "@" + path + "\\" + e.Substring(e.LastIndexOf('/') + 1) + "@" + kind;
            return string.Join("~", (t == 2 ? new string[0] : Directory.GetDirectories(dir).Select(e => entry(e, "DIR")))
                .Concat(t == 1 ? new string[0] : Directory.GetFiles(dir).Select(e => entry(e, "FILE"))));
        }

        // Deletes a file or an empty folder.
        public object DeleteFileFromDevice(object device, object path)
        {
            string p = Object(device, path);
            if (p == null) return NotFound(device, path);
            try
            {
                if (File.Exists(p)) File.Delete(p); else Directory.Delete(p);
                return "1";
            }
            catch (Exception e) { return e.Message; }
        }

        public object CreateFolderOnDevice(object device, object path, object name)
        {
            string p = Object(device, path);
            if (p == null || !Directory.Exists(p)) return NotFound(device, path);
            Directory.CreateDirectory(Path.Combine(p, (string)name));
            return "1";
        }

        public object RequestWriteToken()
        {
            string token = Guid.NewGuid().ToString("N");
            lock (s_writeTokens) s_writeTokens.Add(token);
            return token;
        }

        // Copies the local file into the device folder at path, keeping its name.
        public object CopyFileToDevice(object device, object path, object localFile, object writeToken)
        {
            lock (s_writeTokens) if (!s_writeTokens.Contains(writeToken as string ?? "")) return "Write token not found: " + writeToken;
            string p = Object(device, path);
            if (p == null || !Directory.Exists(p)) return NotFound(device, path);
            string target = Path.Combine(p, Path.GetFileName(((string)localFile).Replace('\\', '/')));
            string check = secRMMSafeCopyWMIProvider.SecurityCheck((string)localFile);
            if (check != "1") return check;
            File.Copy((string)localFile, target, true);
            return "1";
        }

        public object CopyFileFromDevice(object device, object path, object localFile)
        {
            string p = Object(device, path);
            if (p == null || !File.Exists(p)) return NotFound(device, path);
            File.Copy(p, (string)localFile, true);
            return "1";
        }

        // The SafeCopy provider's policy check of copying source to the device.
        public object SecurityCheck(object source, object target, object disk, object device)
        {
            return secRMMSafeCopyWMIProvider.SecurityCheck((string)source);
        }
    }
}
