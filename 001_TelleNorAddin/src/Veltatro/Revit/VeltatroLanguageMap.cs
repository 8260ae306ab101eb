/*
 * Turns a Revit language name into a CultureInfo through a fixed table matched without regard to
 * case. Null and unlisted names get en-US.
 */
using System.Globalization;

namespace Veltatro.Revit;

/// <summary>Revit's language names (LanguageType) to UI cultures; any other name gives English.</summary>
internal static class VeltatroLanguageMap
{
    private static readonly Dictionary<string, string> Cultures = new(StringComparer.OrdinalIgnoreCase)
    {
        ["English_USA"] = "en-US", ["English_GB"] = "en-GB", ["German"] = "de-DE", ["Spanish"] = "es-ES",
        ["French"] = "fr-FR", ["Italian"] = "it-IT", ["Dutch"] = "nl-NL", ["Chinese_Simplified"] = "zh-CN",
        ["Chinese_Traditional"] = "zh-TW", ["Japanese"] = "ja-JP", ["Korean"] = "ko-KR", ["Russian"] = "ru-RU",
        ["Czech"] = "cs-CZ", ["Polish"] = "pl-PL", ["Hungarian"] = "hu-HU", ["Brazilian_Portuguese"] = "pt-BR",
    };

    public static CultureInfo CultureFor(string name)
    {
        try
        {
            // For example, "german" gives de-DE, while "Swedish" or null gives en-US.
            return CultureInfo.GetCultureInfo(name is not null && Cultures.TryGetValue(name, out var code) ? code : "en-US");
        }
        catch (CultureNotFoundException)
        {
            // Reached only if the runtime cannot create the culture; the invariant culture is
            // returned instead of an exception.
            return CultureInfo.InvariantCulture;
        }
    }
}
