using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    // Lights only what the card cameras draw (CardRig.RigLayer), and only while those cameras
    // draw -- the rest of the scene keeps its own lighting.
    public class CardRigLighting : MonoBehaviour
    {
        public const int Layer = 22; // == CardRig.RigLayer
        private const int LightRescanFrames = 30;

        public static readonly Color CardAmbient = new Color(0.42f, 0.42f, 0.45f);

        private readonly List<Light> disabledLights = new List<Light>();
        private static int lastLightScanFrame = int.MinValue;
        private static Light[] cachedLights;

        private bool applied;
        private static bool loggedFailure;

        private UnityEngine.Rendering.AmbientMode sAmbientMode;
        private Color sAmbientLight;
        private Color sAmbientSky;
        private Color sAmbientEquator;
        private Color sAmbientGround;
        private float sAmbientIntensity;
        private float sReflectionIntensity;
        private bool sFog;

        // Snapshot the render settings and swap in the card lighting before this camera culls.
        private void OnPreCull()
        {
            try
            {
                if (!applied)
                {
                    Snapshot();
                    applied = true;
                }
                ApplyOverrides();
            }
            catch (Exception e)
            {
                if (!loggedFailure)
                {
                    loggedFailure = true;
                    Log.Warn("CardRigLighting failed; cards fall back to scene lighting. " + e);
                }
                Restore();
            }
        }

        // Restore as soon as the camera stops drawing so anything rendered after this camera in the
        // same frame lights exactly as it did before us.
        private void OnPostRender()
        {
            Restore();
        }

        // A disabled camera never fires OnPostRender; don't leave the lights off or the world lit by
        // us if the host deactivates the camera.
        private void OnDisable()
        {
            Restore();
        }

        private void Snapshot()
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

        private void ApplyOverrides()
        {
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = CardAmbient;
            RenderSettings.ambientIntensity = 1f;
            RenderSettings.reflectionIntensity = 0f;
            RenderSettings.fog = false;

            if (cachedLights == null || Time.frameCount - lastLightScanFrame >= LightRescanFrames)
            {
                cachedLights = FindObjectsOfType<Light>();
                lastLightScanFrame = Time.frameCount;
            }
            Light ours = Card3D.SharedLight;
            int mask = 1 << Layer;
            for (int i = 0; i < cachedLights.Length; i++)
            {
                Light l = cachedLights[i];
                if (l == null) continue;
                if (ours != null && l == ours) continue;
                if (!l.enabled || (l.cullingMask & mask) == 0) continue;
                l.enabled = false;
                disabledLights.Add(l);
            }
        }

        private void Restore()
        {
            if (!applied) return;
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
                for (int i = 0; i < disabledLights.Count; i++)
                {
                    Light l = disabledLights[i];
                    if (l != null) l.enabled = true;
                }
                disabledLights.Clear();
            }
        }
    }
}
