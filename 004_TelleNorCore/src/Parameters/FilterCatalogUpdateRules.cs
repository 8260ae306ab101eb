using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleNor.Core.Parameters;

/// <summary>Retention policy used when replacing a catalog with a newly resolved selection.</summary>
public static class FilterCatalogUpdateRules
{
    /// <summary>
    /// A key survives replacement if it is still available or the user had it selected, so a
    /// selected key missing from the new resolve is not dropped.
    /// </summary>
    public static bool Retain(string key, IEnumerable<string> available, IEnumerable<string> selected)
        => available.Contains(key, StringComparer.Ordinal) || selected.Contains(key, StringComparer.Ordinal);
}
