using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleNor.Core.LegendViews;

/// <summary>Port of Clean LegendViews naming and first-seen display ordering.</summary>
public static class LegendViewNameRules
{
    public static string UniqueName(string baseName, IEnumerable<string> existingLegendNames,
        bool baseNameBelongsToIgnoredView = false)
    {
        // Ordinal, so names differing only in case count as distinct.
        var taken = new HashSet<string>(existingLegendNames ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        if (!taken.Contains(baseName)) return baseName;
        // Legacy is intentionally asymmetric: when the ignored view owns the base name, it is reused
        // rather than probing "Name (2)".
        if (baseNameBelongsToIgnoredView) return baseName;
        // Tries " (2)" through " (999)"; when all are taken it falls back to " (copy)", which is
        // not checked for uniqueness.
        for (var index = 2; index < 1000; index++)
        {
            var candidate = baseName + " (" + index + ")";
            if (!taken.Contains(candidate)) return candidate;
        }
        return baseName + " (copy)";
    }

    /// <summary>
    /// Case-insensitive ordinal sort; ties keep input order because the original index is the
    /// secondary key.
    /// </summary>
    public static IReadOnlyList<T> SortLikePython<T>(IEnumerable<T> legends, Func<T, string> name) =>
        legends.Select((value, index) => new { value, index })
            .OrderBy(x => name(x.value).ToLowerInvariant(), StringComparer.Ordinal)
            .ThenBy(x => x.index).Select(x => x.value).ToList();
}
