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

        /// <summary>The language the text is shown in.</summary>
        public static CultureInfo CurrentCulture => _currentCulture;

        /// <summary>
        /// Culture for dates and numbers: the OS regional format while following Windows, else the
        /// chosen language made specific ("es" formats as es-ES).
        /// </summary>
        public static CultureInfo FormatCulture => _followsWindows
            ? CultureInfo.CurrentCulture
            : (_currentCulture.IsNeutralCulture ? CultureInfo.CreateSpecificCulture(_currentCulture.Name) : _currentCulture);

        private static bool _followsWindows = true;

        public static string GetString(string key)
        {
            // Returns null when the key is missing in every culture.
            return resManager.GetString(key, _currentCulture);
        }

        public static void SetCulture(string cultureCode)
        {
            // Null or "windows" follows the OS UI language; an unknown code throws
            // CultureNotFoundException.
            bool followsWindows = cultureCode == null || cultureCode == "windows";
            if (followsWindows)
                _currentCulture = CultureInfo.CurrentUICulture;
            else
                _currentCulture = new CultureInfo(cultureCode);
            _followsWindows = followsWindows;
        }
    }
}
