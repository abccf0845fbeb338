using System.Windows.Forms;

namespace secRMMSafeCopy
{
    /// <summary>
    /// Data onject for fixed drives, CDROMs, USBs
    /// </summary>
	public class structTreeNodeTag
	{
        public string m_stringDiskId;
        public string m_stringDisplayText;
        public bool m_boolIsWPD;
        public string m_stringDeviceId;
        public string m_stringWPDStorageObject;
        public string m_stringWPDObjectId;
        public string m_stringManufacturer;
        public bool m_boolIsFolder;
        public bool m_boolIsSymbolicLink;
        public bool m_boolIsDevice;
        public bool m_boolIsDisk;
        public string m_stringToolTip;

        /// <summary>
        /// Only the disk id, display text and WPD flag are set from arguments. The device and disk
        /// flags start false, and every other field keeps its default of null or false until a
        /// caller sets it.
        /// </summary>
        public structTreeNodeTag(string stringDiskId_in, string stringDisplayText_in, bool boolIsWPD_in)
        {
            m_stringDiskId = stringDiskId_in;
            m_stringDisplayText = stringDisplayText_in;
            m_boolIsWPD = boolIsWPD_in;
            m_boolIsDevice = false;
            m_boolIsDisk = false;
        }

        /// <summary>
        /// These values name which WPD field of the tag is meant: device, storage object or object
        /// id.
        /// </summary>
        public enum WPDProperty
        {
            WPDDevice = 0,
            WPDStorageObject = 1,
            ObjectId = 2
        }
    }
}
