/*
 * ApplyHealthy adds this aura. Each tick during battle, it heals living, damaged teammates whose
 * main rig lies within HealRadius of the unit's rig on the ground plane. It also keeps a
 * GroundRing over the unit. The ring's styling is reapplied every frame from the current look, and
 * the ring fades out when the unit dies or the component is destroyed.
 */
namespace RoguelikeMode.Roguelike
{
    // Heals nearby teammates by a share of their max health per second, ticked every
    // 0.25s, and shows the area as a ground ring.
    public sealed class HealingAura : UnityEngine.MonoBehaviour
    {
        private const float Interval = 0.25f;
        private Landfall.TABS.Unit unit;
        private GroundRing ring;
        private float timer;

        private void Start()
        {
            unit = GetComponent<Landfall.TABS.Unit>();
            // The ring starts at the main rig when there is one.
            UnityEngine.Vector3 position = unit != null && unit.data != null && unit.data.mainRig != null ? unit.data.mainRig.position : transform.position;
            ring = GroundRing.Create(position, EnemyModifierEffects.HealRadius, EnemyModifierLook.Current.HealRingColor);
            Style();
        }

        // every frame so look edits reach the ring
        private void Style()
        {
            if (ring == null)
                return;

            EnemyModifierLook look = EnemyModifierLook.Current;
            ring.Color = look.HealRingColor;
            ring.PulseSpeed = look.HealRingPulseSpeed;
            ring.PulseAmount = look.HealRingPulseAmount;
            ring.FadeSeconds = look.HealRingFadeSeconds;
            ring.FollowSeconds = look.HealRingFollowSeconds;
        }

        private void Update()
        {
            // Once the unit is gone or dead, the ring fades and the component stops for good.
            if (unit == null || unit.data == null || unit.data.Dead)
            {
                if (ring != null)
                    ring.FadeOut();
                ring = null;
                enabled = false;
                return;
            }

            Style();
            if (ring != null && unit.data.mainRig != null)
                ring.Target = unit.data.mainRig.position;

            // Outside battle the timer does not advance, so no healing builds up between battles.
            if (!EnemyModifierEffects.InBattle())
                return;

            timer += UnityEngine.Time.deltaTime;
            if (timer < Interval)
                return;

            // Heals using the real elapsed time. A timer of 0.26 gives 2% × 0.26 = 0.52% of max
            // health, which is 5.2 for an ally with 1000 max health.
            Heal(timer);
            timer = 0F;
        }

        // The elapsed time since the last tick arrives as a parameter.
        private void Heal(float seconds)
        {
            Unity.Entities.World world = Unity.Entities.World.Active;
            Landfall.TABS.AI.Systems.TeamSystem teamSystem = world != null ? world.GetExistingManager<Landfall.TABS.AI.Systems.TeamSystem>() : null;
            if (teamSystem == null || unit.data.mainRig == null)
                return;

            UnityEngine.Vector3 origin = unit.data.mainRig.position;
            float radiusSq = EnemyModifierEffects.HealRadius * EnemyModifierEffects.HealRadius;
            foreach (Landfall.TABS.Unit ally in teamSystem.GetTeamUnits(unit.Team))
            {
                if (ally == null || ally.data == null || ally.data.Dead || ally.data.mainRig == null)
                    continue;

                UnityEngine.Vector3 delta = ally.data.mainRig.position - origin;
                // Height is ignored, so the radius acts as a cylinder around the rig.
                delta.y = 0F;
                if (delta.sqrMagnitude > radiusSq || ally.data.health >= ally.data.maxHealth)
                    continue;

                // Capped at max health. Allies already at full health were skipped above.
                ally.data.health = UnityEngine.Mathf.Min(ally.data.maxHealth, ally.data.health + ally.data.maxHealth * EnemyModifierEffects.HealPerSecond * seconds);
            }
        }

        private void OnDestroy()
        {
            if (ring != null)
                ring.FadeOut();
        }
    }
}
