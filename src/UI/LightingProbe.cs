/*
 * Collects a diagnostic picture of what lights the card layer: loaded scenes, lights, render
 * settings, the main camera, a canvas named Canvas and post-processing volumes. Describe returns
 * it as nested dictionaries and lists keyed by section, and Fingerprint condenses part of the same
 * data into one line of text. Every section is wrapped so that an exception becomes an ERR marker
 * in its place instead of aborting the report. The methods only read scene state and change
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace RoguelikeMode.Roguelike.UI
{
    public static class LightingProbe
    {
        /// <summary>
        /// Shares the card rig layer number, so the layer checks here test the same bit on which
        /// CardRigLighting switches lights off.
        /// </summary>
        private const int Layer = RoguelikeMode.Roguelike.UI.CardRigLighting.Layer;
        public static object Describe()
        {
            var root = new Dictionary<string, object>();
            // Sections are independent; if one throws, Section stores an error string under its
            // key and the rest still run.
            Section(root, "scenes", Scenes);
            Section(root, "lights", Lights);
            Section(root, "renderSettings", Settings);
            Section(root, "mainCamera", MainCamera);
            Section(root, "canvas", CanvasInfo);
            Section(root, "postProcessVolumes", Volumes);
            return root;
        }

        public static string Fingerprint()
        {
            var sb = new System.Text.StringBuilder();

            // Each part of the fingerprint has its own try, so a failure shows as
            // ERR(ExceptionType) in that spot and the later parts still appear.
            try
            {
                sb.Append("scenes=");
                Scene active = SceneManager.GetActiveScene();
                for (int i = 0; i < SceneManager.sceneCount; i++)
                {
                    Scene s = SceneManager.GetSceneAt(i);
                    if (i > 0) sb.Append(',');
                    sb.Append(s.name);
                    // The active scene is starred, for example scenes=Main*,Menu.
                    if (s == active) sb.Append('*');
                }
            }
            catch (Exception e) { sb.Append("ERR(").Append(e.GetType().Name).Append(')'); }

            try
            {
                int matched = 0;
                var names = new System.Text.StringBuilder();
                // Lights are searched anew on every call; nothing is cached between calls.
                Light[] all = UnityEngine.Object.FindObjectsOfType<Light>();
                for (int i = 0; i < all.Length; i++)
                {
                    Light l = all[i];
                    if (l == null) continue;
                    // Counts only lights that are switched on and active; Lights instead reports
                    // those flags without filtering.
                    if (!l.enabled || !l.isActiveAndEnabled) continue;
                    if ((l.cullingMask & (1 << Layer)) == 0) continue;
                    matched++;
                    if (names.Length > 0) names.Append(',');
                    names.Append(l.name).Append(':').Append(N(l.intensity));
                }
                // With one matching light this reads, for example, layer22Lights=1[Sun:1.00].
                sb.Append(" layer").Append(Layer).Append("Lights=").Append(matched).Append('[').Append(names).Append(']');
            }
            catch (Exception e) { sb.Append(" lights=ERR(").Append(e.GetType().Name).Append(')'); }

            try
            {
                // Mode and colour are joined as mode/r,g,b, for example amb=Flat/0.42,0.42,0.45.
                sb.Append(" amb=").Append(RenderSettings.ambientMode)
                  .Append('/').Append(Rgb(RenderSettings.ambientLight))
                  .Append(" ambI=").Append(N(RenderSettings.ambientIntensity))
                  .Append(" refl=").Append(N(RenderSettings.reflectionIntensity))
                  .Append(" sky=").Append(RenderSettings.skybox != null ? RenderSettings.skybox.name : "none");
            }
            catch (Exception e) { sb.Append(" renderSettings=ERR(").Append(e.GetType().Name).Append(')'); }

            try { sb.Append(" postExposure=").Append(PostExposureSummary()); }
            catch (Exception e) { sb.Append(" postExposure=ERR(").Append(e.GetType().Name).Append(')'); }

            try
            {
                // Uses the same lookup as CanvasInfo, so both report the same canvas, or none.
                Canvas canvas = FindMenuCanvas();
                sb.Append(" canvas=").Append(canvas != null ? canvas.renderMode.ToString() : "none");
            }
            catch (Exception e) { sb.Append(" canvas=ERR(").Append(e.GetType().Name).Append(')'); }

            return sb.ToString();
        }

        private static object Scenes()
        {
            Scene active = SceneManager.GetActiveScene();
            var list = new List<object>();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                // rootCount is read only for loaded scenes; an unloaded scene reports -1.
                list.Add(new Dictionary<string, object> { { "name", s.name }, { "path", s.path }, { "isLoaded", s.isLoaded }, { "isActive", s == active }, { "rootCount", s.isLoaded ? s.rootCount : -1 } });
            }
            return list;
        }

        private static object Lights()
        {
            var list = new List<object>();
            Light ours = Card3D.SharedLight;
            Light[] all = UnityEngine.Object.FindObjectsOfType<Light>();
            for (int i = 0; i < all.Length; i++)
            {
                Light l = all[i];
                if (l == null) continue;
                // cullingMask is shown as eight hex digits, and the hitsLayer key carries the
                // layer number, for example hitsLayer22.
                list.Add(new Dictionary<string, object>
                {
                    { "name", l.name },
                    { "scene", l.gameObject.scene.name },
                    { "type", l.type.ToString() },
                    { "intensity", Math.Round(l.intensity, 3) },
                    { "color", Rgb(l.color) },
                    { "enabled", l.enabled },
                    { "activeInHierarchy", l.gameObject.activeInHierarchy },
                    { "shadows", l.shadows.ToString() },
                    { "cullingMask", "0x" + l.cullingMask.ToString("X8") },
                    { "hitsLayer" + Layer, (l.cullingMask & (1 << Layer)) != 0 },
                    { "isCardRigLight", ours != null && l == ours }
                });
            }
            return list;
        }

        private static object Settings()
        {
            return new Dictionary<string, object>
            {
                { "ambientMode", RenderSettings.ambientMode.ToString() },
                { "ambientLight", Rgb(RenderSettings.ambientLight) },
                { "ambientSkyColor", Rgb(RenderSettings.ambientSkyColor) },
                { "ambientEquatorColor", Rgb(RenderSettings.ambientEquatorColor) },
                { "ambientGroundColor", Rgb(RenderSettings.ambientGroundColor) },
                { "ambientIntensity", Math.Round(RenderSettings.ambientIntensity, 3) },
                { "reflectionIntensity", Math.Round(RenderSettings.reflectionIntensity, 3) },
                { "defaultReflectionMode", RenderSettings.defaultReflectionMode.ToString() },
                { "customReflection", RenderSettings.customReflection != null ? RenderSettings.customReflection.name : null },
                { "skybox", RenderSettings.skybox != null ? RenderSettings.skybox.name : null },
                { "sun", RenderSettings.sun != null ? RenderSettings.sun.name : null },
                { "fog", RenderSettings.fog }
            };
        }

        private static object MainCamera()
        {
            Camera cam = Camera.main;
            // Null when no camera is tagged MainCamera; Section then stores null for this section.
            if (cam == null) return null;
            var d = new Dictionary<string, object>
            {
                { "name", cam.name },
                { "scene", cam.gameObject.scene.name },
                { "allowHDR", cam.allowHDR },
                { "cullingMask", "0x" + cam.cullingMask.ToString("X8") },
                { "clearFlags", cam.clearFlags.ToString() }
            };
            // The post-processing lookup has its own try, so the camera fields above survive a
            // failure there.
            try
            {
                PostProcessLayer ppl = cam.GetComponent<PostProcessLayer>();
                d["hasPostProcessLayer"] = ppl != null;
                if (ppl != null)
                {
                    d["postProcessLayerEnabled"] = ppl.enabled;
                    d["postProcessVolumeLayer"] = "0x" + ppl.volumeLayer.value.ToString("X8");
                }
            }
            catch (Exception e) { d["hasPostProcessLayer"] = "ERR " + e.GetType().Name; }
            return d;
        }

        private static object CanvasInfo()
        {
            Canvas canvas = FindMenuCanvas();
            if (canvas == null) return null;
            return new Dictionary<string, object>
            {
                { "name", canvas.name },
                { "renderMode", canvas.renderMode.ToString() },
                { "worldCamera", canvas.worldCamera != null ? canvas.worldCamera.name : null },
                { "scene", canvas.gameObject.scene.name }
            };
        }

        private static object Volumes()
        {
            var list = new List<object>();
            PostProcessVolume[] vols = UnityEngine.Object.FindObjectsOfType<PostProcessVolume>();
            for (int i = 0; i < vols.Length; i++)
            {
                PostProcessVolume v = vols[i];
                if (v == null) continue;
                // enabled combines the component flag with activeInHierarchy, so a volume on an
                // inactive object reads false.
                var d = new Dictionary<string, object>
                {
                    { "name", v.name },
                    { "scene", v.gameObject.scene.name },
                    { "isGlobal", v.isGlobal },
                    { "weight", Math.Round(v.weight, 3) },
                    { "priority", Math.Round(v.priority, 3) },
                    { "enabled", v.enabled && v.gameObject.activeInHierarchy },
                    { "profile", v.sharedProfile != null ? v.sharedProfile.name : null }
                };
                // Effect settings come from the shared profile asset, not from a per-volume
                // instance.
                PostProcessProfile prof = v.sharedProfile;
                if (prof != null)
                {
                    // A failure while reading effect settings is stored under settings and keeps
                    // the volume's basic fields.
                    try
                    {
                        // Keys for an effect are added only when the profile has that effect;
                        // absent effects leave their keys out.
                        ColorGrading cg;
                        if (prof.TryGetSettings(out cg) && cg != null)
                        {
                            d["colorGradingEnabled"] = cg.enabled.value;
                            d["colorGradingPostExposure"] = Math.Round(cg.postExposure.value, 3);
                        }
                        AutoExposure ae;
                        if (prof.TryGetSettings(out ae) && ae != null)
                        {
                            d["autoExposureEnabled"] = ae.enabled.value;
                        }
                        Bloom bl;
                        if (prof.TryGetSettings(out bl) && bl != null)
                        {
                            d["bloomEnabled"] = bl.enabled.value;
                            d["bloomIntensity"] = Math.Round(bl.intensity.value, 3);
                        }
                    }
                    catch (Exception e) { d["settings"] = "ERR " + e.GetType().Name + ": " + e.Message; }
                }
                list.Add(d);
            }
            return list;
        }

        private static string PostExposureSummary()
        {
            var sb = new System.Text.StringBuilder();
            int n = 0;
            PostProcessVolume[] vols = UnityEngine.Object.FindObjectsOfType<PostProcessVolume>();
            for (int i = 0; i < vols.Length; i++)
            {
                PostProcessVolume v = vols[i];
                if (v == null || v.sharedProfile == null) continue;
                ColorGrading cg;
                if (!v.sharedProfile.TryGetSettings(out cg) || cg == null) continue;
                // n++ > 0 puts a separator before every value except the first; two volumes give,
                // for example, 0.50|1.00(off), where (off) marks disabled color grading.
                if (n++ > 0) sb.Append('|');
                sb.Append(N(cg.postExposure.value));
                if (!cg.enabled.value) sb.Append("(off)");
            }
            // none means no volume had ColorGrading at all, which differs from a value of 0.00.
            return n == 0 ? "none" : sb.ToString();
        }

        private static Canvas FindMenuCanvas()
        {
            // GameObject.Find matches only an active object with this exact name; a match without
            // a Canvas component also yields null.
            GameObject go = GameObject.Find("Canvas");
            return go != null ? go.GetComponent<Canvas>() : null;
        }

        private static string Rgb(Color c) { return N(c.r) + "," + N(c.g) + "," + N(c.b); }
        /// <summary>
        /// Invariant culture keeps the decimal point a dot, so the comma-separated Rgb output stays
        /// unambiguous; 0.4167 becomes 0.42.
        /// </summary>
        private static string N(float f) { return f.ToString("F2", CultureInfo.InvariantCulture); }

        private static void Section(Dictionary<string, object> d, string key, Func<object> build)
        {
            // The build result, possibly null, is stored as is; an exception is stored as a string
            // such as ERR InvalidOperationException followed by its message.
            try { d[key] = build(); }
            catch (Exception e) { d[key] = "ERR " + e.GetType().Name + ": " + e.Message; }
        }
    }
}
