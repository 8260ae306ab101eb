/*
 * Decides which parameter references a Card title row or the marker may use. Each reference is
 * reduced to a canonical string and looked up in per-row allow lists. NormalizeReference turns a
 * raw node, object or plain text, into an object with a key. Canonical derives "bip:", "guid:",
 * "pid:", "name:" or "key:" forms from identity fields, built-in aliases or legacy prefixed keys.
 * Same merges options that show the same value. IdentityKey writes the legacy
 * "__BIP__:source:value" key format, and SplitIdentityKey reads it.
 */
using System;
using System.Collections.Generic;
using TelleNor.Core.Parameters;
using TelleNor.Core.Serialization;
using System.Text.Json.Nodes;

namespace TelleNor.Core.Cards;

/// <summary>
/// Runtime rules for Card title fields.
/// </summary>
public sealed class CardTitleParameterRules
{
    /// <summary>
    /// Maps smart keys to built-in parameter names for the "bip:" form, e.g. "__TYPE__" becomes
    /// "bip:SYMBOL_NAME_PARAM".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> BuiltinAliases = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["__TYPE_MARK__"] = "ALL_MODEL_TYPE_MARK",
        ["__MARK__"] = "ALL_MODEL_MARK",
        ["__COMMENTS__"] = "ALL_MODEL_INSTANCE_COMMENTS",
        ["__TYPE_COMMENTS__"] = "ALL_MODEL_TYPE_COMMENTS",
        ["__TYPE__"] = "SYMBOL_NAME_PARAM",
        ["__FAMILY__"] = "SYMBOL_FAMILY_NAME_PARAM",
        ["__LEVEL__"] = "FAMILY_LEVEL_PARAM",
    };

    /// <summary>
    /// Indexed by row. Row 0 takes marks, row 1 type, family and description parameters, and row 2
    /// the count and dimension smart keys; the marker reuses row 0.
    /// </summary>
    private static readonly HashSet<string>[] Allowed =
    {
        new(StringComparer.Ordinal) { "bip:ALL_MODEL_TYPE_MARK", "bip:ALL_MODEL_MARK" },
        new(StringComparer.Ordinal)
        {
            "bip:SYMBOL_NAME_PARAM", "bip:ALL_MODEL_TYPE_NAME",
            "bip:SYMBOL_FAMILY_NAME_PARAM", "bip:ALL_MODEL_FAMILY_NAME",
            "bip:ELEM_FAMILY_PARAM", "key:__FAMILY_AND_TYPE__",
            "bip:ALL_MODEL_DESCRIPTION", "bip:ALL_MODEL_TYPE_COMMENTS",
            "bip:ALL_MODEL_MODEL", "bip:FUNCTION_PARAM",
            "bip:DOOR_OPERATION_TYPE", "bip:WINDOW_OPERATION_TYPE"
        },
        new(StringComparer.Ordinal) { "key:__COUNT__", "key:__ROUGH_DIMENSIONS__", "key:__DIMENSIONS__" },
    };

    /// <summary>
    /// Options that display the same value, mapped onto one canonical string so they compare equal.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SameValue = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["bip:ALL_MODEL_TYPE_NAME"] = "bip:SYMBOL_NAME_PARAM",
        ["bip:ALL_MODEL_FAMILY_NAME"] = "bip:SYMBOL_FAMILY_NAME_PARAM",
    };

    /// <summary>Canonical counterpart for options with the same value.</summary>
    public string Same(JsonNode? reference)
    {
        // For example, a reference to "bip:ALL_MODEL_TYPE_NAME" returns "bip:SYMBOL_NAME_PARAM";
        // other canonicals are returned as they are.
        var canonical = Canonical(reference);
        return SameValue.TryGetValue(canonical, out var same) ? same : canonical;
    }

    /// <summary>Normalizes a row or image reference.</summary>
    public JsonNode? NormalizeReference(JsonNode? raw)
    {
        if (raw is null) return null;
        if (raw is JsonObject reference)
        {
            var identity = reference["identity"] as JsonObject;
            var key = JsonValues.Text(reference["key"]).Trim();
            // A blank key is derived from identity, so a reference with only identity is still
            // kept; with neither, the result is null.
            if (key.Length == 0 && identity is not null) key = IdentityKey(identity);
            if (key.Length == 0) return null;
            var result = new JsonObject { ["key"] = key };
            // An empty identity object is dropped rather than persisted.
            if (identity is { Count: > 0 }) result["identity"] = identity.DeepClone();
            var label = JsonValues.Text(reference["label"]);
            var source = JsonValues.Text(reference["source"]);
            if (label.Length > 0) result["label"] = label;
            if (source.Length > 0) result["source"] = source;
            // Extra fields are kept as copies, but never overwrite key, identity, label or source.
            foreach (var entry in reference)
                if (!result.ContainsKey(entry.Key) && entry.Key is not ("key" or "identity" or "label" or "source"))
                    result[entry.Key] = JsonValues.Clone(entry.Value);
            return result;
        }

        // Non-object nodes are read as text; blank text or "none" in any case means no reference.
        var plain = JsonValues.Text(raw).Trim();
        return plain.Length == 0 || string.Equals(plain, "none", StringComparison.OrdinalIgnoreCase)
            ? null : new JsonObject { ["key"] = plain };
    }

    /// <summary>Whether a normalized reference is accepted by a row.</summary>
    public bool AllowedInRow(JsonNode? reference, int rowIndex)
        => reference is null || (rowIndex >= 0 && rowIndex < Allowed.Length && Allowed[rowIndex].Contains(Canonical(reference)));
    /// <summary>
    /// The marker shares row 0's list, so it accepts null, Type Mark or Mark.
    /// </summary>
    public bool AllowedInMarker(JsonNode? reference) => AllowedInRow(reference, 0);

    public string Canonical(JsonNode? reference)
    {
        if (reference is null) return "";
        var referenceObject = reference as JsonObject;
        var identity = referenceObject?["identity"] as JsonObject;
        // The key comes from the object's "key" field, or from the node itself when it is not an
        // object.
        var raw = JsonValues.Text(referenceObject?["key"] ?? (referenceObject is null ? reference : null)).Trim();
        // Identity fields win over the key, tried in order builtin_name, guid, param_id,
        // display_name. The guid is lowercased so case differences still match.
        if (identity is not null)
        {
            var builtin = JsonValues.Text(identity["builtin_name"]).Trim();
            if (builtin.Length > 0) return "bip:" + builtin;
            var guid = JsonValues.Text(identity["guid"]).Trim();
            if (guid.Length > 0) return "guid:" + guid.ToLowerInvariant();
            if (identity["param_id"] is not null) return "pid:" + JsonValues.Text(identity["param_id"]);
            var displayName = JsonValues.Text(identity["display_name"]).Trim();
            if (displayName.Length > 0) return "name:" + ParameterNameNormalizer.Normalize(displayName);
        }
        // Legacy prefixed keys drop their source part, so one parameter read from different
        // sources gets the same canonical.
        if (BuiltinAliases.TryGetValue(raw, out var alias)) return "bip:" + alias;
        var legacy = SplitIdentityKey(raw);
        switch (legacy.Kind)
        {
            case "__BIP__:": return "bip:" + legacy.Value;
            case "__GUID__:": return "guid:" + legacy.Value.ToLowerInvariant();
            case "__PARAMID__:": return "pid:" + legacy.Value;
            case "__PARAMNAME__:": return "name:" + legacy.Value;
        }
        // Other double-underscore keys become "key:" forms, e.g. "__COUNT__" becomes
        // "key:__COUNT__", which row 2 accepts; any other text becomes a normalized "name:".
        if (raw.StartsWith("__", StringComparison.Ordinal) && raw.EndsWith("__", StringComparison.Ordinal)) return "key:" + raw;
        return raw.Length == 0 ? "" : "name:" + ParameterNameNormalizer.Normalize(raw);
    }

    private static string IdentityKey(JsonObject identity)
    {
        // builtin_name is used only for kind "builtin" and guid only for kind "guid", but param_id
        // is used whatever the kind; with nothing usable the result is "".
        var kind = JsonValues.Text(identity["kind"]).Trim();
        var source = JsonValues.Text(identity["source"]).Trim();
        if (kind == "builtin")
        {
            var builtin = JsonValues.Text(identity["builtin_name"]).Trim();
            if (builtin.Length > 0) return "__BIP__:" + source + ":" + builtin;
        }
        if (kind == "guid")
        {
            var guid = JsonValues.Text(identity["guid"]).Trim();
            if (guid.Length > 0) return "__GUID__:" + source + ":" + guid;
        }
        if (identity["param_id"] is not null)
            return "__PARAMID__:" + source + ":" + JsonValues.Text(identity["param_id"]);
        var name = JsonValues.Text(identity["display_name"]).Trim();
        return name.Length == 0 ? "" : "__PARAMNAME__:" + source + ":" + ParameterNameNormalizer.Normalize(name);
    }

    private static (string Kind, string Source, string Value) SplitIdentityKey(string key)
    {
        // The first matching prefix wins, and the rest splits at its first colon. For example,
        // "__BIP__:proj:ALL_MODEL_MARK" gives ("__BIP__:", "proj", "ALL_MODEL_MARK"). Without a
        // colon the whole rest is the value, and an unprefixed key returns kind "".
        foreach (var prefix in new[] { "__BIP__:", "__GUID__:", "__PARAMID__:", "__PARAMNAME__:" })
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var rest = key.Substring(prefix.Length);
            var separator = rest.IndexOf(':');
            return separator < 0 ? (prefix, "", rest) : (prefix, rest.Substring(0, separator), rest.Substring(separator + 1));
        }
        return ("", "", key);
    }
}
