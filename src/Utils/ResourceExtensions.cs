/*
 * Adds a GetLocalized extension on string that looks up the key as a resource through one
 * ResourceLoader shared by every call.
 */
using Windows.ApplicationModel.Resources;

namespace cti_win.Sources.Utils
{
    public static class ResourceExtensions
    {
        private static readonly ResourceLoader _resourceLoader = new();
        public static string GetLocalized(this string resourceKey)
        {
            return _resourceLoader.GetString(resourceKey);
        }
    }
}
