/*
 * Lists the parameter names to try for a lookup: the given name first, then its aliases, with
 * UNIFORMAT_CODE and ASSEMBLY_CODE each standing in for the other.
 */
using System;
using System.Collections.Generic;

namespace TelleNor.Core.Parameters;

public static class BuiltInParameterAliases
{
    private static readonly Dictionary<string, string[]> Map = new(StringComparer.Ordinal)
    {
        ["UNIFORMAT_CODE"] = new[] { "ASSEMBLY_CODE" },
        ["ASSEMBLY_CODE"] = new[] { "UNIFORMAT_CODE" }
    };

    public static IEnumerable<string> Candidates(string name)
    {
        yield return name;
        if (Map.TryGetValue(name, out var alternatives)) foreach (var value in alternatives) yield return value;
    }
}
