/*
 * Rolls and applies per-unit modifiers for battle layouts. Enemy spawn groups get at most one
 * modifier from a repeatable roll keyed by run seed, event and placement order. Player (Red)
 * groups instead receive the defs that UnitBonusRules returns for their blueprint. Callers bracket
 * each group with BeginPlacement/EndPlacement and each unit with BeginSpawn/EndSpawn; the first
 * BeginSpawn of a group rolls, and later ones reuse that result for mounts and riders. EndSpawn
 * records ids on an EnemyModifierTag, EndPlacement runs the appliers outside battle, and OnKilled
 * and OnKill later dispatch each tagged id's death and kill callbacks.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// Placement state lives in static fields, so only one placement pass can be open at a time
    /// across all callers.
    /// </summary>
    public static class EnemyModifiers
    {
        public const float DefaultEnemyModifierChance = 0.05f;
        public const int DefaultGoldenEnemyReward = 10;

        /// <summary>
        /// Ids are the keys stored in EnemyModifierTag.Ids and matched by ById; renaming one breaks
        /// lookups for tags that already hold the old string.
        /// </summary>
        public const string GoldenId = "golden";
        public const string GiantId = "giant";
        public const string TinyId = "tiny";
        public const string UnstableId = "unstable";
        public const string HealthyId = "healthy";
        public const string FlamingId = "flaming";
        public const string ToxicId = "toxic";
        public const string BlessedId = "blessed";
        public const string HauntedId = "haunted";
        public const string TipsyId = "tipsy";
        public const string ShockingId = "shocking";
        public const string FreezingId = "freezing";
        public const string AgileId = "agile";
        public const string GamingId = "gaming";
        public const string MetalId = "metal";

        /// <summary>
        /// Distinct salts give the chance draw and the pick draw different values for the same
        /// place.
        /// </summary>
        private const int ChanceSalt = 1;
        private const int PickSalt = 2;

        /// <summary>
        /// Enemy group counter for the current layout; BeginEnemyLayout resets it, so replaying a
        /// layout reproduces the same places and therefore the same rolls.
        /// </summary>
        private static int ordinal;

        /// <summary>
        /// Player group counter; BeginEnemyLayout does not reset it, so player places keep counting
        /// upward across layouts.
        /// </summary>
        private static int playerOrdinal;

        /// <summary>
        /// Nesting depth of BeginPlacement calls; only the 0→1 and 1→0 transitions touch the group
        /// state.
        /// </summary>
        private static int placementDepth;

        // Rolled once per `Spawn` group, reused for the mount and riders.
        private static Team groupTeam;
        private static UnitBlueprint groupBlueprint;
        private static bool groupRolled;
        /// <summary>
        /// Assigned at the group's first BeginSpawn; every unit of the group shares it as roll key
        /// and tag Ordinal.
        /// </summary>
        private static int groupPlace;
        /// <summary>
        /// Null when the group got nothing; otherwise the unfiltered list that BeginSpawn narrows
        /// per unit through Allows.
        /// </summary>
        private static List<EnemyModifierDef> groupDefs;

        public static IList<EnemyModifierDef> All => all;

        /// <summary>
        /// Linear scan over all; returns null for unknown ids, which the dispatch methods skip
        /// through null-conditionals.
        /// </summary>
        public static EnemyModifierDef ById(string id)
        {
            foreach (EnemyModifierDef d in all)
            {
                if (d.Id == id) return d;
            }
            return null;
        }

        // Scales with the crown.
        public static float ChanceOf(RoguelikeSession s)
            => Mathf.Clamp01(RunTuning.Of(s).EnemyModifierChance
                + CrownEffects.EnemyModifierChanceBonus(s.CrownLevel));

        /// <summary>
        /// Resets the enemy keys and any open placement pass before an enemy layout.
        /// </summary>
        public static void BeginEnemyLayout()
        {
            // Only the enemy counter restarts here. Zeroing the depth also discards any placement
            // left open without its EndPlacement.
            ordinal = 0;
            placementDepth = 0;
            groupRolled = false;
            groupTags.Clear();
            GoldenEnemies.BeginLayout();
        }

        /// <summary>Team of the spawn group now placing, if any.</summary>
        public static Team PlacingTeam => groupTeam;

        /// <summary>
        /// Opens a placement pass for one spawn group and resets its rolled state.
        /// Nested opens pair through `EndPlacement` so only the outermost pass counts.
        /// </summary>
        public static void BeginPlacement(Team team, UnitBlueprint blueprint)
        {
            // The post-increment compares the old depth: the outer call takes depth 0→1 and sets
            // the group, while an inner call (1→2) returns at once and its paired End only brings
            // depth back to 1.
            if (placementDepth++ > 0) return;
            groupTeam = team;
            groupBlueprint = blueprint;
            groupRolled = false;
            groupDefs = null;
            groupTags.Clear();
        }

        /// <summary>
        /// Closes a placement pass and, outside battle, applies the modifiers of the
        /// units tagged during it.
        /// </summary>
        public static void EndPlacement()
        {
            // An unmatched End at depth 0 is ignored, and only the call that drops depth to 0 goes
            // on. groupTeam is not cleared, so PlacingTeam still reports the last group
            // afterwards.
            if (placementDepth == 0 || --placementDepth > 0) return;
            groupRolled = false;
            groupDefs = null;
            groupBlueprint = null;
            if (groupTags.Count == 0) return;
            // Copying and clearing before the loop means any tag added while appliers run lands in
            // the emptied list rather than the one being iterated.
            var tags = groupTags.ToArray();
            groupTags.Clear();
            foreach (var tag in tags)
            {
                // Applied skips tags already handled; during battle nothing is applied here.
                if (tag != null && !tag.Applied && !InBattle())
                    OnModifiedUnitSpawned(tag.Unit, groupTeam);
            }
        }

        /// <summary>
        /// Call before spawning a unit. Returns the roll with its place and the chosen
        /// modifiers (null when none).
        /// </summary>
        public static PendingRoll BeginSpawn(UnitBlueprint blueprint)
        {
            var scope = new PendingRoll { Entered = true };
            RoguelikeSession s = RoguelikeState.Current;
            // With no session, no blueprint or a running battle, the scope has Place 0 and null
            // Defs, so the unit spawns unmodified.
            if (s == null || blueprint == null || InBattle()) return scope;

            // The side comes from the open placement's team, with Red treated as the player.
            bool playerSide = groupTeam == Team.Red;
            // Player units count in their own key space.
            if (!groupRolled)
            {
                groupRolled = true;
                if (playerSide)
                {
                    // Player defs come from the group blueprint, or from the spawn blueprint when
                    // no placement set one, not from a roll.
                    groupPlace = playerOrdinal++;
                    groupDefs = UnitBonusRules.DefsFor(s, groupBlueprint ?? blueprint);
                }
                else
                {
                    groupPlace = ordinal++;
                    // Enemy groups roll with the blueprint of the group's first spawned unit.
                    EnemyModifierDef def = RollGroup(s, blueprint, groupPlace);
                    groupDefs = def != null ? new List<EnemyModifierDef> { def } : null;
                }
            }
            scope.Place = groupPlace;
            if (groupDefs == null) return scope;
            bool any = !playerSide && LineupGivesAll();
            // Each unit keeps only the defs whose Allows accepts its own blueprint, so a rider can
            // carry a modifier that its mount refuses even though the group was eligible.
            foreach (EnemyModifierDef def in groupDefs)
            {
                if (any || def.Allows == null || def.Allows(blueprint))
                    (scope.Defs ?? (scope.Defs = new List<EnemyModifierDef>())).Add(def);
            }
            return scope;
        }

        private static EnemyModifierDef RollGroup(RoguelikeSession s,
            UnitBlueprint blueprint, int place)
        {
            // Example: a tuning chance of 0.05 plus a crown bonus of 0.1 gives ChanceOf 0.15, so a
            // draw of 0.12 goes on to the pick while 0.2 returns null; sums above 1 clamp to 1.
            if (Roll01(s.Seed, s.CurrentEventId, place, ChanceSalt) >= ChanceOf(s))
                return null;
            return Pick(blueprint, Roll01(s.Seed, s.CurrentEventId, place, PickSalt));
        }

        private static bool LineupGivesAll() => false;

        /// <summary>
        /// Stamps the rolled modifiers onto their unit.
        /// </summary>
        public static void EndSpawn(PendingRoll roll, Unit unit)
        {
            // When the roll chose no defs, no tag is fetched and the unit is left as spawned.
            if (roll.Defs == null || unit == null) return;
            EnemyModifierTag tag = unit.gameObject.FetchComponent<EnemyModifierTag>();
            tag.Ordinal = roll.Place;
            foreach (EnemyModifierDef def in roll.Defs)
            {
                // Ids already present are skipped, so the same modifier stacked twice on one unit
                // counts once.
                if (!tag.Ids.Contains(def.Id)) tag.Ids.Add(def.Id);
            }
            // The flags are recomputed after the ids change; Defends and OnHit are only correct
            // after this call.
            tag.RefreshFlags();
            // Outside a placement the tag is not queued, so the caller must call
            // OnModifiedUnitSpawned itself.
            if (placementDepth > 0 && !groupTags.Contains(tag)) groupTags.Add(tag);
        }

        internal static bool Eligible(EnemyModifierDef def, UnitBlueprint blueprint,
            bool anyUnit = false)
        {
            // For groups, the def passes when the blueprint, its mount or any rider allows it.
            if (!anyUnit && def.Allows != null && !AnyAllows(def, blueprint)) return false;
            // A def whose Size is not 1 is kept off mounted or ridden groups, so only single units
            // change scale.
            return def.Size == 1f || !IsGroup(blueprint);
        }

        internal static bool IsGroup(UnitBlueprint blueprint)
            => blueprint.Mount != null
                || (blueprint.UnitRiders != null && blueprint.UnitRiders.Length > 0);

        // A mount or rider that allows the modifier makes the whole group eligible.
        private static bool AnyAllows(EnemyModifierDef def, UnitBlueprint blueprint)
        {
            if (def.Allows(blueprint)) return true;
            if (blueprint.Mount != null && def.Allows(blueprint.Mount)) return true;
            if (blueprint.UnitRiders != null)
            {
                foreach (UnitBlueprint rider in blueprint.UnitRiders)
                {
                    // Null entries in the rider array are skipped rather than passed to Allows.
                    if (rider != null && def.Allows(rider)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Makes two passes over all in array order: the first sums the weights of eligible defs,
        /// the second walks the cumulative weights. Example: eligible weights 1, 2 and 1 give a
        /// total of 4; r = 0.6 makes sample 2.4, which drops to 1.4 and then to −0.6, returning the
        /// second def.
        /// </summary>
        private static EnemyModifierDef Pick(UnitBlueprint blueprint, double r)
        {
            float total = 0f;
            foreach (EnemyModifierDef def in all)
            {
                if (def.Weight > 0f && Eligible(def, blueprint)) total += def.Weight;
            }
            // With no eligible weighted def, the group gets no modifier even though the chance
            // draw passed.
            if (total <= 0f) return null;
            // `r` is the full [0,1) sample scaled into the total weight. Reusing the chance
            // roll's fraction after comparing it to the chance leaves only [0, chance * total).
            double sample = r * total;
            EnemyModifierDef last = null;
            foreach (EnemyModifierDef def in all)
            {
                if (def.Weight <= 0f || !Eligible(def, blueprint)) continue;
                last = def;
                sample -= def.Weight;
                if (sample < 0) return def;
            }
            // Fallback for when float rounding leaves sample at or just above zero after the last
            // subtraction.
            return last;
        }

        /// <summary>
        /// Runs each modifier's applier once on a tagged unit.
        /// </summary>
        public static void OnModifiedUnitSpawned(Unit unit, Team team)
        {
            EnemyModifierTag tag = unit != null ? unit.GetComponent<EnemyModifierTag>() : null;
            if (tag == null || tag.Applied) return;
            // Applied is set before the appliers run, so a second call for the same unit, even one
            // made from inside an applier, does nothing.
            tag.Applied = true;
            foreach (string id in tag.Ids)
            {
                EnemyModifierDef def = ById(id);
                def?.Apply?.Invoke(unit, team);
            }
        }

        /// <summary>
        /// Runs the death handler that OnKilledFor returns for each id, given the dying unit's
        /// team. Unlike spawning, there is no once-only guard.
        /// </summary>
        public static void OnKilled(Unit unit)
        {
            EnemyModifierTag tag = unit != null ? unit.GetComponent<EnemyModifierTag>() : null;
            if (tag == null) return;
            foreach (string id in tag.Ids)
            {
                EnemyModifierDef def = ById(id);
                def?.OnKilledFor(unit.Team)?.Invoke(unit);
            }
        }

        // Per-kill, opt-in (`PlayerOnKill`); the callback owns any per-killer limit.
        public static void OnKill(Unit killer, Unit victim)
        {
            // Only Red killers that carry a tag count, so enemy kills never reach PlayerOnKill.
            if (killer == null || killer.Team != Team.Red) return;
            EnemyModifierTag tag = killer.GetComponent<EnemyModifierTag>();
            if (tag == null) return;
            foreach (string id in tag.Ids)
            {
                EnemyModifierDef def = ById(id);
                def?.PlayerOnKill?.Invoke(killer, victim);
            }
        }

        public static bool Has(Unit unit, string id)
        {
            EnemyModifierTag tag = unit != null ? unit.GetComponent<EnemyModifierTag>() : null;
            return tag != null && tag.Ids.Contains(id);
        }

        private static bool InBattle()
        {
            // With no registered GameStateManager, the game is treated as out of battle.
            GameStateManager gs = ServiceLocator.GetService<GameStateManager>();
            return gs != null && gs.GameState == GameState.BattleState;
        }

        // Single source of truth for the placement dice.
        internal static double Roll01(int seed, int battleId, int place, int salt)
        {
            // Folds in the four inputs one at a time and mixes after each, so the same seed,
            // event, place and salt always give the same value, and changing any one of them
            // changes the result.
            ulong z = Mix(Mix(Mix(Mix((uint)seed) ^ (uint)battleId)
                ^ (uint)place) ^ (uint)salt);
            // Keeps the top 53 bits and scales them by 2^-53, giving a double in [0,1): a z of all
            // ones maps just below 1, and any z below 2^11 maps to 0.
            return (z >> 11) * (1.0 / (1UL << 53));
        }

        /// <summary>
        /// Adds a constant, then runs xor-shift-and-multiply rounds that spread every input bit
        /// across the 64-bit result; the multiplies wrap modulo 2^64.
        /// </summary>
        private static ulong Mix(ulong z)
        {
            z += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// Array order is the walk order for Pick, so reordering entries changes which def a given
        /// draw selects. Only Agile and Gaming restrict units through Allows.
        /// </summary>
        private static readonly EnemyModifierDef[] all =
        {
            new EnemyModifierDef
            {
                // Golden pays gold when an enemy dies and on each kill by a player unit; its
                // player death handler is NoEffect. The doubled braces emit a literal {coin} token
                // into the text.
                Id = GoldenId,
                Name = "Golden",
                Description = s => $"+{RunEconomy.GoldGain(s, RunTuning.Of(s).GoldenEnemyReward)} {{coin}} on death",
                Apply = GoldenEnemies.Apply,
                OnKilled = u => BattleRewards.AddGoldKill(),
                PlayerDescription = s => $"+{RunEconomy.GoldGain(s, RunTuning.Of(s).GoldenEnemyReward)} {{coin}} per kill",
                PlayerOnKilled = EnemyModifierDef.NoEffect,
                PlayerOnKill = (killer, victim) => BattleRewards.AddGoldKill(),
            },
            new EnemyModifierDef
            {
                Id = GiantId,
                Name = "Giant",
                SizeOf = () => EnemyModifierEffects.GiantSize,
                Description = s => EnemyModifierEffects.GiantDescription(),
                Apply = EnemyModifierEffects.ApplyGiant,
            },
            new EnemyModifierDef
            {
                Id = TinyId,
                Name = "Tiny",
                SizeOf = () => EnemyModifierEffects.TinySize,
                Description = s => EnemyModifierEffects.TinyDescription(),
                Apply = EnemyModifierEffects.ApplyTiny,
            },
            new EnemyModifierDef
            {
                Id = UnstableId,
                Name = "Unstable",
                Description = s => "Explodes on death",
                Apply = EnemyModifierEffects.ApplyUnstable,
                OnKilled = EnemyModifierEffects.ExplodeUnstable,
            },
            new EnemyModifierDef
            {
                Id = HealthyId,
                Name = "Healthy",
                Description = s => "Heals nearby allies",
                Apply = EnemyModifierEffects.ApplyHealthy,
            },
            new EnemyModifierDef
            {
                Id = FlamingId,
                Name = "Flaming",
                Description = s => "Immune to Fire\nInflicts Fire",
                Apply = (u, t) => EnemyModifierEffects.ApplyStatus(u, DotKind.Fire),
            },
            new EnemyModifierDef
            {
                Id = ToxicId,
                Name = "Toxic",
                Description = s => "Immune to Poison\nInflicts Poison",
                Apply = (u, t) => EnemyModifierEffects.ApplyStatus(u, DotKind.Poison),
            },
            new EnemyModifierDef
            {
                Id = BlessedId,
                Name = "Blessed",
                Description = s => "Gains a rechargeable soul shield",
                Apply = EnemyModifierEffects.ApplyBlessed,
            },
            new EnemyModifierDef
            {
                Id = HauntedId,
                Name = "Haunted",
                Description = s => "Turns into a ghost on death",
                Apply = EnemyModifierEffects.ApplyHaunted,
            },
            new EnemyModifierDef
            {
                Id = TipsyId,
                Name = "Tipsy",
                Description = s => "Drops a potion on death",
                Apply = EnemyModifierEffects.ApplyTipsy,
                OnKilled = EnemyModifierEffects.DropPotion,
            },
            new EnemyModifierDef
            {
                Id = ShockingId,
                Name = "Shocking",
                Description = s => "Attacks may spawn lightning bolts",
                Apply = EnemyModifierEffects.ApplyShocking,
            },
            new EnemyModifierDef
            {
                Id = FreezingId,
                Name = "Freezing",
                Description = s => "Immune to Freeze\nInflicts Freeze",
                Apply = EnemyModifierEffects.ApplyFreezing,
            },
            new EnemyModifierDef
            {
                Id = AgileId,
                Name = "Agile",
                Description = s => "Dodges bullets",
                Apply = EnemyModifierEffects.ApplyAgile,
                Allows = blueprint => !EnemyModifierEffects.HasProjectileDodge(blueprint),
            },
            new EnemyModifierDef
            {
                Id = GamingId,
                Name = "Gaming",
                Description = s => "RGB gaming skin grants aim assist",
                Apply = EnemyModifierEffects.ApplyGaming,
                Allows = EnemyModifierEffects.IsRanged,
            },
            new EnemyModifierDef
            {
                Id = MetalId,
                Name = "Metal",
                Description = s => $"-{Mathf.RoundToInt(98f)}% HP, only takes 1 damage",
                Apply = EnemyModifierEffects.ApplyMetal,
            },
        };

        /// <summary>
        /// Tags stamped during the open placement, drained by the outermost EndPlacement.
        /// </summary>
        private static readonly List<EnemyModifierTag> groupTags = new List<EnemyModifierTag>();

        /// <summary>
        /// Returned by BeginSpawn and passed to EndSpawn; copying the struct shares the Defs list
        /// reference.
        /// </summary>
        public struct PendingRoll
        {
            public bool Entered;
            /// <summary>
            /// The group's place, or 0 when BeginSpawn returned early.
            /// </summary>
            public int Place;
            public List<EnemyModifierDef> Defs;
            public bool ScaledWeapons;
            public float Size
            {
                get
                {
                    // Product of the defs' sizes, 1 when there are none; sizes 2 and 0.5 give 1,
                    // so stacked size modifiers can cancel.
                    float s = 1f;
                    if (Defs != null)
                    {
                        foreach (EnemyModifierDef def in Defs) s *= def.Size;
                    }
                    return s;
                }
            }
        }
    }

    /// <summary>
    /// Carries an enemy modifier on a spawned unit so its VFX, bonuses and the
    /// prep-roster line can find it; all timing logic is driven from outside.
    /// </summary>
    public sealed class EnemyModifierTag : MonoBehaviour
    {
        /// <summary>Every roll against this enemy, in order; several may stack.</summary>
        public readonly List<string> Ids = new List<string>();
        /// <summary>
        /// Registry of enabled tags kept in step by OnEnable and OnDisable, so callers can walk
        /// live modified units without searching the scene.
        /// </summary>
        public static readonly List<EnemyModifierTag> Live = new List<EnemyModifierTag>();
        /// <summary>
        /// Place copied from the roll by EndSpawn.
        /// </summary>
        public int Ordinal;
        /// <summary>
        /// Set by OnModifiedUnitSpawned, which skips the tag on later calls.
        /// </summary>
        public bool Applied;

        private Unit unit;
        private Renderer[] renderers;

        private void OnEnable()
        {
            // The Contains check keeps a re-enabled component from appearing twice.
            if (!Live.Contains(this)) Live.Add(this);
        }

        private void OnDisable() => Live.Remove(this);

        /// <summary>
        /// Cached per-unit flags so callers need no list search. Set when the unit
        /// carries `Blessed` or `Metal`.
        /// </summary>
        public bool Defends { get; private set; }

        /// <summary>Set when the unit carries a modifier that inflicts on hit.</summary>
        public bool OnHit { get; private set; }

        /// <summary>
        /// Must be rerun after Ids changes, because the flags do not follow the list on their own.
        /// </summary>
        public void RefreshFlags()
        {
            Defends = Ids.Contains(EnemyModifiers.BlessedId)
                || Ids.Contains(EnemyModifiers.MetalId);
            OnHit = Ids.Contains(EnemyModifiers.FlamingId)
                || Ids.Contains(EnemyModifiers.ToxicId)
                || Ids.Contains(EnemyModifiers.ShockingId)
                || Ids.Contains(EnemyModifiers.FreezingId);
        }

        /// <summary>
        /// Unity's overloaded != treats a destroyed Unit as null, so the lookup reruns once the
        /// cached one is destroyed.
        /// </summary>
        public Unit Unit => unit != null ? unit : unit = GetComponent<Unit>();

        /// <summary>
        /// Cached with the unit.
        /// </summary>
        public Renderer[] Renderers
            => renderers ?? (renderers = GetComponentsInChildren<Renderer>());
    }
}
