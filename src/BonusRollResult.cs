namespace RoguelikeMode.Roguelike
{
    /// <summary>The outcome of one chance roll.</summary>
    public class BonusRollResult
    {
        public float ChancePercent;
        public float Value01;
        public bool Success;
    }
}
