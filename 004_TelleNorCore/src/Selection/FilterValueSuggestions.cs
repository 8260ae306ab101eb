/*
 * Builds completions for a rule's parameter by reading that key from each item, trimming, dropping
 * blanks and keeping each distinct text once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelleNor.Core.Selection;

namespace TelleNor.Core.Selection
{
    /// <summary>Unique values for one active rule's chosen parameter. Empty keys provide no completions.</summary>
    public sealed class FilterValueSuggestions
    {
        public IReadOnlyList<string> Collect(IEnumerable<LegendItemData> items, string parameterKey)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (string.IsNullOrEmpty(parameterKey)) return Array.Empty<string>();
            var values = new HashSet<string>(StringComparer.Ordinal);
            foreach (LegendItemData item in items)
            {
                string value = item.Get(parameterKey).Trim();
                if (value.Length > 0) values.Add(value);
            }
            // Orders case-insensitively with ordinal as the tiebreak, so case variants kept apart
            // by the ordinal set sit together, "A" before "a".
            return values.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ThenBy(x => x, StringComparer.Ordinal).ToArray();
        }
    }
}
