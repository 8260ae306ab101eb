/*
 * Builds the sample text values shown on preview cards: the demo quantity under many count keys,
 * then fixed level and comment texts under their language variants, each passed with the optional
 * key normalizer to CardValueOverrides.Add.
 */
using System;
using System.Collections.Generic;
using TelleNor.Core.Cards;

namespace TelleNor.Core.Preview;

public static class PreviewDemo
{
    public static Dictionary<string, string> Overrides(Func<string, string>? normalizeKey)
    {
        var overrides = new Dictionary<string, string>(StringComparer.Ordinal);
        // The indexer also stores each count key exactly as written before Add runs; level and
        // comment keys get no such direct entry.
        foreach (var key in new[] { "__COUNT__", "__COUNT__", "Count", "Qty", "Quantity", "Cantidad", "Recuento", "Conteo", "Contagem" })
        { overrides[key] = PreviewConstants.DemoQuantity; CardValueOverrides.Add(overrides, key, PreviewConstants.DemoQuantity, normalizeKey); }
        foreach (var (keys, text) in new (string[] Keys, string Text)[]
        {
            (new[] { "__LEVEL__", "Level", "Nivel" }, "Level 1"),
            (new[] { "Comments", "Comentarios", "Comentários" }, "Exterior")
        })
            foreach (var key in keys)
                CardValueOverrides.Add(overrides, key, text, normalizeKey);
        return overrides;
    }
}
