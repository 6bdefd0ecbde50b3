/*
 * Shared definitions for the run mode. They cover item kinds, fixed pick id strings, what follows
 * a battle, the event types of a run, and the UI contracts for card views, gold sparkle styles,
 * recap animation steps and shop offers.
 */
using System;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    public enum BonusScaling { None, Positive, Negative }

    public enum ItemKind { Health, Damage, Speed, Cost, Haste, MeleeDamage, Range, FreeRefreshes, GoldPerUnit, EnemySpeed, FirearmDamage, ExtraOption, ShieldDamage, EnemyDamage, ButcherKnife, Interest, CrownAll }

    /// <summary>
    /// Uppercase marker strings compared as plain text, so any ordinary pick id must differ from
    /// all four.
    /// </summary>
    public static class PickIds
    {
        public const string Claimed = "CLAIMED";
        public const string Continue = "CONTINUE";
        public const string Forfeit = "FORFEIT";
        public const string Skipped = "SKIPPED";
    }

    public enum PostBattleIntent { None, RetryInPlace, ContinueArmed, MenuAfterWin, MenuAfterLoss, MenuHome }

    public enum RoguelikeEventType { SelectUnit, SelectLevel, Battle, Win, SelectFactionBonus, Shop, FreeCards, Lose, SelectUnitBonus }
}
namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// The contract a card view must meet: hit area, visible size, hover state and its event,
    /// milestone look, shadow, rendering and silhouette toggles, and a centre label with an icon
    /// and colours.
    /// </summary>
    public interface ICardView
    {
        RectTransform HitArea { get; }
        Vector2 VisibleCardSize { get; }
        bool AnimationOwned { get; set; }
        Sprite FactionSprite { get; }
        bool IsMilestone { get; }
        Color MilestoneTint { get; }
        bool IsHovered { get; }

        event Action<bool> HoverChanged;

        void SimulateHover(bool on);
        void SetLabelsShown(bool on);
        void SetMilestoneHover(bool on);
        void HideWithShadow();
        void SyncShadow();
        void SetRendering(bool on);
        bool IsRendering { get; }
        bool IsKeyhole { get; }
        void SetSilhouette(bool on);
        void SetCenterLabel(string text, Sprite icon, Color color, Color iconColor);
    }

    /// <summary>
    /// Build takes only the host, while Apply also takes GoldMaterial.Settings.
    /// </summary>
    public interface IGoldSparkleStyle
    {
        void Build(GoldSparkles host);
        void Apply(GoldSparkles host, GoldMaterial.Settings s);
    }

    /// <summary>
    /// Declared in playback order with Done last, so inserting a step shifts the numbers of the
    /// steps after it.
    /// </summary>
    public enum RecapStep { Overlay, Wireframe, Camera, Title, Panel, Axes, Grid, Bars, Icons, Stats, Prompt, Done }

    // A shop offer: either a card or an item.
    public enum ShopOfferKind { Card, Item }
}
