/*
 * Describes one line on the back of a card: text that can be styled as a header, an optional
 * colour, and an icon given either directly or through a loader. A line with neither text nor icon
 * counts as a spacer.
 */
using System;
using UnityEngine;
namespace RoguelikeMode.Roguelike.UI
{
    public class CardBackLine
    {
        public string Text;

        public bool Header;

        public Color? Color;

        public Sprite Icon;

        public Color? IconColor;

        public Action<Action<Sprite>> IconLoader;

        /// <summary>
        /// True when a sprite is set or a loader is given to supply one later.
        /// </summary>
        public bool HasIcon
        {
            get
            {
                if (Icon == null)
                {
                    return IconLoader != null;
                }

                return true;
            }
        }

        /// <summary>
        /// A line with an icon but no text is not a spacer; Spacer() returns a line with neither.
        /// </summary>
        public bool IsSpacer
        {
            get
            {
                if (string.IsNullOrEmpty(Text))
                {
                    return !HasIcon;
                }

                return false;
            }
        }

        public static CardBackLine Spacer()
        {
            return new CardBackLine();
        }
    }
}
