// Stand-in for the product's WPD device SDK COM class (interop assembly secRMMWPDApiCOMLib.Interop), which
// reaches phones and media players through Windows Portable Devices. These machines have no portable devices:
// this stand-in knows none, so every enumeration is empty and every request on a device answers that the
// device is not connected. Only the members SafeCopy (013) calls; arguments and results are objects as there.
namespace secRMMWPDApiCOMLib.Interop
{
    public class secRMMWPDApiCOM2Class
    {
        private static string NotConnected(object device)
        {
            return "Device " + device + " is not connected.";
        }

        public object GetProperty(object device, object path, object name) { return null; }

        public object EnumerateDevicePath(object device, object path, object type) { return ""; }

        public object DeleteFileFromDevice(object device, object path) { return NotConnected(device); }

        public object CreateFolderOnDevice(object device, object path, object name) { return NotConnected(device); }

        public object RequestWriteToken() { return ""; }

        public object CopyFileToDevice(object device, object path, object localFile, object writeToken) { return NotConnected(device); }

        public object CopyFileFromDevice(object device, object path, object localFile) { return NotConnected(device); }

        public object SecurityCheck(object source, object target, object disk, object device) { return NotConnected(device); }
    }
}
