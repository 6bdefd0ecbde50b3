/*
 * Declares what UI code can ask of a card's visual: hover state with a change event, milestone
 * styling, shadow, rendering and silhouette toggles, a center label, flipping and a state
 * snapshot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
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

        /// <summary>
        /// Only on is required, since hold defaults to -1 and milestoneOverride to false.
        /// </summary>
        void SimulateHover(bool on, float hold = -1f, bool milestoneOverride = false);

        void SetLabelsShown(bool on);

        void SetMilestoneHover(bool on);

        void HideWithShadow();

        void SyncShadow();

        void SetRendering(bool on);

        bool IsRendering { get; }

        void SetSilhouette(bool on);

        void SetCenterLabel(string text, Sprite icon, Color color);

        bool SimulateFlip(bool on);

        /// <summary>
        /// Values are typed as object, so readers must cast them.
        /// </summary>
        Dictionary<string, object> DescribeState();
    }
}
