/*
 * Enums for the damage-over-time kinds and the faction bonus kinds a faction can carry.
 */
using Landfall.TABS;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    // DOT kinds the player can be immune to.
    public enum DotKind { Other, Fire, Poison }

    /// <summary>
    /// Members take implicit values from 0, so inserting or reordering shifts their numbers.
    /// </summary>
    public enum FactionBonusKind
    {
        Damage,
        Health,
        Speed,
        Cost,
        Haste,
        Gold,
        HomeField,
        Crowd,
        Range,
        Refresh,
        Mitosis,
        Luck,
        Superiority,
        Midas
    }
}
