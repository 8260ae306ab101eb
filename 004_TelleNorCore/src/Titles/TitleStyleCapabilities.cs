/*
 * Loads title-style definitions from a JSON object keyed by family name into a case-insensitive
 * dictionary and answers lookups by style label. Find drops the " : type" part of a label and
 * tries an exact match first, then a match with case, hyphen spacing and runs of whitespace
 * normalized. Capabilities falls back to a three-row style with a labelled third row when no entry
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TelleNor.Core.Titles
{
    public sealed class TitleStyleCapabilities
    {
        public string Family { get; }
        public int Rows { get; }
        public bool Row3HasVisibleLabel { get; }
        public bool Row1HasVisibleLabel { get; }
        public bool SupportsRow1 => Rows >= 1;
        public bool SupportsRow2 => Rows >= 2;
        public bool SupportsRow3 => Rows >= 3;

        public TitleStyleCapabilities(string family, int rows, bool row3HasVisibleLabel, bool row1HasVisibleLabel = false)
        {
            Family = family;
            Rows = rows;
            // A label flag is forced false when the style has too few rows to reach that row.
            Row3HasVisibleLabel = row3HasVisibleLabel && rows >= 3;
            Row1HasVisibleLabel = row1HasVisibleLabel && rows >= 1;
        }

        /// <summary>
        /// Only index 0 and index 2 can report a label; index 1 always gives false.
        /// </summary>
        public bool HasVisibleLabel(int index) => index == 0 ? Row1HasVisibleLabel : index == 2 && Row3HasVisibleLabel;
    }

    /// <summary>Read-only title-style definitions.</summary>
    public sealed class TitleStyleCatalog
    {
        private readonly Dictionary<string, TitleStyleCapabilities> _styles = new Dictionary<string, TitleStyleCapabilities>(StringComparer.OrdinalIgnoreCase);
        public IReadOnlyDictionary<string, TitleStyleCapabilities> Styles => _styles;

        public TitleStyleCatalog(string json)
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new FormatException("Expected title style object.");
            foreach (var item in document.RootElement.EnumerateObject())
            {
                // Keys starting with "_" or containing "borrar" in any case are skipped, and Find
                // rejects such labels in the same way.
                if (item.Name.StartsWith("_", StringComparison.Ordinal) || item.Name.IndexOf("borrar", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // "rows" and "row_3_label" are required, and GetProperty throws when either is
                // absent. "row_1_label" counts only when its value is a number, so a boolean there
                // reads as false.
                int rows = item.Value.GetProperty("rows").GetInt32();
                bool label = item.Value.GetProperty("row_3_label").GetBoolean();
                bool row1 = item.Value.TryGetProperty("row_1_label", out var row1Element) && row1Element.ValueKind == JsonValueKind.Number;
                if (rows < 1 || rows > 3) throw new FormatException("Invalid row count: " + item.Name);
                // Add throws when two keys differ only by case, because the dictionary ignores
                // case.
                _styles.Add(item.Name, new TitleStyleCapabilities(item.Name, rows, label, row1));
            }
        }

        public TitleStyleCapabilities Find(string styleLabel)
        {
            // "FL - Title Box - Full Bar : Default" becomes "FL - Title Box - Full Bar".
            var name = (styleLabel ?? string.Empty).Split(new[] { " : " }, StringSplitOptions.None)[0].Trim();
            if (name.IndexOf("borrar", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            if (_styles.TryGetValue(name, out var caps)) return caps;
            name = NormalizeFamily(name);
            // Returns null when nothing matches, because the default pair has a null Value. For
            // example, "FL-Title  Box" and "FL - Title Box" both normalize to "fl-title box".
            return _styles.FirstOrDefault(item => NormalizeFamily(item.Key) == name).Value;
        }

        private static string NormalizeFamily(string value)
        {
            return string.Join("-", (value ?? "").Trim().ToLowerInvariant()
                .Split('-')
                .Select(p => System.Text.RegularExpressions.Regex.Replace(p.Trim(), @"\s+", " ")));
        }

        public TitleStyleCapabilities Capabilities(string styleLabel)
            => Find(styleLabel) ?? new TitleStyleCapabilities(styleLabel, 3, true);

        public static TitleStyleCatalog FromFile(string absolutePath)
            => new TitleStyleCatalog(System.IO.File.ReadAllText(absolutePath));
    }
}
