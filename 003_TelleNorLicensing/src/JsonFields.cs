/*
 * Typed readers for the fields of a parsed licence response. Each one checks the root's kind and
 * the field's JSON kind before reading, so a response can be mapped field by field without its
 * shape being checked first.
 */
using System;
using System.Text.Json;

namespace TelleNor.Licensing
{
    /// <summary>Leitura de campos de um objeto JSON: tipo errado ou ausente → null/false.</summary>
    internal static class JsonFields
    {
        public static string Text(JsonElement root, string name)
            => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;

        /// <summary>
        /// Only a literal JSON true counts; the string "true", the number 1 and null all give
        /// false.
        /// </summary>
        public static bool Flag(JsonElement root, string name)
            => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

        /// <summary>
        /// A fractional or out-of-range number gives null, for example 2.5 or 3000000000.
        /// </summary>
        public static int? Number(JsonElement root, string name)
            => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.TryGetInt32(out var n)
                ? n : (int?)null;

        /// <summary>Data em segundos Unix.</summary>
        public static DateTimeOffset? Date(JsonElement root, string name)
            => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                ? DateTimeOffset.FromUnixTimeSeconds(v.GetInt64()) : (DateTimeOffset?)null;
    }
}
