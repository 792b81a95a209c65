using cti_win.Sources.Logic;

namespace cti_win.Sources.TAPI
{
    internal static class TAPIUtils
    {
        /// <summary>
        /// Checks the 3CX Multiline TAPI driver's ini file for the extension, then, when forced or
        /// when the extension is not registered yet, sets TAPI up anew and registers it.
        /// </summary>
        public static async Task<TAPIResultEnum> InitializeTAPI(string ext, bool force)
        {
            TAPI_Singleton tapi = TAPI_Singleton.Instance;
            Logger.Instance.Debug(nameof(TAPIUtils), $"InitializeTAPI: ext[{ext}] force[{force}]");
            if (!tapi.Is3CXMultilineTAPIInstalled())
            {
                return TAPIResultEnum.INI_FILE_NOT_FOUND;
            }
            TAPIResultEnum iniResult = await tapi.Check3CXMultilineTAPIConfigFile(ext);
            if (iniResult != TAPIResultEnum.INI_FILE_CONFIGUREF_FOR_EXT)
            {
                return iniResult;
            }
            return await Task.Run(() =>
            {
                if (force || tapi.IsExtRegistered(ext) != TAPIResultEnum.TAPI_EXT_REGISTERED)
                {
                    tapi.DoCleanTAPI3();
                    tapi.DoInitializeTAPI3();
                    tapi.RegisterExt(ext);
                }
                return tapi.IsExtRegistered(ext);
            });
        }
    }
}
