/*
 * Enums naming the item, bonus, scaling and event kinds, plus RoguelikeState, the static state the
 * patches read: the running session, whether a battle is active, the selected level and its
 * faction, and the results carried back from a battle.
 */
using System;
using Landfall.TABS;
using Landfall.TABS.AchievementSystem;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    public enum ItemKind { Health, Damage, Speed, Cost, Haste, MeleeDamage, Range,
        FreeRefreshes, GoldPerUnit, EnemySpeed, FirearmDamage, ExtraOption,
        ShieldDamage, EnemyDamage, ButcherKnife
    }
    public enum BonusScaling { None, Positive, Negative }
    /// <summary>Per-faction bonus kinds of the field mode.</summary>
    public enum FactionBonusKind { Damage, Health, Speed, Cost, Haste, Gold, HomeField, Crowd, Range,
        Refresh, Mitosis, Luck, Superiority }

    public enum RoguelikeEventType { SelectUnit, SelectLevel, Battle, Win, SelectFactionBonus, Shop, FreeCards }

    public static class RoguelikeState
    {
        public static RoguelikeSession Current;
        /// <summary>
        /// The roster, spawn, label and cost patches return early while this is false, leaving
        /// vanilla behaviour in place.
        /// </summary>
        public static bool BattleActive;
        public static TABSCampaignLevelAsset CurrentLevelAsset;
        /// <summary>Faction of the selected field level.</summary>
        public static string CurrentLevelFactionId;
        public static bool LastResultWin;
        public static bool ReturnedFromBattle;
        public static bool ReturnedFromBattleWin;
        public static BonusRollResult PendingBonusRoll;
    }
}
