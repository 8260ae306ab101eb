/*
 * Indexes placed door and window family instances by their type id, keeping for each type the
 * first instance seen as a sample, the full list of instances and their count. One constructor
 * reads an explicit list of instance ids, skipping elements that are not door or window family
 * instances, and records a 1-based rank for each accepted id in input order. The other constructor
 * collects every door and window, either in the active view or in the whole document. Queries for
 * an unknown type or id return null, zero or an empty list instead of failing.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using TelleNor.Revit.Compatibility;
using TelleNor.Revit.Context;

namespace TelleNor.Revit.Reading;

public sealed class PlacedInstanceIndex
{
 private readonly Dictionary<long,FamilyInstance> _samples=new();
 private readonly Dictionary<long,int> _counts=new();
 private readonly Dictionary<long,List<FamilyInstance>> _instances=new();
 private readonly Dictionary<long,int> _rank=new();
 public PlacedInstanceIndex(RevitRunContext context,IReadOnlyList<long> instanceIds)
 {
  int order=0;
  foreach(var id in instanceIds)
  {
   // An id already ranked is skipped, so a duplicate in the input list is counted and ranked only
   // once.
   if(_rank.ContainsKey(id)||context.Document.GetElement(ElementIdCompat.FromNumber(id)) is not FamilyInstance instance) continue;
   var cat=instance.Category==null?0:ElementIdCompat.Number(instance.Category.Id);
   if(cat!=(long)BuiltInCategory.OST_Doors&&cat!=(long)BuiltInCategory.OST_Windows) continue;
   var typeId=ElementIdCompat.Number(instance.GetTypeId());
   // A negative type id has no usable type and is left out of every map.
   if(typeId<0) continue;
   // Ranks start at 1, so Rank can use 0 to mean an id that was not accepted; for input ids [7, 9,
   // 7], 7 gets 1 and 9 gets 2.
   _rank[id]=++order;
   _samples.TryAdd(typeId,instance);
   if(!_instances.TryGetValue(typeId,out var list)){list=[];_instances.Add(typeId,list);}
   list.Add(instance);
   _counts[typeId]=list.Count;
  }
 }
 public int Rank(long instanceId)=>_rank.TryGetValue(instanceId,out var rank)?rank:0;

 public PlacedInstanceIndex(RevitRunContext context,bool activeView)
 {
  foreach(BuiltInCategory category in new[]{BuiltInCategory.OST_Doors,BuiltInCategory.OST_Windows})
  {
   // Falls back to the whole document when there is no view, the view is a template, or Revit
   // cannot iterate elements in it.
   var collector=activeView&&context.View!=null&&!context.View.IsTemplate&&FilteredElementCollector.IsViewValidForElementIteration(context.Document,context.View.Id)
    ?new FilteredElementCollector(context.Document,context.View.Id)
    :new FilteredElementCollector(context.Document);
   foreach(var element in collector.OfClass(typeof(FamilyInstance)).OfCategory(category))
   {
    if(element is not FamilyInstance instance) continue;
    var typeId=ElementIdCompat.Number(instance.GetTypeId());
    if(typeId<0) continue;
    _samples.TryAdd(typeId,instance);
    if(!_instances.TryGetValue(typeId,out var list)){list=[];_instances.Add(typeId,list);}
    list.Add(instance);
    _counts[typeId]=list.Count;
   }
  }
 }
 public FamilyInstance? Sample(long symbolId)=>_samples.TryGetValue(symbolId,out var sample)?sample:null;
 public int Count(long symbolId)=>_counts.TryGetValue(symbolId,out var count)?count:0;
 /// <summary>
 /// A copy is returned, so callers cannot change the stored list or the count kept beside it.
 /// </summary>
 public IReadOnlyList<FamilyInstance> Instances(long symbolId)=>_instances.TryGetValue(symbolId,out var instances)?instances.ToArray():Array.Empty<FamilyInstance>();
 public IEnumerable<long> PlacedTypeIds=>_samples.Keys;
}
