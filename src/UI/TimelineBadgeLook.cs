/*
 * Holds shared, editable appearance values for timeline badges in one mutable instance; readers
 * pick up changes made to Current.
 */
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Appearance settings for the timeline badges.
    /// </summary>
    public sealed class TimelineBadgeLook
    {
        /// <summary>
        /// The only instance here, with public mutable fields, so a change affects every reader.
        /// </summary>
        public static readonly TimelineBadgeLook Current = new TimelineBadgeLook();

        public bool Bold;
        public bool Visible = true;
        public int MinCount = 2;
        public float Diameter = 35f;
        public float StrokeWidth = 3.05f;
        public Color FillColor = Color.black;
        public float Cutout = 2f;
        public float FontSize = 28.5f;
        public float Angle = -45f;
        public float Distance = 1f;
        public float Scale = 1f;
        public bool ScaleWithDisc = true;
        public float DefocusedAlpha = 1f;
    }
}
