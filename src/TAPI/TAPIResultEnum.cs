namespace cti_win.Sources.TAPI
{
    /// <summary>
    /// The state of an extension's TAPI line, or of the 3CX Multiline TAPI driver's ini file. Each
    /// name is also a key of Resources.resw.
    /// </summary>
    public enum TAPIResultEnum
    {
        TAPI_EXT_REGISTERED,
        TAPI_NOT_INITIALIZED,
        TAPI_EXT_NOT_AVAILABLE,
        TAPI_EXT_NOT_REGISTERED,
        TAPI_EXT_NOT_REGISTER_ERROR,
        TAPI_UNKNOWN_ERROR,
        INI_FILE_EMPTY,
        INI_FILE_CONFIGUREF_FOR_EXT,
        INI_FILE_NOT_CONFIGURED_FOR_EXT,
        INI_FILE_NOT_FOUND,
        INI_FILE_UNKNOWN_ERROR,
    }
}
