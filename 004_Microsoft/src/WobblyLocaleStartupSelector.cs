using System.Globalization;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

/// <summary>
/// Picks the language to start in: the available locale of the system's language (exact culture
/// first, then the same language), or null when none matches.
/// </summary>
public class WobblyLocaleStartupSelector
{
    public Locale GetStartupLocale(ILocalesProvider availableLocales)
    {
        if (availableLocales == null)
        {
            return null;
        }

        CultureInfo culture = CultureInfo.CurrentUICulture;
        while (culture != null && !string.IsNullOrEmpty(culture.Name))
        {
            Locale locale = availableLocales.GetLocale(culture.Name);
            if (locale != null)
            {
                return locale;
            }
            culture = culture.Parent;
        }
        return null;
    }
}
