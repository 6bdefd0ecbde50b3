/*
 * Overrides scene lighting only while the registered card-rig cameras render, so cards are lit the
 * same whatever scene they sit in. Each enabled rig camera adds itself to a shared static set and
 * hooks the global camera callbacks once. The first rig pre-cull of a frame counts the enabled
 * rigs, saves RenderSettings, then applies a flat ambient and turns off every light reaching the
 * card layer. Post-render counts finished rigs, and Restore runs when the last one is done, when a
 * non-rig camera begins culling, or when the last rig leaves.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>The scene's lighting, around each card camera: while a rig camera renders,
    /// the scene's lights that reach the card layer are off and ambient is one fixed, flat
    /// colour, so the same card reads the same in every scene. The overrides are restored
    /// after the last rig camera of the frame has rendered, or as soon as any other camera
    /// starts culling.</summary>
    public class CardRigLighting : MonoBehaviour
    {
        /// <summary>
        /// The card layer. Any light whose culling mask includes this layer's bit is switched off
        /// during rig renders.
        /// </summary>
        internal const int Layer = 22;
        /// <summary>The flat ambient colour the cards are lit with.</summary>
        public static readonly Color CardAmbient = new Color(0.42f, 0.42f, 0.45f);

        /// <summary>Every live rig camera.</summary>
        static readonly HashSet<Camera> rigCameras = new HashSet<Camera>();
        /// <summary>
        /// Only the lights this class switched off are kept here, so Restore re-enables exactly
        /// those and leaves lights that were already off alone.
        /// </summary>
        static readonly List<Light> disabledLights = new List<Light>();
        /// <summary>
        /// Frame number of the last rig pre-cull. A change starts a fresh count of expected and
        /// rendered cameras.
        /// </summary>
        static int frame = -1;
        static int lastScanFrame = int.MinValue;
        /// <summary>
        /// Lights are rescanned with FindObjectsOfType at most once every 30 frames, so a light
        /// created in between is not switched off until the next scan.
        /// </summary>
        const int LightRescanFrames = 30;
        static Light[] cachedLights;
        /// <summary>
        /// hooked keeps the static camera events subscribed once; applied means the overrides are
        /// in place; loggedFailure limits the warning to a single log.
        /// </summary>
        static bool hooked, applied, loggedFailure;
        /// <summary>The rig cameras this frame: the expected end-of-frame count (the
        /// restore fires on the last one) and the count seen so far.</summary>
        static int expected, rendered;
        /// <summary>
        /// Stays null when the object has no Camera, and then nothing is registered.
        /// </summary>
        Camera cam;
        /// <summary>The RenderSettings one pull overrode, for the restore.</summary>
        static AmbientMode sAmbientMode;
        static float sAmbientIntensity, sReflectionIntensity;
        static Color sAmbientLight, sAmbientSky, sAmbientEquator, sAmbientGround;
        static bool sFog;

        /// <summary>
        /// Re-enabling adds the camera again, which the HashSet ignores.
        /// </summary>
        void OnEnable()
        {
            cam = GetComponent<Camera>();
            if (cam != null) rigCameras.Add(cam);
            Hook();
        }

        /// <summary>
        /// Disable and destroy both call Forget, and removing an absent camera does nothing, so
        /// running both is harmless.
        /// </summary>
        void OnDisable() { Forget(); }

        void OnDestroy() { Forget(); }

        /// <summary>The last rig camera to leave restores what was overridden.</summary>
        void Forget()
        {
            if (cam != null) rigCameras.Remove(cam);
            if (rigCameras.Count == 0 && applied) Restore();
        }

        /// <summary>
        /// The static events are subscribed once and never removed; they outlive every rig.
        /// </summary>
        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            Camera.onPreCull += OnAnyPreCull;
            Camera.onPostRender += OnAnyPostRender;
        }

        /// <summary>
        /// Example: two enabled rigs in frame 100. The first pre-cull sets expected to 2 and
        /// rendered to 0, then snapshots and applies. The second sees applied and skips both, and
        /// the two post-renders bring rendered to 2, which triggers Restore.
        /// </summary>
        static void OnAnyPreCull(Camera c)
        {
            if (c == null) return;
            if (!rigCameras.Contains(c))
            {
                // another camera's own cull begins while rig lighting is applied: restore
                if (applied) Restore();
                return;
            }
            try
            {
                // A new frame first restores any leftover overrides, so Snapshot never records
                // overridden values as the originals.
                if (Time.frameCount != frame)
                {
                    if (applied) Restore();
                    frame = Time.frameCount;
                    rendered = 0;
                    expected = CountEnabled();
                }
                if (!applied)
                {
                    Snapshot();
                    // applied is set before ApplyOverrides, so the Restore in the catch also
                    // undoes a partial apply.
                    applied = true;
                    ApplyOverrides();
                }
                return;
            }
            catch (System.Exception e)
            {
                // a lighting failure is logged once; the card keeps the scene's lighting
                if (!loggedFailure) { loggedFailure = true; Log.Warn("CardRigLighting failed; cards fall back to scene lighting. " + e); }
                Restore();
            }
        }

        static void OnAnyPostRender(Camera c)
        {
            if (c == null || !rigCameras.Contains(c)) return;
            rendered++;
            // If expected is 0 because the rendering rig was not counted as enabled, the first
            // post-render already restores.
            if (applied && rendered >= expected) Restore();
        }

        static int CountEnabled()
        {
            int n = 0;
            foreach (var c in rigCameras)
                if (c != null && c.enabled && c.gameObject.activeInHierarchy) n++;
            return n;
        }

        static void Snapshot()
        {
            sAmbientMode = RenderSettings.ambientMode;
            sAmbientLight = RenderSettings.ambientLight;
            sAmbientSky = RenderSettings.ambientSkyColor;
            sAmbientEquator = RenderSettings.ambientEquatorColor;
            sAmbientGround = RenderSettings.ambientGroundColor;
            sAmbientIntensity = RenderSettings.ambientIntensity;
            sReflectionIntensity = RenderSettings.reflectionIntensity;
            sFog = RenderSettings.fog;
        }

        static void ApplyOverrides()
        {
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = CardAmbient;
            // pinned to 1 so CardAmbient is the colour that is actually lit with
            RenderSettings.ambientIntensity = 1f;
            RenderSettings.reflectionIntensity = 0f;
            RenderSettings.fog = false;
            if (cachedLights == null || Time.frameCount - lastScanFrame >= LightRescanFrames)
            {
                cachedLights = Object.FindObjectsOfType<Light>();
                lastScanFrame = Time.frameCount;
            }
            // The preview rig's shared light is never switched off, so it is the only direct light
            // left on the cards.
            var keep = PreviewRig.SharedLight;
            const int layerBit = 1 << Layer;
            for (int i = 0; i < cachedLights.Length; i++)
            {
                var l = cachedLights[i];
                if (l == null || (keep != null && l == keep)) continue;
                // Lights that are already off are not recorded, so Restore cannot turn on a light
                // that was off before.
                if (l.enabled && (l.cullingMask & layerBit) != 0)
                {
                    l.enabled = false;
                    disabledLights.Add(l);
                }
            }
        }

        static void Restore()
        {
            if (!applied) return;
            // applied is cleared first, so a repeated or nested call returns at once. The finally
            // block re-enables the lights even if a RenderSettings write throws.
            applied = false;
            try
            {
                RenderSettings.ambientMode = sAmbientMode;
                RenderSettings.ambientLight = sAmbientLight;
                RenderSettings.ambientSkyColor = sAmbientSky;
                RenderSettings.ambientEquatorColor = sAmbientEquator;
                RenderSettings.ambientGroundColor = sAmbientGround;
                RenderSettings.ambientIntensity = sAmbientIntensity;
                RenderSettings.reflectionIntensity = sReflectionIntensity;
                RenderSettings.fog = sFog;
            }
            finally
            {
                foreach (var l in disabledLights)
                    if (l != null) l.enabled = true;
                disabledLights.Clear();
            }
        }
    }
}
