/*
 * Writes a card's planned parameter values onto a family instance and records each write that
 * could not be made. It then verifies identity values and element-id writes by reading them back.
 * Apply must run before Verify, because Verify skips identity parameters that Apply has already
 * listed as missing.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using TelleNor.Core.Cards;
using TelleNor.Revit.Compatibility;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace TelleNor.Revit.Cards;

public sealed class CardWriter
{
    /// <summary>
    /// Collects parameter names by outcome. Failed also receives read-back failures from Verify,
    /// suffixed with " read-back".
    /// </summary>
    public sealed class Report
    {
        public List<string> Missing { get; } = new();
        public List<string> Failed { get; } = new();
        public List<string> IdentityMissing { get; } = new();
        public List<string> IdentityMismatch { get; } = new();
        public List<string> Warnings { get; } = new();
    }

    public Report Apply(FamilyInstance card, CardWritePlan plan)
    {
        var report = new Report();
        report.Warnings.AddRange(plan.Warnings);
        var identityNames = new HashSet<string>();
        // Identity entries are written as ordinary writes. Their names are collected so that a
        // failed write of one can be flagged as missing identity.
        foreach (var (name, _, _) in plan.Identity)
            identityNames.Add(name);
        foreach (var write in plan.Writes)
        {
            bool written = Set(card, write, report);
            // The Contains check keeps a name from being listed twice when the plan writes it more
            // than once.
            if (!written && identityNames.Contains(write.Name)
                && !report.IdentityMissing.Contains(write.Name))
                report.IdentityMissing.Add(write.Name);
        }
        return report;
    }

    private static bool Set(FamilyInstance card, CardParameterWrite write, Report report)
    {
        // Calculated parameters are never written and are reported as failed rather than missing.
        if (CardWritePlanner.CalculatedParameters.Contains(write.Name))
        {
            report.Failed.Add(write.Name);
            return false;
        }
        var parameter = card.LookupParameter(write.Name);
        if (parameter is null)
        {
            report.Missing.Add(write.Name);
            return false;
        }
        if (parameter.IsReadOnly)
        {
            report.Failed.Add(write.Name);
            return false;
        }
        bool ok;
        try
        {
            // Kind selects the storage conversion: bool becomes 1 or 0, int and length are
            // converted numerically, and eid becomes an ElementId. Any other kind is written as
            // text, with null as an empty string.
            ok = write.Kind switch
            {
                "bool" => parameter.Set((bool)write.Value! ? 1 : 0),
                "int" => parameter.Set(Convert.ToInt32(write.Value!)),
                "length" => parameter.Set(Convert.ToDouble(write.Value!)),
                "eid" => parameter.Set(ElementIdCompat.FromNumber(Convert.ToInt64(write.Value!))),
                _ => parameter.Set(write.Value?.ToString() ?? ""),
            };
        }
        catch (ApplicationException)
        {
            // A Revit exception is reported the same way as a Set call that returned false.
            ok = false;
        }
        if (!ok)
            report.Failed.Add(write.Name);
        return ok;
    }

    public void Verify(FamilyInstance card, CardWritePlan plan, Report report)
    {
        foreach (var (name, kind, value) in plan.Identity)
        {
            if (report.IdentityMissing.Contains(name))
                continue;
            var parameter = card.LookupParameter(name);
            // Integer identities compare AsInteger with the converted value; all other kinds
            // compare strings, treating null as empty.
            bool matches = parameter is not null
                && (kind == "int"
                    ? parameter.AsInteger() == Convert.ToInt32(value)
                    : (parameter.AsString() ?? "") == (value?.ToString() ?? ""));
            if (!matches)
                report.IdentityMismatch.Add(name);
        }
        foreach (var write in plan.Writes)
        {
            // Only element-id writes are read back, comparing the stored id's number with the
            // planned one.
            if (write.Kind != "eid")
                continue;
            var parameter = card.LookupParameter(write.Name);
            if (parameter is null || ElementIdCompat.Number(parameter.AsElementId()) != Convert.ToInt64(write.Value!))
                report.Failed.Add(write.Name + " read-back");
        }
    }
}
