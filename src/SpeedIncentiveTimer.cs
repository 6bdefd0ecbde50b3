namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// A countdown that runs during a battle simulation. It starts at <see cref="StartPercent"/>,
    /// and every <see cref="TickSeconds"/> <see cref="ChancePercent"/> is multiplied by
    /// <see cref="DecayFactor"/>: 100, then 75, then 56.25 (100 * 0.75^n).
    /// Once the winner is decided the countdown stops and the percentage stays where it is.
    /// </summary>
    public static class SpeedIncentiveTimer
    {
        /// <summary>In simulation seconds.</summary>
        public const float TickSeconds = 10f;
        public const float DecayFactor = 0.75f;
        public const float StartPercent = 100f;

        /// <summary>A battle simulation has begun.</summary>
        public static bool Active { get; private set; }

        /// <summary>The clock is running; false once the match has been decided.</summary>
        public static bool Running { get; private set; }

        public static float SecondsRemaining { get; private set; }

        /// <summary>The current chance, in percent.</summary>
        public static float ChancePercent { get; set; }

        public static void OnBattleSimStarted()
        {
            if (Active) return;
            Active = true;
            Running = true;
            SecondsRemaining = TickSeconds;
            ChancePercent = StartPercent;
        }

        /// <summary>
        /// Advances the clock. Every full tick that elapses decays the chance once, so a
        /// large step can cross more than one tick.
        /// </summary>
        public static void Tick(float dt)
        {
            if (!Running) return;
            SecondsRemaining -= dt;
            while (SecondsRemaining <= 0f)
            {
                SecondsRemaining += TickSeconds;
                ChancePercent *= DecayFactor;
            }
        }

        /// <summary>Ends the current tick early: decays the chance and restarts the countdown.</summary>
        public static void ForceExpire()
        {
            SecondsRemaining = TickSeconds;
            ChancePercent *= DecayFactor;
        }

        public static void OnWinnerDecided()
        {
            Running = false;
        }

        public static void Clear()
        {
            Active = false;
            Running = false;
            SecondsRemaining = 0f;
            ChancePercent = 0f;
        }
    }
}
