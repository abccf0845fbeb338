using System;

namespace secRMMSafeCopy
{
    /// <summary>
    /// A portable device reached by its unique id through the WPD SDK class.
    /// </summary>
    public class PortableDevice
    {
        private string m_stringDeviceId;
        private secRMMWPDApiCOMLib.Interop.secRMMWPDApiCOM2Class m_secRMMWPDApiCOM2Class;

        public PortableDevice(string stringDeviceId_in)
        {
            m_stringDeviceId = stringDeviceId_in;
        }

        public void Connect()
        {
            m_secRMMWPDApiCOM2Class = new secRMMWPDApiCOMLib.Interop.secRMMWPDApiCOM2Class();
        }

        /// <summary>
        /// Copies the file into the device folder with the object id; throws on a refusal.
        /// </summary>
        public void TransferContentToDevice(string stringFile_in, string stringParentObjectId_in)
        {
            string stringResult = (string)m_secRMMWPDApiCOM2Class.CopyFileToDevice(m_stringDeviceId, stringParentObjectId_in, stringFile_in, m_secRMMWPDApiCOM2Class.RequestWriteToken());
            if (stringResult != "1")
            {
                throw new InvalidOperationException(stringResult);
            }
        }

        public void Disconnect()
        {
            m_secRMMWPDApiCOM2Class = null;
        }
    }
}
