/*
 * Turns the item ids a session holds into the numbers a battle and the shop use. Each owned id is
 * resolved through ItemCatalog, expanded into one or two effect copies depending on whether it is
 * golden, filtered by kind, and then combined by that kind's stacking rule into a multiplier, a
 * summed amount or a count. The same combining code fills in item descriptions, so a card's
 * printed number always equals what its copies apply. Nothing is cached; every accessor rescans
 * the session's items on each call.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// Folds owned items into the modifiers of one battle — when nothing is owned every accessor
    /// reads as its identity, so the caller needs no "any owned?" gate.
    /// </summary>
    public static class ItemRules
    {
        /// <summary>
        /// How copies of an effect combine. Multiplicative effects compose (two +15% copies are
        /// x1.3225); reductions become a residual factor below 1; sums add their magnitudes;
        /// once-only ones are a count.
        /// </summary>
        private enum Stacking
        {
            Product,
            Reduction,
            Sum,
            Once
        }

        /// <summary>How many copies of the item the player holds. Counted, not a bool, because copies are real counts.</summary>
        public static int CountOwned(RoguelikeSession s, string id)
        {
            // Counts exact id strings, so golden copies are counted under their golden: id and are
            // not included when asking about the base id.
            if (s == null || s.Items == null || string.IsNullOrEmpty(id))
            {
                return 0;
            }

            return s.Items.Count(x => x == id);
        }

        public static int TotalOwned(RoguelikeSession s)
        {
            if (s == null || s.Items == null)
            {
                return 0;
            }

            // Counts stored ids, so a golden item counts once here even though its effect counts
            // twice.
            return s.Items.Count;
        }

        /// <summary>
        /// How copies of this kind combine. The kinds that change what a unit is worth must not be
        /// multiplicative — taken to a power of the copy count they become 0 or negative.
        /// </summary>
        private static Stacking StackingOf(ItemKind kind)
        {
            // Reductions multiply a factor below 1 for each copy, and sums add magnitudes. Every
            // kind not listed, such as health or the damage kinds, stacks as a product.
            switch (kind)
            {
                case ItemKind.Cost:
                case ItemKind.EnemySpeed:
                case ItemKind.EnemyDamage:
                    return Stacking.Reduction;
                case ItemKind.FreeRefreshes:
                case ItemKind.GoldPerUnit:
                case ItemKind.ExtraOption:
                case ItemKind.Interest:
                case ItemKind.CrownAll:
                    return Stacking.Sum;
                case ItemKind.ButcherKnife:
                    return Stacking.Once;
                default:
                    return Stacking.Product;
            }
        }

        /// <summary>A normal copy contributes once; a golden one contributes twice, in a row so the two combine the same way two normals would.</summary>
        private static IEnumerable<ItemDef> Copies(ItemDef def)
        {
            // A golden def is yielded twice in a row, and a normal one once.
            return Enumerable.Repeat(def, def.EffectCopies);
        }

        /// <summary>Every owned effect of this kind as a def, gold twice — the ids resolve back to their defs, so the count needs only the session.</summary>
        private static IEnumerable<ItemDef> Owned(RoguelikeSession s, ItemKind kind)
        {
            if (s == null || s.Items == null)
            {
                yield break;
            }

            foreach (string id in s.Items)
            {
                ItemDef def = ItemCatalog.ById(id);
                // Unknown ids and items of other kinds are skipped, so a session with nothing of
                // this kind yields nothing.
                if (def == null || def.Kind != kind)
                {
                    continue;
                }

                foreach (ItemDef copy in Copies(def))
                {
                    yield return copy;
                }
            }
        }

        /// <summary>
        /// Combine a list of copies of one kind, by the kind's rule. Takes the copies rather than
        /// the session so the owned items and a single item's description can share the same
        /// arithmetic — a golden item is two copies, and the two must combine exactly as two
        /// separate purchases of the normal would.
        /// </summary>
        private static float Factor(IEnumerable<ItemDef> copies, ItemKind kind)
        {
            bool reduction = StackingOf(kind) == Stacking.Reduction;
            float factor = 1f;
            foreach (ItemDef def in copies)
            {
                // Product copies multiply by 1+m, and reduction copies multiply by 1-m floored at
                // zero. Two 0.15 apples give 1.15 x 1.15 = 1.3225; two 0.15 cost items give 0.85 x
                // 0.85 = 0.7225. With no copies the factor stays at 1.
                factor *= reduction ? Mathf.Max(0f, 1f - def.Magnitude) : 1f + def.Magnitude;
            }

            return factor;
        }

        private static float SumOf(IEnumerable<ItemDef> copies)
        {
            float total = 0f;
            foreach (ItemDef def in copies)
            {
                // An empty sequence sums to 0, the identity for the sum kinds.
                total += def.Magnitude;
            }

            return total;
        }

        /// <summary>Generic folder by combine rule: each copy contributes +magnitude for Product, (1-magnitude) for Reduction (clamped at 0 so two copies at 0.4 can't go negative). Gold copies count twice, in a row so they combine the same as two normals would.</summary>
        public static float Multiplier(RoguelikeSession s, ItemKind kind)
        {
            return Factor(Owned(s, kind), kind);
        }

        private static float SumMagnitude(RoguelikeSession s, ItemKind kind)
        {
            return SumOf(Owned(s, kind));
        }

        public static float HealthMultiplier(RoguelikeSession s)
        {
            return Multiplier(s, ItemKind.Health);
        }

        public static float DamageMultiplier(RoguelikeSession s)
        {
            return Multiplier(s, ItemKind.Damage);
        }

        public static float SpeedMultiplier(RoguelikeSession s)
        {
            return Multiplier(s, ItemKind.Speed);
        }

        public static float HasteMultiplier(RoguelikeSession s)
        {
            return Multiplier(s, ItemKind.Haste);
        }

        public static float RangeMultiplier(RoguelikeSession s)
        {
            return Multiplier(s, ItemKind.Range);
        }

        public static float MeleeDamageMultiplier(RoguelikeSession s)
        {
            return Multiplier(s, ItemKind.MeleeDamage);
        }

        public static float FirearmDamageMultiplier(RoguelikeSession s)
        {
            return Multiplier(s, ItemKind.FirearmDamage);
        }

        public static float ShieldDamageMultiplier(RoguelikeSession s)
        {
            return Multiplier(s, ItemKind.ShieldDamage);
        }

        public static float CostMultiplier(RoguelikeSession s)
        {
            return Multiplier(s, ItemKind.Cost);
        }

        public static float EnemySpeedMultiplier(RoguelikeSession s)
        {
            return Multiplier(s, ItemKind.EnemySpeed);
        }

        public static float EnemyDamageMultiplier(RoguelikeSession s)
        {
            return Multiplier(s, ItemKind.EnemyDamage);
        }

        public static float CrownAllMultiplier(RoguelikeSession s)
        {
            // Owned apple portrait magnitudes are summed and scaled by crown level: one 0.01 copy
            // at crown level 5 gives 1.05, and a golden one gives 1.10. A null session, or a crown
            // level of zero or below, gives 1.
            return s == null || s.CrownLevel <= 0
                ? 1f
                : 1f + SumMagnitude(s, ItemKind.CrownAll) * s.CrownLevel;
        }

        /// <summary>
        /// One hand lock adds 1 option and a golden one adds 2, since the summed magnitudes are
        /// rounded to a whole count.
        /// </summary>
        public static int ExtraOptions(RoguelikeSession s)
        {
            // Rounded before use, like the other counted kinds.
            return Mathf.RoundToInt(SumMagnitude(s, ItemKind.ExtraOption));
        }

        public static bool RefreshLocked(RoguelikeSession s)
        {
            // Owning any extra-option item, normal or golden, locks refreshing; the lock does not
            // scale with the number of copies.
            return Owned(s, ItemKind.ExtraOption).Any();
        }

        /// <summary>
        /// Gold credited each round per unit owned, summed over the owned copies. Zero when not owned.
        /// </summary>
        public static float GoldPerUnit(RoguelikeSession s)
        {
            return SumMagnitude(s, ItemKind.GoldPerUnit);
        }

        /// <summary>
        /// How much GoldPerUnit credits this round, given the units the session owns.
        /// </summary>
        public static int RoundGold(RoguelikeSession s)
        {
            float total = GoldPerUnit(s);
            // Nothing is credited without a gold-per-unit item, a session, or unit counts.
            if (total <= 0f || s == null || s.UnitCounts == null)
            {
                return 0;
            }

            int units = 0;
            foreach (KeyValuePair<string, int> owned in s.UnitCounts)
            {
                // Non-positive counts are ignored. With one pirate chest (1 gold per unit) and
                // counts of 3, 2 and 0, units is 5 and the round pays 5 gold; a golden chest pays
                // 10.
                if (owned.Value > 0)
                {
                    units += owned.Value;
                }
            }

            return Mathf.RoundToInt(total * units);
        }

        public static float InterestRate(RoguelikeSession s)
        {
            return SumMagnitude(s, ItemKind.Interest);
        }

        /// <summary>
        /// The interest the held money earns this round. There is no cap — a rate is a fraction of
        /// what is held.
        /// </summary>
        public static int RoundInterest(RoguelikeSession s, int money)
        {
            // Owned yields effect copies, so a golden interest item counts as 2 here. Interest is
            // the held money times the summed rate, rounded, but never less than the number of
            // copies: one 0.01 item on 30 gold rounds 0.3 to 0 and so pays 1, and on 1000 gold it
            // pays 10. Negative money counts as 0.
            if (Owned(s, ItemKind.Interest).Count() == 0)
            {
                return 0;
            }

            // An owned item never rounds to nothing — each owned copy earns at least 1.
            return Mathf.Max(Owned(s, ItemKind.Interest).Count(), Mathf.RoundToInt(Mathf.Max(0, money) * InterestRate(s)));
        }

        /// <summary>
        /// The description with its placeholders filled from the item's own numbers, so the card
        /// always shows the effect its copies apply rather than a hand-written number.
        /// </summary>
        public static string Describe(ItemDef def)
        {
            if (def == null || def.DescriptionFormat == null)
            {
                return null;
            }

            string text = def.DescriptionFormat;
            float value;
            // The printed value comes from the item's own copies, through the same Factor and
            // SumOf used in battle.
            switch (StackingOf(def.Kind))
            {
                case Stacking.Product:
                    // Product kinds show the gain above 1: a golden apple gives 1.3225 - 1,
                    // printed as 32%.
                    value = Factor(Copies(def), def.Kind) - 1f;
                    break;
                case Stacking.Reduction:
                    // Reductions show the share removed: a golden 0.15 reduction leaves 0.7225,
                    // printed as 28%.
                    value = 1f - Factor(Copies(def), def.Kind);
                    break;
                case Stacking.Sum:
                    // Sum kinds show the total: a golden present prints +20, and a golden stonks
                    // prints 2%.
                    value = SumOf(Copies(def));
                    break;
                default:
                    // The once kind has no number to fill in; a golden copy only gains a (twice)
                    // suffix.
                    if (!def.Golden)
                    {
                        return text;
                    }

                    return text + " (twice)";
            }

            // {n} and the plural {s} use the value rounded to a whole number, so a hand lock
            // prints 1 option and a golden one prints 2 options; {pct} rounds the value times 100.
            int whole = Mathf.RoundToInt(value);
            return text.Replace("{pct}", Mathf.RoundToInt(value * 100f) + "%")
                .Replace("{n}", whole.ToString())
                .Replace("{s}", whole == 1 ? "" : "s");
        }

        public static string Summary(RoguelikeSession s)
        {
            // Every folded value on one line, with multipliers shown to at most three decimals and
            // trailing zeros dropped.
            return "health x" + HealthMultiplier(s).ToString("0.###")
                + " damage x" + DamageMultiplier(s).ToString("0.###")
                + " speed x" + SpeedMultiplier(s).ToString("0.###")
                + " haste x" + HasteMultiplier(s).ToString("0.###")
                + " range x" + RangeMultiplier(s).ToString("0.###")
                + " cost x" + CostMultiplier(s).ToString("0.###")
                + " melee x" + MeleeDamageMultiplier(s).ToString("0.###")
                + " firearm x" + FirearmDamageMultiplier(s).ToString("0.###")
                + " shield x" + ShieldDamageMultiplier(s).ToString("0.###")
                + " enemySpeed x" + EnemySpeedMultiplier(s).ToString("0.###")
                + " enemyDamage x" + EnemyDamageMultiplier(s).ToString("0.###")
                + " extraOptions " + ExtraOptions(s)
                + " refreshLocked " + RefreshLocked(s)
                + " roundGold " + RoundGold(s)
                + " interest " + InterestRate(s).ToString("0.###")
                + " crownAll x" + CrownAllMultiplier(s).ToString("0.###");
        }
    }
}
