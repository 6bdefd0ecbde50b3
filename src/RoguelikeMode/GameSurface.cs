/*
 * Looks up game fields and methods by name through Harmony's AccessTools on first use, caching
 * each result, null included, so a member renamed by a game update costs one warning and disables
 * whatever uses it instead of failing at load. Field and Method share one list of misses. Validate
 * runs the fixed probe table through them, logs one resolved/total summary, and returns only the
 * critical members that are absent, so the caller can decide whether to go on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

using Landfall.TABS;
using Landfall.TABS.GameMode;

using TFBGames;

using UnityEngine;

namespace RoguelikeMode
{
    /// <summary>
    /// Resolves members the mod depends on by NAME at the point of use, never bound at init, so
    /// a renamed game field becomes one loud log line instead of a startup exception.
    /// </summary>
    public static class GameSurface
    {
        /// <summary>A member the mod resolves by name; a missing critical one is reported at boot.</summary>
        private struct Probe
        {
            public readonly Type Type;
            public readonly string Name;
            /// <summary>
            /// Makes Validate use Method rather than Field lookup.
            /// </summary>
            public readonly bool IsMethod;
            /// <summary>
            /// Only critical probes appear in Validate's returned list; others just count as
            /// unresolved.
            /// </summary>
            public readonly bool Critical;

            public Probe(Type type, string name, bool critical, bool isMethod = false)
            {
                Type = type;
                Name = name;
                Critical = critical;
                IsMethod = isMethod;
            }
        }

        /// <summary>Every member probed by Validate so a game update that renames one surfaces as
        /// one log line.</summary>
        private static readonly Probe[] Probes =
        {
            new Probe(typeof(CampaignGameMode), "m_playerWonMatch", true),
            new Probe(typeof(PlacementUI), "m_unitIDs", true),
            // The units-tab grid.
            new Probe(typeof(PlacementUI), "unitLayoutGroup", true),
            // Unit-card pricing.
            new Probe(typeof(UnitButton), "m_unitName", false),
            new Probe(typeof(UnitButton), "m_cost", false),
            new Probe(typeof(UnitButton), "m_customUnitCost", false),
            new Probe(typeof(UnitInfoBar), "unitCost", false),
            new Probe(typeof(BattleRadialButton), "costLabel", false),
            // the live music filenames and player list
            new Probe(typeof(MusicHandler), "m_currentSong", false),
            new Probe(typeof(MusicHandler), "sources", false),
            // the button-prompt glyphs
            new Probe(typeof(GlyphService), "m_pcIcons", false),
            new Probe(typeof(MainMenuButtons), "RebuildNavigation", false, true),
            new Probe(typeof(LevelSelector), "m_templateLevelButton", false),
        };

        /// <summary>
        /// Keyed by the type's full name plus the member name; a null value records a member
        /// already found missing, so it is neither looked up nor warned about again.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
        private static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        /// <summary>
        /// Filled by both Field and Method and never cleared, so it lists every miss of the
        /// session.
        /// </summary>
        private static readonly List<string> missing = new List<string>();

        /// <summary>Members this session could not resolve, for one combined boot line.</summary>
        public static IList<string> Missing
        {
            get
            {
                lock (missing)
                {
                    // Returns a copy, so callers can read it while other threads add entries.
                    return missing.ToArray();
                }
            }
        }

        /// <summary>How many probes the last Validate resolved, out of Total.</summary>
        public static int Found { get; private set; }

        public static int Total => Probes.Length;

        public static FieldInfo Field(Type type, string name)
        {
            string key = type.FullName + "." + name;
            lock (fields)
            {
                if (fields.TryGetValue(key, out FieldInfo cached))
                {
                    return cached;
                }
                // If Simulated reports true, the member counts as missing without a lookup.
                FieldInfo resolved = Simulated(name) ? null : AccessTools.Field(type, name);
                fields[key] = resolved;
                if (resolved == null)
                {
                    // This takes the missing lock while fields is held; Method does the same with
                    // methods, so the lock order is always the cache first, then missing.
                    NoteMissing(key, "field");
                }
                return resolved;
            }
        }

        public static MethodInfo Method(Type type, string name)
        {
            string key = type.FullName + "." + name;
            lock (methods)
            {
                if (methods.TryGetValue(key, out MethodInfo cached))
                {
                    return cached;
                }
                MethodInfo resolved = Simulated(name) ? null : AccessTools.Method(type, name);
                methods[key] = resolved;
                if (resolved == null)
                {
                    NoteMissing(key, "method");
                }
                return resolved;
            }
        }

        /// <summary>Resolves every probe and returns the names of the missing CRITICAL ones.</summary>
        public static List<string> Validate()
        {
            List<string> critical = new List<string>();
            int resolved = 0;
            foreach (Probe p in Probes)
            {
                // A probe looked up by an earlier call comes from the cache, so a second Validate
                // adds no new warnings or entries.
                bool ok = p.IsMethod ? Method(p.Type, p.Name) != null : Field(p.Type, p.Name) != null;
                if (ok)
                {
                    resolved++;
                }
                else if (p.Critical)
                {
                    // Reported with the short type name, while cache keys and Missing use the full
                    // name.
                    critical.Add(p.Type.Name + "." + p.Name);
                }
            }
            Found = resolved;

            // With all thirteen probes found this logs "Game members resolved: 13/13" as info; one
            // non-critical miss gives 12/13 as a warning and an empty returned list.
            string line = "Game members resolved: " + resolved + "/" + Probes.Length;
            if (resolved == Probes.Length)
            {
                Log.Info(line);
            }
            else
            {
                // Missing covers every miss of the session, including members looked up outside
                // the probe table, so it can list more names than the count implies.
                Log.Warn(line + "; missing: " + string.Join(", ", Missing.ToArray()));
            }
            return critical;
        }

        private static void NoteMissing(string key, string kind)
        {
            lock (missing)
            {
                missing.Add(key);
            }
            // Each miss is also warned here on its own, so a probe miss shows both in this line
            // and in Validate's summary.
            Log.Warn("Game " + kind + " not found: " + key + " (the game may have been updated; the feature using it is off).");
        }

        /// <summary>Always false in release builds.</summary>
        private static bool Simulated(string name)
        {
            return false;
        }
    }
}
