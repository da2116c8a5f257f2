using System.Collections.Generic;

namespace MitaRix.Util
{
    /// <summary>
    /// Maps setup and Win32 error codes to messages and caches the list of installed drivers from
    /// DISM for the life of the process.
    /// </summary>
    static class DriverHelper
    {
        const uint ERROR_FILE_NOT_FOUND = 2;
        const uint ERROR_ACCESS_DENIED = 5;
        const uint ERROR_INVALID_DATA = 13;
        const uint ERROR_INVALID_PARAMETER = 87;
        const uint ERROR_NO_MORE_ITEMS = 0x103;
        const uint ERROR_INVALID_FLAGS = 1004;
        const uint ERROR_NOT_FOUND = 1168;
        const uint SPAPI_E_NO_CATALOG_FOR_OEM_INF = 0xE000022F;
        const uint SPAPI_E_IN_WOW64 = 0xE0000235;
        const uint UNSIGNED_DRIVER = 0xE000024B;

        static List<DriverPackage> dismDrivers;

        internal static List<DriverPackage> GetDriversUsingDism()
        {
            // The DISM query runs once; later calls return the same list, so drivers installed
            // after the first call are not seen.
            if (dismDrivers == null)
            {
                dismDrivers = new DismDriverRepository().GetDrivers();
            }
            return dismDrivers;
        }

        /// If the error code is one of the two below ones, it's not fatal and we can continue installing our driver.
        /// 0x00000103 - ERROR_NO_MORE_ITEMS - there was already a driver installed for the same or a better version,
        ///                                    consider using the force option (yes, not intuitive, but that's what it is)
        /// 0xE000024B - UNSIGNED_DRIVER     - the driver is not signed
        internal static bool IsFatalError(uint errorCode)
        {
            // Only these two codes count as non-fatal; every other code, including zero, is
            // reported as fatal.
            var nonFatalErrors = new uint[] { ERROR_NO_MORE_ITEMS, UNSIGNED_DRIVER };
            return System.Array.IndexOf(nonFatalErrors, errorCode) < 0;
        }

        /// <summary>
        /// Codes not listed here come back as "Unknown", so a new code needs its own case to get a
        /// readable message.
        /// </summary>
        internal static string GetFriendlyErrorMessage(uint errorCode)
        {
            // http://msdn.microsoft.com/en-us/library/windows/desktop/ms681388(v=vs.85).aspx

            switch (errorCode)
            {
                case ERROR_FILE_NOT_FOUND:
                    return "File not found";
                case ERROR_ACCESS_DENIED:
                    return "Access denied";
                case ERROR_NOT_FOUND:
                    return "Driver not found (trying to delete an already deleted driver?)";
                case ERROR_NO_MORE_ITEMS:
                    return "Found a device that the driver applies to, but the same or better driver was already installed";
                case ERROR_INVALID_FLAGS:
                    return "Invalid flags";
                case ERROR_INVALID_PARAMETER:
                    return "Invalid Parameter";
                case ERROR_INVALID_DATA:
                    return "Invalid data";
                case UNSIGNED_DRIVER:
                    return "Unsigned driver";
                // https://docs.microsoft.com/en-us/windows/win32/devinst/installation-error-codes
                case SPAPI_E_NO_CATALOG_FOR_OEM_INF:
                    // These two have no short wording and are returned as their symbolic names.
                    return "SPAPI_E_NO_CATALOG_FOR_OEM_INF";
                case SPAPI_E_IN_WOW64:
                    return "SPAPI_E_IN_WOW64";
                default:
                    return "Unknown";
            }
        }
    }
}
