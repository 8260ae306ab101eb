/*
 * Stores and looks up user value overrides under normalized parameter keys, so one parameter typed
 * as a localized label, an English or Spanish name, or a double-underscore smart key maps to one
 * dictionary entry. NormalizeKey checks count synonyms first, then SmartNormalizeParamKey. Add,
 * ForOption and Count all normalize through NormalizeKey unless a custom normalizer is passed, so
 * writers and readers must pass the same one.
 */
using System;
using System.Collections.Generic;
using TelleNor.Core.Serialization;
using System.Text.Json.Nodes;

namespace TelleNor.Core.Cards;

/// <summary>
/// Normalizes and looks up user value overrides keyed by parameter.
/// </summary>
public static class CardValueOverrides
{
    /// <summary>
    /// Tried in order by Count; the first with a non-blank stored value wins.
    /// </summary>
    public static readonly string[] CountCandidates = { "__COUNT__", "__COUNT__", "Count", "Qty",
        "Quantity", "Cantidad", "Recuento", "Conteo", "Contagem" };

    /// <summary>
    /// Null or blank text is never a count key. Labels default to English. A match is "__COUNT__"
    /// in any case, the exact Count label, anything SmartNormalizeParamKey maps to count, or a
    /// listed synonym, so "QTY" and "cant" both match.
    /// </summary>
    public static bool IsCountKey(string? text, SmartKeyLabels? labels = null)
    {
        labels ??= SmartKeyLabels.English;
        var value = (text ?? "").Trim();
        if (value.Length == 0) return false;
        var lower = value.ToLowerInvariant();
        if (value == "__COUNT__" || lower == "__count__" || value == labels.Count) return true;
        if (SmartNormalizeParamKey(value, labels).ToLowerInvariant() == "__count__") return true;
        return lower == "count" || lower == "qty" || lower == "quantity" || lower == "cantidad"
            || lower == "cant" || lower == "recuento" || lower == "conteo" || lower == "contagem";
    }

    public static string NormalizeKey(string? value, SmartKeyLabels? labels = null)
    {
        var text = (value ?? "").Trim();
        if (text.Length == 0) return "";
        if (IsCountKey(text, labels)) return "__COUNT__";
        // For example, "Type Mark" becomes "__TYPE_MARK__", while "Fire Rating" comes back trimmed
        // in its original case, so such keys differ by case.
        var normalized = SmartNormalizeParamKey(text, labels ?? SmartKeyLabels.English);
        return normalized.Length > 0 ? normalized : text.ToLowerInvariant();
    }

    public static string SmartNormalizeParamKey(string? name, SmartKeyLabels labels)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var raw = name!.Trim();
        var lower = raw.ToLowerInvariant();
        // Existing double-underscore keys pass through unchanged.
        if (raw.StartsWith("__", StringComparison.Ordinal) && raw.EndsWith("__", StringComparison.Ordinal))
            return raw;

        // Fixed English and Spanish names are checked first, lowercased. Label matches below are
        // case-sensitive, except From Room and To Room, which are compared lowercased here.
        if (lower == "count" || lower == "quantity" || lower == "cantidad" || lower == "recuento")
            return "__COUNT__";
        if (lower == "from room" || lower == "fromroom" || lower == labels.FromRoom.ToLowerInvariant())
            return "__FROM_ROOM__";
        if (lower == "to room" || lower == "toroom" || lower == labels.ToRoom.ToLowerInvariant())
            return "__TO_ROOM__";
        if (lower == "family") return "__FAMILY__";
        if (lower == "type") return "__TYPE__";

        if (raw == labels.Count) return "__COUNT__";
        if (raw == labels.FromRoom) return "__FROM_ROOM__";
        if (raw == labels.ToRoom) return "__TO_ROOM__";
        if (raw == labels.Family) return "__FAMILY__";
        if (raw == labels.Type) return "__TYPE__";
        if (raw == labels.Mark) return "__MARK__";
        if (raw == labels.TypeMark) return "__TYPE_MARK__";
        if (raw == labels.Comments) return "__COMMENTS__";
        if (raw == labels.TypeComments) return "__TYPE_COMMENTS__";
        // Level synonyms are checked before the Level label, so "Nivel base" maps to "__LEVEL__"
        // under any labels.
        if (lower == "level" || lower == "reference level" || lower == "base level"
            || lower == "nivel" || lower == "nivel de referencia" || lower == "nivel base") return "__LEVEL__";
        if (raw == labels.Level) return "__LEVEL__";
        if (lower == "mark" || lower == "marca") return "__MARK__";
        if (lower == "type mark" || lower == "marca de tipo") return "__TYPE_MARK__";
        if (lower == "comments" || lower == "comentarios") return "__COMMENTS__";
        if (lower == "type comments" || lower == "comentarios de tipo") return "__TYPE_COMMENTS__";
        return raw;
    }

    public static void Add(IDictionary<string, string>? overrides, string? key, string? value,
        Func<string, string>? normalize = null)
    {
        // A null dictionary or a blank value does nothing. Values are stored trimmed, and a later
        // Add with the same normalized key overwrites the earlier one.
        if (overrides is null) return;
        var text = (value ?? "").Trim();
        if (text.Length == 0) return;
        var normalized = normalize is null ? NormalizeKey(key) : normalize(key!);
        if (normalized.Length > 0) overrides[normalized] = text;
    }

    public static string? ForOption(IReadOnlyDictionary<string, string>? overrides, string? key,
        string? name, string? customPrefix, Func<string, string>? normalize = null)
    {
        if (overrides is null || overrides.Count == 0) return null;
        // Candidates are tried as key, then name, then customPrefix, skipping nulls; the first
        // stored match wins.
        foreach (var candidate in new[] { key, name, customPrefix })
        {
            if (candidate is null) continue;
            var normalized = normalize is null ? NormalizeKey(candidate) : normalize(candidate);
            if (normalized.Length > 0 && overrides.TryGetValue(normalized, out var found)) return found;
        }
        return null;
    }

    public static string? Count(IReadOnlyDictionary<string, string>? overrides, Func<string, string>? normalize = null)
    {
        if (overrides is null || overrides.Count == 0) return null;
        foreach (var candidate in CountCandidates)
        {
            var normalized = normalize is null ? NormalizeKey(candidate) : normalize(candidate);
            // Whitespace-only stored values are skipped, and a match is returned trimmed.
            if (normalized.Length > 0 && overrides.TryGetValue(normalized, out var value) && value?.Trim().Length > 0)
                return value.Trim();
        }
        return null;
    }
}
