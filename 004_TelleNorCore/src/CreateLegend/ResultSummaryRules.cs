/*
 * Condenses failures, warnings and card problems into a notice count and a short list of affected
 * items. Warnings with informational codes are left out of both. Each subject is cut at the first
 * " - " to get an item name, at most three distinct names are listed, and the rest are only
 * counted.
 */
using System.Collections.Generic;
using System.Linq;

namespace TelleNor.Core.CreateLegend
{
    public static class ResultSummaryRules
    {
        public const int MaxNamed = 3;

        public static readonly IReadOnlyCollection<string> InformationalCodes =
            new HashSet<string>(new[] { "seed_copied_from_resources", "card_base_plugin_rfa" }, System.StringComparer.Ordinal);

        public static bool IsInformational(string code)
        {
            return code != null && InformationalCodes.Contains(code);
        }

        /// <summary>
        /// Example: "Door A - width missing" gives "Door A", and a subject without " - " is kept
        /// whole after trimming.
        /// </summary>
        public static string ItemOf(string subject)
        {
            var text = (subject ?? "").Trim();
            var separator = text.IndexOf(" - ", System.StringComparison.Ordinal);
            return (separator > 0 ? text.Substring(0, separator) : text).Trim();
        }

        public static Summary Build(
            IEnumerable<(string Code, string Subject)> failed,
            IEnumerable<(string Code, string Subject)> warnings,
            IEnumerable<(string Code, string Subject)> cardProblems)
        {
            // The order is failures, kept warnings, then card problems, so the named items favor
            // failures. A null source counts as empty.
            var notices = (failed ?? Enumerable.Empty<(string, string)>())
                .Concat((warnings ?? Enumerable.Empty<(string, string)>()).Where(w => !IsInformational(w.Code)))
                .Concat(cardProblems ?? Enumerable.Empty<(string, string)>())
                .ToList();
            var items = new List<string>();
            foreach (var notice in notices)
            {
                var item = ItemOf(notice.Subject);
                if (item.Length > 0 && !items.Contains(item, System.StringComparer.Ordinal)) items.Add(item);
            }
            // Example: five distinct items give three names and MoreItems 2. Notices with blank
            // subjects still count toward Notices.
            return new Summary
            {
                Notices = notices.Count,
                Review = items.Take(MaxNamed).ToList(),
                MoreItems = System.Math.Max(0, items.Count - MaxNamed),
            };
        }

        public sealed class Summary
        {
            public int Notices { get; set; }
            public IReadOnlyList<string> Review { get; set; } = System.Array.Empty<string>();
            public int MoreItems { get; set; }
        }
    }
}
