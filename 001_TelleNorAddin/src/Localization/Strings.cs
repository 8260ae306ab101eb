using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Windows.Markup;
using TelleNor.Core.Text;

namespace TelleNor.Addin.Localization;

/// <summary>
/// The add-in's string table: embedded JSON tables "TelleNor.Product.strings.&lt;language&gt;.json",
/// picked by the UI culture on every call (commands switch it to Revit's language), then English, then
/// the key itself.
/// </summary>
public static class Strings
{
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>?> Tables = new();

    public static string Get(string key)
    {
        var culture = CultureInfo.CurrentUICulture;
        foreach (var language in new[] { culture.Name.ToLowerInvariant(), culture.TwoLetterISOLanguageName, "en" })
            if (Table(language) is { } table && table.TryGetValue(key, out var text)) return text;
        return key;
    }

    /// <summary>Never throws: placeholders without an argument stay as they are.</summary>
    public static string Format(string key, params object[] args) => PyFormat.Format(Get(key), args);

    public static string FormatText(string template, params object[] args) => PyFormat.Format(template, args);

    private static IReadOnlyDictionary<string, string>? Table(string language) => Tables.GetOrAdd(language, name =>
    {
        using var stream = typeof(Strings).Assembly.GetManifestResourceStream("TelleNor.Product.strings." + name + ".json");
        return stream is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
    });
}

/// <summary>XAML text from the string table: Content="{loc:Text create}".</summary>
public sealed class TextExtension : MarkupExtension
{
    public TextExtension() { }
    public TextExtension(string key) { Key = key; }
    public string Key { get; set; } = "";
    public override object ProvideValue(IServiceProvider serviceProvider) => Strings.Get(Key);
}
