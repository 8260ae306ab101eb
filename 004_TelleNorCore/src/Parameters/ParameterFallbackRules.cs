/*
 * Chooses display text for parameter values that may be missing, falling back from display text to
 * element name to id. It also composes room labels.
 */
using System.Collections.Generic;

namespace TelleNor.Core.Parameters;

public static class ParameterFallbackRules
{
    public static readonly IReadOnlyList<string> LevelBuiltins = new[]
    {
        "FAMILY_LEVEL_PARAM", "INSTANCE_REFERENCE_LEVEL_PARAM", "SCHEDULE_LEVEL_PARAM", "INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM"
    };
    public static bool IsInvalidElementId(long id) => id == -1;

    /// <summary>
    /// Blank display text with id -1 gives empty text; otherwise the result is the trimmed name, or
    /// the id in invariant digits.
    /// </summary>
    public static string ElementIdText(string display, long id, string elementName)
    {
        var value = display ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        if (IsInvalidElementId(id)) return string.Empty;
        var name = elementName ?? string.Empty;
        return string.IsNullOrWhiteSpace(name) ? id.ToString(System.Globalization.CultureInfo.InvariantCulture) : name.Trim();
    }

    /// <summary>
    /// Number 101 and name Office give "101 - Office"; when only one of them is present, it is used
    /// as is.
    /// </summary>
    public static string Room(string number, string name, string fallback) =>
        !string.IsNullOrWhiteSpace(number) && !string.IsNullOrWhiteSpace(name) ? number + " - " + name :
        !string.IsNullOrWhiteSpace(name) ? name :
        !string.IsNullOrWhiteSpace(number) ? number : fallback ?? "";
}
