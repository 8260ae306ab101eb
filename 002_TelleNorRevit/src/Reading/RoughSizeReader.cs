/*
 * Reads nominal and rough width and height for a door or window type, falling back to a placed
 * instance of that type. Only Double parameters with a positive value count as found, in Revit
 * internal length units. Nominal sizes look up named parameters before built-in ones. Rough sizes
 * try built-in parameters first, then exact names, then a scan of all parameters by normalized
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TelleNor.Core.Parameters;
using TelleNor.Revit.Compatibility;

namespace TelleNor.Revit.Reading;

public sealed class RoughSizeReader
{
 private static readonly string[] WidthNames={"Width","Ancho","Ancho Acabado","Panel Width"};
 private static readonly string[] HeightNames={"Height","Altura","Alto","Panel Height"};
 private static readonly string[] RoughWidthNames={"Rough Width","Rough_Width","rough Width","Rough width","Ancho bruto","Anchura bruta","Ancho de obra","Anchura de obra","Ancho de hueco","Anchura de hueco","Ancho vano","Anchura vano","Ancho de vano","Anchura de vano","Abertura ancho","Ancho abertura","Opening Width","Structural Opening Width","Masonry Opening Width","Rough Opening Width","RO Width"};
 private static readonly string[] RoughHeightNames={"Rough Height","Rough_Height","rough Height","Rough height","Alto bruto","Altura bruta","Alto de obra","Altura de obra","Alto de hueco","Altura de hueco","Alto vano","Altura vano","Alto de vano","Altura de vano","Abertura alto","Alto abertura","Opening Height","Structural Opening Height","Masonry Opening Height","Rough Opening Height","RO Height"};
 private static readonly string[] RoughWidthBips={"FAMILY_ROUGH_WIDTH_PARAM","DOOR_ROUGH_WIDTH","DOOR_ROUGH_WIDTH_PARAM","ROUGH_WIDTH","ROUGH_WIDTH_PARAM"};
 private static readonly string[] RoughHeightBips={"FAMILY_ROUGH_HEIGHT_PARAM","DOOR_ROUGH_HEIGHT","DOOR_ROUGH_HEIGHT_PARAM","ROUGH_HEIGHT","ROUGH_HEIGHT_PARAM"};
 /// <summary>
 /// The type is searched first and the instance is searched only when the type yields nothing; for
 /// example, a type whose rough width is 0 and an instance whose rough width is 3.0 give 3.0.
 /// </summary>
 public double? Width(FamilySymbol symbol,FamilyInstance? instance=null) =>Length(symbol,WidthNames,new[]{"DOOR_WIDTH","WINDOW_WIDTH"})??Length(instance,WidthNames,new[]{"DOOR_WIDTH","WINDOW_WIDTH"});
 public double? Height(FamilySymbol symbol,FamilyInstance? instance=null) =>Length(symbol,HeightNames,new[]{"DOOR_HEIGHT","WINDOW_HEIGHT"})??Length(instance,HeightNames,new[]{"DOOR_HEIGHT","WINDOW_HEIGHT"});
 public double? RoughWidth(FamilySymbol symbol,FamilyInstance? instance=null) =>Length(symbol,RoughWidthNames,RoughWidthBips,true)??Length(instance,RoughWidthNames,RoughWidthBips,true);
 public double? RoughHeight(FamilySymbol symbol,FamilyInstance? instance=null) =>Length(symbol,RoughHeightNames,RoughHeightBips,true)??Length(instance,RoughHeightNames,RoughHeightBips,true);
 private static double? Length(Element? element,string[] names,string[] bips,bool builtinFirst=false)
 {
  if(element is null) return null;
  // A zero, negative or non-Double value counts as absent, so the search moves on to the next
  // candidate instead of returning it.
  static double? Positive(Parameter? p)=>p?.StorageType==StorageType.Double&&p.AsDouble()>0?p.AsDouble():null;
  if(builtinFirst)
  {
   // A built-in name that BuiltInParameterNames cannot resolve is skipped rather than treated as
   // an error.
   foreach(var name in bips) if(BuiltInParameterNames.TryResolve(name,out var bip)&&Positive(element.get_Parameter(bip)) is {} found) return found;
  }
  foreach(var name in names)
   if(Positive(element.LookupParameter(name)) is { } found) return found;
  if(!builtinFirst)
   foreach(var name in bips) if(BuiltInParameterNames.TryResolve(name,out var bip)&&Positive(element.get_Parameter(bip)) is {} found) return found;
  if(builtinFirst)
  {
   // Both the listed names and each parameter's name pass through
   // ParameterNameNormalizer.Normalize. A parameter whose name normalizes to the same key as a
   // listed name is accepted even when LookupParameter found no exact match.
   var wanted=new HashSet<string>(names.Select(ParameterNameNormalizer.Normalize));
   foreach(Parameter parameter in element.Parameters)
    if(parameter.StorageType==StorageType.Double&&wanted.Contains(ParameterNameNormalizer.Normalize(parameter.Definition?.Name))&&Positive(parameter) is {} found) return found;
  }
  // Null here lets the public methods move on to the instance, or report that no size was found.
  return null;
 }
}
