/*
 * Wraps one raw late-bound insertion-string object and reads its InsStrIndex and InsStrValue
 * through GetValueBase under the "c" first-level property. Each value is fetched on the first get
 * and cached in a field, and the setters write that field directly.
 */
using System;

namespace secRMMParsingPowershell.SCCM
{
    class secRMMSCCMStatMsgInsStringsWrapper : secRMMSCCMWrapperBase
    {
        private UInt32 m_UInt32InsStrIndex;
        private Boolean m_boolUInt32InsStrIndexPopulated;

        public secRMMSCCMStatMsgInsStringsWrapper(object objectMessageRaw_in)
        {
            m_objectMessageRaw = objectMessageRaw_in;
        }

        public UInt32 UInt32InsStrIndex
        {
            get
            {
                // A separate flag marks the read because 0 is a valid index and cannot stand for
                // an unread value.
                if(!m_boolUInt32InsStrIndexPopulated)
                {
                    GetUInt32InsStrIndex();
                    m_boolUInt32InsStrIndexPopulated = true;
                }
                return (m_UInt32InsStrIndex);
            }
            set
            {
                m_UInt32InsStrIndex = value;
            }
        }
        private UInt32 GetUInt32InsStrIndex()
        {
            object objectValue;

            objectValue = GetValueBase("c", "InsStrIndex");
            // Convert.ToUInt32 yields 0 for a null value and throws if the value cannot be
            // converted.
            m_UInt32InsStrIndex = Convert.ToUInt32(objectValue);

            return (m_UInt32InsStrIndex);
        }

        String m_stringInsStrValue;

        public String stringInsStrValue
        {
            get
            {
                // null marks unread, and Convert.ToString gives an empty string for a null value,
                // so this lookup happens only once.
                if (m_stringInsStrValue == null)
                {
                    GetstringInsStrValue();
                }
                return (m_stringInsStrValue);
            }
            set
            {
                m_stringInsStrValue = value;
            }
        }
        private String GetstringInsStrValue()
        {
            object objectValue;

            objectValue = GetValueBase("c", "InsStrValue");
            m_stringInsStrValue = Convert.ToString(objectValue);

            return (m_stringInsStrValue);
        }

    }
}
