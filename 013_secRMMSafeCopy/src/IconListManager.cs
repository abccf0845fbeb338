using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ShellDll;

namespace secRMMSafeCopy
{
    public static class IconReader
    {
        public enum IconSize
        {
            Large = 0,
            Small = 1
        }
    }

    /// <summary>
    /// Adds icons to the tree's image list once per key and answers their index.
    /// </summary>
    public class IconListManager
    {
        private ImageList m_ImageList;
        private IconReader.IconSize m_IconSize;

        public IconListManager(ImageList ImageList_in, IconReader.IconSize IconSize_in)
        {
            m_ImageList = ImageList_in;
            m_IconSize = IconSize_in;
        }

        /// <summary>
        /// A file's associated icon, one per extension.
        /// </summary>
        public int AddFileIcon(string stringFilePath_in)
        {
            string stringKey = "." + Path.GetExtension(stringFilePath_in).ToLowerInvariant();
            if (!m_ImageList.Images.ContainsKey(stringKey))
            {
                Icon icon = File.Exists(stringFilePath_in) ? Icon.ExtractAssociatedIcon(stringFilePath_in) : SystemIcons.WinLogo;
                m_ImageList.Images.Add(stringKey, icon);
            }
            return m_ImageList.Images.IndexOfKey(stringKey);
        }

        public int AddImageIcon(string stringKey_in, Image Image_in)
        {
            if (!m_ImageList.Images.ContainsKey(stringKey_in))
            {
                m_ImageList.Images.Add(stringKey_in, Image_in);
            }
            return m_ImageList.Images.IndexOfKey(stringKey_in);
        }

        /// <summary>
        /// A portable device's root icon, one per device.
        /// </summary>
        public int AddWpdRootIcon(Form1 Form1_in, string stringKeyPrefix_in, string stringFriendlyName_in, string stringManufacturer_in, string stringUniqueDeviceId_in, Image ImageDefault_in)
        {
            return AddImageIcon(stringKeyPrefix_in + stringUniqueDeviceId_in, ImageDefault_in);
        }

        /// <summary>
        /// A removable disk's root icon, one per device.
        /// </summary>
        public int AddRemovableDiskIcon(Form1 Form1_in, string stringUniqueDeviceId_in)
        {
            return AddImageIcon(stringUniqueDeviceId_in ?? "Removable Disk",
                ShellImageList.GetIcon(ShellImageList.GetTypeIndex("Removable Disk"), true).ToBitmap());
        }
    }
}
