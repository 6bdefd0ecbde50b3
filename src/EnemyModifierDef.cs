/*
 * Holds one enemy modifier as data and delegates; the accessors pick the player-side variant when
 * it is set and otherwise fall back to the default one.
 */
using System;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// One enemy modifier: its texts, its effects and the units it can bind to.
    public sealed class EnemyModifierDef
    {
        public string Id;
        public string Name;
        public System.Func<RoguelikeSession, string> Description;

        /// <summary>Source of <see cref="Size"/>; null means 1.</summary>
        public System.Func<float> SizeOf;

        /// Weight of the modifier; 1 by default.
        public float Weight = 1f;

        /// Applied to a unit of the given team.
        public System.Action<Unit, Team> Apply;

        /// Fires when the unit dies.
        public System.Action<Unit> OnKilled;

        /// Which enemy blueprints this modifier can bind to. Null = everything.
        public System.Func<UnitBlueprint, bool> Allows;

        /// Description for the player's side; null falls back to Description.
        public System.Func<RoguelikeSession, string> PlayerDescription;

        /// <summary>
        /// On-death effect for the player's side; null falls back to OnKilled.
        /// </summary>
        public System.Action<Unit> PlayerOnKilled;

        /// <summary>
        /// Kill effect for the player's side.
        /// </summary>
        public System.Action<Unit, Unit> PlayerOnKill;

        /// <summary>Inert on-kill, for modifiers that act WHILE the unit lives.</summary>
        public static readonly System.Action<Unit> NoEffect = u =>
        {
        };

        /// <summary>
        /// The on-death effect for the given side.
        /// </summary>
        public System.Action<Unit> OnKilledFor(Team team)
        {
            // Only Team.Player can use PlayerOnKilled; every other team gets OnKilled, which may
            // itself be null.
            return team == Team.Player && PlayerOnKilled != null ? PlayerOnKilled : OnKilled;
        }

        /// <summary>
        /// Returns null when the chosen delegate is null, so a player-side modifier without either
        /// description has no text.
        /// </summary>
        public string DescriptionFor(RoguelikeSession s, Team team)
        {
            Func<RoguelikeSession, string> f =
                team == Team.Player && PlayerDescription != null ? PlayerDescription : Description;
            return f == null ? null : f(s);
        }

        /// <summary>The value of SizeOf, or 1 without one.</summary>
        public Single Size
        {
            // Calls SizeOf on every read; nothing is cached.
            get { return SizeOf == null ? 1f : SizeOf(); }
        }
    }
}
