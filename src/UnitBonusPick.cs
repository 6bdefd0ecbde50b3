/*
 * Keeps the permanent per-unit bonuses a session owns, each a UnitBonusPick naming a unit id, a
 * modifier id and a milestone, and answers queries over that list: which modifiers buff a unit,
 * whether any carries a kill effect, which units have any, and which modifiers are still open to
 * it. Offers are drawn from what a unit has not yet been given and what EnemyModifiers accepts for
 * it, with no repeats. Every query tolerates a null session, a null list or null entries, and
 * modifier ids that EnemyModifiers no longer resolves are skipped.
 */
using System.Collections.Generic;
using System.Linq;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// One permanent modifier applied to one unit, offered and chosen at a collection milestone.
    /// </summary>
    public class UnitBonusPick
    {
        /// <summary>
        /// The unit the modifier is attached to, as a unit catalog id.
        /// </summary>
        public string UnitId;

        /// <summary>
        /// The id of the enemy modifier being applied.
        /// </summary>
        public string ModifierId;

        /// <summary>
        /// Which milestone this pick belongs to.
        /// </summary>
        public int Milestone;
    }

    /// <summary>
    /// Pure, unit-testable arithmetic for the per-unit bonuses picked at collection milestones.
    ///
    /// Bonuses are keyed by unit id rather than chosen freely.
    /// </summary>
    public static class UnitBonusRules
    {
        /// <summary>
        /// The unit's display id, as given by <see cref="CardPools.IdToString"/>.
        /// </summary>
        public static string IdOf(Landfall.TABS.UnitBlueprint blueprint)
        {
            // Uses the same CardPools id string as UnitBonusPick.UnitId so picks can be matched
            // against a blueprint; a null blueprint or entity gives null, which matches no pick.
            return blueprint == null || blueprint.Entity == null
                ? null
                : CardPools.IdToString(blueprint.Entity.GUID);
        }

        /// <summary>
        /// Whether the session owns any per-unit bonuses at all — most sessions never reach one,
        /// so this is the cheap gate before scanning the list per unit or resetting a battle.
        /// </summary>
        public static bool AnyOwned(RoguelikeSession session)
        {
            return session != null && session.UnitBonuses != null && session.UnitBonuses.Count > 0;
        }

        /// <summary>
        /// The picks buffing a given unit, in the order they were taken. Empty for most units.
        /// </summary>
        public static IEnumerable<UnitBonusPick> PicksFor(RoguelikeSession session, string unitId)
        {
            if (!AnyOwned(session) || unitId == null)
            {
                return Enumerable.Empty<UnitBonusPick>();
            }

            // The filter is deferred, so the list is read when the result is enumerated rather
            // than when this method returns; matching is by exact id string.
            return session.UnitBonuses.Where(p => p != null && p.UnitId == unitId);
        }

        /// <summary>
        /// The modifier definitions buffing a given unit. Null for most units.
        /// </summary>
        public static List<EnemyModifierDef> DefsFor(RoguelikeSession session, Landfall.TABS.UnitBlueprint blueprint)
        {
            // The list is created only when the first known modifier turns up, so a unit with no
            // resolvable picks gets null rather than an empty list, and callers must check for
            // null.
            List<EnemyModifierDef> defs = null;
            foreach (UnitBonusPick pick in PicksFor(session, IdOf(blueprint)))
            {
                // Picks whose modifier id EnemyModifiers.ById does not resolve are skipped.
                EnemyModifierDef def = EnemyModifiers.ById(pick.ModifierId);
                if (def == null)
                {
                    continue;
                }

                (defs ?? (defs = new List<EnemyModifierDef>())).Add(def);
            }

            return defs;
        }

        /// <summary>
        /// Whether any owned bonus modifier has a player-kill effect. Lets the battle-time kill
        /// hook bail out without scanning units when there is nothing to apply.
        /// </summary>
        public static bool AnyKillEffect(RoguelikeSession session)
        {
            if (!AnyOwned(session))
            {
                return false;
            }

            foreach (UnitBonusPick pick in session.UnitBonuses)
            {
                // Null picks and unknown modifier ids count as having no kill effect; the scan
                // stops at the first modifier that has one.
                EnemyModifierDef def = pick != null ? EnemyModifiers.ById(pick.ModifierId) : null;
                if (def != null && def.PlayerOnKill != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Distinct owned unit ids, for rebuilding the battle-time template snapshot.
        /// </summary>
        public static List<string> UnitIds(RoguelikeSession session)
        {
            if (!AnyOwned(session))
            {
                return new List<string>();
            }

            // Each unit appears once however many picks it holds; null picks and picks with no
            // unit id are left out.
            return session.UnitBonuses
                .Where(p => p != null && p.UnitId != null)
                .Select(p => p.UnitId)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// The modifier ids a unit has not been buffed with yet — the pool a fresh draw comes from
        /// once the ones already drawn are ruled out.
        ///
        /// When the unit is known, only modifiers EnemyModifiers.Eligible accepts for it are
        /// offered.
        /// </summary>
        public static List<string> RemainingIds(RoguelikeSession session, string unitId)
        {
            // Modifiers already taken for this unit are excluded by id. An unknown unit id still
            // gets every untaken modifier, because the eligibility check below needs a blueprint.
            HashSet<string> taken = new HashSet<string>(PicksFor(session, unitId).Select(p => p.ModifierId));
            Landfall.TABS.UnitBlueprint blueprint = CardPools.GetUnit(unitId);
            List<string> remaining = new List<string>();

            foreach (EnemyModifierDef def in EnemyModifiers.All)
            {
                if (taken.Contains(def.Id))
                {
                    continue;
                }

                if (blueprint == null || EnemyModifiers.Eligible(def, blueprint, false))
                {
                    remaining.Add(def.Id);
                }
            }

            return remaining;
        }

        /// <summary>
        /// Up to <paramref name="count"/> distinct random modifier ids for a unit, never one
        /// already buffed with or already excluded. Empty when nothing remains.
        /// </summary>
        public static List<string> DrawOffers(System.Random rand, RoguelikeSession session, string unitId, int count, ICollection<string> exclude = null)
        {
            // RemainingIds builds a fresh list, so removing entries from it here changes nothing
            // else.
            List<string> pool = RemainingIds(session, unitId);
            if (exclude != null && exclude.Count > 0)
            {
                pool.RemoveAll(exclude.Contains);
            }

            List<string> drawn = new List<string>();
            // Sampling is without replacement: each drawn id is removed from the pool, so offers
            // are distinct and the loop ends early when the pool runs out. With 3 ids left and a
            // count of 5, all 3 come back; a count of zero or less returns an empty list.
            while (drawn.Count < count && pool.Count > 0)
            {
                // With no random source, the first remaining id is taken each time, so the offers
                // follow the order of EnemyModifiers.All.
                int i = rand != null ? rand.Next(pool.Count) : 0;
                drawn.Add(pool[i]);
                pool.RemoveAt(i);
            }

            return drawn;
        }
    }
}
