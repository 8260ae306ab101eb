using System;
using Binding = System.Windows.Data.Binding;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;
using BrandStrings = TelleNor.Addin.Localization.Strings;
namespace TelleNor.Addin.Windows.Common
{
    using Core = TelleNor.Core.Cards;
    /// <summary>
    /// Card style label for dropdowns: looks up a translation by kind and style
    /// slug ("title" uses the title style name) and falls back to the display name.
    /// </summary>
    public sealed class CardStyleDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter parameter supplies the kind; with none, the kind is empty and keys
            // take the form "style__slug".
            var kind = parameter as string ?? "";
            var name = Core.CardStyleDisplay.For(kind, value as string);
            var title = kind == "title" ? Core.CardStyleDisplay.TitleStyleName(value as string) : name;
            // Runs of non-alphanumeric characters collapse to one underscore, with outer
            // underscores trimmed: "Big Title (A)" becomes "big_title_a".
            var slug = Regex.Replace(title.Trim().ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
            var key = "style_" + kind + "_" + slug;
            var translated = BrandStrings.Get(key);
            // An empty translation counts as missing, so the display name is shown rather than a
            // blank entry.
            return translated != key && translated.Length > 0 ? translated : name;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
