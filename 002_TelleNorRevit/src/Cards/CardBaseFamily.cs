/*
 * Finds, loads and activates a wrapper family, which is the card base by default or the marker
 * base through Marker, and resolves the style types an instance may use. GetOrLoad calls Find,
 * reloads the packaged rfa when the family is absent or its stored hash differs from the file's
 * hash, stamps the new hash through CardFamilyStamp, and activates the type. Each of these changes
 * runs in its own transaction, so no other transaction may be open when GetOrLoad is called.
 * Resolve maps a requested "Family : Type" label to an element id, using per-kind defaults and a
 * per-kind cache.
 */
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;
using TelleNor.Core.Cards;
using TelleNor.Core.Resources;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace TelleNor.Revit.Cards;

/// <summary>
/// The visible FL - Card Base wrapper and its Title/Marker/Table style types:
/// loading the packaged rfa, activating the type, and the per-instance style
/// vocabulary (family name must carry the style prefix and not the trash
/// marker).
/// </summary>
public sealed class CardBaseFamily
{
    public const string MarkerFamilyName = "FL - Marker Base";

    /// <summary>
    /// A family counts as a style of a kind only if its name starts with that kind's prefix,
    /// compared ordinally and case-sensitively.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> StylePrefixes = new Dictionary<string, string>
    {
        ["title"] = "FL - Title Box - ",
        ["marker"] = "FL - Marker - ",
        ["table"] = "FL - Table - ",
    };

    /// <summary>
    /// Full "Family : Type" labels. They replace invalid requests, and Resolve tries them as a
    /// second choice.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> StyleDefaults = new Dictionary<string, string>
    {
        ["title"] = "FL - Title Box - Full Bar : Default",
        ["marker"] = "FL - Marker - Basic : Hexagon",
        ["table"] = "FL - Table - Lined : Lined",
    };

    private readonly Document _doc;
    private readonly string _familyName;
    private readonly string _typeName;
    public CardBaseFamily(Document doc)
        : this(doc, "FL - Card Base", "Default")
    {
    }

    /// <summary>
    /// Cache of allowed style types keyed by kind, filled from the first card passed for that kind
    /// and never cleared.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, ElementId>> _allowed = new();

    public CardBaseFamily(Document doc, string familyName, string typeName)
    {
        _doc = doc;
        _familyName = familyName;
        _typeName = typeName;
    }

    public static CardBaseFamily Marker(Document doc)
    {
        return new CardBaseFamily(doc, MarkerFamilyName, "Default");
    }

    public FamilySymbol? Find()
    {
        // Detail-component types are searched first. All family types are searched only when the
        // document has no detail-component types at all, not merely when this family is absent
        // from them.
        var symbols = new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_DetailComponents)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .ToList();
        if (symbols.Count == 0)
        {
            symbols = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList();
        }

        // An exact type-name match wins. Otherwise the first type of the family in collector order
        // is returned, and if the family has no types the result is null.
        FamilySymbol? first = null;
        foreach (var symbol in symbols)
        {
            if (symbol.FamilyName != _familyName)
            {
                continue;
            }

            if (symbol.Name == _typeName)
            {
                return symbol;
            }

            first ??= symbol;
        }

