namespace RoguelikeMode.Roguelike.Patches
{
    /// <summary>How much a run depends on a patch being in place. A missing <c>Critical</c> gate
    /// would let a run do things it must not; everything else degrades one feature.</summary>
    public enum PatchTier
    {
        Critical,
        Feature,
        Guard,
        Dev,
    }
}
