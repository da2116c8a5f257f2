namespace MitaRix.Util
{
    /// <summary>
    /// Process exit codes. REBOOT_REQUIRED is the Windows ERROR_SUCCESS_REBOOT_REQUIRED value that
    /// installers read.
    /// </summary>
    enum ReturnCode
    {
        OK = 0,
        REBOOT_REQUIRED = 3010
    }
}
