/*
 * Keeps one shared API caller, created lazily from the configured address and port; RefreshCaller
 * disposes it and builds a new one from the current settings.
 */
namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public static class ApiCallerAccessor
    {
        private static FennoNoApiCaller _caller;
        public static FennoNoApiCaller Caller => _caller ?? (_caller = CreateCaller());

        /// <summary>
        /// Recreate caller after a change
        /// </summary>
        public static void RefreshCaller()
        {
            _caller?.Dispose();
            _caller = CreateCaller();
        }

        private static FennoNoApiCaller CreateCaller()
        {
            return new FennoNoApiCaller($"https://{UniversalSettings.FennoNoAddress}:{UniversalSettings.Port}", "/api/v2/");
        }
    }
}
