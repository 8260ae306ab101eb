/*
 * Display labels that SmartNormalizeParamKey and IsCountKey match exactly to recognize built-in
 * keys. English is one shared, settable instance used when callers pass no labels, so changing it
 * affects every such caller.
 */
namespace TelleNor.Core.Cards;

/// <summary>Localized display labels recognized as built-in parameter keys.</summary>
public sealed class SmartKeyLabels
{
    public static readonly SmartKeyLabels English = new SmartKeyLabels();

    public string Count { get; set; } = "Count";
    public string FromRoom { get; set; } = "From Room";
    public string ToRoom { get; set; } = "To Room";
    public string Family { get; set; } = "Family";
    public string Type { get; set; } = "Type";
    public string Mark { get; set; } = "Mark";
    public string TypeMark { get; set; } = "Type Mark";
    public string Comments { get; set; } = "Comments";
    public string TypeComments { get; set; } = "Type Comments";
    public string Level { get; set; } = "Level";
}
