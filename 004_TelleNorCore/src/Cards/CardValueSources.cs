using System;
using System.Collections.Generic;
using TelleNor.Core.Parameters;
using TelleNor.Core.Serialization;
using TelleNor.Core.Titles;
using System.Text.Json.Nodes;

namespace TelleNor.Core.Cards;

#region CardOption

/// <summary>Card option shared by a title and marker parameter combo.</summary>
public sealed class CardOption
{
    public CardOption(string key, string name, JsonObject? identity,
        string? source, string? customPrefix, string? labelMode)
    {
        Key = key;
        Name = name;
        Identity = identity;
        Source = source;
        CustomPrefix = customPrefix;
        LabelMode = labelMode;
    }

    public string Key { get; }
    public string Name { get; }
    public JsonObject? Identity { get; }
    public string? Source { get; }
    public string? CustomPrefix { get; }
    public string? LabelMode { get; }

    /// <summary>Persisted reference dictionary with key, identity, and source.</summary>
    public JsonObject? Reference()
    {
        // Falls back to the display name when the key is empty; null when both are blank.
        var k = (Key.Length > 0 ? Key : Name).Trim();
        if (k.Length == 0) return null;
        var reference = new JsonObject { ["key"] = k };
        // The identity is deep-cloned so the reference does not share nodes with this option.
        if (Identity is not null && Identity.Count > 0)
            reference["identity"] = Identity.DeepClone();
        if (!string.IsNullOrEmpty(Name)) reference["label"] = Name;
        if (!string.IsNullOrEmpty(Source)) reference["source"] = Source;
        return reference;
    }
}

#endregion

#region CardParameterWrite

/// <summary>Typed write specification of a Card parameter.</summary>
public sealed class CardParameterWrite
{
    public CardParameterWrite(string name, string kind, object value)
    {
        Name = name;
        Kind = kind;
        Value = value;
    }

    public string Name { get; }
    public string Kind { get; }
    public object Value { get; }
}

#endregion

#region CardStyleResolution

/// <summary>Style element resolution (FL - Title Box / Marker / Table).</summary>
public sealed class CardStyleResolution
{
    public CardStyleResolution(long? elementId, string? label)
    {
        ElementId = elementId;
        Label = label;
    }

    /// <summary>Element Id of the style element; null if not found.</summary>
    public long? ElementId { get; }
    /// <summary>"family : type" string if matched.</summary>
    public string? Label { get; }
}

#endregion

#region CardWriteInput

/// <summary>Card inputs for building a write plan.</summary>
public sealed class CardWriteInput
{
    public JsonObject Settings { get; set; } = new();
    /// <summary>
    /// Default scale of 50 when the host supplies none.
    /// </summary>
    public double Scale { get; set; } = 50.0;
    /// <summary>Image size and center, in feet.</summary>
    public double ImageWidthFeet { get; set; }
    public double ImageHeightFeet { get; set; }
    /// <summary>
    /// Center as two values, in feet like the width and height.
    /// </summary>
    public double[] ImageCenterFeet { get; set; } = new double[2];
    public string? ImageMethod { get; set; }

    /// <summary>Capabilities of the title style resolved in the host.</summary>
    public TitleStyleCapabilities TitleCapabilities { get; set; } = new("", 3, true, false);

    /// <summary>Resolved styles by setting key (e.g. title_style).</summary>
    public IDictionary<string, CardStyleResolution> Styles { get; set; }
        = new Dictionary<string, CardStyleResolution>();

    /// <summary>Title row labels and values, and the marker value.</summary>
    public string[] TitleLabels { get; set; } = { "", "", "" };
    /// <summary>
    /// Three entries, one per title row, matching the three persisted title rows.
    /// </summary>
    public string[] TitleValues { get; set; } = { "", "", "" };
    public string MarkerValue { get; set; } = "";

    /// <summary>Table rows as (label, value).</summary>
    public IReadOnlyList<(string Label, string Value)> TableRows { get; set; }
        = Array.Empty<(string, string)>();

    public IReadOnlyList<CardOption> TableOptions { get; set; } = Array.Empty<CardOption>();

    /// <summary>UID of the already-linked Linked Component, if any.</summary>
    public string LinkedComponentUid { get; set; } = "";

    /// <summary>Type UID of the source element the Card was linked to.</summary>
    public string SourceTypeUid { get; set; } = "";

    public IReadOnlyList<string> SourceInstanceUids { get; set; } = Array.Empty<string>();

    public IReadOnlyList<string> AssemblyUids { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to per-type rows.
    /// </summary>
    public string RowMode { get; set; } = "type";
    public string? Quantity { get; set; }

    public string SetupId { get; set; } = "";

    /// <summary>
    /// The default mode string must match the value the writer compares against.
    /// </summary>
    public string PrefixMode { get; set; } = "Show original prefix";
    public bool HasTableMinWidth { get; set; }
}

#endregion

#region CardWritePlan

/// <summary>Output of the Card write plan.</summary>
public sealed class CardWritePlan
{
    public int TableRowCount { get; set; }
    public bool TableVisible { get; set; }
    public List<CardParameterWrite> Writes { get; } = new();
    /// <summary>Identity values to write as (name, kind, value).</summary>
    public List<(string Name, string Kind, object Value)> Identity { get; } = new();
    /// <summary>Non-fatal warnings.</summary>
    public List<string> Warnings { get; } = new();
    /// <summary>Card Data written to the Card JSON parameter.</summary>
    public JsonObject CardData { get; set; } = new();
}

#endregion
