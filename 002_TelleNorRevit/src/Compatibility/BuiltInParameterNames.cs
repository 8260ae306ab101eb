using Autodesk.Revit.DB;
using TelleNor.Core.Parameters;

namespace TelleNor.Revit.Compatibility;

/// <summary>Resolves BuiltInParameter enum constants by name across Revit versions:
/// only returns true if the constant exists in the host Revit API.</summary>
public static class BuiltInParameterNames
{
    /// <summary>Exact BuiltInParameter enum names only — names the Revit API no longer has
    /// are skipped.</summary>
    public static bool TryResolve(string name, out BuiltInParameter parameter)
    {
        // -1 is the sentinel for "no parameter"; out values stay at it on every false return.
        parameter = unchecked((BuiltInParameter)(-1));
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        foreach (var candidate in BuiltInParameterAliases.Candidates(name))
        {
            // Numeric text is refused because Enum.TryParse would accept any integer and cast it
            // to the enum.
            if (!IsNumber(candidate)
                && Enum.TryParse(candidate, ignoreCase: false, out parameter)
                && (long)parameter != -1)
            {
                return true;
            }
        }

        // A failed TryParse may leave a value behind, so the sentinel is restored.
        parameter = unchecked((BuiltInParameter)(-1));
        return false;
    }

    private static bool IsNumber(string text)
    {
        return text.Length > 0 && (char.IsDigit(text[0]) || text[0] == '-' || text[0] == '+');
    }
}
