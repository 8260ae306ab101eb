/*
 * Loads and saves the setup list for one project as a JSON file in a shared folder. Load reads the
 * per-project file when it exists. Otherwise it reads the shared global file once, and writes a
 * marker so no later load in that folder reads it again. Setups are normalized and a valid
 * selected id is picked. Load writes the result back through Save when it converted text, copied
 * from the global file, or found an older store version. Unreadable files are moved aside and
 * replaced by a single default setup.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TelleNor.Core.Serialization;

namespace TelleNor.Core.Setups
{
    public sealed class SetupStoreFile
    {
        public SetupStoreFile(string folder, string projectKey, string localizedDefaultName)
        {
            Folder = folder;
            _projectKey = projectKey;
            _defaultName = localizedDefaultName;
        }

        public string Folder { get; }
        public string FilePath => Path.Combine(Folder, "legend_setups_" + _projectKey + ".json");
        public string GlobalPath => Path.Combine(Folder, "legend_setups.json");
        public string MarkerPath => Path.Combine(Folder, "legend_setups_global_migrated.txt");

        public static string DefaultFolder()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Falls back to the temp folder when the application-data path is empty, so the store
            // always gets a rooted folder.
            return Path.Combine(string.IsNullOrEmpty(appData) ? Path.GetTempPath() : appData, "GA_TelleNor");
        }

        // Legacy files may be JSON or Python-ish. Returned flag means the text had to be converted.
        public static (JsonNode Document, bool UpgradedCompatibleDocument) ReadCompat(string path)
        {
            // The text is trimmed and a leading byte order mark is removed before the empty check,
            // so a file with only whitespace counts as empty.
            string text = File.ReadAllText(path, Encoding.UTF8).Trim().TrimStart('\uFEFF');
            if (text.Length == 0) throw new InvalidDataException("Setup file is empty.");

            try { return (JsonNode.Parse(text)!, false); }
            catch (JsonException) { }

            // Only whole words are replaced, so {"a": True, "b": None} becomes {"a": true, "b":
            // null}. If the converted text still fails to parse, the JsonException reaches the
            // caller.
            string converted = Regex.Replace(text, @"\bNone\b", "null");
            converted = Regex.Replace(converted, @"\bTrue\b", "true");
            converted = Regex.Replace(converted, @"\bFalse\b", "false");
            return (JsonNode.Parse(converted)!, true);
        }

        /// <summary>
        /// Built through the normalizer so the fallback setup has the same shape as setups loaded
        /// from disk.
        /// </summary>
        private JsonObject DefaultSetup() => new LegendSetupNormalizer()
            .Normalize(LegendSetupDefaults.CreateFirstUse(_defaultName), _defaultName)
            .ToJsonObject();

        public SetupStoreData Load()
        {
            // Folder creation errors are swallowed here, and a missing folder then shows up as a
            // read error or a failed write.
            EnsureFolder();
            JsonNode? root = null;
            bool upgrade = false;
            string? sourcePath = null;
            SetupStoreData data = new SetupStoreData();

            try
            {
                if (File.Exists(FilePath))
                {
                    (root, upgrade) = ReadCompat(FilePath);
                    sourcePath = FilePath;
                }
                else if (File.Exists(GlobalPath) && !File.Exists(MarkerPath))
                {
                    (root, upgrade) = ReadCompat(GlobalPath);
                    sourcePath = GlobalPath;
                    // The marker's path does not depend on the project key, so the first project
                    // to load claims the global file for the whole folder.
                    TryWrite(MarkerPath, _projectKey);
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException or UnauthorizedAccessException)
            {
                if (File.Exists(FilePath))
                {
                    string bad = FilePath + ".bad";
                    // When a .bad copy already exists, the Unix time in seconds is appended, for
                    // example FilePath + ".bad_1500", so earlier broken files are kept.
                    if (File.Exists(bad)) bad = FilePath + ".bad_" + (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    try { File.Move(FilePath, bad); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                root = null; sourcePath = null; data.HadReadError = true;
                SetupStoreData fallback = new SetupStoreData();
                fallback.Setups.Add(DefaultSetup());
                // The default store is written right away, so the next load finds a readable
                // per-project file; root stays null, and the code below also adds the default
                // setup to data.
                Save(fallback);
            }

            JsonObject? obj = root as JsonObject;
            // A missing version counts as 1, and 0 is also mapped to 1 on the next line, so any
            // such file is treated as older than StoreVersion.
            int version = obj is null ? 1 : JsonValues.Integer(obj["version"], 1);
            if (version == 0) version = 1;
            if (sourcePath != null && version < StoreVersion)
            {
                // The old file is copied once per version, for example
                // "legend_setups.json.v1.bak", before the save below overwrites the data in the
                // new format.
                string snapshot = sourcePath + ".v" + version + ".bak";
                if (!File.Exists(snapshot)) try { File.Copy(sourcePath, snapshot); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            LegendSetupNormalizer normalizer = new LegendSetupNormalizer();
            // Entries that are not objects are dropped, and each remaining entry passes through
            // the normalizer before it is stored.
            if (root is JsonObject loadedObject && loadedObject["setups"] is JsonArray oldSetups)
                foreach (JsonNode? oldNode in oldSetups)
                    if (oldNode is JsonObject oldSetup)
                        data.Setups.Add(normalizer.Normalize(new LegendSetup(oldSetup), _defaultName).ToJsonObject());

            if (data.Setups.Count == 0) data.Setups.Add(DefaultSetup());

            // When the root is not an object, for example a bare array, or when the stored id is
            // empty or matches no setup, the first setup is selected.
            string selected = obj is null ? JsonValues.Text(data.Setups[0]["id"]) : JsonValues.Text(obj["selected_setup_id"], JsonValues.Text(data.Setups[0]["id"]));
            if (selected.Length == 0 || !data.Setups.Any(x => JsonValues.Text(x["id"]) == selected)) selected = JsonValues.Text(data.Setups[0]["id"]);
            data.SelectedId = selected;
            data.SourcePath = sourcePath;
            // Reading from GlobalPath means no per-project file exists yet, so the save below
            // creates it.
            bool copiedPerProjectFileUpgrade = sourcePath == GlobalPath;

            if (upgrade || copiedPerProjectFileUpgrade || (sourcePath != null && version < StoreVersion)) Save(data);
            return data;
        }

        public bool Save(SetupStoreData data)
        {
            EnsureFolder();
            JsonArray setups = new JsonArray();
            // Deep clones keep the caller's objects free of a parent, so they can still be added
            // to another array after this save.
            foreach (JsonObject setup in data.Setups) setups.Add(setup.DeepClone());
            JsonObject root = new JsonObject
            {
                ["version"] = StoreVersion,
                ["selected_setup_id"] = data.SelectedId,
                ["setups"] = setups,
            };
            // Returns false when the write fails; the text comes from
            // PythonJsonText.DumpsIndentedAscii.
            return TryWrite(FilePath, PythonJsonText.DumpsIndentedAscii(root));
        }

        private void EnsureFolder()
        {
            try { Directory.CreateDirectory(Folder); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public const int StoreVersion = 2;

        private readonly string _projectKey;
        private readonly string _defaultName;

        private static bool TryWrite(string path, string text)
        {
            try { File.WriteAllText(path, text, new UTF8Encoding(false)); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
