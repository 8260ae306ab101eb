/*
 * Reads JSON nodes leniently as text, int, double or bool, returning the fallback when a node is
 * null or its text does not parse.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace TelleNor.Core.Serialization
{
    public static class JsonValues
    {
        public static string Text(JsonNode? node, string fallback = "")
        {
            if (node == null) return fallback;
            try
            {
                return node.GetValue<string>();
            }
            catch
            {
                // Non-string nodes use their JSON text, so the number 5 reads as "5"; numbers
                // therefore parse whether stored as strings or as numbers.
                return node.ToString();
            }
        }
        public static int Integer(JsonNode? node, int fallback)
            => node != null && int.TryParse(Text(node), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;
        public static double Number(JsonNode? node, double fallback)
            => node != null && double.TryParse(Text(node), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && !double.IsInfinity(v) && !double.IsNaN(v) ? v : fallback;
        public static bool Boolean(JsonNode? node, bool fallback = false)
        {
            if (node == null) return fallback;
            string t = Text(node).Trim().ToLowerInvariant();
            // Unrecognized text such as "maybe" keeps the fallback, while empty text and "none"
            // read as false.
            return t == "true" || t == "1" || t == "yes" ? true : t == "false" || t == "0" || t == "no" || t == "none" || t == "" ? false : fallback;
        }
        public static JsonNode? Clone(JsonNode? node) => node?.DeepClone();
    }
}
