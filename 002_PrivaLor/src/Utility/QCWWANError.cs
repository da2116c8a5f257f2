namespace PrivaLor.Utility
{
    /// <summary>
    /// Result codes of the QMI calls; only QCWWAN_ERR_NONE means success.
    /// </summary>
    public enum eQCWWANError
    {
        QCWWAN_ERR_NONE = 0,
        QCWWAN_ERR_GENERAL = 1,
        QCWWAN_ERR_INTERNAL = 3,
        QCWWAN_ERR_MEMORY = 4,
        QCWWAN_ERR_INVALID_ARG = 5,
        QCWWAN_ERR_BUFFER_SZ = 6,
        QCWWAN_ERR_NO_DEVICE = 7,
        QCWWAN_ERR_INVALID_DEVID = 8,
        QCWWAN_ERR_NO_CONNECTION = 9,
    }
}
