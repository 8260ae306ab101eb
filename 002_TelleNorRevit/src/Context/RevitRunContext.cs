using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace TelleNor.Revit.Context;

/// <summary>Bundles the document, active view, and per-run memoisation for a single command invocation.</summary>
public sealed class RevitRunContext
{
    public RevitRunContext(Document document, View? view)
    {
        // A document is required; the view may be null.
        Document = document ?? throw new ArgumentNullException(nameof(document));
        View = view;
        // The cache belongs to this one run, so memoised values never carry over from one
        // invocation to the next.
        Cache = new Dictionary<string, object?>();
    }

    public Document Document { get; }
    public View? View { get; }
    /// <summary>Selected element ids.</summary>
    public IReadOnlyList<long> SelectedIds { get; set; } = Array.Empty<long>();
    /// <summary>Per-run memoisation store.</summary>
    public IDictionary<string, object?> Cache { get; }
}
