/*
 * Converts schedule sort and filter settings into the string sort methods and operators used by
 * the legend code, and orders schedule rows by typed column values. ScheduleRowOrder sorts rows
 * column by column, comparing numerically when both sides carry a number and with natural text
 * comparison otherwise. ScheduleSettingsMap builds its lookup tables once in static fields.
 * SortMethod and Operator return null for anything they cannot map, and Sorts always pads its
 * output to exactly MaxLevels entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelleNor.Core.Parameters;

namespace TelleNor.Core.Selection
{
    public readonly struct ScheduleSortValue
    {
        public ScheduleSortValue(string text,double?number=null){Text=text??"";Number=number;}
        public string Text{get;}
        public double? Number{get;}
        /// <summary>
        /// A value counts as empty only when it has no number and its text is blank or whitespace.
        /// </summary>
        public bool IsEmpty{get{return !Number.HasValue&&Text.Trim().Length==0;}}
    }
    public static class ScheduleRowOrder
    {
        public static IReadOnlyList<long> Order(IReadOnlyList<(long ElementId,IReadOnlyList<ScheduleSortValue> Values)> rows,IReadOnlyList<bool> descending)
        {
            if(rows==null)throw new ArgumentNullException(nameof(rows));
            // Only as many columns as there are descending flags are compared, so a null flag list
            // leaves input order. A row with fewer values than flags gets an empty value for each
            // missing column.
            var flags=descending??Array.Empty<bool>();var text=new NaturalTextComparer();
            var ordered=rows.Select((row,index)=>new{Row=row,Index=index}).ToList();
            ordered.Sort((a,b)=>{
                for(var col=0;col<flags.Count;col++){
                    var left=col<a.Row.Values.Count?a.Row.Values[col]:new ScheduleSortValue("",null);
                    var right=col<b.Row.Values.Count?b.Row.Values[col]:new ScheduleSortValue("",null);
                    // The descending flag negates the whole comparison, so empty values come first
                    // in ascending columns and last in descending ones.
                    var c=Compare(left,right,text);if(c!=0)return flags[col]?-c:c;
                }
                // Ties on every column fall back to the input index, which keeps the result stable
                // even though List.Sort itself is not.
                return a.Index.CompareTo(b.Index);
            });
            return ordered.Select(x=>x.Row.ElementId).ToList();
        }
        static int Compare(ScheduleSortValue left,ScheduleSortValue right,NaturalTextComparer text)
        {
            // An empty value ranks below any non-empty one, and two empties are equal.
            if(left.IsEmpty||right.IsEmpty)return (!left.IsEmpty?1:0).CompareTo(!right.IsEmpty?1:0);
            if(left.Number.HasValue&&right.Number.HasValue){
                var c=left.Number.Value.CompareTo(right.Number.Value);
                // Numbers within 1e-9 of each other count as equal, so the next column decides.
                // When only one side has a number, the texts are compared instead.
                if(Math.Abs(left.Number.Value-right.Number.Value)>1e-9&&c!=0)return c;
                return 0;
            }
            return text.Compare(left.Text,right.Text);
        }
    }
    public sealed class ScheduleSortField
    {
        public ScheduleSortField(string builtInName,string fieldType,bool descending,string parameterKey=null,string label=null)
        {BuiltInName=builtInName??"";FieldType=fieldType??"";Descending=descending;ParameterKey=parameterKey??"";Label=label??"";}
        public string ParameterKey{get;}
        public string Label{get;}
        public string BuiltInName{get;}
        public string FieldType{get;}
        public bool Descending{get;}
    }
    public sealed class ScheduleFilterRule
    {
        public ScheduleFilterRule(string parameterKey,string label,string fieldType,string filterType,bool isString,string value)
        {ParameterKey=parameterKey??"";Label=label??"";FieldType=fieldType??"";FilterType=filterType??"";IsString=isString;Value=value??"";}
        public string ParameterKey{get;}
        public string Label{get;}
        public string FieldType{get;}
        public string FilterType{get;}
        public bool IsString{get;}
        public string Value{get;}
    }
    public static class ScheduleSettingsMap
    {
        public sealed class SortResult
        {
            /// <summary>
            /// Defaults give one Type Mark level followed by three "__NONE__" levels, with empty
            /// labels.
            /// </summary>
            public IReadOnlyList<string> Sorts{get;set;}=new[]{"Type Mark","__NONE__","__NONE__","__NONE__"};
            public IReadOnlyList<string> Labels{get;set;}=new[]{"","","",""};
            public bool AllMapped{get;set;}
        }

        public const int MaxLevels=4;
        static Dictionary<string,string> BuildSortByBuiltIn()
        {
            var mapping=new Dictionary<string,string>(StringComparer.Ordinal){
                ["ALL_MODEL_MARK"]="Mark",
                ["ALL_MODEL_TYPE_MARK"]="Type Mark",
                ["SYMBOL_NAME_PARAM"]="Type Name",
                ["ALL_MODEL_TYPE_NAME"]="Type Name",
                ["ALL_MODEL_FAMILY_NAME"]="Family Name",
                ["SYMBOL_FAMILY_NAME_PARAM"]="Family Name",
                ["ALL_MODEL_INSTANCE_COMMENTS"]="Comments",
                ["ALL_MODEL_TYPE_COMMENTS"]="Type Comments",
                ["ALL_MODEL_DESCRIPTION"]="Description",
                ["UNIFORMAT_CODE"]="Assembly Code",
                ["ASSEMBLY_CODE"]="Assembly Code"
            };
            // Level built-ins are added after the literal entries, so they replace any overlapping
            // mapping.
            foreach(var builtIn in ParameterFallbackRules.LevelBuiltins)mapping[builtIn]="Level";
            return mapping;
        }
        static readonly Dictionary<string,string> SortByBuiltIn=BuildSortByBuiltIn();
        static readonly Dictionary<string,string> SortByFieldType=new Dictionary<string,string>(StringComparer.Ordinal){["FromRoom"]="From Room",["ToRoom"]="To Room",["Count"]="Quantity"};
        static readonly Dictionary<string,string> OperatorByFilter=new Dictionary<string,string>(StringComparer.Ordinal){["Equal"]="equals",["NotEqual"]="not equals",["GreaterThan"]="greater than",["GreaterThanOrEqual"]="greater or equal",["LessThan"]="less than",["LessThanOrEqual"]="less or equal",["Contains"]="contains",["NotContains"]="not contains",["BeginsWith"]="begins with",["NotBeginsWith"]="not begins with",["EndsWith"]="ends with",["NotEndsWith"]="not ends with",["HasValue"]="not empty",["HasNoValue"]="empty"};
        public static string SortMethod(ScheduleSortField field)
        {
            if(field==null)return null;string mapped;
            // Special field types map directly. Other fields are mapped only for Instance or
            // ElementType, first by built-in name and then by raw parameter key.
            if(SortByFieldType.TryGetValue(field.FieldType,out mapped))return mapped;
            if(field.FieldType!="Instance"&&field.FieldType!="ElementType")return null;
            string builtIn;if(SortByBuiltIn.TryGetValue(field.BuiltInName,out builtIn))return builtIn;
            return field.ParameterKey.Length>0?field.ParameterKey:null;
        }
        public static SortResult Sorts(IReadOnlyList<ScheduleSortField> fields)
        {
            var source=fields??Array.Empty<ScheduleSortField>();
            var sorts=new List<string>();var labels=new List<string>();var exact=true;
            foreach(var field in source){
                var method=SortMethod(field);
                // A descending or unmappable field clears AllMapped. Descending fields are still
                // used, without direction, while unmappable ones are dropped, and a repeated
                // method keeps its first position and label.
                if(method==null||field.Descending){exact=false;if(method==null)continue;}
                // Only methods starting with "__" keep the field's label; the others get an empty
                // label.
                if(!sorts.Contains(method)){sorts.Add(method);labels.Add(method.StartsWith("__",System.StringComparison.Ordinal)?field.Label:"");}
            }
            // Example: Mark ascending, Mark descending and an unmapped field give Mark plus three
            // "__NONE__" entries, with AllMapped false. More than four distinct methods are cut to
            // four, which also clears it.
            if(sorts.Count>MaxLevels)exact=false;
            var resultSorts=sorts.Take(MaxLevels).ToList();
            var resultLabels=labels.Take(MaxLevels).ToList();
            if(resultSorts.Count==0){resultSorts.Add("Type Mark");resultLabels.Add("");}
            while(resultSorts.Count<MaxLevels){resultSorts.Add("__NONE__");resultLabels.Add("");}
            // Empty input yields the Type Mark fallback with AllMapped false.
            return new SortResult{Sorts=resultSorts,Labels=resultLabels,AllMapped=exact&&source.Count>0};
        }
        public static string Operator(ScheduleFilterRule rule)
        {
            if(rule==null||rule.ParameterKey.Length==0)return null;
            if(rule.FieldType!="Instance"&&rule.FieldType!="ElementType")return null;
            string op;if(!OperatorByFilter.TryGetValue(rule.FilterType,out op))return null;
            // A blank value rejects the rule unless TypeFilter.NeedsNoValue accepts the operator.
            if(!TypeFilter.NeedsNoValue(op)&&rule.Value.Trim().Length==0)return null;
            return op;
        }
    }
}
