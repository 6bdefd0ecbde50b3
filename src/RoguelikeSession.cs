using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>All per-save data. Held by RoguelikeFlow while a run is active.</summary>
    [Serializable]
    public class RoguelikeSession
    {
        public int Version = 3;
        public const int CurrentVersion = 3;

        public int Money = 500;

        /// <summary>The run's seed.</summary>
        public int Seed;

        /// <summary>Total shuffles this run.</summary>
        public int RefreshesUsed;

        public int FreeRefreshes;

        public int CrownLevel;

        /// <summary>Units owned per game GUID string.</summary>
        public Dictionary<string, int> UnitCounts = new Dictionary<string, int>();

        /// <summary>Game GUID string to display name, for the menu.</summary>
        public Dictionary<string, string> UnitNames = new Dictionary<string, string>();

        /// <summary>Faction bonuses picked this run. Items live in <see cref="Items"/>.</summary>
        public List<FactionBonusPick> FactionBonuses = new List<FactionBonusPick>();

        /// <summary>Items carried this run, by <see cref="ItemDef.Id"/>.</summary>
        public List<string> Items = new List<string>();

        public Dictionary<string, List<int>> ClaimedMilestones = new Dictionary<string, List<int>>();

        public List<RoguelikeEvent> Events = new List<RoguelikeEvent>();
        public int CurrentIndex;

        public string PendingLevelId;

        public bool Completed;

        /// <summary>Level ids already played.</summary>
        public List<string> PlayedLevelIds = new List<string>();

        [JsonIgnore]
        public RoguelikeEvent CurrentEvent
        {
            get { return CurrentIndex >= 0 && CurrentIndex < Events.Count ? Events[CurrentIndex] : null; }
        }

        [JsonIgnore]
        public bool IsContinuable
        {
            get { return !Completed && Events.Count > 0 && CurrentIndex < Events.Count; }
        }
    }

    public static class SessionStore
    {
        public static string SaveDirectory
        {
            get { return Path.Combine(Application.persistentDataPath, "RoguelikeMode"); }
        }
        public static string SavePath
        {
            get { return Path.Combine(SaveDirectory, "session.json"); }
        }
        public static string PreviousPath
        {
            get { return Path.Combine(SaveDirectory, "session.prev.json"); }
        }
        public static string ArchiveDirectory
        {
            get { return Path.Combine(SaveDirectory, "archive"); }
        }

        public const int ArchivesKept = 20;

        public static void Save(RoguelikeSession session)
        {
            if (session == null) return;
            try
            {
                SaveIO.WriteAtomic(SavePath, JsonConvert.SerializeObject(session, Formatting.Indented), PreviousPath);
            }
            catch (Exception e) { Log.Error($"Failed to save session: {e.Message}"); }
        }

        /// <summary>
        /// Keep a copy of the current save in the archive folder.
        /// Returns the archive path, or null if there was nothing to archive.
        /// </summary>
        public static string Archive(string reason)
        {
            try
            {
                if (!File.Exists(SavePath)) return null;
                Directory.CreateDirectory(ArchiveDirectory);
                var path = Path.Combine(ArchiveDirectory, "session." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                File.Copy(SavePath, path, true);
                Log.Info($"Session archived ({reason}): {path}");
                SaveIO.Prune(ArchiveDirectory, "session.*.json", ArchivesKept);
                return path;
            }
            catch (Exception e) { Log.Error($"Failed to archive session: {e.Message}"); return null; }
        }

        /// <summary>
        /// Returns the saved run if the save is readable, otherwise null. A save written by a newer
        /// mod version is refused. An unreadable save is quarantined and reported; if
        /// <c>session.prev.json</c> is readable, that previous save is loaded instead.
        /// </summary>
        public static RoguelikeSession Load()
        {
            if (!File.Exists(SavePath)) return null;

            string why;
            var session = TryLoad(SavePath, out why);
            if (session != null) return session;
            if (IsFromNewerVersion(SavePath))
            {
                Log.Warn($"session.json refused ({why}).");
                return null;
            }

            Log.Warn($"session.json unreadable ({why}); quarantining it.");
            Quarantine();

            if (!File.Exists(PreviousPath)) return null;
            string prevWhy;
            session = TryLoad(PreviousPath, out prevWhy);
            if (session == null)
            {
                Log.Warn($"session.prev.json unreadable too ({prevWhy}); no run to continue.");
                return null;
            }
            Log.Warn("Run restored from session.prev.json (the last save before the unreadable one).");
            Save(session); // rewrite as the new current save
            return session;
        }

        /// <summary>Returns null when the file exists but cannot be used, with the reason in <paramref name="why"/>.</summary>
        private static RoguelikeSession TryLoad(string path, out string why)
        {
            why = null;
            try
            {
                var root = JObject.Parse(File.ReadAllText(path));
                var fileVersion = root["Version"] != null ? root["Version"].Value<int>() : 0;
                if (fileVersion > RoguelikeSession.CurrentVersion)
                {
                    why = $"saved by a newer Roguelike Mode (format {fileVersion}, this build reads {RoguelikeSession.CurrentVersion})";
                    return null;
                }
                if (fileVersion < RoguelikeSession.CurrentVersion && !Migrate(root, fileVersion))
                {
                    why = $"format {fileVersion} cannot be upgraded to {RoguelikeSession.CurrentVersion}";
                    return null;
                }

                var session = root.ToObject<RoguelikeSession>();
                if (session == null || session.Events == null || session.Events.Count == 0)
                {
                    why = "no events";
                    return null;
                }
                session.Version = RoguelikeSession.CurrentVersion;
                return session;
            }
            catch (Exception e)
            {
                why = e.Message;
                return null;
            }
        }

        private static bool IsFromNewerVersion(string path)
        {
            try
            {
                var root = JObject.Parse(File.ReadAllText(path));
                return root["Version"] != null && root["Version"].Value<int>() > RoguelikeSession.CurrentVersion;
            }
            catch { return false; }
        }

        /// <summary>Upgrades an older save in place. Returns false when no upgrade step exists.</summary>
        private static bool Migrate(JObject save, int fromVersion)
        {
            var version = fromVersion;
            if (version < RoguelikeSession.CurrentVersion) return false;
            return true;
        }

        public static void Delete()
        {
            try
            {
                if (File.Exists(SavePath)) File.Delete(SavePath);
            }
            catch (Exception e) { Log.Warn($"Failed to delete session: {e.Message}"); }
        }

        /// <summary>
        /// Move an unusable save aside instead of deleting it, so the player
        /// (or anyone helping them) can still recover or inspect it.
        /// </summary>
        private static void Quarantine()
        {
            var path = SaveIO.Quarantine(SavePath, "session");
            if (path != null) Log.Warn($"Unreadable session kept at {path}");
        }
    }
}
