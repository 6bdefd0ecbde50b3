/*
 * Runs the battle countdown that shrinks the time bonus chance. OnBattleSimStarted reads the run's
 * tuning and starts the clock, at most once until Clear runs. Tick is fed frame time and
 * multiplies ChancePercent by the decay factor each time a full period passes. OnWinnerDecided
 * freezes the values, and the HUD reads these static properties directly.
 */
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    public static class TimeBonusTimer
    {
        public const int DefaultTimeBonusCountdown = 10;
        public const float DefaultTimeBonusDecreaseRate = 0.75f;
        public const float StartPercent = 100f;

        public static bool Active { get; private set; }
        public static bool Running { get; private set; }

        /// <summary>True when the current battle offers a time bonus.</summary>
        public static bool Offered { get; private set; }
        public static float SecondsRemaining { get; private set; }

        /// <summary>Seconds between two decay steps of the bonus chance.</summary>
        public static float TickSeconds { get; private set; } = DefaultTimeBonusCountdown;
        internal static float DecayFactor { get; private set; } = DefaultTimeBonusDecreaseRate;
        public static float ChancePercent { get; internal set; }

        public static void OnBattleSimStarted()
        {
            // Active blocks a second start, so repeated sim starts keep the clock already running,
            // and Clear has to run before the next battle.
            if (Active)
                return;
            var s = RoguelikeState.Current;
            var t = RunTuning.Of(s);
            // Each period lasts at least one second, so the catch-up loop in Tick always ends.
            TickSeconds = Mathf.Max(1, t.TimeBonusCountdown);
            DecayFactor = Mathf.Clamp01(t.TimeBonusDecreaseRate);
            var battle = s?.CurrentEvent as BattleEvent;
            // When there is no battle event, including when there is no session, the bonus counts
            // as offered.
            Offered = battle == null || battle.TimeBonus;
            Active = true;
            Running = true;
            SecondsRemaining = TickSeconds;
            ChancePercent = StartPercent;
        }

        public static void Tick(float dt)
        {
            if (!Running || !Offered)
                return;
            SecondsRemaining -= dt;
            // Example: with 10-second periods, a 0.75 decay and 10 seconds left, a 25-second step
            // drops the clock to -15. It then climbs to -5 and then 5, decaying twice, from 100 to
            // 56.25.
            while (SecondsRemaining <= 0f)
            {
                SecondsRemaining += TickSeconds;
                ChancePercent *= DecayFactor;
            }
        }

        /// <summary>Stops the clock once the battle's winner is decided.</summary>
        public static void OnWinnerDecided()
            => Running = false;

        public static void Clear()
        {
            Active = false;
            Running = false;
            Offered = false;
            SecondsRemaining = 0f;
            ChancePercent = 0f;
        }
    }
}
