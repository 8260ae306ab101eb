/*
 * Turns a full style name of the form "family : type" into display text. The title kind drops a
 * trailing " : Default", and every other kind keeps only the text after the last separator.
 */
using System;

namespace TelleNor.Core.Cards
{
    public static class CardStyleDisplay
    {
        private const string DefaultSuffix = " : Default";
        private const string TitlePrefix = "FL - Title Box - ";
        private const string Separator = " : ";

        public static string Title(string fullName)
        {
            var value = fullName ?? "";
            // A value that is exactly " : Default" is returned whole rather than emptied.
            if (value.EndsWith(DefaultSuffix, StringComparison.Ordinal)
                && value.Length > DefaultSuffix.Length)
                return value.Substring(0, value.Length - DefaultSuffix.Length);
            return value;
        }

        public static string TypeOnly(string fullName)
        {
            var value = fullName ?? "";
            var separator = value.LastIndexOf(Separator, StringComparison.Ordinal);
            if (separator < 0) return value;
            // Example: "A : B : C" gives "C", while a trailing separator with only blanks after it
            // returns the whole input.
            var typeName = value.Substring(separator + Separator.Length).Trim();
            return typeName.Length > 0 ? typeName : value;
        }

        /// <summary>
        /// Example: "FL - Title Box - Red : Default" loses the suffix, is cut at the first
        /// separator, then loses the title prefix, giving "Red".
        /// </summary>
        public static string TitleStyleName(string fullName)
        {
            var candidate = Title(fullName);
            var separator = candidate.IndexOf(Separator, StringComparison.Ordinal);
            if (separator >= 0) candidate = candidate.Substring(0, separator);
            if (candidate.StartsWith(TitlePrefix, StringComparison.Ordinal))
                return candidate.Substring(TitlePrefix.Length).Trim();
            return candidate.Trim();
        }

        public static string For(string kind, string fullName)
        {
            return kind == "title" ? Title(fullName) : TypeOnly(fullName);
        }
    }
}
