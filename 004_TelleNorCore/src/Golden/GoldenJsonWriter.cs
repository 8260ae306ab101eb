/*
 * Turns a JsonNode tree into text by recursive descent. WriteNode handles nesting and indentation,
 * and delegates leaf values to ValueText. ValueText picks the boolean, string, integer or float
 * form, routing strings through StringText and fractional numbers through FloatText. The output
 * depends only on the tree, including JsonObject's member order, so the same tree always gives
 * byte-identical text.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelleNor.Core.Golden
{
    /// <summary>
    /// Deterministic writer for golden JSON documents: two-space indentation,
    /// one member or element per line, strings escaped by StringText and
    /// fractional numbers formatted with the golden float text.
    /// </summary>
    public static class GoldenJsonWriter
    {
        /// <summary>
        /// The result always ends with a single newline; a null document gives "null" followed by
        /// that newline.
        /// </summary>
        public static string Write(JsonNode document)
        {
            var output = new StringBuilder();
            WriteNode(document, 0, output);
            output.Append('\n');
            return output.ToString();
        }

        public static string FloatText(double value)
        {
            return Serialization.DoubleText.GoldenFloatText(value);
        }

        /// <summary>
        /// The caller has already written the indentation for the node's first line. Children are
        /// written at level + 1, and the closing bracket uses the parent's pad. For example,
        /// {"a":[1]} becomes lines "{", "  \"a\": [", "    1", "  ]", "}".
        /// </summary>
        private static void WriteNode(JsonNode node, int level, StringBuilder output)
        {
            var pad = new string(' ', level * 2);
            var padInner = new string(' ', (level + 1) * 2);
            switch (node)
            {
                case null:
                    output.Append("null");
                    return;
                case JsonObject obj:
                {
                    // Empty containers are written inline as {} or [], never split across lines.
                    if (obj.Count == 0)
                    {
                        output.Append("{}");
                        return;
                    }

                    output.Append("{\n");
                    var i = 0;
                    // Members are written in the object's insertion order; keys are not sorted
                    // here.
                    foreach (var pair in obj)
                    {
                        output.Append(padInner)
                            .Append(StringText(pair.Key))
                            .Append(": ");
                        WriteNode(pair.Value, level + 1, output);
                        // The pre-increment counts the members written so far, so only the last
                        // member is followed by a bare newline instead of a comma.
                        output.Append(++i < obj.Count ? ",\n" : "\n");
                    }

                    output.Append(pad).Append('}');
                    return;
                }
                case JsonArray arr:
                {
                    if (arr.Count == 0)
                    {
                        output.Append("[]");
                        return;
                    }

                    output.Append("[\n");
                    for (var i = 0; i < arr.Count; i++)
                    {
                        output.Append(padInner);
                        WriteNode(arr[i], level + 1, output);
                        // Every element except the last gets a trailing comma, the same rule as
                        // for object members.
                        output.Append(i < arr.Count - 1 ? ",\n" : "\n");
                    }

                    output.Append(pad).Append(']');
                    return;
                }
                case JsonValue value:
                    output.Append(ValueText(value));
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// The read order matters. Booleans and strings are tried before any numeric read, and
        /// numeric reads are then tried as int, double and long. For example, a parsed 2.5 cannot
        /// be read as long and goes to FloatText, while a parsed 3 can be read as long and is
        /// written as "3".
        /// </summary>
        private static string ValueText(JsonValue value)
        {
            bool boolean;
            if (value.TryGetValue(out boolean))
            {
                return boolean ? "true" : "false";
            }

            string text;
            if (value.TryGetValue(out text))
            {
                return StringText(text ?? "");
            }

            long integer;
            var isInt = value.TryGetValue(out integer);
            double number;
            // Integral tokens stay bare integers; fractional tokens go through
            // the golden float text.
            int small;
            // This branch catches a value that reads as int but not as double, and writes it as a
            // plain integer.
            if (value.TryGetValue(out small) && !value.TryGetValue(out double _))
            {
                return small.ToString(CultureInfo.InvariantCulture);
            }

            if (value.TryGetValue(out number) && !isInt)
            {
                return FloatText(number);
            }

            if (isInt)
            {
                return integer.ToString(CultureInfo.InvariantCulture);
            }

            // A value that none of the reads above accept falls back to the library's own JSON
            // text.
            return value.ToJsonString();
        }

        public static string StringText(string text)
        {
            var output = new StringBuilder(text.Length + 2);
            output.Append('"');
            foreach (var c in text)
            {
                switch (c)
                {
                    case '"':
                        output.Append("\\\"");
                        break;
                    case '\\':
                        output.Append("\\\\");
                        break;
                    case '\n':
                        output.Append("\\n");
                        break;
                    case '\r':
                        output.Append("\\r");
                        break;
                    case '\t':
                        output.Append("\\t");
                        break;
                    case '\b':
                        output.Append("\\b");
                        break;
                    case '\f':
                        output.Append("\\f");
                        break;
                    default:
                        if (c < 0x20)
                        {
                            output.Append("\\u").Append(((int)c).ToString(
                                "x4",
                                System.Globalization.CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            output.Append(c);
                        }

                        break;
                }
            }

            output.Append('"');
            return output.ToString();
        }

    }
}
