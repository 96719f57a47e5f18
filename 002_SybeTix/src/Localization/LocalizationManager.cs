using System.Globalization;
using System.Resources;

namespace SybeTix.Localization
{
    /// <summary>
    /// Looks up text in the current culture, falling back through the resource manager's neutral
    /// resources.
    /// </summary>
    public static class LocalizationManager
    {
        private static CultureInfo _currentCulture = CultureInfo.CurrentUICulture;
        private static ResourceManager resManager = new ResourceManager("ObdaVel.Resources.Strings", typeof(LocalizationManager).Assembly);

        public static string GetString(string key)
        {
            // Returns null when the key is missing in every culture.
            return resManager.GetString(key, _currentCulture);
        }

        public static void SetCulture(string cultureCode)
        {
            // Null or "windows" follows the OS UI language; an unknown code throws
            // CultureNotFoundException.
            if (cultureCode == null || cultureCode == "windows")
                _currentCulture = CultureInfo.CurrentUICulture;
            else
                _currentCulture = new CultureInfo(cultureCode);
        }
    }
}
