/*
 * Holds the replaceable dependencies a legend run uses: seed, card and marker family paths, an
 * optional dialog-suppression scope, title styles, and callbacks for view activation, selection,
 * label lookup and step logging, which default to no-ops, null labels and a null log.
 */
using System;
using System.Collections.Generic;
using TelleNor.Core.Diagnostics;
using TelleNor.Core.Titles;
using Autodesk.Revit.DB;

namespace TelleNor.Revit.CreateLegend;

/// <summary>Late-bindable Revit services used while creating a legend.</summary>
public sealed class CreateLegendServices
{
    public string SeedPath { get; set; } = "";
    public string CardFamilyPath { get; set; } = "";
    public string MarkerFamilyPath { get; set; } = "";
    public Func<IDisposable>? QuietDialogs { get; set; }
    public TitleStyleCatalog Titles { get; set; } = new("{}");
    public Action<View> ActivateView { get; set; } = _ => { };
    public Action<System.Collections.Generic.ICollection<ElementId>> Select { get; set; } = _ => { };
    public Func<string, string?> LocalizedLabel { get; set; } = _ => null;
    public IStepLog Log { get; set; } = NullStepLog.Instance;
}
