/*
 * Holds everything a grid cell needs to draw one card or item: label, badges, cost and bottom
 * labels with optional icons and colours, frame styling, back-face lines and a pick callback.
 * Colour fields are nullable, so an unset colour can be told apart from any real colour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace RoguelikeMode.Roguelike.UI
{
    public class CardChoice
    {
        public string Label;

        public bool Localized;

        public string Hover;

        public string Badge;

        public string Description;

        public string Badge2;

        public Color? Badge2Color;

        /// <summary>
        /// Shows the cost row as BadgeIconCount copies of the loaded icon, in place of the badge.
        /// </summary>
        public Action<Action<Sprite>> BadgeIconLoader;

        public int BadgeIconCount;

        public string CostLabel;

        public Color? CostLabelColor;

        public Sprite CostLabelIcon;

        public Color? CostLabelIconColor;

        public Sprite BottomLabelIcon;

        public Color? BottomLabelIconColor;

        public bool BottomLabelIconLeading;

        /// <summary>
        /// The loader is handed a callback that receives the sprite, so the icon can be supplied
        /// after the card is built.
        /// </summary>
        public Action<Action<Sprite>> IconLoader;

        public bool DarkCard;

        public bool Use3DCard;

        public Color? FactionColor;

        public bool GoldFrame;

        public Color? GoldTint;

        public Action<Action<Sprite>> FactionIconLoader;

        public string FactionLabel;

        public string BottomLabel;

        public Color? BottomLabelColor;

        public List<CardBackLine> BackLines;

        public bool WideIcon;

        public bool MultilineLabel;

        public bool Milestone;

        public bool UnitMilestone;

        public Action OnPickStart;
    }
}
