/*
 * Collects the outcome of one legend-creation run: the legend name and action, completion and any
 * fatal code and step, reason/detail lists for failures, warnings and card problems, counters for
 * copies, dimensions, cards and markers, and the reference level Y in feet.
 */
using System.Collections.Generic;

namespace TelleNor.Revit.CreateLegend;

/// <summary>Aggregates success/failure/warning counters of a legend creation run.</summary>
public sealed class CreateLegendResult
{
    public string LegendViewName { get; set; } = "";
    public string LegendAction { get; set; } = "";
    public bool Completed { get; set; }
    public List<(string Reason, string Detail)> Failed { get; } = new();
    public List<(string Reason, string Detail)> Warnings { get; } = new();
    public string? FatalCode { get; set; }
    public string? FatalStep { get; set; }
    public long SeedId { get; set; }
    public string SeedType { get; set; } = "";
    public int SelectedCopiedTypes { get; set; }
    public int CreatedCopies { get; set; }
    public int DimensionsCreated { get; set; }
    public int CardsCreated { get; set; }
    public int MarkersCreated { get; set; }
    public int ShortNptCount { get; set; }
    public List<(string Reason, string Detail)> CardProblems { get; } = new();
    public double? ReferenceLevelYFeet { get; set; }
    /// <summary>
    /// Stays "not_created" unless another baseline code is assigned.
    /// </summary>
    public string BaselineCode { get; set; } = "not_created";
}
