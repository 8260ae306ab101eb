/*
 * Turns a stored key of the form kind:scope:id into a display name and its scope. It resolves
 * built-in labels, shared parameters by GUID, and parameter elements by id. A key with fewer than
 * three parts returns itself with an empty scope. An unresolved id, or a Revit API failure,
 * returns the raw id.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using TelleNor.Revit.Compatibility;

namespace TelleNor.Revit.Reading;

public static class ParameterKeyLabel
{
    public static (string Name, string Source) Of(Document doc, string key)
    {
        // The split limit of 3 keeps later colons in the id, so "__PARAMNAME__:type:a:b" gives id
        // "a:b".
        string[] p = (key ?? "").Split(new[] { ':' }, 3);
        if (p.Length < 3) return (key ?? "", "");
        string kind = p[0], scope = p[1], id = p[2];
        try
        {
            if (kind == "__BIP__" && BuiltInParameterNames.TryResolve(id, out var bad))
                return (LabelUtils.GetLabelFor(bad), scope);
            if (kind == "__GUID__" && Guid.TryParse(id, out var guid))
            {
                var shared = SharedParameterElement.Lookup(doc, guid);
                if (shared is not null) return (shared.Name, scope);
            }
            if (kind == "__PARAMID__" && long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            {
                if (doc.GetElement(ElementIdCompat.FromNumber(n)) is ParameterElement element)
                    return (element.GetDefinition()?.Name ?? element.Name, scope);
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        return (id, scope);
    }
}
