/*
 * Reports which fixed copy-count thresholds a change in one unit's copy count crossed, working
 * from the counts alone.
 */
using System.Collections.Generic;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// Pure, unit-testable detection of which unit-copy milestones a single add or removal crossed.
    /// </summary>
    public static class UnitMilestones
    {
        /// <summary>
        /// The 4 / 12 / 36 unit-copy thresholds.
        /// </summary>
        public static readonly int[] Thresholds = { 4, 12, 36 };

        /// <summary>
        /// Indices (into Thresholds) of every threshold crossed going from one copy count to
        /// another — more than one in a single jump, so the caller can tell which unit kinds still
        /// need their picks. Only an upward crossing raises a milestone; falling back across one
        /// does not take the bonus away.
        /// </summary>
        public static List<int> CrossedAll(int copiesBefore, int copiesAfter)
        {
            List<int> crossed = new List<int>();
            // Equal or falling counts return nothing, so a removal never reports or revokes a
            // milestone.
            if (copiesAfter <= copiesBefore)
            {
                return crossed;
            }

            for (int i = 0; i < Thresholds.Length; i++)
            {
                int t = Thresholds[i];
                // Reaching a threshold exactly counts: 3 to 4 crosses index 0, 3 to 12 crosses
                // indices 0 and 1, and 4 to 5 crosses none because 4 was already reached.
                if (copiesBefore < t && t <= copiesAfter)
                {
                    crossed.Add(i);
                }
            }

            return crossed;
        }
    }
}
