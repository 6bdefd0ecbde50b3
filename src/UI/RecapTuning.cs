/*
 * Holds the tunable numbers, colours and switches for the end-of-run recap screen in one mutable
 * object reached through Current. Readers take values from that shared instance each time they
 * need them, so a field edited at runtime takes effect on their next read. RecapWireView pulls the
 * wire colours, widths, fade range, MSAA count, clear colour, field-of-view override and the band
 * override, normal and depth fill settings from here on every ApplyMaterials and Render call. The
 * remaining fields are plain layout sizes, font sizes, colours and timings for the recap layout,
 * chart, hover and tooltip, and they carry no logic of their own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    public sealed class RecapTuning
    {
        /// <summary>
        /// The reference is readonly but every field is public and writable. All callers share one
        /// object, and an edit made through any reference is seen by every reader.
        /// </summary>
        public static readonly RecapTuning Current = new RecapTuning();

        /// <summary>
        /// These three switches start false, as bool fields do in C#. RecapWireView applies the
        /// normal and depth fills to the world material only when NormalFillOn or DepthFogOn is
        /// true and a band rect is set.
        /// </summary>
        public bool DepthFogOn;
        public bool NormalFillOn;
        public bool PolygonOn;
        /// <summary>
        /// Zero or below means Render keeps the game camera's own fieldOfView. A positive value
        /// replaces it. For example, 50 builds the projection with a 50 degree vertical FOV.
        /// </summary>
        public float FovOverride;
        public float HoverShaderVertexSize;
        public float HoverShaderCursorStrength;
        public float TooltipAccentWidth;
        public Vector2 TitlePosition = new Vector2(0f, 420f);
        public Vector2 TitleSize = new Vector2(1400f, 90f);
        public Vector2 WidgetSize = new Vector2(1400f, 600f);
        public Vector2 WidgetCentre = new Vector2(0f, -30f);
        public float ChartSplit = 0.5f;
        /// <summary>
        /// An alpha of 0 makes this colour, and the other all-zero background colours below, fully
        /// transparent by default.
        /// </summary>
        public Color PanelColor = new Color(0f, 0f, 0f, 0f);
        public Vector2 PromptPosition = new Vector2(0f, -470f);
        public Vector2 PromptSize = new Vector2(1044f, 100f);
        public float LedgerWidth = 460f;
        public Vector2 LedgerPosition = new Vector2(0f, 210f);
        public float LedgerTitleHeight = 50f;
        public float LedgerRuleGap = 10f;
        public float LedgerRowHeight = 80f;
        public Color StatsHeaderBackground = new Color(0f, 0f, 0f, 0f);
        public Color StatsBackground = new Color(0f, 0f, 0f, 0f);
        public float StatsBackgroundGrow = 20f;
        public float TitleFontSize = 72f;
        public float LedgerTitleFontSize = 40f;
        public float LedgerNameFontSize = 32f;
        public float LedgerValueFontSize = 44f;
        public float PromptFontSize = 48f;
        public float PromptMinFontSize = 18f;
        public float ValueFontSize = 26f;
        public float SourceLabelFontSize = 22f;
        public float SourceLabelMinFontSize = 14f;
        public Color TitleColor = Color.white;
        public Color LedgerTitleColor = Color.white;
        public Color LedgerNameColor = new Color(0.855f, 0.855f, 0.855f, 1f);
        public Color LedgerValueColor = Color.white;
        public Color PromptColor = Color.white;
        public Color AxisColor = new Color(1f, 1f, 1f, 0.85f);
        public Color GridColor = new Color(1f, 1f, 1f, 0.12f);
        public Color LabelColor = new Color(1f, 1f, 1f, 0.75f);
        public Color ValueColor = Color.white;
        public Color FallbackBarColor = new Color(0.78f, 0.24f, 0.22f, 1f);
        public Color DefaultLabelColor = new Color(0.55f, 0.45f, 0.72f, 1f);
        /// <summary>
        /// Keys use the default string comparer, so a lookup must match case and spacing exactly.
        /// For example, "fire" does not find the "Fire" entry.
        /// </summary>
        public Dictionary<string, Color> SourceColors = new Dictionary<string, Color>
        {
            { "Fire", new Color(1f, 0.55f, 0.15f, 1f) },
            { "Poison", new Color(0.45f, 0.80f, 0.30f, 1f) },
            { "Water", new Color(0.30f, 0.60f, 0.95f, 1f) },
            { "Fall", new Color(0.55f, 0.62f, 0.70f, 1f) },
            { "Impact", new Color(0.48f, 0.52f, 0.60f, 1f) },
            { "Out of Bounds", new Color(0.40f, 0.44f, 0.52f, 1f) },
            { "Friendly Fire", new Color(0.25f, 0.42f, 0.85f, 1f) },
            { "Frozen", new Color(0.60f, 0.85f, 0.95f, 1f) },
            { "Unknown", new Color(0.35f, 0.35f, 0.35f, 1f) }
        };
        public Vector2 PlotSize = new Vector2(540f, 300f);
        public Vector2 PlotCentre = new Vector2(0f, -40f);
        public float ChartHeadingClearance = 40f;
        public float ChartTitleHeight = 50f;
        public float ChartRuleGap = 10f;
        public float ChartTitleFontSize = 40f;
        public Color ChartTitleColor = Color.white;
        public Color ChartHeaderBackground = new Color(0f, 0f, 0f, 0f);
        public Color ChartBackground = new Color(0f, 0f, 0f, 0f);
        public float ChartBackgroundGrow = 20f;
        public float AxisWidth = 3f;
        public float GridWidth = 2f;
        public float BarFrac = 0.6f;
        public float MaxBarWidth = 38f;
        public float ValueGap = 6f;
        public float ValueHeight = 34f;
        public float IconGap = 12f;
        public float MaxIconSize = 64f;
        public float IconSlotFrac = 0.8f;
        public float SourceLabelHeight = 64f;
        public int TargetTicks = 4;
        public float EdgeFadeLeftPct = 5f;
        public float EdgeFadeRightPct = 10f;
        /// <summary>
        /// UnitWire and UnitWireWidth go to the unit material copy, and WorldWire and
        /// WorldWireWidth go to the world copy. Both copies share WireFill as their fill colour.
        /// </summary>
        public Color UnitWire = Color.white;
        public Color WorldWire = new Color(0.42f, 0.42f, 0.42f, 1f);
        public Color WireFill = Color.black;
        /// <summary>
        /// Render clears both colour and depth of the wire target to this colour every frame,
        /// before any wire is drawn.
        /// </summary>
        public Color ClearColor = Color.black;
        public float UnitWireWidth = 0.55f;
        public float WorldWireWidth = 0.40f;
        /// <summary>
        /// Only the world material receives this fade range, 60 to 220 by default. The unit
        /// material always gets 0 for both ends.
        /// </summary>
        public float WorldFadeStart = 60f;
        public float WorldFadeEnd = 220f;
        /// <summary>
        /// When true, the unit material is set to CullMode.Off so back faces draw as well. World
        /// geometry always uses CullMode.Back.
        /// </summary>
        public bool UnitDoubleSided = true;
        /// <summary>
        /// EnsureTarget clamps this value to 1..8 and then takes the closest power of two. For
        /// example, 5 becomes 4, 12 becomes 8 and 0 becomes 1.
        /// </summary>
        public int Msaa = 4;
        public float DepthFillStrength = 1.0f;
        public Color DepthFarColor = new Color(1f, 0f, 0.004f, 1f);
        public float NormalFillStrength = 0.6f;
        /// <summary>
        /// The override is applied only while a band rect is set. Units also need WireOverrideUnits
        /// to be true, so turning that off keeps units in their normal wire colours inside the
        /// band.
        /// </summary>
        public bool WireOverrideOn = true;
        public bool WireOverrideUnits = true;
        public Color OverrideWire = new Color(0.086f, 0.086f, 0.086f, 1f);
        public float OverrideWireWidth = 0.25f;
        public Color OverrideFill = new Color(0.286f, 0.286f, 0.286f, 1f);
        public float PolygonOpacity = 0.235f;
        public float PolygonSweepSpeed = 2f;
        public float ElevationDeg = 20f;
        public float OrbitDegPerSec = 15f;
        public float RadiusPerSize = 2.4f;
        public float MinRadius = 5f;
        public float MaxRadius = 30f;
        public float PivotHeightFrac = 0.25f;
        public float DefaultSize = 2.5f;
        public float TimelineSpeed = 1f;
        /// <summary>
        /// StepLead and StepDuration each hold eleven entries.
        /// </summary>
        public float[] StepLead = { 0f, 0.2f, 0f, 0.9f, 0.3f, 0.45f, 0.2f, 0.25f, 0.3f, 0.3f, 0.6f };
        public float[] StepDuration = { 0.3f, 1f, 1.5f, 0.35f, 0.55f, 0.35f, 0.35f, 0.9f, 0.35f, 0.6f, 0.4f };
        public float StatStagger = 0.35f;
        public float GrowSec = 0.4f;
        public float GrowStaggerSec = 0.08f;
        public float DragThreshold = 4f;
        public float DragVelocitySec = 0.06f;
        public float MaxFlickPerSec = 40f;
        public float RubberBand = 0.35f;
        public float CarrySec = 0.3f;
        public float SettleSec = 0.18f;
        public Vector2 HoverScale = new Vector2(1.3f, 1.01f);
        public Vector2 HoverGrowSec = new Vector2(0.12f, 0.18f);
        public float HoverHitPad = 8f;
        public float HoverMinHitHeight = 24f;
        public bool HoverShaderOn = true;
        public float HoverShaderOpacity = 1f;
        public Vector2 HoverShaderFadeSec = new Vector2(0.15f, 0.25f);
        public float HoverShaderSaturation = 1f;
        public float HoverShaderValue = 1f;
        public float HoverShaderCellSize = 65f;
        public float HoverShaderWarpStrength = 1f;
        public float HoverShaderWarpSpeed = 1f;
        public float HoverShaderLightStrength = 0.37f;
        public float HoverShaderRelief = 0.37f;
        public float HoverShaderEdgeStrength = 0.995f;
        public float HoverShaderCursorRange = 1f;
        public Vector2 TooltipOffset = new Vector2(20f, 0f);
        public Vector2 TooltipPadding = new Vector2(14f, 8f);
        public float TooltipFontSize = 26f;
        public Color TooltipTextColor = Color.white;
        public Color TooltipBackground = new Color(0f, 0f, 0f, 0.85f);
        public float TooltipFadeSec = 0.10f;
        public float TooltipPopScale = 0.9f;
    }
}
