using System;
using TelleNor.Core.Setups;
using System.Text.Json.Nodes;

namespace TelleNor.Core.Serialization
{
    /// <summary>Converts a setup root object through the domain model without freezing its schema.</summary>
    public sealed class SetupJsonConverter
    {
        public LegendSetup Read(string json)
        {
            // Rejects null, empty and whitespace text before parsing; any other malformed text
            // raises JsonNode.Parse's own exception.
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("Empty JSON", nameof(json));
            JsonNode? root = JsonNode.Parse(json);
            // A JSON literal null or an array at the root is rejected too.
            if (!(root is JsonObject obj)) throw new FormatException("Legend Setup root must be an object.");
            return new LegendSetup(obj);
        }
        public string Write(LegendSetup setup) => setup.ToJson();
    }
}
