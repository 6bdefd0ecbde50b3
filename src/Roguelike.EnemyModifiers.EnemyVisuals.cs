/*
 * Holds the tunable look values for enemy modifiers and the behaviours that build each modifier's
 * visuals, plus one damage rule. EnemyModifierLook.Current is a single mutable instance. Values
 * read in Start affect only enemies that start afterwards, AgileWind rereads its values every
 * LateUpdate, and the ghost material changes only when ApplyLook runs. EffectVisual.Copy clones a
 * game effect prefab, removes its scripts and audio and makes its particles loop. Attach parents
 * such a copy to a unit bone and stops it when the unit dies. HauntedSpirit, TipsyLook and
 * AgileWind build their effects from these helpers in Start, and MetalBody returns a capped damage
 * value for its caller to apply.
 */
using System;
using Landfall.TABS;
using UnityEngine;
using RoguelikeMode.Roguelike.UI;
using LookSettings = RoguelikeMode.Roguelike.UI.GoldMaterial.Settings;

namespace RoguelikeMode.Roguelike
{
    // Everything an enemy modifier shows.
    public sealed class EnemyModifierLook
    {
        /// <summary>
        /// The one shared instance. Its fields are public and mutable so they can be tuned while
        /// running, and behaviours read them when they use them rather than copying them.
        /// </summary>
        public static readonly EnemyModifierLook Current = new EnemyModifierLook();

        static LookSettings metal;
        /// <summary>
        /// Built on first read and cached after that; MetalSettings builds a new value on every
        /// call.
        /// </summary>
        public static LookSettings Metal => metal ?? (metal = MetalSettings());

        public static readonly Color MetalColor = new Color(0.78f, 0.79f, 0.81f, 1f);

        // The crown card's look in the metal colour, glitter off and FacetHueJitter zeroed.
        public static LookSettings MetalSettings()
        {
            var settings = GoldMaterial.CrownPreset.Settings.WithColor(MetalColor);
            settings.SetGlitterOn(GoldMaterial.CrownPreset.Variant, false);
            settings.FacetHueJitter = 0f;
            return settings;
        }

        // A clean copy of the crown's look.
        static LookSettings gold;
        /// <summary>
        /// Cached on first read in the same way as Metal.
        /// </summary>
        public static LookSettings Gold => gold ?? (gold = GoldenSettings());

        public static LookSettings GoldenSettings() => GoldMaterial.CrownPreset.Settings.Clone();

        public float OverlayFadeSeconds = 0.4f;
        public float OverlayPhaseSpread = 1.7f;

        public float GiantSize = 1.3f;
        public float TinySize = 0.7f;

        public Color UnstableGlowColor = new Color(1f, 0.196f, 0f, 1f);
        public float UnstableGlowStrength = 0.9f;
        public bool UnstableGlowAdditive = true;
        public float UnstableGlowRimPower = 1.5f;
        public float UnstableGlowRimShare = 0.6f;
        public float UnstableGlowPulseSpeed = 10f;
        public float UnstableGlowPulseDepth = 0.8f;

        public bool FireParticles = true;
        public Color FireTintColor = new Color(0.792f, 0.467f, 0.176f, 1f);
        public float FireTintRimPower = 2f;
        public float FireTintRimShare = 0.6f;
        public float FireTintPulseSpeed = 4f;
        public float FireTintPulseDepth = 0.8f;

        public bool PoisonParticles;
        public bool FireTintFromPrefab;
        public Color PoisonTintColor = new Color(0.192f, 0.561f, 0.243f, 1f);
        public float PoisonTintRimPower = 2f;
        public float PoisonTintRimShare = 0.6f;
        public float PoisonTintPulseSpeed = 4f;
        public float PoisonTintPulseDepth = 0.8f;
        public bool PoisonTintFromPrefab;

        public float StatusTintStrength = 0.5f;
        public float StatusTintScale = 1.2f;
        public float StatusTintMin = 0.3f;
        public float StatusTintMax = 0.9f;

        public Color HealRingColor = new Color(0.30f, 1f, 0.40f, 0.55f);
        public float HealRingPulseSpeed = 2f;
        public float HealRingPulseAmount = 0.25f;
        public float HealRingFadeSeconds = 0.6f;
        public float HealRingFollowSeconds = 0.15f;

