/*
 * Maps a free-text manufacturer string to an enumSupportedDeviceManufacturers value using
 * substring tests that ignore case. Null or empty input, or text that matches none of the tests,
 * gives UNKNOWN.
 */
namespace secRMMSafeCopy
{
    class DeviceTypes
    {
        public enum enumSupportedDeviceManufacturers
        {
            UNKNOWN = 0,
            WPD = 1,
            LOGICALDISK = 2,
            ANDROID = 3,
            WINDOWS = 4,
            BLACKBERRY = 5,
            APPLE = 6,
        }

        public static enumSupportedDeviceManufacturers GetDeviceTypeFromManufacturerString(string stringManufacturer_in)
        {
            enumSupportedDeviceManufacturers enumResult = enumSupportedDeviceManufacturers.UNKNOWN;

            if (!string.IsNullOrEmpty(stringManufacturer_in))
            {
                // Upper-casing first makes the Contains checks below ignore case, so "Apple Inc."
                // matches "APPLE".
                stringManufacturer_in = stringManufacturer_in.ToUpper().Trim();

                // The tests run in this order and the first match wins, so "SAMSUNG WINDOWS" gives
                // WINDOWS and "APPLE BLACKBERRY" gives APPLE. WPD and LOGICALDISK are never
                // returned here.
                if (stringManufacturer_in.Contains("APPLE"))
                {
                    enumResult = enumSupportedDeviceManufacturers.APPLE;
                }

                else if (stringManufacturer_in.Contains("BLACKBERRY"))
                {
                    enumResult = enumSupportedDeviceManufacturers.BLACKBERRY;
                }

                else if (stringManufacturer_in.Contains("NOKIA") || stringManufacturer_in.Contains("WINDOWS"))
                {
                    enumResult = enumSupportedDeviceManufacturers.WINDOWS;
                }

                else if (stringManufacturer_in.Contains("SAMSUNG") || stringManufacturer_in.Contains("ANDROID"))
                {
                    enumResult = enumSupportedDeviceManufacturers.ANDROID;
                }
            }
            return enumResult;
        }
    }
}
