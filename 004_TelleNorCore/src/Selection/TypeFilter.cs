/*
 * Turns stored filter-group JSON into rules and tests parameter values against them.
 * NormalizeGroups rewrites loose input into objects of the form {conditions:[...]}. ActiveGroups
 * reads those into lists of FilterRule, mapping operator strings through FromPythonOperator.
 * MatchGroups requires every group to pass, and a group passes when any of its rules matches.
 */
using System.Linq;
using System.Text.Json.Nodes;
using TelleNor.Core.Filters;
using TelleNor.Core.Serialization;
using TelleNor.Core.Setups;
namespace TelleNor.Core.Selection;
public sealed class TypeFilter
{
    public static readonly IReadOnlyList<string> Operators=new[]{"equals","not equals","greater than","greater or equal","less than","less or equal","contains","not contains","begins with","not begins with","ends with","not ends with","not empty","empty"};
    public static bool NeedsNoValue(string op)=>op=="empty"||op=="not empty";
    /// <summary>
    /// Both sides are trimmed and null counts as empty, and text comparisons ignore case. An empty
    /// target makes Contains, BeginsWith and EndsWith true. Ordered comparisons are false for an
    /// empty value. An operator not listed here matches everything.
    /// </summary>
    public bool MatchValue(string value,FilterOperator operation,string target)
    {
        var a=(value??string.Empty).Trim();
        var b=(target??string.Empty).Trim();
        switch(operation)
        {
            case FilterOperator.Contains:return a.IndexOf(b,StringComparison.OrdinalIgnoreCase)>=0;
            case FilterOperator.NotContains:return a.IndexOf(b,StringComparison.OrdinalIgnoreCase)<0;
            case FilterOperator.Equals:return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
            case FilterOperator.NotEquals:return !string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
            case FilterOperator.Empty:return a.Length==0;
            case FilterOperator.NotEmpty:return a.Length!=0;
            case FilterOperator.GreaterThan:return a.Length>0&&FilterValueComparer.Compare(a,b)>0;
            case FilterOperator.GreaterOrEqual:return a.Length>0&&FilterValueComparer.Compare(a,b)>=0;
            case FilterOperator.LessThan:return a.Length>0&&FilterValueComparer.Compare(a,b)<0;
            case FilterOperator.LessOrEqual:return a.Length>0&&FilterValueComparer.Compare(a,b)<=0;
            case FilterOperator.BeginsWith:return a.StartsWith(b,StringComparison.OrdinalIgnoreCase);
            case FilterOperator.NotBeginsWith:return !a.StartsWith(b,StringComparison.OrdinalIgnoreCase);
            case FilterOperator.EndsWith:return a.EndsWith(b,StringComparison.OrdinalIgnoreCase);
            case FilterOperator.NotEndsWith:return !a.EndsWith(b,StringComparison.OrdinalIgnoreCase);
            default:return true;
        }
    }
    public bool MatchGroups(IReadOnlyDictionary<string,string> values,IReadOnlyList<IReadOnlyList<FilterRule>> groups)
    {
        foreach(var g in groups)
        {
            // A parameter missing from values gives null, which MatchValue treats as empty.
            var ok=false;foreach(var r in g){values.TryGetValue(r.ParameterKey,out var v);if(MatchValue(v,r.Operator,r.Value)){ok=true;break;}}
            // A group with no rules passes. Example: two groups, the first with rules A or B and
            // the second with rule C; the type matches only if (A or B) and C hold.
            if(!ok&&g.Count>0)return false;
        }
        return true;
    }
    public JsonArray NormalizeGroups(JsonNode node)
    {
        if(node is not JsonArray groups)
            return(JsonArray)LegendSetupDefaults.Create(null).ToJsonObject()["filter_groups"].DeepClone();
        var normalized=new JsonArray();
        foreach(var group in groups)
        {
            // A group may be a bare array of conditions or an object with a "conditions" array.
            // Anything else is skipped.
            var conditions=group is JsonArray direct ? direct:(group as JsonObject)?["conditions"] as JsonArray;
            if(conditions is null)continue;
            var normalizedConditions=new JsonArray();
            foreach(var rawCondition in conditions)
            {
                if(rawCondition is JsonObject cond)
                {
                    var identity=cond["param_identity"] as JsonObject;
                    var key=JsonValues.Text(cond["param_key"]);
                    // Without a param_key, the key is built from the identity as prefix + source +
                    // ":" + value. Example: kind "guid", source "s" and guid "g" give
                    // "__GUID__:s:g". Any kind other than builtin or guid uses param_id. No key is
                    // built when the value is empty.
                    if(string.IsNullOrEmpty(key)&&identity is not null)
                    {
                        var kind=JsonValues.Text(identity["kind"]);
                        var value=kind=="builtin"?JsonValues.Text(identity["builtin_name"])
                            :kind=="guid"?JsonValues.Text(identity["guid"])
                            :JsonValues.Text(identity["param_id"]);
                        var prefix=kind=="builtin"?"__BIP__:":kind=="guid"?"__GUID__:":"__PARAMID__:";
                        if(value.Length>0)key=prefix+JsonValues.Text(identity["source"])+":"+value;
                    }
                    var op=JsonValues.Text(cond["operator"],"contains");
                    // Operators that are not in the known list fall back to "contains".
                    if(!Operators.Contains(op))op="contains";
                    normalizedConditions.Add(new JsonObject{["param_key"]=key,["param_identity"]=JsonValues.Clone(identity),["param_label"]=JsonValues.Text(cond["param_label"]),["operator"]=op,["value"]=JsonValues.Text(cond["value"])});
                }
                else
                {
                    // A condition that is not an object, such as a plain string, becomes a key
                    // that is also the label, with operator "contains" and an empty value.
                    var key=JsonValues.Text(rawCondition).Trim();
                    normalizedConditions.Add(new JsonObject{["param_key"]=key,["param_identity"]=null,["param_label"]=key,["operator"]="contains",["value"]=""});
                }
            }
            // Groups left with no conditions are dropped.
            if(normalizedConditions.Count>0)normalized.Add(new JsonObject{["conditions"]=normalizedConditions});
        }
        return normalized;
    }
    public IReadOnlyList<IReadOnlyList<FilterRule>> ActiveGroups(JsonArray groups,bool enabled)
    {
        var result=new List<IReadOnlyList<FilterRule>>();
        // Disabled filtering gives no groups, and MatchGroups then accepts every type.
        if(!enabled)return result;
        foreach(var group in groups)
        {
            if(group is not JsonObject obj||obj["conditions"] is not JsonArray conditions)continue;
            var rules=new List<FilterRule>();
            foreach(var cond in conditions)
            {
                if(cond is not JsonObject c)continue;
                var key=JsonValues.Text(c["param_key"]);
                var label=JsonValues.Text(c["param_label"]);
                var op=JsonValues.Text(c["operator"],"contains");
                var value=JsonValues.Text(c["value"]);
                // Conditions with neither key nor label are skipped. When the key is empty, the
                // label is used as the key.
                if(key.Length==0&&label.Trim().Length==0)continue;
                // A blank value drops the rule unless the operator needs no value. This also drops
                // the plain-string conditions that NormalizeGroups gives an empty value.
                if(value.Trim().Length==0&&!NeedsNoValue(op))continue;
                rules.Add(new FilterRule(key.Length>0?key:label,FromPythonOperator(op),value));
            }
            if(rules.Count>0)result.Add(rules);
        }
        return result;
    }
    /// <summary>
    /// Unknown strings map to Contains.
    /// </summary>
    public FilterOperator FromPythonOperator(string operation)=>
        operation switch{
            "contains"=>FilterOperator.Contains,
            "not contains"=>FilterOperator.NotContains,
            "equals"=>FilterOperator.Equals,
            "not equals"=>FilterOperator.NotEquals,
            "empty"=>FilterOperator.Empty,
            "not empty"=>FilterOperator.NotEmpty,
            "greater than"=>FilterOperator.GreaterThan,
            "greater or equal"=>FilterOperator.GreaterOrEqual,
            "less than"=>FilterOperator.LessThan,
            "less or equal"=>FilterOperator.LessOrEqual,
            "begins with"=>FilterOperator.BeginsWith,
            "not begins with"=>FilterOperator.NotBeginsWith,
            "ends with"=>FilterOperator.EndsWith,
            "not ends with"=>FilterOperator.NotEndsWith,
            _=>FilterOperator.Contains
        };
}
