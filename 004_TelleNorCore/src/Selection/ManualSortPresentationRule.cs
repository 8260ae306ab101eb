/*
 * Chooses the sort method and label to show when sorting is Manual, and reduces a schedule list to
 * one entry per signature.
 */
using System;
using System.Linq;

namespace TelleNor.Core.Selection
{
    public sealed class ManualSortPresentationRule
    {
        public string ResolveMethod(string sortMethod, string lastParameter)
        {
            // Takes sortMethod, then lastParameter, skipping blank or "Manual" values. For
            // example, ("Manual", "Mark") gives "Mark" and ("Manual", null) gives "Type Mark".
            if(sortMethod != null && !string.IsNullOrWhiteSpace(sortMethod) && sortMethod != "Manual") return sortMethod;
            if(lastParameter != null && !string.IsNullOrWhiteSpace(lastParameter) && lastParameter != "Manual") return lastParameter;
            return "Type Mark";
        }
        public string ResolveLabel(string sortMethod, string sortLabel, string lastParameter, string lastLabel)
        {
            var method=ResolveMethod(sortMethod,lastParameter);
            // A non-manual method shows its own label, or the method name if the label is blank.
            if(sortMethod!="Manual")return sortLabel!=null&&!string.IsNullOrWhiteSpace(sortLabel)?sortLabel:method;
            return lastLabel!=null&&!string.IsNullOrWhiteSpace(lastLabel)&&lastLabel!="Manual"?lastLabel:method;
        }
    }
    public static class ScheduleListRules
    {
        public static System.Collections.Generic.IReadOnlyList<(string Id,string Name)> Distinct(System.Collections.Generic.IEnumerable<(string UniqueId,string Name,string Signature)> schedules)
        {
            // Schedules with an empty signature are keyed by "#" plus their UniqueId, so they
            // never merge with each other. Each group keeps its shortest name, with ties broken
            // case-insensitively, and null input gives an empty list.
            return (schedules??System.Linq.Enumerable.Empty<(string UniqueId,string Name,string Signature)>())
                .GroupBy(s=>s.Signature.Length>0?s.Signature:"#"+s.UniqueId, StringComparer.Ordinal)
                .Select(g=>g.OrderBy(s=>s.Name.Length).ThenBy(s=>s.Name,StringComparer.CurrentCultureIgnoreCase).First())
                .OrderBy(s=>s.Name,StringComparer.CurrentCultureIgnoreCase)
                .Select(s=>(s.UniqueId,s.Name)).ToList();
        }
    }
}
