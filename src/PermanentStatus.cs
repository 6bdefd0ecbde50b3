/*
 * ApplyStatus adds this component. Every 0.1 seconds it makes sure one DoT of its Kind exists on
 * the unit, added with a damage factor of 0 and the unit as its own source. It renews that DoT
 * before it expires. The effect is destroyed when the unit dies or when the look turns that kind's
 * particles off, and it is added again on the next check once they are back on.
 */
namespace RoguelikeMode.Roguelike
{
    // Keeps a harmless fire or poison DoT on the unit for as long as it lives,
    // renewing it before it runs out.
    public sealed class PermanentStatus : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Set right after AddComponent, before Start or the first Update runs.
        /// </summary>
        public DotKind Kind;

        private const float CheckEvery = 0.1f;
        private const float RenewAt = 0.85f;
        /// <summary>
        /// Reads the private currentTime field of DamageOverTimeEffect through Harmony.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<DamageOverTimeEffect, float> CurrentTimeRef = HarmonyLib.AccessTools.FieldRefAccess<DamageOverTimeEffect, float>("currentTime");
        private Landfall.TABS.Unit unit;
        private DamageOverTimeEffect effect;
        private float timer;

        private void Start()
        {
            unit = GetComponent<Landfall.TABS.Unit>();
        }

        private void Update()
        {
            if (unit == null || unit.data == null)
                return;

            // the burn has to end with the unit, not outlive it
            if (unit.data.Dead)
            {
                if (effect != null)
                    UnityEngine.Object.Destroy(effect.gameObject);
                enabled = false;
                return;
            }

            timer -= UnityEngine.Time.deltaTime;
            if (timer > 0F)
                return;

            // At each check, a running effect is pinged once its currentTime reaches 85% of its
            // duration. For a 4-second effect, that is at 3.4 seconds.
            timer = CheckEvery;

            // particles turned off in the look: drop the effect
            EnemyModifierLook look = EnemyModifierLook.Current;
            if ((Kind == DotKind.Fire ? look.FireParticles : look.PoisonParticles) == false)
            {
                if (effect != null)
                    UnityEngine.Object.Destroy(effect.gameObject);
                effect = null;
                return;
            }

            if (effect == null)
            {
                effect = GameEffectPrefabs.AddDot(unit, GameEffectPrefabs.Dot(Kind), unit, 0F) as DamageOverTimeEffect;
                // A failed add stops the component, with no retry.
                if (effect == null)
                    enabled = false;
                return;
            }

            // Ping again before the effect runs out.
            if (CurrentTimeRef(effect) >= effect.effectDuration * RenewAt)
                effect.Ping();
        }

    }

    // Marks a status DoT that is shown but deals no damage.
    public sealed class MutedDot : UnityEngine.MonoBehaviour
    {
    }
}
