/*
 * Wraps one raw late-bound status-message object and exposes its RecordId, Time, MachineName and
 * MessageId. Each value is read on first access through GetValueBase under the "b" first-level
 * property and cached in a field. Each getter uses its own marker to decide whether to read: zero,
 * DateTime.MinValue, null, or a populated flag.
 */
using System;
using System.Management;

namespace secRMMParsingPowershell.SCCM
{
    class secRMMSCCMStatusMessageWrapper : secRMMSCCMWrapperBase
    {
        private UInt64 m_UInt64RecordId;
        private String m_stringMachineName;
        private UInt32 m_UInt32MessageId;
        private Boolean m_boolUInt32MessageIdPopulated;
        /// <summary>
        /// Starts at DateTime.MinValue, the value DateTimeTime treats as not yet read.
        /// </summary>
        private DateTime m_DateTimeTime = DateTime.MinValue;

        public secRMMSCCMStatusMessageWrapper(object objectMessageRaw_in)
        {
            m_objectMessageRaw = objectMessageRaw_in;
        }

        public UInt64 UInt64RecordId
        {
            get
            {
                // 0 doubles as the unread marker, so a record whose RecordId really is 0 is looked
                // up again on every get.
                if (m_UInt64RecordId == 0)
                {
                    GetUInt64RecordId();
                }
                return (m_UInt64RecordId);
            }
            set
            {
                m_UInt64RecordId = value;
            }
        }
        private UInt64 GetUInt64RecordId()
        {
            object objectValue;

            objectValue = GetValueBase("b", "RecordId");
            m_UInt64RecordId = Convert.ToUInt64(objectValue);

            return (m_UInt64RecordId);
        }

        public DateTime DateTimeTime
        {
            get
            {
                if (m_DateTimeTime == DateTime.MinValue)
                {
                    GetDateTimeTime();
                }
                return (m_DateTimeTime);
            }
            set
            {
                m_DateTimeTime = value;
            }
        }
        private DateTime GetDateTimeTime()
        {
            object objectValue;

            objectValue = GetValueBase("b", "Time");
            // Time arrives as a DMTF-format string, which ManagementDateTimeConverter turns into a
            // DateTime; the cast throws if the value is not a string.
            m_DateTimeTime = ManagementDateTimeConverter.ToDateTime((String)objectValue);

            return (m_DateTimeTime);
        }

        public String stringMachineName
        {
            get
            {
                // null marks unread, and Convert.ToString gives an empty string for null, so the
                // read happens once.
                if (m_stringMachineName == null)
                {
                    GetstringMachineName();
                }
                return (m_stringMachineName);
            }
            set
            {
                m_stringMachineName = value;
            }   
        }
        private String GetstringMachineName()
        {
            object objectValue;

            objectValue = GetValueBase("b", "MachineName");
            m_stringMachineName = Convert.ToString(objectValue);

            return (m_stringMachineName);
        }

        public UInt32 UInt32MessageId
        {
            get
            {
                // A flag rather than 0 marks unread, since 0 is a possible message id.
                if (!m_boolUInt32MessageIdPopulated)
                {
                    GetUInt32MessageId();
                    m_boolUInt32MessageIdPopulated = true;
                }
                return (m_UInt32MessageId);
            }
            set
            {
                m_UInt32MessageId = value;
            }
        }
         private UInt32 GetUInt32MessageId()
        {
            object objectValue;

            objectValue = GetValueBase("b", "MessageId");
            m_UInt32MessageId = Convert.ToUInt32(objectValue);

            return (m_UInt32MessageId);
        }

    }
}
