/*
 * Helpers for the tests: the path of the sample project data file in the test output directory,
 * opening it, wrapping it in a run context, and finding an element by name.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using TelleNor.Revit.Context;

namespace TelleNor.Tests.Revit;

/// <summary>Opens the small sample project kept with the tests, in the Revit stand-in's format.</summary>
public static class SampleProject
{
    public static string Path => System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "sample-project.rvt");

    public static Document Open(Application? application = null) => (application ?? new Application()).OpenDocumentFile(Path);

    /// <summary>
    /// Context opens its own copy through a new Application each time it is called.
    /// </summary>
    public static RevitRunContext Context(View? view = null) => new(Open(), view);

    /// <summary>
    /// Family symbols match as "Family : Type" and other elements by Name. First throws when
    /// nothing matches.
    /// </summary>
    public static T Named<T>(Document document, string name) where T : Element =>
        new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>()
            .First(e => (e is FamilySymbol s ? s.FamilyName + " : " + s.Name : e.Name) == name);
}
