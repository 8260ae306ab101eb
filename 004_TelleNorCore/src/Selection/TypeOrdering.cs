/*
 * Sorts type entries by a list of parameter names, comparing text naturally so that embedded
 * numbers compare by value. Ties are broken by category, family name and type name, and finally by
 * the original position. This makes the result deterministic even though List.Sort is not stable.
 */
using System.Text.RegularExpressions;
namespace TelleNor.Core.Selection;
public sealed class TypeOrdering
{
    public IReadOnlyList<string> CleanMethods(IEnumerable<string> methods)
    {
        var cleaned=new List<string>();
        foreach(var item in methods??Enumerable.Empty<string>())
        {
            var value=(item??"").Trim();
            // Removes blanks, "Manual", "__NONE__" and exact duplicates (case-sensitive). An empty
            // result falls back to "Type Mark".
            if(value.Length==0||value=="Manual"||value=="__NONE__"||cleaned.Contains(value))continue;
            cleaned.Add(value);
        }
        if(cleaned.Count==0)cleaned.Add("Type Mark");
        return cleaned;
    }
    public IReadOnlyList<TypeSortKey> Sort(IEnumerable<TypeSortKey> items,IEnumerable<string> methods)
    {
        var keys=CleanMethods(methods);
        var comparer=new NaturalTextComparer();
        var list=items.Select((item,index)=>new{item,index}).ToList();
        list.Sort((a,b)=>
        {
            foreach(var key in keys)
            {
                var av=a.item.Get(key);var bv=b.item.Get(key);
                // false orders before true, so entries that have a value sort ahead of entries
                // where it is empty.
                var empty=string.IsNullOrEmpty(av).CompareTo(string.IsNullOrEmpty(bv));
                if(empty!=0)return empty;
                var compared=comparer.Compare(av,bv);
                if(compared!=0)return compared;
            }
            var category=comparer.Compare(a.item.Category,b.item.Category);if(category!=0)return category;
            var family=comparer.Compare(a.item.FamilyName,b.item.FamilyName);if(family!=0)return family;
            var type=comparer.Compare(a.item.TypeName,b.item.TypeName);if(type!=0)return type;
            return a.index.CompareTo(b.index);
        });
        return list.Select(x=>x.item).ToArray();
    }
}
internal sealed class NaturalTextComparer:IComparer<string>
{
    private static readonly Regex Digits=new(@"(\d+)",RegexOptions.Compiled);
    public int Compare(string? a,string? b)
    {
        // The capture group makes Split keep the digit runs, so they sit at the odd indices of
        // both arrays. The text is trimmed and lowercased first.
        var x=Digits.Split((a??"").Trim().ToLowerInvariant());
        var y=Digits.Split((b??"").Trim().ToLowerInvariant());
        for(var i=0;i<Math.Min(x.Length,y.Length);i++)
        {
            var xn=i%2==1;var yn=i%2==1;
            int compared;
            if(xn&&yn)
            {
                // With leading zeros stripped, a shorter digit run is the smaller number. Example:
                // "a9" against "a10" compares "9" with "10", and length 1 < 2 puts "a9" first.
                // "007" and "7" compare equal here.
                var xv=x[i].TrimStart('0');var yv=y[i].TrimStart('0');
                compared=xv.Length.CompareTo(yv.Length);if(compared==0)compared=string.CompareOrdinal(xv,yv);
            }
            else compared=string.Compare(x[i],y[i],StringComparison.Ordinal);
            if(compared!=0)return compared;
        }
        // When every shared part is equal, the string with fewer parts sorts first.
        return x.Length.CompareTo(y.Length);
    }
}
public sealed class TypeSortKey
{
    public string Category{get;}
    public string FamilyName{get;}
    public string TypeName{get;}
    public IReadOnlyDictionary<string,string> Values{get;}
    public TypeSortKey(string category,string familyName,string typeName,IReadOnlyDictionary<string,string> values)
    {Category=category;FamilyName=familyName;TypeName=typeName;Values=values;}
    /// <summary>
    /// A missing key gives the empty string, which Sort places after any entry with a value.
    /// </summary>
    public string Get(string key)=>Values.TryGetValue(key,out var value)?value:string.Empty;
}
