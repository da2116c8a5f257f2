/*
 * Names uint status codes so results can be compared by name instead of by literal. Because the
 * type is uint, values with the top bit set, such as 0xE0000235, can be written without an
 * unchecked cast.
 */
namespace MitaRix.Util
{
    public class Constants
    {
        public const uint S_OK = 0;
        public const uint ERROR_FILE_NOT_FOUND = 2;
        public const uint ERROR_PATH_NOT_FOUND = 3;
        public const uint ERROR_ACCESS_DENIED = 5;
        public const uint ERROR_INVALID_HANDLE = 6;
        public const uint ERROR_INVALID_DATA = 13;
        public const uint ERROR_INVALID_PARAMETER = 87;
        public const uint ERROR_INVALID_FLAGS = 1004;
        public const uint ERROR_NOT_FOUND = 1168;
        public const uint SPAPI_E_IN_WOW64 = 0xE0000235;
        public const uint SAPI_E_UNSIGNED = 0xE000024B;
        public const uint SAPI_E_ALREADY_INSTALLED = 0x00000103;
        public const uint SPAPI_E_NO_CATALOG_FOR_OEM_INF = 0xE000022F;
    }
}
