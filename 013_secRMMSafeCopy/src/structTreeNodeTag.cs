/*
 * Holds the data kept for one tree entry, whether disk, drive or portable-device object, as public
 * fields plus a private string-to-string property store. The constructors set the identity fields
 * and flags, and the property methods read, write, test and clear that store, which starts empty
 * for each instance.
 */
using System.Collections.Generic;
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
        public bool m_boolIsCdDvd;
        public bool m_boolIsBitLockerVhd;

        /// <summary>
        /// Properties read for this node only (a CD/DVD drive's information), by key.
        /// </summary>
        private Dictionary<string, string> m_DictionaryUniqueProperties = new Dictionary<string, string>();

        public structTreeNodeTag(string stringDiskId_in, string stringDisplayText_in, bool boolIsWPD_in)
        {
            m_stringDiskId = stringDiskId_in;
            m_stringDisplayText = stringDisplayText_in;
            m_boolIsWPD = boolIsWPD_in;
            // These flags stay false until set through the public fields.
            m_boolIsDevice = false;
            m_boolIsDisk = false;
        }

        /// <summary>
        /// Chains to the three-argument constructor first, so its defaults apply before the CD/DVD
        /// flag is set.
        /// </summary>
        public structTreeNodeTag(string stringDiskId_in, string stringDisplayText_in, bool boolIsWPD_in, bool boolIsCdDvd_in)
            : this(stringDiskId_in, stringDisplayText_in, boolIsWPD_in)
        {
            m_boolIsCdDvd = boolIsCdDvd_in;
        }

        public string GetUniqueProperty(string stringKey_in)
        {
            string stringValue;
            // A missing key yields null instead of throwing, so null can't tell an absent key from
            // one stored with a null value.
            return m_DictionaryUniqueProperties.TryGetValue(stringKey_in, out stringValue) ? stringValue : null;
        }

        public void SetUniqueProperty(string stringKey_in, string stringValue_in)
        {
            // The indexer adds or overwrites, so a duplicate key replaces the old value; a null
            // key throws.
            m_DictionaryUniqueProperties[stringKey_in] = stringValue_in;
        }

        public bool DictionaryUniquePropertiesIsEmpty()
        {
            return m_DictionaryUniqueProperties.Count == 0;
        }

        public void DictionaryUniquePropertiesClear()
        {
            m_DictionaryUniqueProperties.Clear();
        }

        public enum WPDProperty
        {
            WPDDevice = 0,
            WPDStorageObject = 1,
            ObjectId = 2
        }
    }
}
