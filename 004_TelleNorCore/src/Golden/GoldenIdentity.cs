using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelleNor.Core.Golden
{
    /// <summary>
    /// Canonicalizes serialized unique-id payloads for golden parameters. Each
    /// input UID is resolved through a caller-owned delegate and reported as
    /// {"raw": &lt;input&gt;, "resolved": &lt;resolver result, or "&lt;unresolved&gt;"&gt;}.
    /// An empty input is not looked up. Text that does not parse to the expected
    /// JSON shape is reported as {"rawText": &lt;text&gt;, "parseError": true}.
    /// </summary>
    public static class GoldenIdentity
    {
        /// <summary>
        /// Resolution is skipped for null or empty input, so the resolver never sees an empty id.
        /// </summary>
        public static JsonObject Resolved(string raw, Func<string, JsonNode> resolver)
        {
            var node = string.IsNullOrEmpty(raw) ? null : resolver(raw);
            return new JsonObject
            {
                ["raw"] = raw,
                // An unresolved lookup is reported with the sentinel, never JSON null.
                ["resolved"] = node ?? JsonValue.Create("<unresolved>")
            };
        }

        public static JsonObject ParseError(string text)
        {
            return new JsonObject { ["rawText"] = text, ["parseError"] = true };
        }

        private static JsonNode TryParse(string text)
        {
            try
            {
                return JsonNode.Parse(text ?? "");
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static JsonNode ResolveUidList(string text, Func<string, JsonNode> resolver)
        {
            // Empty or null text is treated as an empty list, yielding an empty array rather than
            // a parse error.
            var items = TryParse(string.IsNullOrEmpty(text) ? "[]" : text) as JsonArray;
            if (items == null)
            {
                return ParseError(text);
            }

            var outList = new JsonArray();
            foreach (var item in items)
            {
                outList.Add(Resolved(Text(item), resolver));
            }

            return outList;
        }

        public static JsonNode ResolveCardData(
            string text, Func<string, JsonNode> componentResolver)
        {
            // Malformed JSON or a non-object payload is reported as a parse error instead of
            // throwing.
            if (!(TryParse(text) is JsonObject card))
            {
                return ParseError(text);
            }

            if (card["row"] is JsonObject row &&
                row["linked_component_uids"] is JsonArray uids)
            {
                var resolvedUids = new JsonArray();
                foreach (var uid in uids)
                {
                    resolvedUids.Add(Resolved(Text(uid), componentResolver));
                }

                // The card is modified in place and returned; other fields pass through unchanged.
                row["linked_component_uids"] = resolvedUids;
            }

            return card;
        }

        /// <summary>
        /// String values yield their raw text; any other node yields its JSON text, and a JSON null
        /// item yields "None".
        /// </summary>
        private static string Text(JsonNode node)
        {
            string raw;
            return node is JsonValue value &&
                value.TryGetValue<string>(out raw)
                    ? raw ?? ""
                    : node?.ToJsonString() ?? "None";
        }
    }
}
