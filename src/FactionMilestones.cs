/*
 * Reports which fractional roster-completion thresholds a collection change crossed, using plain
 * arithmetic on counts and no game state, so a jump across several thresholds reports each of
 * them.
 */
using System.Collections.Generic;
using System.Linq;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// Pure, unit-testable detection of which faction-completion thresholds a single unit crossed
    /// when the collection went from one count to another.
    /// </summary>
    public static class FactionMilestones
    {
        /// <summary>
        /// The 30% / 60% / 100% faction-completion thresholds, as fractions of roster size.
        /// </summary>
        public static readonly float[] Thresholds = { 0.30f, 0.60f, 1.00f };

        /// <summary>
        /// Indices (into Thresholds) of every threshold crossed going from ownedBefore to
        /// ownedAfter — more than one in a single jump, so the caller can tell which completions
        /// still need their picks.
        /// </summary>
        public static List<int> CrossedAll(int ownedBefore, int ownedAfter, int total)
        {
            List<int> crossed = new List<int>();
            // A zero or negative roster size, or a count that did not rise, crosses nothing.
            if (total <= 0 || ownedAfter <= ownedBefore)
            {
                return crossed;
            }

            for (int i = 0; i < Thresholds.Length; i++)
            {
                float t = Thresholds[i];
                // The 100% threshold is the roster being complete, not its count reaching a
                // fraction of it, so it is inclusive at the top as well as the bottom.
                bool crossed_in_range = t >= 1f
                    ? ownedAfter >= total && ownedBefore < total
                    : ownedBefore / (float)total <= t && t < ownedAfter / (float)total;
                // Fractional thresholds must be strictly exceeded: with 10 units in the roster,
                // going from 2 to 3 reaches exactly 30% and crosses nothing, 3 to 4 crosses index
                // 0, and 0 to 10 crosses all three.
                if (crossed_in_range)
                {
                    crossed.Add(i);
                }
            }

            return crossed;
        }
    }
}
