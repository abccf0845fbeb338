/*
 * Classifies a device by looking for fixed keywords in its manufacturer text and returning a
 * member of the enum. The tree-node overloads read the manufacturer from the node's Tag, cast to
 * structTreeNodeTag, and hand it to the string overloads. The string overloads all go through
 * GetDeviceTypeFromManufacturerString, so every path shares one keyword table. A null or missing
 * value at any step gives UNKNOWN or false.
 */
using System;
using System.Linq;

namespace secRMMSafeCopy
{
    public class DeviceTypes
    {
        /// <summary>
        /// The manufacturer mapping below can only return UNKNOWN, APPLE, BLACKBERRY, WINDOWS or
        /// ANDROID; it never produces WPD or LOGICALDISK.
        /// </summary>
        public enum enumSupportedDeviceManufacturers
        {
            UNKNOWN,
            WPD,
            LOGICALDISK,
            ANDROID,
            WINDOWS,
            BLACKBERRY,
            APPLE
        }

        /// <summary>
        /// Returns UNKNOWN when the node, its Tag or the manufacturer field is null; a Tag of any
        /// type other than structTreeNodeTag makes the cast throw InvalidCastException.
        /// </summary>
        public static enumSupportedDeviceManufacturers GetDeviceTypeFromTreeNode(System.Windows.Forms.TreeNode TreeNode_in)
        {
            enumSupportedDeviceManufacturers enumSupportedDeviceType_out = enumSupportedDeviceManufacturers.UNKNOWN;

            if (TreeNode_in != null && TreeNode_in.Tag != null)
            {
                String stringManufacturer = ((structTreeNodeTag)TreeNode_in.Tag).m_stringManufacturer;

                if (stringManufacturer != null)
                {
                    enumSupportedDeviceType_out = GetDeviceTypeFromManufacturerString(stringManufacturer);
                }
            }

            return enumSupportedDeviceType_out;
        }

        /// <summary>
        /// Does the same lookup as GetDeviceTypeFromTreeNode, reduced to a true/false test for
        /// APPLE; a null node, Tag or manufacturer gives false.
        /// </summary>
        public static Boolean IsAppleDevice(System.Windows.Forms.TreeNode TreeNode_in)
        {
            Boolean isAppleDevice_out = false;

            if (TreeNode_in != null && TreeNode_in.Tag != null)
            {
                String stringManufacturer = ((structTreeNodeTag)TreeNode_in.Tag).m_stringManufacturer;

                if (stringManufacturer != null)
                {
                    isAppleDevice_out = IsAppleDevice(stringManufacturer);
                }
            }

            return isAppleDevice_out;
        }

        /// <summary>
        /// Mirrors the Apple test, but checks for BLACKBERRY.
        /// </summary>
        public static Boolean IsBlackBerryDevice(System.Windows.Forms.TreeNode TreeNode_in)
        {
            Boolean isBlackberryDevice_out = false;

            if (TreeNode_in != null && TreeNode_in.Tag != null)
            {
                String stringManufacturer = ((structTreeNodeTag)TreeNode_in.Tag).m_stringManufacturer;

                if (stringManufacturer != null)
                {
                    isBlackberryDevice_out = IsBlackBerryDevice(stringManufacturer);
                }
            }

            return isBlackberryDevice_out;
        }

        /// <summary>
        /// Null or empty text returns false before the mapping is called.
        /// </summary>
        public static Boolean IsAppleDevice(String stringManufacturer_in)
        {
            Boolean isAppleDevice_out = false;

            if (!String.IsNullOrEmpty(stringManufacturer_in) && GetDeviceTypeFromManufacturerString(stringManufacturer_in) == enumSupportedDeviceManufacturers.APPLE)
            {
                isAppleDevice_out = true;
            }

            return isAppleDevice_out;
        }

        public static Boolean IsBlackBerryDevice(String stringManufacturer_in)
        {
            Boolean isBlackberryDevice_out = false;

            if (!String.IsNullOrEmpty(stringManufacturer_in) && GetDeviceTypeFromManufacturerString(stringManufacturer_in) == enumSupportedDeviceManufacturers.BLACKBERRY)
            {
                isBlackberryDevice_out = true;
            }

            return isBlackberryDevice_out;
        }

        /// <summary>
        /// Each check is a case-insensitive substring test, tried in a fixed order where the first
        /// hit wins. For example, "Samsung Electronics" becomes "SAMSUNG ELECTRONICS" and maps to
        /// ANDROID, while "Apple BlackBerry" maps to APPLE because APPLE is tested first. Text with
        /// no keyword stays UNKNOWN.
        /// </summary>
        public static enumSupportedDeviceManufacturers GetDeviceTypeFromManufacturerString(String stringManufacturer_in)
        {
            enumSupportedDeviceManufacturers deviceManufacturer = enumSupportedDeviceManufacturers.UNKNOWN;

            if (!String.IsNullOrEmpty(stringManufacturer_in))
            {
                // Upper-casing is what makes the Contains checks case-insensitive, since every
                // keyword is written in capitals; ToUpper here uses the current culture.
                stringManufacturer_in = stringManufacturer_in.ToUpper().Trim();

                if (stringManufacturer_in.Contains("APPLE"))
                {
                    deviceManufacturer = enumSupportedDeviceManufacturers.APPLE;
                }

                else if (stringManufacturer_in.Contains("RESEARCH IN MOTION") || stringManufacturer_in.Contains("BLACKBERRY"))
                {
                    deviceManufacturer = enumSupportedDeviceManufacturers.BLACKBERRY;
                }

                else if (stringManufacturer_in.Contains("NOKIA") || stringManufacturer_in.Contains("WINDOWS"))
                {
                    deviceManufacturer = enumSupportedDeviceManufacturers.WINDOWS;
                }

                else if (stringManufacturer_in.Contains("SAMSUNG") || stringManufacturer_in.Contains("ANDROID"))
                {
                    deviceManufacturer = enumSupportedDeviceManufacturers.ANDROID;
                }
            }

            return deviceManufacturer;
        }
    }
}
