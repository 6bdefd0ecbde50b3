/*
 * Lazily loads one asset bundle from the plugin root and serves its card prefab and materials,
 * returning null wherever the bundle, an asset or a usable shader is absent so callers can fall
 * back to 2D cards. The first access to CardPrefab or Load<T> triggers the one-time Load, which
 * also probes every FX material and logs which ones the GPU can run. MaterialAt then caches each
 * material by path, null results included, so later lookups never touch the bundle again. Warnings
 * are deduplicated per path through one shared set, so the load-time probe and a later MaterialAt
 * call on the same path log only once.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI;

/// Loads the card bundle (Assets/Bundles/roguelike) and exposes its prefab, shaders and materials.
/// Missing bundle or unsupported shader on the player's GPU => 2D fallback.
public static class CardAssets
{
    /// <summary>
    /// Holds misses as well as hits: a null entry records that the asset was missing or its shader
    /// unsupported, so the lookup is never retried.
    /// </summary>
    private static readonly Dictionary<string, Material> materialsByPath = new Dictionary<string, Material>();
    /// <summary>
    /// Paths already warned about; shared by the load-time probe, Load&lt;T&gt; and MaterialAt, so
    /// each path logs at most one warning.
    /// </summary>
    private static readonly HashSet<string> warnedPaths = new HashSet<string>();

    public const string RtOutlinePath = "Assets/Materials/RtOutline.mat";
    public const string SheenPath = "Assets/Materials/CardSheen.mat";
    public const string GlyphsPath = "Assets/Materials/UIScrollingGlyphs.mat";
    public const string FlatColorPath = "Assets/Materials/FlatColor.mat";
    public const string RtTintPath = "Assets/Materials/RtTint.mat";
    public const string RtOutlineAtlasPath = "Assets/Materials/RtOutlineAtlas.mat";
    public const string LowPolyAPath = "Assets/Materials/UILowPolyA.mat";
    public const string LowPolyBPath = "Assets/Materials/UILowPolyB.mat";
    public const string LowPolyCPath = "Assets/Materials/UILowPolyC.mat";
    public const string AlphaPunchPath = "Assets/Materials/AlphaPunch.mat";
    public const string CardCompositePath = "Assets/Materials/UICardComposite.mat";
    public const string CrownModelPath = "Assets/Models/Crown.fbx";
    public const string UIPremultipliedPath = "Assets/Materials/UIPremultiplied.mat";
    public const string TitleModelPath = "Assets/Models/RoguelikeTitle.fbx";
    public const string WireframePath = "Assets/Materials/Wireframe.mat";
    public const string StatusOverlayPath = "Assets/Materials/StatusOverlay.mat";
    public const string GhostPath = "Assets/Materials/Ghost.mat";
    public const string UnlitGlowPath = "Assets/Materials/UnlitGlow.mat";

    /// <summary>
    /// Pairs a variant letter with its material path and the shader name it expects.
    /// </summary>
    public struct LowPolyVariant
    {
        public readonly string Letter;
        public readonly string Path;
        public readonly string ShaderName;

        public LowPolyVariant(string letter, string path, string shaderName)
        {
            Letter = letter;
            Path = path;
            ShaderName = shaderName;
        }
    }

    public struct GoldVariant
    {
        public readonly string Letter;
        public readonly string Path;
        public readonly string ShaderName;
        public readonly string SparklePath;
        public readonly string SparkleShaderName;
        /// <summary>
        /// Optional factory; NewStyle returns null when it is absent, as for variants A and C
        /// below.
        /// </summary>
        private readonly System.Func<IGoldSparkleStyle> newStyle;
        public GoldVariant(string letter, string shaderName, string sparkleShaderName, System.Func<IGoldSparkleStyle> newStyle)
        {
            Letter = letter;
            ShaderName = shaderName;
            SparkleShaderName = sparkleShaderName;
            // The material path comes from the shader name's text after its first '/': a name
            // ending in /GoldB gives Assets/Materials/GoldB.mat. With no slash, IndexOf returns
            // -1, so the whole name is used.
            Path = "Assets/Materials/" + shaderName.Substring(shaderName.IndexOf('/') + 1) + ".mat";
            SparklePath = "Assets/Materials/" + sparkleShaderName.Substring(sparkleShaderName.IndexOf('/') + 1) + ".mat";
            this.newStyle = newStyle;
        }
        public IGoldSparkleStyle NewStyle() => newStyle?.Invoke();
    }

    public static readonly LowPolyVariant[] LowPolyVariants = new[]
    {
        new LowPolyVariant("A", LowPolyAPath, "LORDATIA/UILowPolyA"),
        new LowPolyVariant("B", LowPolyBPath, "LORDATIA/UILowPolyB"),
        new LowPolyVariant("C", LowPolyCPath, "LORDATIA/UILowPolyC")
    };

    public static readonly GoldVariant[] GoldVariants = new[]
    {
        new GoldVariant("A", "LORDATIA/GoldA", "LORDATIA/GoldSparkleA", null),
        new GoldVariant("B", "LORDATIA/GoldB", "LORDATIA/GoldSparkleB", () => new GoldSparkleStyleB()),
        new GoldVariant("C", "LORDATIA/GoldC", "LORDATIA/GoldSparkleC", null)
    };

    private static AssetBundle bundle;
    private static GameObject cardPrefab;
    /// <summary>
    /// Load sets this before any other work, so a missing or failed bundle is never retried; bundle
    /// and cardPrefab then stay null for the session.
    /// </summary>
    private static bool loadAttempted;

    /// <summary>
    /// Builds Root/Assets/Bundles/roguelike; a null root leaves a path relative to the working
    /// directory.
    /// </summary>
    public static string BundlePath => Path.Combine(PluginPaths.Root ?? "", Path.Combine("Assets", Path.Combine("Bundles", "roguelike")));

    /// <summary>
    /// Only checks that the file exists; it neither loads the bundle nor inspects its contents.
    /// </summary>
    public static bool AssetsInstalled => File.Exists(BundlePath);

    public static GameObject CardPrefab
    {
        get
        {
            // Loads on first access; a failed load leaves the prefab null, which is the 2D
            // fallback signal.
            if (!loadAttempted) Load();
            return cardPrefab;
        }
    }

    public static Material RtOutlineMaterial => MaterialAt(RtOutlinePath);
    public static Material SheenMaterial => MaterialAt(SheenPath);
    public static Material GlyphsMaterial => MaterialAt(GlyphsPath);
    public static Material FlatColorMaterial => MaterialAt(FlatColorPath);
    public static Material RtTintMaterial => MaterialAt(RtTintPath);
    public static Material RtOutlineAtlasMaterial => MaterialAt(RtOutlineAtlasPath);

    /// Null when missing or unsupported on this GPU.
    public static Material WireframeMaterial => MaterialAt(WireframePath);
    public static Material AlphaPunchMaterial => MaterialAt(AlphaPunchPath);
    public static Material CardCompositeMaterial => MaterialAt(CardCompositePath);

    /// <summary>
    /// The sheen material serves as the probe: card FX count as available only if it loaded with a
    /// supported shader.
    /// </summary>
    public static bool CardFxAvailable => SheenMaterial != null;

    public static Material MaterialAt(string path)
    {
        // A cached null also returns here, so an unsupported material is warned about once and
        // never reloaded.
        if (materialsByPath.TryGetValue(path, out Material cached)) return cached;
        cached = Load<Material>(path);
        // An unsupported material is cached as null, so every caller sees that effect as off
        // rather than getting a material whose shader this GPU cannot run.
        if (cached != null && !Supported(cached))
        {
            WarnOnce(path, $"Bundle material {path} has an unsupported shader ({ShaderName(cached)}); that effect is off.");
            cached = null;
        }
        materialsByPath[path] = cached;
        return cached;
    }

    /// <summary>
    /// A material is usable only when it has a shader and Unity reports that shader supported on
    /// the current GPU.
    /// </summary>
    private static bool Supported(Material material) => material.shader != null && material.shader.isSupported;
    private static string ShaderName(Material material) => material.shader != null ? material.shader.name : "null";

    public static T Load<T>(string assetPath) where T : Object
    {
        if (!loadAttempted) Load();
        // Without a bundle every request returns null silently, since Load already logged why.
        if (bundle == null) return null;
        var asset = bundle.LoadAsset<T>(assetPath);
        if (asset == null) WarnOnce(assetPath, $"Bundle asset not found: {assetPath}");
        return asset;
    }

    private static void WarnOnce(string path, string message)
    {
        // HashSet.Add returns false for a path already present, which is what suppresses repeat
        // messages.
        if (warnedPaths.Add(path)) Log.Warn(message);
    }

    private static void Load()
    {
        // Set first, so an exception or early return below still counts as the one attempt.
        loadAttempted = true;
        try
        {
            string path = BundlePath;
            if (!File.Exists(path))
            {
                Log.Warn($"Card bundle missing at {path}; using 2D cards.");
                return;
            }
            bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Log.Warn($"Card bundle at {path} failed to load; using 2D cards.");
                return;
            }
            // If the prefab is missing, the bundle stays loaded: CardPrefab is null, but
            // MaterialAt and Load<T> can still fetch individual assets.
            cardPrefab = bundle.LoadAsset<GameObject>("Assets/Prefabs/Card.prefab");
            if (cardPrefab == null)
            {
                Log.Warn("Card.prefab not found in card bundle; using 2D cards.");
                return;
            }
            // Each material here is probed once for the log; the low-poly and gold variant
            // materials are checked only when first requested.
            string[] fxMaterialPaths = { RtOutlinePath, SheenPath, GlyphsPath, FlatColorPath, RtTintPath, RtOutlineAtlasPath, AlphaPunchPath, CardCompositePath, StatusOverlayPath, GhostPath, UnlitGlowPath, WireframePath };
            int supported = 0;
            foreach (string materialPath in fxMaterialPaths)
                if (DescribeFxMaterial(materialPath)) supported++;
            Log.Debug($"Card bundle loaded ({supported}/{fxMaterialPaths.Length} FX materials supported): {path}");
        }
        catch (System.Exception e)
        {
            // Any exception from file access or bundle loading is logged, and whatever was
            // assigned so far stays as it is; loadAttempted is already true, so there is no retry.
            Log.Warn($"Card bundle load failed ({e.Message}); using 2D cards.");
        }
    }

    private static bool DescribeFxMaterial(string path)
    {
        // Loads straight from the bundle rather than through MaterialAt, so this probe does not
        // fill the cache.
        Material material = bundle != null ? bundle.LoadAsset<Material>(path) : null;
        if (material == null)
        {
            WarnOnce(path, $"Bundle FX material {path}: MISSING (that card effect is off)");
            return false;
        }
        bool supported = Supported(material);
        string line = $"Bundle FX material {path}: shader={ShaderName(material)} isSupported={supported}";
        // Supported materials log only at debug level; unsupported ones warn through the per-path
        // guard shared with MaterialAt, so the same shader is not reported twice.
        if (supported) Log.Debug(line); else WarnOnce(path, line + " (that card effect is off)");
        return supported;
    }
}