        public Color ShieldColor = new Color(0.169f, 0.671f, 1f, 1f);
        public float ShieldStrength = 1f;
        public bool ShieldAdditive = true;
        public float ShieldRimPower = 2.5f;
        public float ShieldRimShare = 0.9f;
        public float ShieldPulseSpeed = 3f;
        public float ShieldPulseDepth = 0.5f;
        public float ShieldFadeSeconds = 0.2f;

        /// <summary>
        /// The skull is attached with this height as a local offset on the head bone, so the bone's
        /// scale and rotation apply to it.
        /// </summary>
        public bool HauntedSkull = true;
        public float HauntedSkullHeight = 0.15f;

        /// <summary>
        /// ApplyLook combines these four values: the colour's RGB with GhostBodyAlpha goes into
        /// _GhostColor, and GhostRimAlpha and GhostRimPower go into the x and y of _GhostRim.
        /// </summary>
        public Color GhostColor = new Color(0.6f, 0.88f, 1f, 1f);
        public float GhostBodyAlpha = 0.12f;
        public float GhostRimAlpha = 0.85f;
        public float GhostRimPower = 2f;

        public bool TipsySwirl = true;
        public float TipsySwirlHeight = 0.15f;
        public float PotionDropHeight = 1.5f;

        public Color ShockColor = new Color(1f, 0.9f, 0.25f, 1f);
        public float ShockIntensity = 1.3f;

        public Color FrostColor = new Color(0.59f, 0.976f, 1f, 1f);
        public float FrostStrength = 0.5f;
        public float FrostRimPower = 2f;
        public float FrostRimShare = 0.35f;
        public float FrostPulseSpeed = 1.5f;
        public float FrostPulseDepth = 0.2f;

        /// <summary>
        /// AgileWind.Follow multiplies WindAhead, WindHeight and WindSize by the unit's x scale.
        /// WindSpeed is the simulation speed, with a floor of 0.01. WindLifetime multiplies the
        /// prefab's own start lifetimes. WindRate is the root system's particles per second.
        /// </summary>
        public bool AgileWind = true;
        public float WindAhead = 1.2f;
        public float WindHeight = 0.2f;
        public float WindSpeed = 0.3f;
        public float WindLifetime = 0.2f;
        public float WindRate = 28f;
        public float WindSize = 0.6f;

        public float GamingHueSpeed = 0.35f;
        public float GamingSaturation = 0.9f;
        public float GamingValue = 1f;
        public float GamingIntensity = 1.3f;
    }

    public sealed class EffectVisual : MonoBehaviour
    {
        /// <summary>
        /// Emission stops first, and the object is destroyed after this delay so that particles
        /// already emitted can finish.
        /// </summary>
        const float LingerSeconds = 3f;

        Unit unit;
        ParticleSystem[] systems;
        bool stopped;

        public static EffectVisual Attach(Unit unit, Component prefab, Transform anchor, Vector3 localOffset, string name)
        {
            // Returns null when there is nothing to copy or no unit to follow; a missing anchor
            // falls back to the unit's root.
            if (unit == null || prefab == null) return null;
            if (anchor == null) anchor = unit.transform;
            var holder = Copy(prefab, name);
            // Passing false keeps the local values, so the offset and the zero rotation are
            // measured in the anchor's space.
            holder.transform.SetParent(anchor, false);
            holder.transform.localPosition = localOffset;
            holder.transform.localRotation = Quaternion.identity;
            var visual = holder.AddComponent<EffectVisual>();
            visual.unit = unit;
            return visual;
        }

        // Built under an inactive holder, so nothing on the copy wakes before it is stripped; the
        // systems loop and play on awake once the copy is detached.
        public static GameObject Copy(Component prefab, string name)
        {
            if (prefab == null) return null;
            var holder = new GameObject("RL_EffectVisualHolder");
            // Because the holder is inactive, the instantiated copy is inactive in the hierarchy
            // too.
            holder.SetActive(false);
            try
            {
                var copy = Instantiate(prefab.gameObject, holder.transform);
                Strip(copy);
                foreach (var system in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = system.main;
                    main.loop = true;
                    main.playOnAwake = true;
                }
                copy.name = name;
                // Passing false turns the copy's local position into its world position, and
                // leaving the inactive holder is what activates it.
                copy.transform.SetParent(null, false);
                return copy;
            }
            finally { Destroy(holder); }
        }

