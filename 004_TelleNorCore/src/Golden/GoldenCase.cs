/*
 * Parses the golden-cases JSON text into a dictionary of masters keyed by name and a list of cases
 * sorted by case id. Missing or malformed members are tolerated: they become empty strings, 0,
 * false or an empty setup rather than errors. The other helpers pick the model file and hash a
 * case should open for a given year, and build the name of a case's copy file.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace TelleNor.Core.Golden
{
    public sealed class GoldenMaster
    {
        public string Key { get; set; } = "";
        public string File { get; set; } = "";
        public int Revit { get; set; }
        public string Sha256 { get; set; } = "";
    }

    public sealed class GoldenCase
    {
        public string CaseId { get; set; } = "";
        public string Master { get; set; } = "";
        public string Description { get; set; } = "";
        public bool UseExisting { get; set; }
        public string ExistingViewName { get; set; }
        public JsonObject Setup { get; set; } = new JsonObject();
    }

    public static class GoldenCaseCatalog
    {
        public static (IReadOnlyDictionary<string, GoldenMaster> masters,
                       IReadOnlyList<GoldenCase> cases) Parse(string json)
        {
            // A root that is not an object throws FormatException; text that is not valid JSON
            // fails earlier inside JsonNode.Parse.
            var root = JsonNode.Parse(json) as JsonObject
                ?? throw new System.FormatException("golden-cases.json is not an object");
            // Keys compare ordinally, so master names that differ only in letter case are kept as
            // separate entries.
            var masters = new Dictionary<string, GoldenMaster>(System.StringComparer.Ordinal);
            // A missing or non-object "masters" member leaves the dictionary empty instead of
            // failing the parse.
            if (root["masters"] is JsonObject model)
            {
                foreach (var pair in model)
                {
                    if (!(pair.Value is JsonObject item))
                    {
                        continue;
                    }

                    int revit;
                    // Revit falls back to 0 when "revit" is absent or its text is not an integer.
                    // Sha256 is uppercased so later hash comparisons ignore hex letter case.
                    masters[pair.Key] = new GoldenMaster
                    {
                        Key = pair.Key,
                        File = item["file"]?.ToString() ?? "",
                        Revit = int.TryParse(
                            item["revit"]?.ToString(),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out revit) ? revit : 0,
                        Sha256 = (item["sha256"]?.ToString() ?? "").ToUpperInvariant()
                    };
                }
            }

            var cases = new List<GoldenCase>();
            if (root["cases"] is JsonArray caseArray)
            {
                // Array elements that are not objects are dropped silently.
                foreach (var item in caseArray.OfType<JsonObject>())
                {
                    var view = item["legendView"] as JsonObject;
                    // UseExisting is true only for the JSON literal true, so the string "true"
                    // yields false. Setup is deep-cloned because a JSON node can belong to only
                    // one parent, and the clone keeps each case detached from the parsed tree.
                    cases.Add(new GoldenCase
                    {
                        CaseId = item["caseId"]?.ToString() ?? "",
                        Master = item["master"]?.ToString() ?? "",
                        Description = item["description"]?.ToString() ?? "",
                        UseExisting = view?["useExisting"]?.GetValueKind() ==
                            System.Text.Json.JsonValueKind.True,
                        ExistingViewName = view?["existingViewName"]?.ToString(),
                        Setup = item["setup"] is JsonObject setup
                            ? (JsonObject)setup.DeepClone()
                            : new JsonObject()
                    });
                }
            }

            // OrderBy is a stable sort, so cases that share a CaseId keep their order from the
            // file.
            return (masters, cases.OrderBy(c => c.CaseId, System.StringComparer.Ordinal).ToList());
        }

        /// <summary>
        /// When the requested year matches the master's own year, its file and hash are returned.
        /// Otherwise a derived name with a null hash is returned; for example, Key "A" and year
        /// 2025 give "Maestro_A.R2025.rvt".
        /// </summary>
        public static (string file, string sha256) MasterFor(GoldenMaster master, int year)
        {
            return master.Revit == year
                ? (master.File, master.Sha256)
                : ($"Maestro_{master.Key}.R{year.ToString(CultureInfo.InvariantCulture)}.rvt", null);
        }

        public static (string file, string sha256) MasterIn(
            GoldenMaster master,
            int year,
            System.Func<string, bool> exists)
        {
            // The derived file is used only if the exists callback reports it. Otherwise the
            // master's original file and hash are returned. When the years match, adapted already
            // equals the original, so either branch gives the same result.
            var adapted = MasterFor(master, year);
            return exists(adapted.file) ? adapted : (master.File, master.Sha256);
        }

        /// <summary>
        /// For example, ("C01", "csharp", 2024) gives "C01.csharp.R2024.rvt". The year is formatted
        /// invariantly, so the culture cannot change the digits.
        /// </summary>
        public static string CopyFileName(string caseId, string origin, int year)
        {
            return caseId + "." + origin + ".R" +
                year.ToString(CultureInfo.InvariantCulture) + ".rvt";
        }
    }
}
