/*
 * Maps the user-facing prefix choice to a stored label mode, picks the label text for a mode, and
 * works out the mode after a label is edited.
 */
using System;

namespace TelleNor.Core.Cards
{
    public static class CardRowLabelRules
    {
        public const string ModeOriginal = "original";
        public const string ModeCustom = "custom";
        public const string ModeNone = "none";
        public const string PrefixOriginal = "Show original prefix";
        public const string PrefixCustom = "Show custom prefix";
        public const string PrefixValueOnly = "Show value only";

        /// <summary>
        /// Any text other than the custom or value-only choices, including null, falls back to the
        /// original mode.
        /// </summary>
        public static string ModeFor(string prefixMode)
        {
            if (prefixMode == PrefixCustom) return ModeCustom;
            if (prefixMode == PrefixValueOnly) return ModeNone;
            return ModeOriginal;
        }

        /// <summary>
        /// An unknown mode falls back to the name, and a null prefix or name gives an empty string.
        /// </summary>
        public static string Label(string labelMode, string customPrefix, string name)
        {
            if (labelMode == ModeCustom) return customPrefix ?? "";
            if (labelMode == ModeNone) return "";
            return name ?? "";
        }

        /// <summary>
        /// Example: with prefix Show value only, typed "  " gives none; typed "Width" against name
        /// " Width " gives original, since both sides are trimmed and compared ordinally; typed "W"
        /// gives custom.
        /// </summary>
        public static string ModeAfterEdit(string typed, string name, string prefixMode)
        {
            var text = (typed ?? "").Trim();
            if (text.Length == 0)
                return ModeFor(prefixMode) == ModeNone ? ModeNone : ModeOriginal;
            if (!string.Equals(text, (name ?? "").Trim(), StringComparison.Ordinal))
                return ModeCustom;
            return ModeOriginal;
        }
    }
}