        static void Strip(GameObject root)
        {
            // A behaviour another one depends on cannot be destroyed first, so repeat until a pass
            // destroys everything it meets, at most four times.
            for (var pass = 0; pass < 4; pass++)
            {
                // Counts the behaviours still present after their destroy call in this pass; a
                // pass where none remain ends the loop.
                var unblocked = 0;
                foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour == null) continue;
                    try { DestroyImmediate(behaviour); }
                    catch { }
                    if (behaviour != null) unblocked++;
                }
                // Audio sources are removed on every pass so the copy never plays the prefab's
                // sounds.
                foreach (var source in root.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(source);
                if (unblocked == 0) break;
            }
        }

        /// <summary>
        /// Cached once. Stop can run before Start, so it fetches the systems itself when they are
        /// still null.
        /// </summary>
        void Start() => systems = GetComponentsInChildren<ParticleSystem>(true);

        void Update()
        {
            if (stopped) return;
            // A unit that was destroyed, has no data or has died all stop the effect.
            if (unit == null || unit.data == null || unit.data.Dead) Stop();
        }

        public void Stop()
        {
            // Safe to call more than once; only the first call stops the systems and schedules the
            // destroy.
            if (stopped) return;
            stopped = true;
            if (systems == null) systems = GetComponentsInChildren<ParticleSystem>(true);
            foreach (var system in systems)
                if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Destroy(gameObject, LingerSeconds);
        }
    }

    public sealed class HauntedSpirit : MonoBehaviour
    {
        static readonly int GhostColorId = Shader.PropertyToID("_GhostColor");
        static readonly int GhostRimId = Shader.PropertyToID("_GhostRim");

        /// <summary>
        /// One material shared by every haunted enemy, and ghostTried makes the load and its
        /// warning happen once per process.
        /// </summary>
        static Material ghost;
        static bool ghostTried;
        Unit unit;
        EffectVisual skull;

        /// <summary>
        /// Set by Revive and never cleared, so a unit comes back at most once.
        /// </summary>
        public bool Ghost { get; private set; }

        void Start()
        {
            unit = GetComponent<Unit>();
            // If Revive ran before Start, no skull is attached.
            if (Ghost) return;
            if (unit == null || unit.data == null) return;
            if (!EnemyModifierLook.Current.HauntedSkull) return;
            // A missing head bone makes Attach fall back to the unit's root.
            skull = EffectVisual.Attach(unit, GameEffectPrefabs.Fear, unit.data.head,
                Vector3.up * EnemyModifierLook.Current.HauntedSkullHeight, "RL_HauntedSkull");
        }

        /// <summary>
        /// Brings the unit back at half health as a ghost; true only on the first call.
        /// </summary>
        public bool Revive()
        {
            if (Ghost) return false;
            if (unit == null) unit = GetComponent<Unit>();
            if (unit == null || unit.data == null) return false;
            Ghost = true;
            // Half of max health, never below 1. A max of 300 gives 150, and a max of 1 gives 0.5,
            // which is raised to 1.
            unit.data.health = Mathf.Max(1f, unit.data.maxHealth * 0.5f);
            // Keeps any longer immunity already running and adds at least a short one.
            unit.data.immunityForSeconds = Mathf.Max(unit.data.immunityForSeconds, 0.25f);
            if (skull != null) skull.Stop();
            skull = null;
            // If the material could not be loaded, the unit still revives but keeps its normal
            // look.
            Dress();
            return true;
        }

        void Dress()
        {
            var material = GhostMaterial();
            if (material == null) return;
            foreach (var renderer in unit.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                // Only mesh renderers are treated as the body, so particle and line renderers keep
                // their materials.
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                // Another unit and our own effects are not the body.
                if (renderer.GetComponentInParent<Unit>() != unit) continue;
                if (renderer.GetComponentInParent<UnitEffectBase>() != null) continue;
                if (renderer.GetComponentInParent<EffectVisual>() != null) continue;
                // Every slot gets the same material and the slot count stays the same, so each
                // submesh draws as ghost. The old materials are not kept.
                var materials = new Material[renderer.sharedMaterials.Length];
                for (var i = 0; i < materials.Length; i++) materials[i] = material;
                renderer.sharedMaterials = materials;
                // A ghost under its own shadow reads as two of them.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        static Material GhostMaterial()
        {
            if (!ghostTried)
            {
                ghostTried = true;
                var source = CardAssets.MaterialAt("Assets/Materials/Ghost.mat");
                if (source == null) Log.Warn("Enemy modifiers: the ghost material is missing; Haunted enemies come back looking alive.");
                else ghost = new Material(source) { name = "RL_Ghost" };
                // Applies the current look as soon as the material exists.
                ApplyLook();
            }
            return ghost;
        }

        /// <summary>
        /// Pushes the current look into the material, for the control panel to call after a slider moves.
        /// </summary>
        public static void ApplyLook()
        {
            // Does nothing until GhostMaterial has loaded the material; the first load applies the
            // look anyway.
            if (ghost == null) return;
            var look = EnemyModifierLook.Current;
            var color = look.GhostColor;
            // Because the material is shared, one call updates every ghost at once.
            ghost.SetColor(GhostColorId, new Color(color.r, color.g, color.b, look.GhostBodyAlpha));
            ghost.SetVector(GhostRimId, new Vector4(look.GhostRimAlpha, look.GhostRimPower, 0f, 0f));
        }
    }

    public sealed class TipsyLook : MonoBehaviour
    {
        EffectVisual swirl;

        void Start()
        {
            var unit = GetComponent<Unit>();
            if (unit == null || unit.data == null) return;
            // Read once here, so toggling it later changes only enemies that start afterwards.
            if (!EnemyModifierLook.Current.TipsySwirl) return;
            swirl = EffectVisual.Attach(unit, GameEffectPrefabs.PotionDebuff, unit.data.head,
                Vector3.up * EnemyModifierLook.Current.TipsySwirlHeight, "RL_TipsySwirl");
        }
    }

    // A per-enemy copy of the base game's shout wind, held in front of the body.
    public sealed class AgileWind : MonoBehaviour
    {
        const float LingerSeconds = 4f;
        static readonly ParticleSystem.Burst[] NoBursts = new ParticleSystem.Burst[0];

        public GameObject Dodge;

        Unit unit;
        Transform source;
        ParticleSystem streaks;
        ParticleSystem[] systems;
        /// <summary>
        /// The prefab's original start lifetimes, so scaling always starts from them and never
        /// compounds.
        /// </summary>
        ParticleSystem.MinMaxCurve[] lifetimes;
        bool stopped;

        void Start()
        {
            unit = GetComponent<Unit>();
            if (unit == null || !EnemyModifierLook.Current.AgileWind) return;
            Build();
        }

        void Build()
        {
            // The copy is left unparented at the scene root, and Follow moves it to the body every
            // frame.
            var copy = EffectVisual.Copy(GameEffectPrefabs.ShoutWind, "RL_AgileWind");
            if (copy == null) return;
            source = copy.transform;
            streaks = copy.GetComponent<ParticleSystem>();
            systems = copy.GetComponentsInChildren<ParticleSystem>(true);
            lifetimes = new ParticleSystem.MinMaxCurve[systems.Length];
            for (var i = 0; i < systems.Length; i++) lifetimes[i] = systems[i].main.startLifetime;
            foreach (var system in systems)
            {
                var main = system.main;
                // Hierarchy scaling lets the scale Follow sets on the copy resize its particles.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // World simulation leaves emitted particles where they were born, so they trail
                // behind a moving body.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
            }
            // The root system's bursts are cut; it emits at the set rate only.
            if (streaks != null) streaks.emission.SetBursts(NoBursts);
            // Placed once straight away so the first frame does not emit from the prefab's
            // position.
            Follow();
        }

        /// <summary>
        /// Starts at a value that differs from the default WindLifetime, so the first Follow writes
        /// the lifetimes.
        /// </summary>
        float lifetimeScale = -1f;

        void Follow()
        {
            var look = EnemyModifierLook.Current;
            var scale = Mathf.Max(0.1f, transform.localScale.x);
            // Lifetimes are rewritten only when WindLifetime differs exactly from the last value
            // applied.
            var changed = look.WindLifetime != lifetimeScale;
            lifetimeScale = look.WindLifetime;
            for (var i = 0; i < systems.Length; i++)
            {
                var main = systems[i].main;
                main.simulationSpeed = Mathf.Max(0.01f, look.WindSpeed);
                if (changed)
                    main.startLifetime = Scaled(lifetimes[i], Mathf.Max(0.01f, lifetimeScale));
            }
            if (streaks != null)
            {
                var emission = streaks.emission;
                emission.rateOverTime = look.WindRate;
            }

            var data = unit.data;
            // Falls back to the unit's own transform when the rig or the forward object is
            // missing.
            var chest = data != null && data.mainRig != null ? data.mainRig.position : transform.position;
            var forward = data != null && data.characterForwardObject != null ? data.characterForwardObject.forward : transform.forward;
            // Flattened so the gust stays level while the body leans. A nearly vertical direction
            // falls back to the unit's forward.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) forward = transform.forward;
            forward.Normalize();
            // With scale 1, WindAhead 1.2 and WindHeight 0.2, the emitter sits 1.2 ahead of the
            // chest and 0.2 above it. A unit scaled 1.3 doubles neither value but multiplies both
            // by 1.3.
            source.position = chest + forward * look.WindAhead * scale
                + Vector3.up * look.WindHeight * scale;
            // The emitter faces backwards, so the wind blows past the body.
            source.rotation = Quaternion.LookRotation(-forward);
            source.localScale = Vector3.one * (look.WindSize * scale);
        }

        static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve curve, float k)
        {
            // MinMaxCurve is a struct, so changing curve here does not touch the system. Constant
            // modes scale their values, and curve modes scale curveMultiplier, which covers both
            // curves in TwoCurves.
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return new ParticleSystem.MinMaxCurve(curve.constant * k);
                case ParticleSystemCurveMode.TwoConstants:
                    return new ParticleSystem.MinMaxCurve(curve.constantMin * k, curve.constantMax * k);
                default:
                    curve.curveMultiplier *= k;
                    return curve;
            }
        }

        // Every frame, so the gust follows the body.
        void LateUpdate()
        {
            // source stays null when the wind is switched off or the copy failed, so nothing runs.
            if (source == null || stopped) return;
            if (unit == null || unit.data == null || unit.data.Dead) { Stop(); return; }
            Follow();
        }

        void Stop()
        {
            stopped = true;
            foreach (var system in systems)
                if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // The copy is not under the unit, so it would outlive it; it is removed explicitly
            // once emitted particles have had time to fade.
            Destroy(source.gameObject, LingerSeconds);
        }

        void OnDestroy()
        {
            // If the unit is removed without dying, the copy goes at once with no linger.
            if (source != null && !stopped) Destroy(source.gameObject);
        }
    }

    public sealed class GamingHue : MonoBehaviour
    {
        /// <summary>
        /// Runs once per frame for each enabled instance.
        /// </summary>
        void Update() => GoldenEnemies.TurnGaming();
    }

    // Damage is capped at 1 per hit, and a second hit from the same damager in one frame does nothing.
    public sealed class MetalBody : MonoBehaviour
    {
        /// <summary>
        /// Starts at -1 so the first hit never counts as a repeat.
        /// </summary>
        int lastFrame = -1;
        Unit lastDamager;

        public float Cap(float damage, Unit damager)
        {
            // A null damager is never treated as a repeat. In frame 120, a hit of 40 from A
            // returns 1 and a second hit from A returns 0. A, then B, then A in one frame returns
            // 1, 1 and 1, because B replaced the record.
            if (damager != null && lastFrame == Time.frameCount && damager == lastDamager) return 0f;
            lastFrame = Time.frameCount;
            lastDamager = damager;
            return Mathf.Min(damage, 1f);
        }
    }

    public sealed class ShockBolt : MonoBehaviour
    {
        public static int Hitting;
    }
}
