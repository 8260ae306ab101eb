/*
 * Reads the saved legend setups for a Revit document from a JSON file under the user's application
 * data folder. It returns them as a snapshot with the selected setup id, the file read and whether
 * reading failed. A per-project file named from ProjectKey is preferred, and the shared legacy
 * file is used only while the migration marker file is absent. Each loaded setup passes through
 * the normalizer. A normalized default setup stands in when there is no file, no usable setup
 * entry, or any failure while reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using TelleNor.Core.Parameters;
using TelleNor.Core.Setups;
namespace TelleNor.Addin.Settings;
/// <summary>
/// Loads the selectable setup snapshot.
/// </summary>
public sealed class SetupStoreReader
{
    public SetupStoreSnapshot Read(Document doc, string defaultName)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GA_TelleNor");
        string projectFile = Path.Combine(dir, "legend_setups_" + ProjectKey(doc) + ".json");
        string legacyFile = Path.Combine(dir, "legend_setups.json");
        string migrationMarker = Path.Combine(dir, "legend_setups_global_migrated.txt");
        // Precedence: project file, then legacy file if not yet migrated, else null.
        string path = File.Exists(projectFile) ? projectFile : !File.Exists(migrationMarker) && File.Exists(legacyFile) ? legacyFile : null;
        var normalizer = new LegendSetupNormalizer();
        LegendSetup fallback = normalizer.Normalize(LegendSetupDefaults.Create(defaultName), defaultName);
        if (path == null)
        {
            // No file gives an empty source path and no error flag, unlike a failed read.
            return new SetupStoreSnapshot(new[] { fallback }, "default", string.Empty, false);
        }
        try
        {
            string text = File.ReadAllText(path, Encoding.UTF8);
            JsonObject root;
            try
            {
                root = JsonNode.Parse(text) as JsonObject;
            }
            catch
            {
                // The retry accepts text written with None, True and False literals by rewriting
                // them as JSON literals; if this parse also fails, the outer catch returns the
                // fallback.
                text = Regex.Replace(text, "\\bNone\\b", "null");
                text = Regex.Replace(text, "\\bTrue\\b", "true");
                text = Regex.Replace(text, "\\bFalse\\b", "false");
                root = JsonNode.Parse(text) as JsonObject;
            }
            // Valid JSON that is not an object, such as an array, gives null from the cast.
            if (root == null)
            {
                throw new FormatException("No setup JSON object.");
            }
            var loaded = new List<LegendSetup>();
            if (root["setups"] is JsonArray setups)
            {
                foreach (JsonNode node in setups)
                {
                    // Entries that are not objects are skipped.
                    if (node is JsonObject item)
                    {
                        loaded.Add(normalizer.Normalize(new LegendSetup(item), defaultName));
                    }
                }
            }
            if (loaded.Count == 0)
            {
                loaded.Add(fallback);
            }
            // A missing selected id becomes "default"; an id that matches no loaded setup is
            // replaced by the first setup's id.
            string selected = root["selected_setup_id"]?.ToString() ?? "default";
            if (!loaded.Any(setup => string.Equals(setup.ToJsonObject()["id"]?.ToString(), selected, StringComparison.Ordinal)))
            {
                selected = loaded[0].ToJsonObject()["id"]?.ToString() ?? "default";
            }
            return new SetupStoreSnapshot(loaded, selected, path, false);
        }
        catch (Exception)
        {
            // Any failure discards the setups read so far and returns the fallback with the path
            // and the error flag set.
            return new SetupStoreSnapshot(new[] { fallback }, "default", path, true);
        }
    }
    public string ProjectKey(Document doc)
    {
        var parts = new List<string>();
        string uniqueId = doc.ProjectInformation?.UniqueId;
        if (!string.IsNullOrEmpty(uniqueId))
        {
            parts.Add(uniqueId);
        }
        if (!string.IsNullOrEmpty(doc.PathName))
        {
            // Lowercasing makes paths or titles differing only in case give the same key.
            parts.Add(doc.PathName.ToLowerInvariant());
        }
        if (!string.IsNullOrEmpty(doc.Title))
        {
            parts.Add(doc.Title.ToLowerInvariant());
        }
        if (parts.Count == 0)
        {
            // A document with no unique id, path or title shares one key with every other such
            // document.
            parts.Add("unsaved_project");
        }
        // Example: id "abc", path "C:\P.rvt" and title "P" are joined as "abc|c:\p.rvt|p" before
        // hashing.
        return ManagedMd5.Hex(string.Join("|", parts));
    }
}
/// <summary>
/// Immutable result of one read; SourcePath is empty when no file existed.
/// </summary>
public sealed class SetupStoreSnapshot
{
    public SetupStoreSnapshot(IReadOnlyList<LegendSetup> setups, string selectedId, string sourcePath, bool hadReadError)
    {
        Setups = setups;
        SelectedId = selectedId;
        SourcePath = sourcePath;
        HadReadError = hadReadError;
    }
    public IReadOnlyList<LegendSetup> Setups { get; }
    public string SelectedId { get; }
    public string SourcePath { get; }
    public bool HadReadError { get; }
}
