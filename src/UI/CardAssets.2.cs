/*
 * Loads one asset bundle from disk on first use and hands out its card prefab and five effect
 * materials. Every public getter and Load<T> runs the private Load once, which records the
 * attempt, opens the bundle, fetches the prefab and logs which effect materials have supported
 * shaders. Materials are then fetched lazily through Cached, which keeps each result in a slot and
 * a tried flag, so each material is loaded and checked at most once. When the file, the bundle or
 * an asset is absent, callers get null and a warning is logged.
 */
using System;
using System.IO;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    // Lazily loads the card 3D bundle (Assets/Bundles/roguelike).
    // Every failure path is null-guarded and falls back to the plain card, so a
    // missing or stripped bundle never throws -- it only logs a warning and degrades.
    public static class CardAssets
    {
        // Card FX materials shipped in the bundle.
        public const string RtOutlinePath = "Assets/Materials/RtOutline.mat";
        public const string SheenPath = "Assets/Materials/CardSheen.mat";
        public const string GlyphsPath = "Assets/Materials/UIScrollingGlyphs.mat";
        public const string FlatColorPath = "Assets/Materials/FlatColor.mat";
        public const string RtTintPath = "Assets/Materials/RtTint.mat";

        /// <summary>
        /// Stays null when the file is missing or fails to open; Load&lt;T&gt; and so every
        /// material getter then return null.
        /// </summary>
        private static AssetBundle bundle;
        private static GameObject cardPrefab;
        /// <summary>
        /// Set at the very start of Load, so the bundle is opened at most once per run even when
        /// that attempt fails; nothing retries.
        /// </summary>
        private static bool loadAttempted;

        private static Material rtOutlineMaterial, sheenMaterial, glyphsMaterial, flatColorMaterial, rtTintMaterial;
        /// <summary>
        /// Each flag pairs with the material slot of the same name; a set flag with a null slot
        /// means the material was missing or its shader unsupported.
        /// </summary>
        private static bool rtOutlineTried, sheenTried, glyphsTried, flatColorTried, rtTintTried;

        public static GameObject CardPrefab
        {
            get
            {
                if (!loadAttempted) Load();
                return cardPrefab;
            }
        }

        /// <summary>
        /// Each property passes its own slot and flag, so the five materials are cached
        /// independently.
        /// </summary>
        public static Material RtOutlineMaterial { get { return Cached(ref rtOutlineMaterial, ref rtOutlineTried, RtOutlinePath); } }
        public static Material SheenMaterial { get { return Cached(ref sheenMaterial, ref sheenTried, SheenPath); } }
        public static Material GlyphsMaterial { get { return Cached(ref glyphsMaterial, ref glyphsTried, GlyphsPath); } }
        public static Material FlatColorMaterial { get { return Cached(ref flatColorMaterial, ref flatColorTried, FlatColorPath); } }
        public static Material RtTintMaterial { get { return Cached(ref rtTintMaterial, ref rtTintTried, RtTintPath); } }

        // FX are available only when the sheen material loaded with a supported shader.
        public static bool CardFxAvailable { get { return SheenMaterial != null; } }

        // A material whose shader is not supported under this runtime is treated as absent
        // so the card falls back instead of rendering white.
        private static Material Cached(ref Material slot, ref bool tried, string path)
        {
            // Once tried, the stored result is returned as is, so an unsupported shader is warned
            // about only on the first read and later reads get null quietly.
            if (tried) return slot;
            tried = true;
            Material loaded = Load<Material>(path);
            if (loaded == null) return null;
            if (loaded.shader == null || !loaded.shader.isSupported)
            {
                Log.Warn("Bundle material " + path + " has an unsupported shader (" +
                    (loaded.shader != null ? loaded.shader.name : "null") + "); card FX disabled.");
                return null;
            }
            slot = loaded;
            return slot;
        }

        public static T Load<T>(string assetPath) where T : UnityEngine.Object
        {
            if (!loadAttempted) Load();
            // Unlike the material getters, this path does not cache: each call for an absent asset
            // loads again and logs again.
            if (bundle == null) return null;
            T asset = bundle.LoadAsset<T>(assetPath);
            if (asset == null)
            {
                Log.Warn("Bundle asset not found: " + assetPath);
            }
            return asset;
        }

        private static void Load()
        {
            loadAttempted = true;
            try
            {
                // Builds rootPath/Assets/Bundles/roguelike with the platform separator; a null
                // rootPath becomes empty, leaving the relative path Assets/Bundles/roguelike.
                string bundlePath = Path.Combine(Utilities.rootPath ?? "", Path.Combine("Assets", Path.Combine("Bundles", "roguelike")));
                if (!File.Exists(bundlePath))
                {
                    Log.Warn("Card bundle missing at " + bundlePath + "; using 2D cards.");
                    return;
                }

                bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle == null)
                {
                    Log.Warn("Card bundle at " + bundlePath + " failed to load; using 2D cards.");
                    return;
                }

                Log.Debug("Bundle assets: " + string.Join(", ", bundle.GetAllAssetNames()));
                // The prefab path is fixed; if it is absent, the effect materials are not probed
                // at all.
                cardPrefab = bundle.LoadAsset<GameObject>("Assets/Prefabs/Card.prefab");
                if (cardPrefab == null)
                {
                    Log.Warn("Card.prefab not found in card bundle; using 2D cards.");
                    return;
                }
                Log.Debug("Card prefab:\n" + DescribeHierarchy(cardPrefab.transform, 0));

                // This probe only logs: it loads the materials straight from the bundle and leaves
                // the Cached slots untouched, so each getter still does its own load and shader
                // check later. With two unsupported shaders the log reads 3/5.
                string[] fxPaths = { RtOutlinePath, SheenPath, GlyphsPath, FlatColorPath, RtTintPath };
                int fxOk = 0;
                foreach (string p in fxPaths)
                {
                    if (DescribeFxMaterial(p)) fxOk++;
                }
                Log.Info("Card bundle loaded (" + fxOk + "/" + fxPaths.Length + " FX materials supported): " + bundlePath);
            }
            catch (Exception e)
            {
                // An exception thrown after the bundle opened leaves bundle set, so material
                // lookups through Load<T> can still succeed.
                Log.Warn("Card bundle load failed (" + e.Message + "); using 2D cards.");
            }
        }

        // Whether a card FX material loaded AND its shader is supported under the running pipeline.
        private static bool DescribeFxMaterial(string path)
        {
            Material m = bundle != null ? bundle.LoadAsset<Material>(path) : null;
            if (m == null)
            {
                Log.Warn("Bundle FX material " + path + ": MISSING (that card effect is off)");
                return false;
            }
            // Same test that Cached applies, so the logged count matches what the getters will
            // accept.
            bool supported = m.shader != null && m.shader.isSupported;
            string line = "Bundle FX material " + path + ": shader=" + (m.shader != null ? m.shader.name : "null") +
                          " isSupported=" + supported;
            if (supported) Log.Debug(line);
            else Log.Warn(line + " (that card effect is off)");
            return supported;
        }

        private static string DescribeHierarchy(Transform node, int depth)
        {
            // Indents two spaces per level; a root Card with child Mesh gives "Card" and then "
            // Mesh", each child on its own line below its parent.
            string line = new string(' ', depth * 2) + node.name;
            Renderer r = node.GetComponent<Renderer>();
            if (r != null && r.sharedMaterial != null)
            {
                line += "  [" + r.GetType().Name + ", mat=" + r.sharedMaterial.name +
                        ", shader=" + r.sharedMaterial.shader.name + "]";
            }
            for (int i = 0; i < node.childCount; i++)
            {
                line += "\n" + DescribeHierarchy(node.GetChild(i), depth + 1);
            }
            return line;
        }
    }
}
