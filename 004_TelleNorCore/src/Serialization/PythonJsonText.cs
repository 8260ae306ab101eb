/*
 * Writes JsonNode trees as text in two styles. Dumps gives one line with ", " and ": " separators
 * and optional ordinal key sorting. DumpsIndentedAscii indents by two spaces and escapes every
 * character above '~'. Both quote through GoldenJsonWriter.StringText, and the indented writer
 * passes scalars and empty containers to the compact writer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelleNor.Core.Golden;

namespace TelleNor.Core.Serialization
{
    public static class PythonJsonText
    {
        public static string Dumps(JsonNode? value, bool sortKeys)
        {
            var text = new StringBuilder();
            Write(value, sortKeys, text);
            return text.ToString();
        }
        public static string FloatRepr(double value)
        {
            return DoubleText.Repr(value);
        }
        public static string DumpsIndentedAscii(JsonNode? value)
        {
            var text = new StringBuilder();
            WriteIndented(value, 0, text);
            return text.ToString();
        }

        private static string AsciiString(string text)
        {
            var output = new StringBuilder();
            string quoted = GoldenJsonWriter.StringText(text);
            foreach (char c in quoted)
            {
                if (c > '~') output.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else output.Append(c);
            }
            return output.ToString();
        }
        private static void WriteIndented(JsonNode? node, int level, StringBuilder output)
        {
            // Each level indents two spaces more than its parent.
            string indent = new string(' ', level * 2), child = new string(' ', (level + 1) * 2);
            switch (node)
            {
                // Empty objects and arrays skip these cases and reach the compact writer, which
                // prints {} or [].
                case JsonObject obj when obj.Count > 0:
                    output.Append("{\n");
                    int objectIndex = 0;
                    foreach (var p in obj)
                    {
                        output.Append(child).Append(AsciiString(p.Key)).Append(": ");
                        WriteIndented(p.Value, level + 1, output);
                        // A comma follows every member but the last, and the closing brace sits on
                        // its own line at the parent's indent.
                        output.Append(++objectIndex < obj.Count ? ",\n" : "\n");
                    }
                    output.Append(indent).Append('}');
                    break;
                case JsonArray arr when arr.Count > 0:
                    output.Append("[\n");
                    for (int i = 0; i < arr.Count; i++)
                    {
                        output.Append(child);
                        WriteIndented(arr[i], level + 1, output);
                        output.Append(i < arr.Count - 1 ? ",\n" : "\n");
                    }
                    output.Append(indent).Append(']');
                    break;
                // Strings take the ASCII-escaping path here; numbers, booleans and null go to the
                // compact writer without key sorting.
                case JsonValue value when value.TryGetValue<string>(out string? text):
                    output.Append(AsciiString(text ?? ""));
                    break;
                default:
                    Write(node, false, output);
                    break;
            }
        }

        private static void Write(JsonNode? node, bool sortKeys, StringBuilder output)
        {
            switch (node)
            {
                case null: output.Append("null"); break;
                case JsonObject obj:
                    output.Append('{');
                    List<KeyValuePair<string, JsonNode?>> entries = sortKeys
                        ? obj.OrderBy(p => p.Key, StringComparer.Ordinal).ToList() : obj.ToList();
                    for (int i = 0; i < entries.Count; i++)
                    {
                        if (i > 0) output.Append(", ");
                        output.Append(GoldenJsonWriter.StringText(entries[i].Key)).Append(": ");
                        Write(entries[i].Value, sortKeys, output);
                    }
                    output.Append('}');
                    break;
                case JsonArray arr:
                    output.Append('[');
                    for (int i = 0; i < arr.Count; i++) { if (i > 0) output.Append(", "); Write(arr[i], sortKeys, output); }
                    output.Append(']');
                    break;
                // Case order matters: bool and string are tested before numbers, and int and long
                // print as integers. A number backed by a parsed JsonElement keeps its raw source
                // text, so "1.50" stays "1.50".
                case JsonValue value when value.TryGetValue<bool>(out bool b):
                    output.Append(b ? "true" : "false"); break;
                case JsonValue value when value.TryGetValue<string>(out string? s):
                    output.Append(GoldenJsonWriter.StringText(s ?? "")); break;
                case JsonValue value when value.TryGetValue<int>(out int i):
                    output.Append(i.ToString(CultureInfo.InvariantCulture)); break;
                case JsonValue value when value.TryGetValue<long>(out long l):
                    output.Append(l.ToString(CultureInfo.InvariantCulture)); break;
                case JsonValue value when value.TryGetValue<JsonElement>(out JsonElement element) && element.ValueKind == JsonValueKind.Number:
                    output.Append(element.GetRawText()); break;
                // Other double values print through DoubleText.Repr, 1.0 as "1.0" and 1e16 as
                // "1e+16".
                case JsonValue value when value.TryGetValue<double>(out double d):
                    output.Append(FloatRepr(d)); break;
                default:
                    output.Append(node.ToJsonString()); break;
            }
        }
    }
}
