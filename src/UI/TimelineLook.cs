/*
 * Holds the timeline's spacing, sizes, fade ranges and caption styling, as a default instance and
 * a classic preset chosen by For. XAt and StepsAt convert between a step offset from the selected
 * step and a signed X position. The band size properties are built from those values.
 */
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Timeline geometry and look, with a default (polygon) and a classic preset.
    /// </summary>
    public sealed class TimelineLook
    {
        public static readonly TimelineLook Current = new TimelineLook();

        public static readonly TimelineLook Classic = new TimelineLook
        {
            Spacing = 120f,
            SelectedSpacing = 120f,
            SelectedDiameter = 94f,
            Diameter = 64f,
            IconFraction = 0.62f,
            RingWidth = 4f,
            ConnectorHeight = 18f,
            ColorFadeStart = 0f,
            ColorFadeEnd = 1f,
            FadeStart = 4f,
            FadeEnd = 5f,
            CaptionSize = 22f,
            CaptionGap = 36f,
            CaptionColor = Color.white,
            CaptionBold = false,
            KindSize = 18f,
            KindGap = 30f,
            KindColor = Color.white,
            KindBold = false
        };

        public static TimelineLook For(RunTimeline.Look look)
        {
            // Only Polygon maps to Current; every other look uses Classic.
            return look == RunTimeline.Look.Polygon ? Current : Classic;
        }

        public float Spacing = 115f;
        public float SelectedSpacing = 150f;
        public float SelectedDiameter = 120f;
        public float Diameter = 64f;
        public float IconFraction = 0.62f;
        public float RingWidth = 4f;
        public float ConnectorHeight = 18f;

        public float ColorFadeStart;
        public float ColorFadeEnd = 3.5f;
        public float FadeStart = 4f;
        public float FadeEnd = 5f;

        public float CaptionSize = 30f;
        public float CaptionGap = 40f;
        public Color CaptionColor = Color.white;
        public bool CaptionBold;

        public float KindSize = 24f;
        public float KindGap = 40f;
        public Color KindColor = Color.white;
        public bool KindBold;

        /// <summary>Signed X of a step at offset d from the selected one.</summary>
        public float XAt(float d)
        {
            float a = Mathf.Abs(d);
            // The first step away uses SelectedSpacing and each later one uses Spacing. With the
            // defaults, d = 2.5 gives 150 + 1.5*115 = 322.5.
            float px = Mathf.Min(a, 1f) * SelectedSpacing + Mathf.Max(a - 1f, 0f) * Spacing;
            return d < 0f ? -px : px;
        }

        /// <summary>
        /// Inverse of XAt: the signed step offset at X.
        /// </summary>
        public float StepsAt(float x)
        {
            float a = Mathf.Abs(x);
            // Both spacings are floored at 1 to avoid dividing by zero. Below that floor the
            // result no longer inverts XAt. With the defaults, x = 322.5 gives 1 + 172.5/115 =
            // 2.5.
            float sel = Mathf.Max(SelectedSpacing, 1f);
            float px = a <= sel
                ? a / sel
                : 1f + (a - sel) / Mathf.Max(Spacing, 1f);
            return x < 0f ? -px : px;
        }

        /// <summary>X of the step at FadeEnd.</summary>
        public float HalfWidth { get { return XAt(Mathf.Max(FadeEnd, 0.5f)); } }

        public float BandWidth { get { return 2f * HalfWidth; } }

        /// <summary>
        /// Selected disc plus its ring on both sides plus 8. With the defaults, 120 + 8 + 8 = 136.
        /// </summary>
        public float BandHeight { get { return SelectedDiameter + 2f * RingWidth + 8f; } }
    }
}