        return first;
    }

    /// <summary>Load the packaged rfa when missing, otherwise update it in place
    /// when the file hash differs (the plugin's update path).</summary>
    public (FamilySymbol? Symbol, string Loaded) GetOrLoad(string rfaPath)
    {
        Family? loaded = null;
        var symbol = Find();
        var loadState = "loaded";
        // When the rfa file does not exist, the hash is null and nothing is loaded; only an
        // existing type can then be returned.
        var fileHash = File.Exists(rfaPath) ? ProductResourceLayout.Sha256(rfaPath) : null;
        // A family with no stamp reads as "", which never equals a real hash, so it is always
        // refreshed from the file.
        var updateAvailable = symbol is not null
            && fileHash is not null
            && !string.Equals(CardFamilyStamp.Read(symbol.Family), fileHash, StringComparison.OrdinalIgnoreCase);
        if ((symbol is null || updateAvailable) && fileHash is not null)
        {
            using var transaction = new Transaction(_doc, $"Load {_familyName}");
            transaction.Start();
            try
            {
                // When loaded comes back null, the stamp is written to whatever family Find then
                // locates.
                _doc.LoadFamily(rfaPath, new KeepValues(), out loaded);
                var family = loaded ?? Find()?.Family;
                if (family is not null)
                {
                    CardFamilyStamp.Write(family, fileHash);
                }
                transaction.Commit();
            }
            catch
            {
                if (transaction.HasStarted() && !transaction.HasEnded())
                {
                    transaction.RollBack();
                }
                throw;
            }
            // The state is "loaded" for an untouched existing type, "plugin_rfa" for a first load,
            // "plugin_rfa_updated" for a reload, and "missing" when no type is found.
            loadState = symbol is null ? "plugin_rfa" : "plugin_rfa_updated";
            // The type is looked up again because a reload can replace the types.
            symbol = Find();
        }

        if (symbol is null)
        {
            return (null, "missing");
        }
        // An inactive type is activated and the document regenerated before it is returned, so
        // that it can be placed.
        if (!symbol.IsActive)
        {
            using var transaction = new Transaction(_doc, $"Activate {_familyName}");
            transaction.Start();
            try
            {
                symbol.Activate();
                _doc.Regenerate();
                transaction.Commit();
            }
            catch
            {
                if (transaction.HasStarted() && !transaction.HasEnded())
                {
                    transaction.RollBack();
                }
                throw;
            }
        }
        return (symbol, loadState);
    }

    /// <summary>
    /// Example: kind "table" with family "FL - Table - Lined" matches. An unknown kind, a wrong
    /// prefix, or any casing of "borrar" in the name does not match.
    /// </summary>
    public static bool StyleFamilyMatches(string kind, string family)
    {
        return StylePrefixes.TryGetValue(kind, out var prefix)
            && family.StartsWith(prefix, StringComparison.Ordinal)
            && family.IndexOf("borrar", StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>
    /// Only the family part before the first " : " is checked, and the trimmed whole label is
    /// returned. A label without " : ", such as "Lined", becomes the kind's default.
    /// </summary>
    public static string NormalizeStyleLabel(string? value, string kind)
    {
        var trimmed = (value ?? "").Trim();
        var parts = trimmed.IndexOf(" : ", StringComparison.Ordinal);
        if (parts < 0 || !StyleFamilyMatches(kind, trimmed[..parts]))
        {
            return StyleDefaults[kind];
        }
        return trimmed;
    }

    /// <summary>
    /// Allowed types come from the card family's type-parameter values for the kind's style
    /// parameter, filtered by prefix. A Revit error discards partial results. An empty result falls
    /// back to every matching detail-component type in the document. Keys use the same "Family :
    /// Type" form as normalized labels.
    /// </summary>
    private Dictionary<string, ElementId> Allowed(FamilyInstance card, string kind)
    {
        if (_allowed.TryGetValue(kind, out var cached))
        {
            return cached;
        }

        var result = new Dictionary<string, ElementId>(StringComparer.Ordinal);
        try
        {
            var parameter = card.LookupParameter(CardWritePlanner.StyleParameters[kind]);
            if (parameter is not null)
            {
                foreach (var typeId in card.Symbol.Family.GetFamilyTypeParameterValues(parameter.Id))
                {
                    if (_doc.GetElement(typeId) is not FamilySymbol symbol
                        || !StyleFamilyMatches(kind, symbol.FamilyName))
                    {
                        continue;
                    }
                    result[$"{symbol.FamilyName} : {symbol.Name}"] = typeId;
                }
            }
        }
        catch (ApplicationException)
        {
            result.Clear();
        }

        if (result.Count == 0)
        {
            foreach (var symbol in new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_DetailComponents)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>())
            {
                if (StyleFamilyMatches(kind, symbol.FamilyName))
                {
                    result[$"{symbol.FamilyName} : {symbol.Name}"] = symbol.Id;
                }
            }
        }
        _allowed[kind] = result;
        return result;
    }

    /// <summary>
    /// Lookup order: the normalized request, then the kind's default; if neither is allowed, a null
    /// id is returned with the normalized label. Example: an unlisted "FL - Title Box - Slim : A"
    /// resolves to the default title style when that default is allowed.
    /// </summary>
    public CardStyleResolution Resolve(FamilyInstance card, string kind, string? requested)
    {
        var allowed = Allowed(card, kind);
        var normalized = NormalizeStyleLabel(requested, kind);
        if (allowed.TryGetValue(normalized, out var id))
        {
            return new CardStyleResolution(id.Value, normalized);
        }
        if (allowed.TryGetValue(StyleDefaults[kind], out var fallback))
        {
            return new CardStyleResolution(fallback.Value, StyleDefaults[kind]);
        }
        return new CardStyleResolution(null, normalized);
    }

    /// <summary>
    /// On reload, the existing family is overwritten while the parameter values already in the
    /// project are kept; shared subfamilies are taken from the loaded file.
    /// </summary>
    private sealed class KeepValues : IFamilyLoadOptions
    {
        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            overwriteParameterValues = false;
            return true;
        }

        public bool OnSharedFamilyFound(Family sharedFamily, bool familyInUse,
            out FamilySource source, out bool overwriteParameterValues)
        {
            source = FamilySource.Family;
            overwriteParameterValues = false;
            return true;
        }
    }
}

/// <summary>
/// Stores the source file hash as a string field in extensible storage on the Family. Read returns
/// "" when the schema, the entity or the field is unavailable.
/// </summary>
internal static class CardFamilyStamp
{
    private static readonly Guid SchemaId = new("6f0c3b7e-2d4a-4c55-9b1e-8a7d2f4c1e93");
    private const string FieldName = "SourceSha256";

    /// <summary>
    /// A schema already registered in the session is reused; otherwise one with public read and
    /// write access and a single string field is built.
    /// </summary>
    private static Schema GetSchema()
    {
        var existing = Schema.Lookup(SchemaId);
        if (existing is not null)
        {
            return existing;
        }
        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName("TelleNorCardFamilySource");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(FieldName, typeof(string));
        return builder.Finish();
    }

    public static string Read(Family family)
    {
        try
        {
            var schema = Schema.Lookup(SchemaId);
            if (schema is null)
            {
                return "";
            }
            var entity = family.GetEntity(schema);
            return entity is null || !entity.IsValid()
                ? ""
                : entity.Get<string>(schema.GetField(FieldName)) ?? "";
        }
        catch (ApplicationException)
        {
            return "";
        }
    }

    /// <summary>
    /// Setting the entity changes the document, so Write must run inside a transaction, as it does
    /// within GetOrLoad.
    /// </summary>
    public static void Write(Family family, string hash)
    {
        try
        {
            var schema = GetSchema();
            var entity = new Entity(schema);
            entity.Set(schema.GetField(FieldName), hash);
            family.SetEntity(entity);
        }
        catch (ApplicationException)
        {
            // The stamp is only an optimization; never block loading on it.
        }
    }
}
