/*
 * Turns a bundled gold material into a per-model copy, drives it from a settings block loaded from
 * an embedded JSON preset, and adds twinkling particle sparkles sized to the model. Dress is the
 * main path: FromPreset copies the variant's material and runs Apply, which writes every dial into
 * shader properties; ApplyTo then points every mesh renderer at that one copy; finally
 * GoldSparkles.Attach measures the model, builds the style's particle passes, and Apply pushes the
 * same settings into them. After dressing, a host must call Tick each frame to advance the sheen
 * and flicker clocks, and Destroy on the material and destroying the sparkle component release the
 * copies they made. The parsed preset is cached statically, so per-card code clones its Settings
 * rather than editing it.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>The dev shader editor's <c>_gold.hlsl</c>, reproduced in C#.</summary>
    /// <remarks>
    /// Everything the gold module computes is either uniform (the same for every fragment) or
    /// a pure function of the world position, so it all happens here and the shader is one
    /// texture sample and one multiply:
    /// <list type="bullet">
    ///   <item>The lighting runs in WORLD space - the same space the editor traces its rays in,
    ///     which is the whole reason a rotating card does not rotate the highlights.</item>
    ///   <item>The sheen and flicker are world sweeps: <c>kind</c> 0 = plain horizontal,
    ///     1 = diagonal, 3 = strewn as hash sparks. The triangular 0..1 clock runs in float64
    ///     (a triangular in float32 loses the low exponent bits at mid-range and turns the
    ///     sweep into vertical banding), and the result comes back centred on zero - as a 0..1
    ///     value it added a tint to every fragment and washed the whole card pale.</item>
    ///   <item>The glint is a hash of the WORLD position into one of <c>_Facets</c> cells. Each
    ///     cell carries its own light direction, defaulting to the shared one; the glitter
    ///     colour is a hue palette spread by the cell and snapped to named colours, so every
    ///     facet settles on its own colour rather than the palette blending in flat.</item>
    /// </list>
    /// Colours are linear end to end, matching the editor's callables.
    /// </remarks>
    public sealed class GoldMaterial
    {
        /// <summary>
        /// Property IDs are resolved once per class so that Apply and the per-frame Tick set values
        /// by integer id rather than by string name.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int LightDirId = Shader.PropertyToID("_LightDir");
        private static readonly int LightStrengthId = Shader.PropertyToID("_LightStrength");
        private static readonly int AmbientId = Shader.PropertyToID("_Ambient");
        private static readonly int EnvStrengthId = Shader.PropertyToID("_EnvStrength");
        private static readonly int SpecularId = Shader.PropertyToID("_Specular");
        private static readonly int GlossId = Shader.PropertyToID("_Gloss");
        private static readonly int RimId = Shader.PropertyToID("_Rim");
        private static readonly int SheenStrengthId = Shader.PropertyToID("_SheenStrength");
        private static readonly int FacetFlatId = Shader.PropertyToID("_FacetFlat");
        private static readonly int FacetJitterId = Shader.PropertyToID("_FacetJitter");
        private static readonly int FacetHueJitterId = Shader.PropertyToID("_FacetHueJitter");
        private static readonly int SeedId = Shader.PropertyToID("_Seed");
        private static readonly int GlitterDensityId = Shader.PropertyToID("_GlitterDensity");
        private static readonly int GlitterSizeId = Shader.PropertyToID("_GlitterSize");
        private static readonly int GlitterStrengthId = Shader.PropertyToID("_GlitterStrength");
        private static readonly int GlitterOnId = Shader.PropertyToID("_GlitterOn");
        /// <summary>
        /// These three clock properties are written only by Tick; every other id here is written
        /// only by Apply.
        /// </summary>
        private static readonly int AnimTimeId = Shader.PropertyToID("_AnimTime");
        private static readonly int SheenTimeId = Shader.PropertyToID("_SheenTime");
        private static readonly int FlickerTimeId = Shader.PropertyToID("_FlickerTime");

        /// <summary>
        /// What <c>Tick</c> wraps the shader's clocks at, seconds. The pieces of
        /// <c>animTime * speed</c> are not commensurable over a month of uptime, so the sweeps
        /// would jump sideways when the game had been running a while. The wrap keeps the
        /// clocks small enough to stay precise.
        /// </summary>
        public const float ClockWrapSec = 3840f;

        /// <summary>
        /// The shipped gold - the editor's <c>class_watcher_gold-material</c> blob beside the
        /// fog, heat and orb presets: art recipe, look, dials and a recorded capture viewpoint.
        /// Board install: <c>GoldMaterial.Dress(model, GoldMaterial.CrownPreset, out var
        /// sparkles)</c> dresses a whole character in place - the mesh never moves, and the
        /// palette(s) are untouched wherever they still bind. A missing art pack returns null,
        /// and the caller keeps the original materials.
        /// </summary>
        public const string ShippedPresetName = "gold-material";

        /// <summary>
        /// Null until CrownPreset is first read; it is then filled once and kept for the whole run.
        /// </summary>
        private static ShippedPreset crownPreset;

        /// <summary>The preset colours reach as the user's, parsed once: per-card state copies the settings off it.</summary>
        public static ShippedPreset CrownPreset
        {
            // Load never returns null, so the cache is set by the first read even when the
            // embedded file is missing and defaults are used.
            get { return crownPreset ?? (crownPreset = ShippedPreset.Load(ShippedPresetName)); }
        }

        /// <summary>The settings as a watcher blob holds them - the unity editor's class_watcher_<name>.json.</summary>
        /// <remarks>
        /// The editor's gold dialog has MetalAssets' page/pack/preset recipe and look controls,
        /// and the blob section is what a save wrote: which MR materials (standard, gold, tan,
        /// silver, platinum, at 4K) with which recipe - the gold module is gold/1 - and the
        /// dial settings. The view flags are the dialog's capture toggles, and the camera the
        /// captured viewpoint (the dialog parses it back to a unity euler before the blob takes
        /// root).
        /// </remarks>
        public class ShippedPreset
        {
            /// <summary>
            /// Matched against CardAssets.GoldVariants by Letter in GoldVariant; the default "B"
            /// applies when the blob has no Variant key.
            /// </summary>
            public string Variant = "B";
            public ViewFlags View = new ViewFlags();
            public Settings Settings = Settings.Defaults();

            /// <summary>The art behind the letter: which MR gold file, and the bar colour that picks it.</summary>
            [JsonIgnore]
            public CardAssets.GoldVariant GoldVariant
            {
                get
                {
                    // A linear scan in which the first candidate whose Letter matches wins.
                    foreach (var candidate in CardAssets.GoldVariants)
                        if (candidate.Letter == Variant) return candidate;
                    // A letter with no match, for example "Z", falls back to element 1 of the
                    // variant list rather than failing.
                    return CardAssets.GoldVariants[1];
                }
            }

            /// <summary>
            /// Every path returns a usable preset: a missing resource, bad JSON or any other
            /// exception yields the defaults, so callers can read Settings and View without null
            /// checks.
            /// </summary>
            public static ShippedPreset Load(string name)
            {
                var preset = new ShippedPreset();
                try
                {
                    // The resource name is a fixed prefix plus the name, so "gold-material" reads
                    // "RoguelikeMode.shader_config.gold-material.json".
                    var json = LowPolyTheme.ReadEmbedded("RoguelikeMode.shader_config." + name + ".json");
                    if (json == null)
                    {
                        Log.Warn("Gold preset '" + name + "' is not embedded; using the default gold.");
                        return preset;
                    }
                    // Populate keeps the member initializers for any key the blob omits.
                    JsonConvert.PopulateObject(json, preset);
                    // An explicit JSON null for "Settings" or "View" would leave the member null
                    // after PopulateObject, so both are restored to defaults here.
                    if (preset.Settings == null) preset.Settings = Settings.Defaults();
                    if (preset.View == null) preset.View = new ViewFlags();
                }
                catch (System.Exception ex)
                {
                    Log.Warn("Gold preset '" + name + "' failed to load, using the default gold: " + ex.Message);
                    // A fresh preset replaces the one being populated, because the exception may
                    // have come after some fields were already written.
                    preset = new ShippedPreset();
                }
                return preset;
            }

            public class ViewFlags
            {
                /// <summary>
                /// When false, Dress skips the sparkle system entirely and its out parameter stays
                /// null.
                /// </summary>
                public bool Sparkles = true;
            }
        }

        /// <summary>Dress every mesh under a character: one shared gold over all of them,
        /// with the editor's sparkle parameters.</summary>
        /// <remarks>
        /// Shared because the gold is a function of WORLD position, so two cards gilt from one
        /// instance flash facet by facet; the sparkle system is per-position anyway, which is
        /// what keeps a busy card from drawing every sparkle once and atlasing it.
        /// </remarks>
        public static GoldMaterial Dress(GameObject model, ShippedPreset preset, out GoldSparkles sparkles)
        {
            // The out parameter is assigned first, so every early return leaves it null.
            sparkles = null;
            if (model == null) return null;
            // FromPreset returns null for a null preset or when the variant's material cannot be
            // found; in that case the model is left untouched.
            var gold = FromPreset(preset);
            if (gold == null) return null;          // no art - keep the original materials
            // All mesh renderers under the model now share the one gold copy; the sparkle holders
            // added next carry ParticleSystemRenderers, which ApplyTo would skip anyway.
            gold.ApplyTo(model);
            var variant = preset.GoldVariant;
            if (preset.View.Sparkles)
            {
                // The sparkle material comes from the variant's SparklePath; if that lookup yields
                // null, Attach adds nothing and returns null, while the gold stays applied.
                sparkles = GoldSparkles.Attach(model,
                    CardAssets.MaterialAt(variant.SparklePath), variant.NewStyle());
                // The sparkles take the preset's own settings, the same block the gold material
                // was given in FromPreset.
                if (sparkles != null) sparkles.Apply(preset.Settings);
            }
            return gold;
        }

        /// <summary>The board's dressing read path: the settings as a plain preset, or the default gold when there is no settings file.</summary>
        public static GoldMaterial FromPreset(ShippedPreset preset)
        {
            // A null preset passes null settings, and the overload below returns null for it.
            return FromPreset(preset, preset != null ? preset.Settings : null);
        }

        /// <summary>A gold material for a preset's variant carrying the given settings - what the per-card state reads back out of the file, live dial changes included.</summary>
        public static GoldMaterial FromPreset(ShippedPreset preset, Settings settings)
        {
            // The null check runs before GoldVariant is read, because that property dereferences
            // the preset.
            if (preset == null) return null;
            var variant = preset.GoldVariant;
            // A missing art file gives a null material; returning null here is how callers learn
            // to keep their original materials.
            var source = CardAssets.MaterialAt(variant.Path);
            if (source == null) return null;
            // The material is tagged with the resolved variant's letter, which later selects the
            // GlitterA, GlitterB or GlitterC flag in Apply.
            var gold = new GoldMaterial(source, variant.Letter);
            // A null settings argument falls back to the preset's own block, so the material
            // always receives some dials when the preset has them.
            gold.Apply(settings ?? preset.Settings);
            return gold;
        }

        /// <summary>The settings as the editor's _gold.json holds them; field names are the .cs calls' words.</summary>
        public class Settings
        {
            /// <summary>
            /// Hue wraps and Saturation clamps only when BaseColor is built: a Hue of 1.12 reads as
            /// 0.12, and a Saturation of 1.3 reads as 1.
            /// </summary>
            public float Hue = 0.12f;
            public float Saturation = 0.72f;
            // Native unit saturating at 2, same meaning as the fog light, unlike the bare colours.
            public float LightStrength = 1f;
            /// <summary>
            /// LightAngle is an azimuth and LightElevation a height, both in degrees; they meet
            /// only in LightDirection.
            /// </summary>
            public float LightAngle = 135f;
            public float LightElevation = 35f;
            public float Ambient = 0.30f;
            public float EnvStrength = 0.7f;
            public float Specular = 1f, Gloss = 0.6f, Rim = 0.4f;

            /// <summary>
            /// Written straight to _SheenStrength; the sweep's timing comes separately from
            /// SheenSpeed through Tick.
            /// </summary>
            public float SheenStrength = 0.5f;
            /// <summary>Sweep clock rate, cycles per second; 0 holds the sheen still.</summary>
            public float SheenSpeed = 0.5f;

            /// <summary>
            /// Public fields are matched to the JSON keys by name during PopulateObject, so
            /// renaming a field silently drops that key from saved presets.
            /// </summary>
            public float FacetFlat = 1f, FacetJitter = 0.18f;
            public float FacetHueJitter = 0.02f;

            /// <summary>Per-facet flicker clock rate, cycles per second; the same clock as the
            /// sheen, so the two sweeps move together. 0 turns the flicker off.</summary>
            public float FacetFlicker = 0.3f;

            /// <summary>
            /// Defaults to 0 and is rounded to a whole number when Apply writes it, so 2.6 reaches
            /// the shader as 3.
            /// </summary>
            public float Seed;

            /// <summary>
            /// These three are passed through to the shader unchanged; whether glitter shows at all
            /// depends on the per-letter flag.
            /// </summary>
            public float GlitterDensity = 0.4f, GlitterSize = 0.3f, GlitterStrength = 0.5f;
            // Only C starts lit.
            public bool GlitterA = false, GlitterB = false, GlitterC = true;

            // ---------- sparkles (MR _sparkle.json beside the gold settings) ----------

            /// <summary>SPARKLE RATE, 0..60 - emission per second.</summary>
            public float SparkleRate = 8f;
            /// <summary>SPARKLE SIZE, 0.01..0.2 - as a fraction of the model's own size, so a
            /// crown and a token draw at the same relative size.</summary>
            public float SparkleSize = 0.06f;
            /// <summary>SPARKLE TWINKLE lifetime, 0.1..3 seconds.</summary>
            public float SparkleLife = 0.8f;
            /// <summary>SPARKLE TWINKLE spin, degrees per second.</summary>
            public float SparkleSpin = 90f;
            /// <summary>SPARKLE BRIGHTNESS pass 0 (halo + core), 0..6.</summary>
            public float SparkleBrightness = 1.2f;
            /// <summary>SPARKLE TINT pass 0, 0..1: how much the sparkle borrows the gold's own hue.</summary>
            public float SparkleTint = 0.3f;
            /// <summary>SPARKLE BRIGHTNESS pass 1 (flares), 0..3.</summary>
            public float FlareStrength = 0.5f;
            /// <summary>SPARKLE LENGTH pass 1, 0..1.5.</summary>
            public float FlareLength = 0.4f;

            /// <summary>
            /// A new instance carrying only the field initializers, the same values a blob with no
            /// keys would produce.
            /// </summary>
            public static Settings Defaults() { return new Settings(); }

            /// <summary>Deep copy: a MonoBehaviour holds one per face, so none may alias another's.</summary>
            public Settings Clone() { return (Settings)MemberwiseClone(); }

            /// <summary>
            /// Returns an independent copy with the colour replaced, leaving the source untouched;
            /// pure red (1,0,0) becomes Hue 0, Saturation 1, Value 1.
            /// </summary>
            public Settings WithColor(Color color)
            {
                var copy = Clone();
                Color.RGBToHSV(color, out var h, out var s, out var v);
                copy.Hue = h; copy.Saturation = s; copy.Value = v;
                return copy;
            }

            /// <summary>The base color the dev shader editor's gold dialog shows: the three dials, as hsv.</summary>
            [JsonIgnore]
            public Color BaseColor => Color.HSVToRGB(Mathf.Repeat(Hue, 1f), Mathf.Clamp01(Saturation), Mathf.Clamp01(Value));

            /// <summary>
            /// Declared after BaseColor but serialized like any other field; the JSON key order has
            /// no effect on how it is read.
            /// </summary>
            public float Value = 0.95f;

            /// <summary>
            /// The preset's world-light direction - the editor's class_watcher_gold-material.json's
            /// own spherical pair, the highlight's east/upward lean.
            /// </summary>
            [JsonIgnore]
            public Vector3 LightDirection
            {
                get
                {
                    // Azimuth and elevation become a unit vector with y up. At 135 and 35 degrees,
                    // cos(az) is -0.707 and cos(el) is 0.819, which gives roughly (-0.579, 0.574,
                    // -0.579); at an elevation of 90 degrees the vector is (0,1,0) whatever the
                    // angle.
                    float az = LightAngle * Mathf.Deg2Rad, el = LightElevation * Mathf.Deg2Rad;
                    return new Vector3(
                        Mathf.Cos(az) * Mathf.Cos(el),
                        Mathf.Sin(el),
                        -Mathf.Sin(az) * Mathf.Cos(el)).normalized;
                }
            }

            // Glitter flag per variant letter: GlitterA <-> "A", per letter.
            public bool GlitterOn(string letter)
            {
                // An unrecognised letter reads as glitter off, so Apply writes 0 to _GlitterOn for
                // it.
                switch (letter)
                {
                    case "A": return GlitterA;
                    case "B": return GlitterB;
                    case "C": return GlitterC;
                    default: return false;
                }
            }

            /// <summary>
            /// Returns whether the letter was recognised; for an unknown letter nothing changes and
            /// false comes back.
            /// </summary>
            public bool SetGlitterOn(string letter, bool on)
            {
                switch (letter)
                {
                    case "A": GlitterA = on; return true;
                    case "B": GlitterB = on; return true;
                    case "C": GlitterC = on; return true;
                    default: return false;
                }
            }
        }

        /// <summary>
        /// Set once by the constructor and cleared by Destroy; every method that writes to it
        /// checks for null first, so calls made after Destroy do nothing.
        /// </summary>
        public Material Mat { get; private set; }
        /// <summary>
        /// Null whenever the material has been destroyed or has no shader.
        /// </summary>
        public string ShaderName { get { return Mat != null && Mat.shader != null ? Mat.shader.name : null; } }
        /// <summary>
        /// Selects which glitter flag Apply reads; it is set from the variant that supplied the
        /// source material.
        /// </summary>
        public string Letter { get; private set; }

        /// <summary>An editable copy of the source gold, in linear colours.</summary>
        public GoldMaterial(Material source, string letter)
        {
            // The Material copy constructor duplicates the source, so later SetFloat and SetColor
            // calls never change the shared asset.
            Mat = new Material(source) { name = source.name + " (gold)" };
            Letter = letter;
        }

        /// <summary>One settings block onto the material, in the editor's own order.</summary>
        public void Apply(Settings s)
        {
            // Does nothing on a destroyed material or null settings, which is why the FromPreset
            // fallback can pass null safely.
            if (Mat == null || s == null) return;
            Mat.SetColor(BaseColorId, s.BaseColor);
            Mat.SetVector(LightDirId, s.LightDirection);
            Mat.SetFloat(LightStrengthId, s.LightStrength);
            Mat.SetFloat(AmbientId, s.Ambient);
            Mat.SetFloat(EnvStrengthId, s.EnvStrength);
            Mat.SetFloat(SpecularId, s.Specular);
            Mat.SetFloat(GlossId, s.Gloss);
            Mat.SetFloat(RimId, s.Rim);
            Mat.SetFloat(SheenStrengthId, s.SheenStrength);
            Mat.SetFloat(FacetFlatId, s.FacetFlat);
            Mat.SetFloat(FacetJitterId, s.FacetJitter);
            Mat.SetFloat(FacetHueJitterId, s.FacetHueJitter);
            Mat.SetFloat(SeedId, Mathf.Round(s.Seed));       // an exact float integer is the 'seed 0 is still alive' truth
            Mat.SetFloat(GlitterDensityId, s.GlitterDensity);
            Mat.SetFloat(GlitterSizeId, s.GlitterSize);
            Mat.SetFloat(GlitterStrengthId, s.GlitterStrength);
            // The shader receives a plain 1 or 0 for glitter, taken from this material's letter.
            Mat.SetFloat(GlitterOnId, s.GlitterOn(Letter) ? 1f : 0f);

            // The clock RATES, read by Tick.
            sheenSpeed = s.SheenSpeed;
            // Only the rates change here; the running clock values are kept, so a speed change
            // alters how fast the sweep moves without making it jump.
            flickerSpeed = s.FacetFlicker;
        }

        /// <summary>
        /// All three clocks start at zero for each new material and advance only through Tick.
        /// </summary>
        private float animTime;
        private float sheenTime, flickerTime;
        private float sheenSpeed, flickerSpeed;

        /// <summary>Advance the continuously-running clocks - the sheen sweep and the facet flicker - by dt.</summary>
        public void Tick(float dt)
        {
            if (Mat == null) return;
            // Repeat keeps the value in [0, ClockWrapSec): 3839.9 plus a dt of 0.2 becomes 0.1.
            // The shader therefore sees one drop back to near zero per period.
            animTime = Mathf.Repeat(animTime + dt, ClockWrapSec);
            // A speed of 0 freezes this clock, and a negative speed runs it backward, still
            // wrapped into the same range.
            sheenTime = Mathf.Repeat(sheenTime + dt * sheenSpeed, ClockWrapSec);
            flickerTime = Mathf.Repeat(flickerTime + dt * flickerSpeed, ClockWrapSec);
            // All three values are pushed on every tick, even when a rate is zero.
            Mat.SetFloat(AnimTimeId, animTime);
            Mat.SetFloat(SheenTimeId, sheenTime);
            Mat.SetFloat(FlickerTimeId, flickerTime);
        }

        /// <summary>Swap every mesh renderer's materials for this one shared instance.</summary>
        /// <remarks>
        /// Cast and receive shadows off, and no light or reflection probes.
        /// </remarks>
        public int ApplyTo(GameObject root)
        {
            // Returns how many renderers were changed, or 0 when the material has been destroyed
            // or there is no root; inactive children are included.
            if (Mat == null || root == null) return 0;
            var count = 0;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned-mesh renderers are gilded; particle, line and sprite
                // renderers keep their materials.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                // Every sub-mesh slot gets the gold, with at least one slot: a renderer with three
                // materials gets three references to Mat, and one with none gets one.
                var slots = Mathf.Max(1, renderer.sharedMaterials.Length);
                var assigned = new Material[slots];
                for (var i = 0; i < slots; i++) assigned[i] = Mat;     // every sub-mesh gets the gold
                // Assigning sharedMaterials adds no per-renderer instance, so Tick and Apply on
                // Mat update every renderer at once, and Destroy affects them all.
                renderer.sharedMaterials = assigned;
                // Shadows and probes are turned off because the shader's lighting comes from its
                // own uniforms such as _LightDir and _Ambient.
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                count++;
            }
            return count;
        }

        /// <summary>Release the material when its host goes away. Safe to call repeatedly.</summary>
        public void Destroy()
        {
            // Unity defers the actual destruction, but Mat is cleared at once so every later call
            // takes its null branch; a second call finds Mat null and does nothing.
            if (Mat != null) Object.Destroy(Mat);
            Mat = null;
        }
    }

    /// <summary>
    /// Sparkles on a gold surface: particle passes built by an <see cref="IGoldSparkleStyle"/>,
    /// emitted from the model's own readable meshes when there are any, otherwise from a
    /// sphere fitted to the model's bounds.
    /// </summary>
    public class GoldSparkles : MonoBehaviour
    {
        /// <summary>
        /// Set once in Attach; Apply forwards settings through it, and it stays null on a component
        /// that was added without Attach.
        /// </summary>
        private IGoldSparkleStyle style;
        private Material sparkleSource;
        /// <summary>
        /// Null means the sparkles spawn from the fitted sphere; otherwise it holds the combined
        /// local-space mesh that Measure built and OnDestroy frees.
        /// </summary>
        private Mesh emitter;

        /// <summary>The renderer material every pass instances. <see cref="Attach"/> refuses
        /// to build without one.</summary>
        public Material SparkleSource { get { return sparkleSource; } }

        /// <summary>The host model's bounds in its local frame.</summary>
        public Bounds LocalBounds { get; private set; }

        /// <summary>The model's largest extent in world units, for sizing sparkles as a
        /// fraction of the model.</summary>
        public float ModelSize { get; private set; }

        /// <summary>True when the emitter is the model's own combined mesh.</summary>
        public bool SurfaceEmission { get { return emitter != null; } }

        /// <summary>
        /// The list holds the passes in the order AddSystem created them; Systems exposes this same
        /// list, not a copy.
        /// </summary>
        private readonly List<ParticleSystem> systems = new List<ParticleSystem>();
        public IList<ParticleSystem> Systems { get { return systems; } }

        /// <summary>Build the sparkle systems on a dressed model and size to it.</summary>
        /// <remarks>
        /// Board install: <c>GoldSparkles.Attach(model, CardAssets.MaterialAt(sparklePath),
        /// variant.NewStyle())</c> after <see cref="GoldMaterial.ApplyTo"/>, then
        /// <c>sparkles.Apply(settings)</c> for the preset's dials. The source is the preset's
        /// sparkle material; it is instanced per pass, so the original is never written.
        /// </remarks>
        public static GoldSparkles Attach(GameObject modelRoot, Material sparkleSource, IGoldSparkleStyle style)
        {
            // If any argument is null, nothing is added to the model and null comes back.
            if (modelRoot == null || sparkleSource == null || style == null) return null;
            // The component sits on the model root, so its transform is the local frame for both
            // the measured bounds and the emitter mesh.
            var attached = modelRoot.AddComponent<GoldSparkles>();
            attached.sparkleSource = sparkleSource;
            attached.style = style;
            // Measure must run before Build, because AddSystem reads ModelSize, LocalBounds and
            // the emitter while it creates each pass.
            attached.Measure();
            style.Build(attached);
            return attached;
        }

        /// <summary>
        /// These are the per-pass copies made in AddSystem; they belong to this component and
        /// OnDestroy destroys them.
        /// </summary>
        private readonly List<Material> ownedMaterials = new List<Material>();

        /// <summary>Add a sparkle-style pass with this host's emitter shape and material
        /// wiring - for boards staging their own particle passes.</summary>
        public ParticleSystem AddSystem(string name, Material material = null)
        {
            // For example, the name "Pings" gives a child called "Sparkles_Pings".
            var holder = new GameObject("Sparkles_" + name);
            // Inactive while the system's settings are written.
            holder.SetActive(false);
            // The child takes the model's layer, so camera culling masks treat the sparkles the
            // same way as the model.
            holder.layer = gameObject.layer;
            // With worldPositionStays false the holder sits at the host's origin with no rotation
            // or scale of its own, which keeps the host-local emitter and bounds lined up.
            holder.transform.SetParent(transform, false);
            var system = holder.AddComponent<ParticleSystem>();

            var main = system.main;
            main.loop = true;
            main.playOnAwake = true;
            // The game's time scale must not freeze the sparkles.
            main.useUnscaledTime = true;
            // Particles live in the holder's local space, so they move, turn and scale with the
            // model instead of trailing behind it.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;   // ride the model
            // With Shape scaling, the transform's scale resizes only the emitter shape and not the
            // particles, which is why the sizes are worked out from ModelSize.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startSpeed = 0f;        // still dots
            main.gravityModifier = 0f;
            // These are base values for any pass; a style usually overrides them, and style B caps
            // particles at 64 and sets its own size and lifetime.
            main.maxParticles = 500;
            main.startLifetime = 0.8f;
            // As a worked case, a model 2 units across gets 0.12-unit particles until a style sets
            // its own size.
            main.startSize = 0.06f * ModelSize;

            var shape = system.shape;
            shape.enabled = true;
            // The emitter's vertices are already in host-local space, so a Mesh shape on the
            // untransformed child places spawns on the model's real surfaces.
            if (emitter != null)
            {
                shape.shapeType = ParticleSystemShapeType.Mesh;
                shape.mesh = emitter;
                // Triangle mode picks spawn points across the triangle faces rather than only at
                // the vertices.
                shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
                shape.useMeshColors = false;
            }
            else
            {
                // Whole volume, not the surface - "all visible areas inside the model".
                shape.shapeType = ParticleSystemShapeType.Sphere;
                // The sphere sits at the middle of the bounds measured in the host's local frame.
                shape.position = LocalBounds.center;
                shape.radius = 1f;
                // A unit radius scaled by 90% of the extents gives an ellipsoid inside the box:
                // extents of (1, 0.5, 0.2) give a scale of (0.9, 0.45, 0.18).
                shape.scale = LocalBounds.extents * 0.9f;
                // In Unity a radiusThickness of 0 emits only on the surface and 1 fills the
                // volume, so 0.35 spawns within the outer 35% of the radius.
                shape.radiusThickness = 0.35f;
            }

            // One renderer, one set of dials, so every pass gets its own copy of the material.
            var looks = new Material(material != null ? material : sparkleSource)
            { name = name + " (sparkle)" };
            // Recorded so that OnDestroy can free it.
            ownedMaterials.Add(looks);
            // Adding a ParticleSystem also adds its ParticleSystemRenderer, so this lookup finds
            // one on the new holder.
            var rend = holder.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = looks;

            // Billboarded: the symbol faces the camera.
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            // View alignment keeps each billboard facing the camera plane, whatever the model's
            // rotation.
            rend.alignment = ParticleSystemRenderSpace.View;
            // Particles neither cast nor receive shadows and ignore probes, the same as the gilded
            // meshes.
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.lightProbeUsage = LightProbeUsage.Off;
            rend.reflectionProbeUsage = ReflectionProbeUsage.Off;

            systems.Add(system);
            // Because playOnAwake is set, activating the holder starts playback now, with every
            // setting above already in place.
            holder.SetActive(true);

            return system;
        }

        /// <summary>Dials in, through the style's per-pass wiring.</summary>
        public void Apply(GoldMaterial.Settings s)
        {
            // Does nothing when there is no style or no settings; the settings are handed to the
            // style, which alone knows its passes.
            if (style != null && s != null) style.Apply(this, s);
        }

        /// <summary>Bounds plus, where there is one, the emission surface.</summary>
        /// <remarks>
        /// The bounds cover every active mesh renderer; the emitter combines the triangle
        /// sub-meshes of every readable, unskinned mesh in local space. A model with none
        /// still emits over the measured bounds.
        /// </remarks>
        private void Measure()
        {
            // This flag tracks whether any renderer has been counted yet, so the first renderer's
            // bounds seed the result instead of a zero box at the origin.
            var set = false;
            Bounds bounds = default(Bounds);
            var combines = new List<CombineInstance>();
            var verts = 0;
            // Multiplying this by each renderer's localToWorldMatrix below expresses each mesh in
            // the host's own frame.
            var root = transform.worldToLocalMatrix;
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                // Inactive or disabled renderers are left out of both the bounds and the emitter.
                if (!renderer.gameObject.activeInHierarchy || !renderer.enabled) continue;
                // renderer.bounds is a world-space box; LocalBoundsOf converts it to the host
                // frame.
                var local = LocalBoundsOf(renderer.bounds);
                if (!set) { bounds = local; set = true; }
                else bounds.Encapsulate(local);

                // Only surfaces feed the emitter: a plain MeshRenderer's readable, unskinned
                // mesh. Skinned meshes are skipped - they need poses to sit on the surface
                // they render.
                var isSkinned = renderer is SkinnedMeshRenderer;
                var filter = renderer.GetComponent<MeshFilter>();
                var mesh = filter != null ? filter.sharedMesh : null;
                // Skinned meshes still count toward the bounds, which were already extended above,
                // but they never feed the emitter.
                if (isSkinned || mesh == null || !mesh.isReadable) continue;
                for (var sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    // Sub-meshes made of lines or points are skipped, because the emitter's
                    // Triangle mode needs faces.
                    if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
                    combines.Add(new CombineInstance
                    {
                        mesh = mesh,
                        subMeshIndex = sub,
                        transform = root * renderer.transform.localToWorldMatrix,
                    });
                }
                // The vertex count is added once per mesh, even when only some of its sub-meshes
                // were taken.
                verts += mesh.vertexCount;
            }
            // With no renderers counted, a unit box at the origin stands in, so the sphere
            // fallback and ModelSize still have a size to use.
            if (!set) bounds = new Bounds(Vector3.zero, Vector3.one);
            LocalBounds = bounds;

            var scale = transform.lossyScale;
            // The largest absolute axis of lossyScale stands in for the world scale: a scale of
            // (0.5, -0.5, 0.5) gives 0.5.
            var worldScale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            // Bounds of size (2, 1, 0.5) at that scale give a ModelSize of 1; the 0.0001 floor
            // keeps a flat or empty model from giving zero-sized sparkles.
            ModelSize = Mathf.Max(0.0001f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) * worldScale);

            // The emitter is reset first, so a model with no usable triangles ends up on the
            // sphere fallback.
            emitter = null;
            if (combines.Count == 0) return;
            try
            {
                var mesh = new Mesh { name = name + " (sparkle emitter)" };
                // 16-bit indices stop at 65535 vertices, so above 65000 the combined mesh switches
                // to 32-bit indices.
                if (verts > 65000) mesh.indexFormat = IndexFormat.UInt32;   // a whole renderer can top 64k
                // All pieces merge into one sub-mesh, and each CombineInstance's matrix moves its
                // vertices into the host frame.
                mesh.CombineMeshes(combines.ToArray(), mergeSubMeshes: true, useMatrices: true);
                emitter = mesh;
            }
            catch (System.Exception ex)
            {
                // If combining fails, the emitter stays null and AddSystem falls back to the
                // bounds sphere.
                Log.Debug("Gold sparkles: no emission mesh for " + name + " (" + ex.Message + "); using the bounds.");
            }
        }

        /// <summary>
        /// All eight corners of the world box are converted into the host frame and a box is fitted
        /// around them; under rotation the result can be larger than the mesh's own local bounds.
        /// </summary>
        private Bounds LocalBoundsOf(Bounds world)
        {
            var lo = world.min; var hi = world.max;
            var result = new Bounds(transform.InverseTransformPoint(lo), Vector3.zero);
            // Corner 0 (min x, y, z) seeded the result, and bits 1, 2 and 4 of i choose max or min
            // on each axis: i = 5 gives (hi.x, lo.y, hi.z).
            for (var i = 1; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) != 0 ? hi.x : lo.x,
                    (i & 2) != 0 ? hi.y : lo.y,
                    (i & 4) != 0 ? hi.z : lo.z);
                result.Encapsulate(transform.InverseTransformPoint(corner));
            }
            return result;
        }

        private void OnDestroy()
        {
            // This frees the per-pass material copies and the combined emitter; sparkleSource is
            // not in the list and is never destroyed here.
            foreach (var material in ownedMaterials) if (material != null) Destroy(material);
            ownedMaterials.Clear();
            if (emitter != null) Destroy(emitter);
            emitter = null;
        }
    }

    // ----------------------- sparkle styles -----------------------

    /// <summary>
    /// Style B: one pass of "pings" - points that fade in, ease in size, spin and fade out,
    /// tinted toward the gold's own colour and sized to the model.
    /// </summary>
    public sealed class GoldSparkleStyleB : IGoldSparkleStyle
    {
        /// <summary>
        /// Set by Build; Apply returns early until then.
        /// </summary>
        private ParticleSystem pings;

        private const float QuadMin = 2f;
        /// <summary>
        /// The upper multiplier on startSize: a scale of 0.12 gives particles between 0.24 and
        /// 0.384 units.
        /// </summary>
        private const float QuadMax = 3.2f;
        /// <summary>
        /// Multiplied by the sparkle scale to give _DepthPull, so the pull grows with the model.
        /// </summary>
        private const float PullScale = 0.9f;
        private const float RateScale = 0.5f;   // high sparkle rate further halved for visual cleanliness; minimum values unchanged

        /// <summary>
        /// These properties are written on the pass's own material copy, not on the shared sparkle
        /// source.
        /// </summary>
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        private static readonly int FlareStrengthId = Shader.PropertyToID("_FlareStrength");
        private static readonly int FlareLengthId = Shader.PropertyToID("_FlareLength");
        private static readonly int DepthPullId = Shader.PropertyToID("_DepthPull");

        // Randomized motion: each sparkle picks its own spin rate and start tilt.
        private const float SpinMin = 0.3f;
        /// <summary>
        /// Each sparkle's spin is drawn between 30% and 50% of SparkleSpin.
        /// </summary>
        private const float SpinMax = 0.5f;      // fractions of SparkleSpin
        /// <summary>
        /// Each sparkle's starting rotation is drawn uniformly in plus or minus 0.3 radians.
        /// </summary>
        private const float StartTilt = 0.3f;    // radians

        public void Build(GoldSparkles host)
        {
            // Passing null makes AddSystem copy the host's sparkleSource for this pass.
            pings = host.AddSystem("Pings", null);

            // Pings: points that twinkle and spin in place.
            {
                var main = pings.main;
                // This replaces AddSystem's cap of 500 particles alive at once.
                main.maxParticles = 64;

                // colorOverLifetime multiplies the start colour, so these white keys keep the tint
                // that Apply sets and shape only the alpha.
                var gradient = new Gradient();
                gradient.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(Color.white, 0f),   // colour alpha-only: no tint
                        new GradientColorKey(Color.white, 1f),
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(0f, 0f),     // invisible at spawn
                        new GradientAlphaKey(1f, 0.25f),
                        new GradientAlphaKey(0.8f, 0.6f),
                        new GradientAlphaKey(0f, 1f),     // gone at the end
                    });
                var color = pings.colorOverLifetime;
                color.enabled = true;
                color.color = gradient;
                // The size multiplier is 0.35 at birth, peaks at 1 a quarter of the way through
                // life, and ends at 0.7.
                var ease = new AnimationCurve(
                    new Keyframe(0f, 0.35f),
                    new Keyframe(0.25f, 1f),
                    new Keyframe(1f, 0.7f));
                var size = pings.sizeOverLifetime;
                size.enabled = true;
                // A curve multiplier of 1 leaves the ease curve's values unchanged.
                size.size = new ParticleSystem.MinMaxCurve(1f, ease);
                var spin = pings.rotationOverLifetime;
                // Only enabled here; the actual spin range is filled in by Apply from SparkleSpin.
                spin.enabled = true;
            }

        }

        public void Apply(GoldSparkles host, GoldMaterial.Settings s)
        {
            if (pings == null) return;

            // Scales ride the model so a crown and a token read alike; the multiplier is the
            // editor's size slider.
            var scale = s.SparkleSize * host.ModelSize;
            // Lifetime has a floor of 0.05 seconds; a SparkleLife of 0.8 gives lifetimes drawn
            // between 0.8 and 1.12 seconds.
            var life = Mathf.Max(0.05f, s.SparkleLife);
            {
                var main = pings.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(life, life * 1.4f);
                main.startSize = new ParticleSystem.MinMaxCurve(2f * scale, QuadMax * scale);
                main.startRotation = new ParticleSystem.MinMaxCurve(-StartTilt, StartTilt);
                // A SparkleTint of 0.3 gives a start colour that is 70% white and 30% of the
                // gold's base colour.
                main.startColor = Color.Lerp(Color.white, s.BaseColor, s.SparkleTint);
                var emission = pings.emission;
                // Negative rates clamp to zero; a SparkleRate of 8 emits 4 sparkles per second.
                emission.rateOverTime = Mathf.Max(0f, s.SparkleRate * RateScale);
            }
            var turn = s.SparkleSpin * Mathf.Deg2Rad;   // the settings quotes degrees per second
            {
                var spin = pings.rotationOverLifetime;
                // At 90 degrees per second, turn is about 1.571, so spin rates fall between 0.471
                // and 0.785 radians per second.
                spin.z = new ParticleSystem.MinMaxCurve(turn * SpinMin, turn * SpinMax);
            }

            // This is the copy AddSystem made for this pass, so the writes below never reach the
            // shared sparkle material.
            var glows = pings.GetComponent<ParticleSystemRenderer>().sharedMaterial;
            glows.SetFloat(IntensityId, s.SparkleBrightness);
            glows.SetFloat(FlareStrengthId, s.FlareStrength);
            glows.SetFloat(FlareLengthId, s.FlareLength);
            glows.SetFloat(DepthPullId, PullScale * scale);
        }
    }
}
