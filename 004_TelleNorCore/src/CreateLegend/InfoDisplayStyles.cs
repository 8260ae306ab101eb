/*
 * Normalizes a stored display style: blank or "None" gives None, exact "Marker" gives Marker, and
 * any other text, including other casing, gives Card.
 */
namespace TelleNor.Core.CreateLegend
{
    public static class InfoDisplayStyles
    {
        public const string None = "None";
        public const string Card = "Card";
        public const string Marker = "Marker";

        public static string Of(string stored)
        {
            var value = (stored ?? "").Trim();
            if (value.Length == 0 || value == None) return None;
            return value == Marker ? Marker : Card;
        }
    }
}
