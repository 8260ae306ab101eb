/*
 * Joins a parameter's type and instance values into one string. EffectiveScope may force the scope
 * based on the normalized parameter name, CombineForParameter drops the excluded side, and Combine
 * keeps the non-blank trimmed values, separated by " | ".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleNor.Core.Parameters;

public static class LegacyParameterValueJoin
{
    /// <summary>
    /// Entries are matched against ParameterNameNormalizer output with ordinal comparison, so only
    /// lower-case forms can match.
    /// </summary>
    private static readonly HashSet<string> InstanceOnly = new(new[]
    {
        "mark", "marca", "comments", "comentarios", "from room", "fromroom", "habitación origen", "habitacion origen", "origen",
        "to room", "toroom", "habitación destino", "habitacion destino", "destino", "level", "nivel", "reference level", "nivel de referencia", "base level", "nivel base"
    }, StringComparer.Ordinal);
    private static readonly HashSet<string> TypeOnly = new(new[]
    {
        "type mark", "marca de tipo", "type comments", "comentarios de tipo", "type name", "family name", "description",
        "descripción", "descripcion", "assembly code", "código de montaje", "codigo de montaje"
    }, StringComparer.Ordinal);

    public static LegacyFilterScope EffectiveScope(string parameterName, LegacyFilterScope requested)
    {
        var name = ParameterNameNormalizer.Normalize(parameterName);
        // The instance list is checked first, so a name on both lists would resolve to Instance.
        if (InstanceOnly.Contains(name)) return LegacyFilterScope.Instance;
        if (TypeOnly.Contains(name)) return LegacyFilterScope.Type;
        return requested;
    }

    public static string CombineForParameter(string parameterName, string typeValue, string instanceValue,
        LegacyFilterScope requested = LegacyFilterScope.Both)
    {
        var scope = EffectiveScope(parameterName, requested);
        return Combine(new[]
        {
            scope == LegacyFilterScope.Instance ? null : typeValue,
            scope == LegacyFilterScope.Type ? null : instanceValue
        });
    }

    public static string Combine(IEnumerable<string> values)
    {
        if (values is null) throw new ArgumentNullException(nameof(values));
        // Null or blank values are dropped and the rest are trimmed: " A ", null and "B" give "A |
        // B", while all-blank input gives an empty string.
        return string.Join(" | ", values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()));
    }
}
