/*
 * One JSON file in the save directory, behind the session, collection and config stores. Save
 * writes through SaveIO.WriteAtomic and keeps the previous file at <stem>.prev.json; MarkDirty and
 * SaveIfDirty let a caller gather several changes into one write. Load refuses a file written in
 * a newer format than this build's and leaves it in place. It asks the migrate hook about every
 * other version, the current one included, and lets the normalize hook name a reason to reject the
 * value. A file that fails either of these is quarantined and the .prev copy is tried in its
 * place; a restored copy is saved back as the current file. Load returns null when nothing usable
 * is found, and the caller falls back to what the fallback phrase says.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RoguelikeMode
{
    /// <summary>
    /// Loads and saves one value as <c>stem.json</c>, with a .prev backup, quarantine of unusable
    /// files and the caller's version and validation hooks.
    /// </summary>
    public class JsonStore<T> where T : class
    {
        private readonly string stem;
        /// <summary>Names the value in the log, e.g. "Run" in "Run restored from ...".</summary>
        private readonly string label;
        private readonly string fallbackPhrase;
        private readonly int version;
        /// <summary>Returns null to accept a loaded value, or the reason it is rejected.</summary>
        private readonly Func<T, string> normalize;
        /// <summary>Upgrades the parsed file in place for its version; false rejects the file.</summary>
        private readonly Func<JObject, int, bool> migrate;
        /// <summary>Written as the first line of the file and skipped again when it is read.</summary>
        private readonly string headerLine;
        private bool dirty;
        /// <summary>Set by TryLoad when the file it read was written in a newer format.</summary>
        private bool fromNewer;

        public JsonStore(string stem, string label, string fallbackPhrase, int version,
            Func<T, string> normalize, Func<JObject, int, bool> migrate = null, string headerLine = null)
        {
            this.stem = stem;
            this.label = label;
            this.fallbackPhrase = fallbackPhrase;
            this.version = version;
            this.normalize = normalize;
            this.migrate = migrate;
            this.headerLine = headerLine;
        }

        public string SavePath => Path.Combine(SaveIO.SaveDirectory, stem + ".json");

        private string PreviousPath => Path.Combine(SaveIO.SaveDirectory, stem + ".prev.json");

        public void MarkDirty()
        {
            dirty = true;
        }

        /// <summary>Writes only after MarkDirty, and never a null value (one not loaded yet).</summary>
        public void SaveIfDirty(T value)
        {
            if (dirty && value != null)
            {
                Save(value);
            }
        }

        /// <summary>Logs a failed write and keeps the store dirty, so a later SaveIfDirty retries.</summary>
        public void Save(T value)
        {
            if (value == null)
            {
                return;
            }
            try
            {
                string text = JsonConvert.SerializeObject(value, Formatting.Indented);
                if (headerLine != null)
                {
                    text = headerLine + "\n" + text;
                }
                SaveIO.WriteAtomic(SavePath, text, PreviousPath);
                dirty = false;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to save " + stem + ".json: " + ex.Message);
            }
        }

        public T Load()
        {
            if (!File.Exists(SavePath))
            {
                Log.Info("No " + stem + ".json yet; " + fallbackPhrase + ".");
                return null;
            }
            T value = TryLoad(SavePath, out string why);
            if (value != null)
            {
                return value;
            }
            if (fromNewer)
            {
                Log.Warn(stem + ".json refused (" + why + "); " + fallbackPhrase + ".");
                return null;
            }

            // Moved aside rather than deleted, so the next save can't overwrite it and it can
            // still be inspected.
            Log.Warn(stem + ".json unreadable (" + why + "); quarantining it.");
            string kept = SaveIO.Quarantine(SavePath, stem);
            if (kept != null)
            {
                Log.Warn("Unreadable " + stem + ".json kept at " + kept);
            }
            if (!File.Exists(PreviousPath))
            {
                Log.Warn("No " + stem + ".prev.json to restore; " + fallbackPhrase + ".");
                return null;
            }
            value = TryLoad(PreviousPath, out why);
            if (value == null)
            {
                Log.Warn(stem + ".prev.json unreadable too (" + why + "); quarantining it and " + fallbackPhrase + ".");
                SaveIO.Quarantine(PreviousPath, stem + ".prev");
                return null;
            }
            Log.Warn(label + " restored from " + stem + ".prev.json (the last save before the unreadable one).");
            Save(value);
            return value;
        }

        /// <summary>The value in one file, or null with the reason in why.</summary>
        private T TryLoad(string path, out string why)
        {
            fromNewer = false;
            try
            {
                string text = File.ReadAllText(path);
                if (headerLine != null && text.StartsWith(headerLine, StringComparison.Ordinal))
                {
                    text = text.Substring(headerLine.Length);
                }
                JObject root = JObject.Parse(text);
                // A file without a Version key counts as format 0.
                int fileVersion = root.Value<int?>("Version") ?? 0;
                if (fileVersion > version)
                {
                    fromNewer = true;
                    why = "saved by a newer Roguelike Mode (format " + fileVersion + ", this build reads " + version + ")";
                    return null;
                }
                if (migrate != null && !migrate(root, fileVersion))
                {
                    why = "format " + fileVersion + " cannot be read as format " + version;
                    return null;
                }
                T value = root.ToObject<T>();
                why = normalize?.Invoke(value);
                return why == null ? value : null;
            }
            catch (Exception ex)
            {
                why = ex.Message;
                return null;
            }
        }
    }
}
