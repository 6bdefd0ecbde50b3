using System.Collections.Generic;

namespace RoguelikeMode.Roguelike {
/// <summary>The ownership thresholds that pay a faction bonus pick. Crossed only when ownership
/// rises across them.</summary>
public static class FactionMilestones {
    /// <summary>Ownership fractions that pay a pick.</summary>
    public static readonly float[] Thresholds = { 0.30f, 0.60f, 1.00f };

    /// <summary>Every milestone (indexes into <see cref="Thresholds"/>) crossed going
    /// from ownedBefore to ownedAfter, ascending. Several can be crossed at once.</summary>
    public static List<int> CrossedAll(int ownedBefore, int ownedAfter, int total) {
        List<int> crossed = new List<int>();
        if (total <= 0 || ownedAfter <= ownedBefore) return crossed;
        float before = ownedBefore / (float)total;
        float after = ownedAfter / (float)total;
        for (int i = 0; i < Thresholds.Length; i++) {
            float threshold = Thresholds[i];
            // Full ownership is checked on the counts to avoid float rounding.
            bool crossedThis = threshold >= 1f ? (ownedAfter >= total && ownedBefore < total) : (before <= threshold && threshold < after);
            if (crossedThis) crossed.Add(i);
        }
        return crossed;
    }

    /// <summary>The highest milestone (index into <see cref="Thresholds"/>)
    /// crossed going from ownedBefore to ownedAfter, or -1.</summary>
    public static int Crossed(int ownedBefore, int ownedAfter, int total) {
        List<int> all = CrossedAll(ownedBefore, ownedAfter, total);
        return all.Count > 0 ? all[all.Count - 1] : -1;
    }
}
}
