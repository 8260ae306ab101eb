/*
 * Places a marker-only card instance in a view and prepares its parameter plan. Create narrows the
 * reserved column to the item's width, places the instance at the column centre, plans writes
 * through the assembly builder, trims the plan to parameters the marker has, and applies it.
 * Settings produces a copy of the card settings with everything but the marker hidden, and Box
 * reports where the placed marker ended up.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using TelleNor.Core.Cards;
using TelleNor.Core.Geometry;
using TelleNor.Revit.Components;
using TelleNor.Revit.Reading;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace TelleNor.Revit.Cards;

public static class MarkerPlacer
{
    /// <summary>
    /// Result of Create: the new instance, its trimmed plan and write report, and where it was
    /// placed.
    /// </summary>
    public sealed class Placed
    {
        public FamilyInstance Marker { get; set; }
        public CardWritePlan Plan { get; set; }
        public CardWriter.Report Report { get; set; }
        /// <summary>The X the marker was placed at.</summary>
        public double CenterX { get; set; }
        /// <summary>
        /// Set from the narrowed area's centre Y, the same point the instance was placed at.
        /// </summary>
        public double Top { get; set; }
    }

    /// <summary>Overall width the marker occupies, in feet.</summary>
    public static double ItemWidthFeet(FamilySymbol? symbol, FamilyInstance? instance)
    {
        // Tries the rough width with the instance, then the type's nominal width, then the nominal
        // width with the instance. A missing or non-positive result gives 0.
        var rough = new RoughSizeReader();
        var width = rough.RoughWidth(symbol, instance)
            ?? rough.Width(symbol, null)
            ?? rough.Width(symbol, instance);
        return width is > 0 ? width.Value : 0;
    }

    /// <summary>Settings tailored to the marker: only the marker is drawn.</summary>
    public static JsonObject Settings(JsonObject cardSettings)
    {
        // The deep clone leaves the caller's card settings unchanged.
        var recipe = (JsonObject)cardSettings.DeepClone();
        recipe["frame_visible"] = false;
        recipe["title_top_visible"] = false;
        recipe["title_bottom_visible"] = false;
        recipe["table_visible"] = false;
        recipe["marker_visible"] = true;
        recipe["layout"] = "vertical";
        return recipe;
    }

    /// <param name="area">The column reserved for the marker.</param>
    public static Placed Create(
        Document doc,
        View view,
        CardAssemblyBuilder builder,
        FamilySymbol markerSymbol,
        IReadOnlyList<Element> components,
        Box2 area,
        string method,
        CardSpec spec)
    {
        var width = ItemWidthFeet(spec.Symbol, spec.Instance);
        // Keeps the column's bottom and top but centres a width-sized span on its centre X. With a
        // centre X of 10 and a width of 3, the span runs from 8.5 to 11.5; a width of 0 collapses
        // it to a line.
        area = new Box2(area.Center.X - width / 2, area.Bottom, area.Center.X + width / 2, area.Top);
        var marker = doc.Create.NewFamilyInstance(
            new XYZ(area.Center.X, area.Center.Y, 0),
            markerSymbol,
            view);
        // The plan is built for the new instance and area, then filtered in place before Apply.
        // Writes for parameters the marker lacks are therefore dropped rather than reported as
        // missing.
        var plan = builder.Plan(marker, components, area, method, spec);
        OnlyMarkerWrites(marker, plan);
        var report = builder.Writer.Apply(marker, plan);
        return new Placed
        {
            Marker = marker,
            Plan = plan,
            Report = report,
            CenterX = area.Center.X,
            Top = area.Center.Y,
        };
    }

    /// <summary>The marker's visible extents, falling back to its bounding box.</summary>
    public static Box2? Box(FamilyInstance marker, View view)
    {
        var extents = LegendGeometry.VisibleExtents(new Element[] { marker }, view, out _);
        return extents ?? LegendGeometry.Bbox(marker, view);
    }

    /// <summary>Keeps only the writes the marker instance has parameters for,
    /// redirecting the marker style write to the marker's type parameter.</summary>
    private static void OnlyMarkerWrites(FamilyInstance marker, CardWritePlan plan)
    {
        var markerStyle = CardWritePlanner.StyleParameters["marker"];
        // If the marker has the shared style parameter, that parameter is used directly. Otherwise
        // a family type parameter offering marker style families is searched for. A null result
        // means the style write is dropped.
        var markerType = marker.LookupParameter(markerStyle) is not null
            ? markerStyle
            : MarkerTypeParameter(marker);
        var writes = new List<CardParameterWrite>();
        foreach (var write in plan.Writes)
        {
            if (write.Name == markerStyle && markerType is not null && markerType != markerStyle)
            {
                writes.Add(new CardParameterWrite(markerType, write.Kind, write.Value));
            }
            else if (marker.LookupParameter(write.Name) is not null)
            {
                writes.Add(write);
            }
        }
        // The plan is mutated in place, so the caller's plan object carries the filtered writes.
        plan.Writes.Clear();
        plan.Writes.AddRange(writes);
        // Warnings about unavailable or defaulted title and table styles are dropped, while marker
        // style warnings remain.
        plan.Warnings.RemoveAll(w =>
            w.StartsWith("style_not_available|title|", StringComparison.Ordinal)
            || w.StartsWith("style_not_available|table|", StringComparison.Ordinal)
            || w.StartsWith("style_default_used|title|", StringComparison.Ordinal)
            || w.StartsWith("style_default_used|table|", StringComparison.Ordinal));
    }

    private static string? MarkerTypeParameter(FamilyInstance marker)
    {
        // Looks for an editable family type parameter whose allowed values
        // include a marker style family.
        try
        {
            foreach (Parameter parameter in marker.Parameters)
            {
                if (parameter is null
                    || parameter.StorageType != StorageType.ElementId
                    || parameter.IsReadOnly)
                {
                    continue;
                }
                // Allowed values are the element ids the family permits for this type parameter.
                // The first parameter offering any symbol from a marker style family is the one
                // returned.
                var allowed = marker.Symbol.Family.GetFamilyTypeParameterValues(parameter.Id);
                if (allowed.Any(id => marker.Document.GetElement(id) is FamilySymbol symbol
                    && CardBaseFamily.StyleFamilyMatches(
                        "marker",
                        symbol.FamilyName)))
                {
                    return parameter.Definition?.Name;
                }
            }
        }
        catch (ApplicationException)
        {
        }
        // Revit exceptions during the search are ignored and, like finding no match, yield null.
        return null;
    }
}
