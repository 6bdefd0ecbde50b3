/*
 * Tallies the damage enemies take during a battle, either as one row per player card or as one row
 * per cause label, along with per-side death counts and where the last death happened for the
 * camera. A hook wraps a damage call in Enter and Exit, and RecordEnemyLoss reads that scope's
 * owner and label whenever the hit itself names no damager. RecordEnemyKill sends the health left
 * on a killed enemy down the same path. All state is static and shared across the whole battle, so
 * Reset must run between battles or the tallies and the per-unit card cache carry over. All()
 * folds the per-blueprint entries into one row per card and sorts every row for the recap.
 */
using System.Collections.Generic;
using Landfall.TABS;
using RoguelikeMode.Roguelike.UI;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// Enemy-side damage attribution, measured throughout each battle and
    /// summarized by the combat recap (whole card = one row).
    /// </summary>
    public static class BattleStats
    {
        /// <summary>
        /// True only while a battle is active and the recap screen is enabled.
        /// </summary>
        public static bool Tracking
        {
            get { return RoguelikeState.BattleActive && RecapScreen.Enabled; }
        }

        public static bool Attributing
        {
            get
            {
                // Attribution is also needed when rewards or enemy modifier effects ask for the
                // hit source, even with the recap off, so damage hooks should test this rather
                // than Tracking.
                return Tracking
                    || (RoguelikeState.BattleActive
                        && (BattleRewards.NeedsAttribution || EnemyModifierEffects.NeedsHitSource));
            }
        }

        /// <summary>
        /// Clears every tally, the death state and the card cache, and also resets BattleRewards,
        /// so one call prepares a new battle.
        /// </summary>
        public static void Reset()
        {
            byBlueprint.Clear();
            byLabel.Clear();
            // Back to the default scope (null label, null owner, no flags), so a scope left open
            // in the last battle can't credit hits in the next one.
            context = default(SourceContext);
            total = 0f;
            lastDeath = null;
            hasDeath = false;
            dead.Clear();
            enemyDeaths = 0;
            playerDeaths = 0;
            BattleSeconds = -1f;
            cardOf.Clear();
            BattleRewards.Reset();
        }

        /// <summary>
        /// One recap row; entries built here set exactly one of Blueprint or Label, and IsUnit
        /// tells which one.
        /// </summary>
        public sealed class DamageEntry
        {
            /// Set when a specific unit is the source:
            public UnitBlueprint Blueprint;
            /// Set otherwise (my modifiers, friendly fire, self damage…):
            public string Label;
            public float Damage;

            public bool IsUnit
            {
                get { return Blueprint != null; }
            }
        }

        // ----- source attribution ------------------------------------------

        public const string FriendlyFire = "Friendly Fire";
        public const string Fall = "Fall";
        public const string Impact = "Impact";
        public const string Water = "Water";
        public const string Fire = "Fire";
        public const string Poison = "Poison";
        public const string DamageOverTime = "Damage Over Time";
        public const string OutOfBounds = "Out of Bounds";
        public const string Frozen = "Frozen";
        public const string Expired = "Expired";
        public const string Hazard = "Hazard";
        public const string Spell = "Spell";
        public const string Stun = "Stun";
        public const string AssassinMark = "Assassin Mark";
        public const string Projectile = "Projectile";
        public const string Explosion = "Explosion";
        public const string Weapon = "Weapon";
        public const string SelfDamage = "Self Damage";
        public const string Bite = "Bite";
        public const string Reaper = "Reaper";
        public const string DarkHands = "Dark Hands";
        public const string Unknown = "Unknown";

        /// <summary>
        /// One attribution scope: Label names the cause, Owner is the unit whose card gets credit,
        /// and AlwaysLabel makes the label win over any owner.
        /// </summary>
        public struct SourceContext
        {
            public readonly string Label;
            public readonly Unit Owner;
            public readonly bool AlwaysLabel;

            /// <summary>
            /// A non-attributable hit source (per-frame fire/poison ticks): while
            /// active, its loss is left off the stats.
            /// </summary>
            public readonly bool Discard;

            public SourceContext(string label, Unit owner, bool alwaysLabel, bool discard = false)
            {
                Label = label;
                Owner = owner;
                AlwaysLabel = alwaysLabel;
                Discard = discard;
            }
        }

        /// Marker stamped onto a damage *target* (projectile/weapon/area), so
        /// the impact-side hooks can read its owner.
        public class DamageOwner : MonoBehaviour
        {
            public Unit Owner;
        }

        /// <summary>
        /// The innermost open scope; it stays default when no Enter is in effect.
        /// </summary>
        static SourceContext context;
        /// <summary>
        /// Sum of every amount booked by RecordEnemyLoss since Reset, whatever row it went to.
        /// </summary>
        static float total;

        public static SourceContext Current
        {
            get { return context; }
        }

        /// Scopes the upcoming damage call: hits caused inside it are credited
        /// to the owner's card, else to the label. Returns the previous scope
        /// for <see cref="Exit"/>.
        public static SourceContext Enter(string label, Unit owner, bool alwaysLabel, bool discard = false)
        {
            // Scopes behave like a stack: the caller keeps this value and hands it to Exit.
            SourceContext previous = context;
            // Example: inside Enter("Explosion", archer, false), a nested Enter("Fire", null,
            // false) inherits archer as its owner, whereas Enter("Fire", null, true) keeps the
            // owner null.
            if (owner == null && !alwaysLabel && !discard)
            {
                // An unowned nested scope keeps the owner of the enclosing one.
                owner = previous.Owner;
            }
            context = new SourceContext(label, owner, alwaysLabel, discard);
            return previous;
        }

        /// <summary>
        /// Must receive the value the matching Enter returned, in reverse order of entry; otherwise
        /// an outer scope's owner and label are lost or leak past it.
        /// </summary>
        public static void Exit(SourceContext previous)
        {
            context = previous;
        }

        /// <summary>
        /// Lookup order: a DamageOwner marker on the component or a parent, then the unit above the
        /// TeamHolder's spawner, then the first unit under that spawner's root.
        /// </summary>
        public static Unit OwnerOf(Component c)
        {
            if (c == null)
            {
                return null;
            }
            // A stamped owner wins over the team holder's spawner.
            DamageOwner marker = c.GetComponentInParent<DamageOwner>();
            if (marker != null && marker.Owner != null)
            {
                return marker.Owner;
            }
            // With no marker and no TeamHolder with a spawner, the hit has no known owner and null
            // is returned.
            TeamHolder holder = c.GetComponentInParent<TeamHolder>();
            if (holder == null || holder.spawner == null)
            {
                return null;
            }
            // The spawner may sit outside its unit's hierarchy, so the fallback searches down from
            // the spawner's root.
            Unit unit = holder.spawner.GetComponentInParent<Unit>();
            return unit != null
                ? unit
                : holder.spawner.transform.root.GetComponentInChildren<Unit>();
        }

        /// Stamps an impact target with the unit that caused it.
        public static void Tag(GameObject target, Unit owner)
        {
            // Without both a target and an owner there is nothing to stamp.
            if (target == null || owner == null)
            {
                return;
            }
            target.FetchComponent<DamageOwner>().Owner = owner;
        }

        /// <param name="damager">The unit that dealt the hit, if known.</param>
        public static void RecordEnemyLoss(Unit victim, float amount, Unit damager)
        {
            // Only losses on Monster-team units are counted; hits on the player's side are
            // ignored.
            if (victim == null || victim.Team != Team.Monster)
            {
                return;
            }
            // Written as !(amount > 0f) so that NaN fails as well as zero and negatives; infinity
            // is rejected to keep the sums finite.
            if (!(amount > 0f) || float.IsInfinity(amount))
            {
                return;
            }
            // Such a loss is dropped entirely, including from total.
            if (context.Discard)
            {
                // A per-frame ground tick (scorch/poison pool): non-attributable
                // by design.
                return;
            }

            // An explicit damager wins over the scope owner, and a unit hitting itself is never
            // credited as its own source.
            bool selfInflicted = damager != null && damager == victim;
            Unit source = (damager != null && damager != victim) ? damager : null;
            // The scope owner stands in only when the hit names no other damager and the scope
            // isn't label-only.
            if (source == null && !context.AlwaysLabel)
            {
                source = context.Owner;
            }
            // The scope owner can be the victim itself, and that also counts as self-inflicted.
            if (source != null && source == victim)
            {
                selfInflicted = true;
                source = null;
            }
            // Only a Player-team source earns card credit. If its card resolves to null, the loss
            // falls through to the label branches.
            UnitBlueprint bp = source != null && source.Team == Team.Player
                ? CardBlueprintOf(source)
                : null;
            // Example: damager null inside scope ("Projectile", player archer, false) goes to the
            // archer's card; with AlwaysLabel set it goes to "Projectile"; an enemy owner gives
            // Friendly Fire; a self hit in a non-forced scope gives Self Damage.
            if (bp != null)
            {
                AddUnit(bp, amount);
            }
            else if (source != null && source.Team == Team.Monster)
            {
                AddLabel(FriendlyFire, amount);
            }
            else if (context.Label != null && (context.AlwaysLabel || !selfInflicted))
            {
                AddLabel(context.Label, amount);
            }
            else if (selfInflicted)
            {
                AddLabel(SelfDamage, amount);
            }
            else
            {
                AddLabel(Unknown, amount);
            }
            // Every branch above books exactly one row, so total equals the sum of all row
            // damages.
            total += amount;
        }

        /// <summary>
        /// The card credited for this unit. A carried rider counts as its
        /// carrier's card when the carrier's blueprint lists it; an unbound unit
        /// that serves as a mount counts as the card of the rider it carries.
        /// The result is cached per unit.
        /// </summary>
        internal static UnitBlueprint CardBlueprintOf(Unit unit)
        {
            // A null unit has no card, and nothing is cached for it.
            if (unit == null)
            {
                return null;
            }
            UnitBlueprint cached;
            // The first answer for a unit is kept until Reset, even if the unit later mounts or
            // dismounts; a null answer is cached too.
            if (cardOf.TryGetValue(unit, out cached))
            {
                return cached;
            }
            UnitBlueprint card = unit.unitBlueprint;
            // The unit this one rides on, or null when it isn't riding.
            Unit carrier = CarrierOf(unit);
            // A rider whose blueprint is absent from its carrier's UnitRiders keeps its own card.
            if (carrier != null)
            {
                // A bound rider counts with its carrier only in its carrier's rider list.
                if (IsRiderOf(unit.unitBlueprint, carrier.unitBlueprint))
                {
                    card = carrier.unitBlueprint;
                }
            }
            else if (card != null)
            {
                // Scans every Mount in the scene for a rider sitting on this unit whose blueprint
                // names this unit's blueprint as its Mount. The cache keeps this scan to once per
                // unit.
                foreach (Mount mount in UnityEngine.Object.FindObjectsOfType<Mount>())
                {
                    Unit rider = mount != null ? mount.GetComponent<Unit>() : null;
                    if (rider == null || rider == unit || rider.unitBlueprint == null
                        || CarrierOf(rider) != unit || rider.unitBlueprint.Mount != card)
                    {
                        continue;
                    }
                    card = rider.unitBlueprint;
                    break;
                }
            }
            // Caches the result and returns it; with no carrier and no matching rider that is the
            // unit's own blueprint.
            cardOf[unit] = card;
            return card;
        }

        /// <summary>
        /// The Mount component lives on the rider, and its OtherData points at the carrier's unit;
        /// null when there is no Mount or no OtherData.
        /// </summary>
        private static Unit CarrierOf(Unit rider)
        {
            Mount mount = rider.GetComponent<Mount>();
            return mount != null && mount.OtherData != null ? mount.OtherData.unit : null;
        }

        /// <summary>
        /// Compares by reference against each entry of the carrier's UnitRiders; a null rider, a
        /// null carrier or a carrier with no riders gives false.
        /// </summary>
        private static bool IsRiderOf(UnitBlueprint rider, UnitBlueprint carrier)
        {
            UnitBlueprint[] riders = carrier != null ? carrier.UnitRiders : null;
            if (rider == null || riders == null)
            {
                return false;
            }
            foreach (UnitBlueprint r in riders)
            {
                if (r == rider)
                {
                    return true;
                }
            }
            return false;
        }

        /// Books the health an enemy still had when it was killed.
        public static void RecordEnemyKill(Unit victim)
        {
            // Passing no damager lets the open scope decide the credit.
            if (victim == null || victim.Team != Team.Monster || victim.data == null)
            {
                return;
            }
            // Example: an enemy killed outright at 40 health books 40; zero or negative health
            // left books nothing.
            float remaining = victim.data.health;
            if (remaining > 0f)
            {
                RecordEnemyLoss(victim, remaining, null);
            }
        }

        /// <summary>
        /// Keyed by blueprint instance; variants of one card are merged only later, in All().
        /// </summary>
        private static void AddUnit(UnitBlueprint bp, float amount)
        {
            DamageEntry entry;
            if (!byBlueprint.TryGetValue(bp, out entry))
            {
                entry = new DamageEntry { Blueprint = bp };
                byBlueprint[bp] = entry;
            }
            entry.Damage += amount;
        }

        private static void AddLabel(string label, float amount)
        {
            DamageEntry entry;
            if (!byLabel.TryGetValue(label, out entry))
            {
                entry = new DamageEntry { Label = label };
                byLabel[label] = entry;
            }
            entry.Damage += amount;
        }

        // ----- lethal-source focus ------------------------------------------

        static readonly HashSet<Unit> dead = new HashSet<Unit>();

        /// <summary>
        /// The dead set counts each unit once even if this is called again for it, but the last
        /// death and its position update on every call. Units on neither side enter the set without
        /// being counted.
        /// </summary>
        public static void RecordDeath(Unit unit)
        {
            if (unit == null)
            {
                return;
            }
            if (dead.Add(unit))
            {
                if (unit.Team == Team.Monster)
                {
                    ++enemyDeaths;
                }
                else if (unit.Team == Team.Player)
                {
                    ++playerDeaths;
                }
            }
            // The position is saved so FocusPoint still has a point after the unit object is
            // destroyed.
            lastDeath = unit;
            hasDeath = true;
            Rigidbody root = unit.data != null ? unit.data.mainRig : null;
            lastDeathPosition = root != null ? root.position : unit.transform.position;
        }

        public static Unit LastDeath
        {
            // Unity's overloaded == treats a destroyed unit as null, so this returns a true null
            // rather than a dead reference.
            get { return lastDeath != null ? lastDeath : null; }
        }

        /// <summary>Battle-wide death tally by side, each unit counted once.</summary>
        public static int EnemyDeaths { get { return enemyDeaths; } }

        /// <summary>See EnemyDeaths.</summary>
        public static int PlayerDeaths { get { return playerDeaths; } }

        static Unit lastDeath;
        static Vector3 lastDeathPosition;
        static bool hasDeath;
        static int enemyDeaths;
        static int playerDeaths;

        static readonly Dictionary<UnitBlueprint, DamageEntry> byBlueprint =
            new Dictionary<UnitBlueprint, DamageEntry>();

        static readonly Dictionary<string, DamageEntry> byLabel =
            new Dictionary<string, DamageEntry>();

        /// <summary>
        /// Card per unit, filled lazily by CardBlueprintOf and cleared by Reset.
        /// </summary>
        static readonly Dictionary<Unit, UnitBlueprint> cardOf = new Dictionary<Unit, UnitBlueprint>();

        /// <summary>
        /// Battle duration in seconds; -1 while unknown.
        /// </summary>
        public static float BattleSeconds { get; set; } = -1f;

        /// <summary>
        /// Builds fresh rows on every call, so callers can't change the internal tallies through
        /// the result.
        /// </summary>
        public static List<DamageEntry> All()
        {
            Dictionary<string, DamageEntry> group = new Dictionary<string, DamageEntry>();
            foreach (DamageEntry entry in byBlueprint.Values)
            {
                // The key is the entity GUID as a string, or the asset name when there is no
                // entity. A merged row keeps the first blueprint seen for its key. Example: two
                // variants of one card booked 30 and 20 become a single row of 50.
                UnitBlueprint bp = entry.Blueprint;
                // Unit variants share an entity guid — one card = one row, subgroups collapsed.
                string key = bp.Entity != null
                    ? CardPools.IdToString(bp.Entity.GUID)
                    : bp.name;
                DamageEntry merged;
                if (!group.TryGetValue(key, out merged))
                {
                    merged = new DamageEntry { Blueprint = bp };
                    group[key] = merged;
                }
                merged.Damage += entry.Damage;
            }

            List<DamageEntry> all = new List<DamageEntry>(group.Values);
            foreach (DamageEntry entry in byLabel.Values)
            {
                // Label rows are copied as they are; they need no merging since byLabel already
                // has one entry per label.
                all.Add(new DamageEntry { Label = entry.Label, Damage = entry.Damage });
            }
            // Sorted by damage, highest first; equal damage falls back to an ordinal comparison of
            // display names, so the order is stable across calls.
            all.Sort(delegate(DamageEntry a, DamageEntry b)
            {
                int c = b.Damage.CompareTo(a.Damage);
                return c != 0 ? c : string.CompareOrdinal(SourceName(a), SourceName(b));
            });
            return all;
        }

        /// <summary>
        /// What the camera should frame: the unit that just died, else the
        /// centroid of the units still on their feet.
        /// </summary>
        public static Vector3 FocusPoint()
        {
            // The last unit that died, framed at its live rig position while it still exists.
            Unit killer = LastDeath;
            if (killer != null && killer.data != null && killer.data.mainRig != null)
            {
                return killer.data.mainRig.position;
            }
            // Once that unit is gone, the position saved at its death is used.
            if (hasDeath)
            {
                return lastDeathPosition;
            }

            // With no death yet, takes the mean rig position of living units; e.g. units at
            // (0,0,0) and (4,0,2) give (2,0,1).
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Unit unit in Object.FindObjectsOfType<Unit>())
            {
                if (unit == null || unit.data == null || unit.data.Dead || unit.data.mainRig == null)
                {
                    continue;
                }
                sum += unit.data.mainRig.position;
                ++count;
            }
            if (count > 0)
            {
                return sum / count;
            }
            // With nobody standing, the map centre, or the origin when the map has no settings.
            return MapSettings.Instance != null ? MapSettings.Instance.m_mapCenter : Vector3.zero;
        }

        /// <summary>
        /// Gives an empty string for null and the raw asset name when there is no entity or it has
        /// no name; otherwise the localized entity name.
        /// </summary>
        public static string Name(UnitBlueprint bp)
        {
            if (bp == null)
            {
                return "";
            }
            if (bp.Entity == null || string.IsNullOrEmpty(bp.Entity.Name))
            {
                return bp.name;
            }
            return CardGrid.SafeLocalize(bp.Entity.Name);
        }

        /// <summary>
        /// A unit row shows its card name and a label row shows its label; also used as the sort
        /// tiebreak in All().
        /// </summary>
        public static string SourceName(DamageEntry entry)
        {
            return entry.IsUnit ? Name(entry.Blueprint) : (entry.Label ?? "");
        }
    }
}
