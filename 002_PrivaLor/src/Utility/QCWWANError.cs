namespace PrivaLor.Utility
{
    /// <summary>
    /// Result codes of the QMI calls; only QCWWAN_ERR_NONE means success.
    /// </summary>
    public enum eQCWWANError
    {
        QCWWAN_ERR_NONE = 0,
    }
}
