/*
 * Keeps the list of legend setups for one Revit project, loaded from and written back to a store
 * file chosen by folder and a key derived from the document. Read loads the file into Current and
 * returns a snapshot of wrapped setups. SaveSetup replaces or appends one setup and keeps the
 * others as loaded, while Save replaces the whole list. Both save methods select the given id,
 * write the file and log the outcome.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using TelleNor.Core.Diagnostics;
using TelleNor.Core.Setups;

namespace TelleNor.Addin.Settings
{
    /// <summary>
    /// Setup collection per Revit project on top of the setup store file;
    /// each setup's own data stays untouched inside the file.
    /// </summary>
    public sealed class SetupStore
    {
        /// <summary>
        /// One file per project: the path combines the folder with the project key read from the
        /// document.
        /// </summary>
        private readonly SetupStoreFile _file;
        private readonly string _defaultName;

        /// <summary>
        /// Last loaded or saved data; null until Read or a save runs.
        /// </summary>
        public SetupStoreData? Current { get; private set; }

        public SetupStore(Document doc, string localizedDefaultName, string? folder = null)
        {
            _defaultName = localizedDefaultName;
            _file = new SetupStoreFile(folder ?? SetupStoreFile.DefaultFolder(),
                new SetupStoreReader().ProjectKey(doc), localizedDefaultName);
        }

        public string FilePath => _file.FilePath;

        public SetupStoreSnapshot Read()
        {
            Current = _file.Load();
            return Snapshot(Current);
        }

        public static SetupStoreSnapshot Snapshot(SetupStoreData data)
        {
            // SourcePath null becomes an empty string in the snapshot.
            var setups = data.Setups.Select(s => new LegendSetup(s)).ToList();
            return new SetupStoreSnapshot(setups, data.SelectedId, data.SourcePath ?? "", data.HadReadError);
        }

        /// <summary>Merge one setup by id (rename, save profiles) without touching the rest.</summary>
        public bool SaveSetup(string id, JsonObject setup, IStepLog? log = null)
        {
            // Loads lazily so a merge before any Read still keeps setups already in the file.
            Current ??= _file.Load();
            // Matches on the "id" value as a string; with duplicate ids only the first is
            // replaced.
            var i = Current.Setups.FindIndex(s => s["id"]?.ToString() == id);
            if (i >= 0)
            {
                // A deep copy lets the caller keep editing its object, and it can be stored even
                // if it already has a JSON parent.
                Current.Setups[i] = (JsonObject)setup.DeepClone();
            }
            else
            {
                Current.Setups.Add((JsonObject)setup.DeepClone());
            }

            // The saved setup becomes the selected one even when it was appended.
            Current.SelectedId = id;
            // Current keeps the change even when writing the file fails.
            var ok = _file.Save(Current);
            log?.Step("setup_store.save", ok ? "ok" : "failed");
            return ok;
        }

        /// <summary>Whole collection save.</summary>
        public bool Save(IEnumerable<JsonObject> setups, string selectedId, IStepLog? log = null)
        {
            // Without a prior load, fresh data is used; the whole list is replaced anyway.
            Current ??= new SetupStoreData();
            Current.Setups.Clear();
            Current.Setups.AddRange(setups.Select(s => (JsonObject)s.DeepClone()));
            Current.SelectedId = selectedId;
            var ok = _file.Save(Current);
            log?.Step("setup_store.save", ok ? "ok" : "failed");
            return ok;
        }
    }
}
