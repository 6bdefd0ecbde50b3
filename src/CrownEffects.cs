/*
 * Turns a difficulty level into stepped enemy buffs, a starting gold cut and the text lines that
 * list them. Each effect grows by a fixed amount once every so many levels, counted by one of the
 * two Steps overloads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    public static class CrownEffects
    {
        public const float EnemyHealthPerStep = 5f / 100f;
        public const int EnemyHealthEvery = 3;
        public const float EnemyDamagePerStep = 5f / 100f;
        public const int EnemyDamageEvery = 5;
        public const int StartingBudgetCutPerStep = 100;
        public const int StartingBudgetCutEvery = 10;
        public const float EnemyModifierChancePerStep = 5f / 100f;
        public const int EnemyModifierChanceEvery = 8;
        public const int EnemyModifierChanceFirst = 2;

        /// <summary>
        /// Counts whole steps from level zero, with negative levels counted as zero. Level 7 with
        /// every 3 gives 2 steps, so enemy health becomes 1.10.
        /// </summary>
        static int Steps(int level, int every)
        {
            return Mathf.Max(0, level) / every;
        }

        /// <summary>
        /// Counts steps from first, and reaching first already counts as one step. With first 2 and
        /// every 8, level 1 gives 0, levels 2 to 9 give 1, and level 10 gives 2.
        /// </summary>
        static int Steps(int level, int every, int first)
        {
            return level < first ? 0 : (level - first) / every + 1;
        }

        public static float EnemyHealthMultiplier(int level)
        {
            return 1f + EnemyHealthPerStep * Steps(level, EnemyHealthEvery);
        }

        public static float EnemyDamageMultiplier(int level)
        {
            return 1f + EnemyDamagePerStep * Steps(level, EnemyDamageEvery);
        }

        public static float EnemyModifierChanceBonus(int level)
        {
            return EnemyModifierChancePerStep * Steps(level, EnemyModifierChanceEvery, EnemyModifierChanceFirst);
        }

        public static int StartingBudgetCut(int level)
        {
            return StartingBudgetCutPerStep * Steps(level, StartingBudgetCutEvery);
        }

        /// <summary>
        /// Never goes below zero. At level 25 the cut is 2 steps of 100, so a configured 150
        /// becomes 0.
        /// </summary>
        public static int StartingBudget(int configured, int level)
        {
            return Mathf.Max(0, configured - StartingBudgetCut(level));
        }

        /// <summary>
        /// Returns an empty list at level 0 or below. From level 1 the gold line is always added;
        /// the other lines appear only when their rounded percent or cut is positive. Level 3
        /// therefore lists gold, +5% health and +5% modifier chance.
        /// </summary>
        public static List<string> EffectLines(int level)
        {
            var lines = new List<string>();
            if (level <= 0) return lines;

            int goldCut = Mathf.RoundToInt((1f - RunEconomy.CrownGoldMultiplier(level)) * 100f);
            lines.Add("-" + goldCut + "% gold gain");

            int health = Mathf.RoundToInt((EnemyHealthMultiplier(level) - 1f) * 100f);
            if (health > 0) lines.Add("+" + health + "% enemy health");

            int damage = Mathf.RoundToInt((EnemyDamageMultiplier(level) - 1f) * 100f);
            if (damage > 0) lines.Add("+" + damage + "% enemy damage");

            int modifiers = Mathf.RoundToInt(EnemyModifierChanceBonus(level) * 100f);
            if (modifiers > 0) lines.Add("+" + modifiers + "% enemy modifier chance");

            int budget = StartingBudgetCut(level);
            if (budget > 0) lines.Add("-" + budget + " starting gold");
            return lines;
        }
    }
}
