/*
 * Folds parameter names into a comparable form: lower case, unaccented, with punctuation turned
 * into spaces.
 */
using System;

namespace TelleNor.Core.Parameters;

public static class ParameterNameNormalizer
{
    public static string Normalize(string name)
    {
        var normalized = (name ?? "").ToLowerInvariant().Trim();
        foreach (var (from, to) in new[] { ("á", "a"), ("é", "e"), ("í", "i"), ("ó", "o"), ("ú", "u"), ("ü", "u"), ("ñ", "n"), ("_", " "), ("-", " "), (".", " "), (":", " "), (";", " ") })
            normalized = normalized.Replace(from, to);
        // A null separator splits on whitespace, and dropping empty entries collapses runs: "
        // Type__Mark " becomes "type mark".
        return string.Join(" ", normalized.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
    }
}
