/*
 * ApplyBlessed adds the shield and then attaches the blessed overlay, so the overlay already
 * exists when Start looks it up. OnTakingDamage calls Absorbs for every incoming hit. Update
 * recharges the shield and scales the overlay's strength to match.
 */
namespace RoguelikeMode.Roguelike
{
    // Absorbs one hit, then recharges 4s after the last hit taken.
    public sealed class SoulShield : UnityEngine.MonoBehaviour
    {
        public bool Up = true;

        // A second hit from the same damager in the frame the shield broke is absorbed too,
        // so one blow spends one shield.
        private int brokenFrame = -1;
        private float sinceHit;
        private float shown = 1F; // eased display twin of Up
        private Landfall.TABS.Unit brokenBy;
        private StatusOverlay overlay;

        private void Start()
        {
            overlay = GetComponent<StatusOverlay>();
        }

        // every blow restarts the recharge wait
        public bool Absorbs(Landfall.TABS.Unit damager)
        {
            sinceHit = 0F;
            if (Up)
            {
                Up = false;
                brokenFrame = UnityEngine.Time.frameCount;
                brokenBy = damager;
                return true;
            }
            // Once the shield is down, later hits go through. The one exception is a repeat from
            // the breaking damager within the same frame, and a null damager never gets this pass.
            return damager != null && brokenFrame == UnityEngine.Time.frameCount && damager == brokenBy;
        }

        private void Update()
        {
            if (!Up)
            {
                sinceHit += UnityEngine.Time.deltaTime;
                if (sinceHit >= EnemyModifierEffects.ShieldRechargeSeconds)
                    Up = true;
            }

            // fades the blessed glow out on break and back in on recharge
            EnemyModifierLook look = EnemyModifierLook.Current;
            // Moves at 1 / ShieldFadeSeconds per second, so with a 0.5s fade the glow goes from
            // full to zero in 0.5 seconds. The 0.01 floor keeps the divisor above zero.
            shown = UnityEngine.Mathf.MoveTowards(shown, Up ? 1F : 0F, UnityEngine.Time.deltaTime / UnityEngine.Mathf.Max(look.ShieldFadeSeconds, 0.01F));
            if (overlay != null && overlay.ModifierId == "blessed")
                overlay.Strength = look.ShieldStrength * shown;
        }
    }
}
