/*
 * Holds a deep copy of the given JSON, so later edits to the caller's object don't reach it.
 */
using System.Text.Json.Nodes;

namespace TelleNor.Core.Cards
{
    public sealed class CardSettings
    {
        public JsonObject Data { get; }

        public CardSettings(JsonObject data)
        {
            Data = (JsonObject)data.DeepClone();
        }
    }
}
