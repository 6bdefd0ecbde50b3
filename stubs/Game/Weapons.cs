/* Stand-in for the game: weapons (melee through CollisionWeapon, ranged through a projectile's ProjectileHit), the
   weapon and projectile entities, explosions, unit effects and damage over time, and the other damage sources the mod
   patches by name (each a small component whose method carries the game's name). */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>
    /// Melee and ranged damage both end in HealthHandler.TakeDamage. A MeleeWeapon's Attack gives
    /// its CollisionWeapon a hit on the target's rig, and the CollisionWeapon deals its damage
    /// times the Weapon's levelMultiplier to any unit other than its owner, then runs each
    /// MeleeWeaponAddEffect on the hit. A RangeWeapon's Attack instantiates its projectile and
    /// passes it to TeamHolder.AddTeamHolder. It arms every ProjectileHit with the holder and the
    /// multiplier, applies the active hits to the target at once, and destroys the shot. Explosion
    /// damages living units inside its radius, filtered by team through its two flags, and adds
    /// percentDamage of each victim's maxHealth: damage 100, percentDamage 0.1 and maxHealth 200
    /// give 120. DamageOverTimeEffect deals damagePerSecond times damageMultiplier times the frame
    /// time to the unit at its root until effectDuration has passed, and Ping restarts its clock.
    /// </summary>
    public class Weapon : MonoBehaviour
    {
        public enum WeaponType { Melee, RangedThrow, RangedFirearm }

        public WeaponType m_weaponType;
        public float levelMultiplier = 1f;
        public float internalCooldown = 1f;
        public float maxRange = 3f;
        internal Unit holder;

        internal virtual void Hold(Unit unit) { holder = unit; }
        internal virtual void Attack(Unit target) { }
    }

    public class MeleeWeapon : Weapon
    {
        internal override void Hold(Unit unit)
        {
            base.Hold(unit);
            CollisionWeapon blade = GetComponent<CollisionWeapon>();
            if (blade != null) blade.SetOwner(unit);
        }

        // A swing that connects: the blade's collision with the target's rig.
        internal override void Attack(Unit target)
        {
            CollisionWeapon blade = GetComponent<CollisionWeapon>();
            if (blade != null) blade.OnCollisionEnter(target.data.mainRig != null ? target.data.mainRig.transform : target.transform);
        }
    }

    public class CollisionWeapon : MonoBehaviour
    {
        public float damage = 20f;
        private Unit ownUnit;

        internal void SetOwner(Unit unit) { ownUnit = unit; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Transform hit)
        {
            Unit target = hit != null ? hit.GetComponentInParent<Unit>() : null;
            if (target == null || target == ownUnit || target.healthHandler == null) return;
            Weapon weapon = GetComponent<Weapon>();
            target.healthHandler.TakeDamage(damage * (weapon != null ? weapon.levelMultiplier : 1f), ownUnit);
            foreach (MeleeWeaponAddEffect add in GetComponents<MeleeWeaponAddEffect>()) add.DoEffect(hit);
        }
    }

    public class WeaponItem : MonoBehaviour, IDatabaseEntity
    {
        public DatabaseEntity entity;
        public DatabaseEntity Entity => entity;
    }

    public class ProjectileEntity : MonoBehaviour, IDatabaseEntity
    {
        public DatabaseEntity entity;
        public DatabaseEntity Entity => entity;
    }

    // The damage level the game keeps beside a weapon.
    public class Level : MonoBehaviour
    {
        public float levelMultiplier = 1f;
    }

    public class UnitEffectBase : MonoBehaviour
    {
        public float damageMultiplier = 1f;

        // The effect of the prefab's kind that the target already carries, if any.
        public static UnitEffectBase AddEffectToTarget(GameObject target, UnitEffectBase prefab)
        {
            return prefab == null ? null : target.GetComponentsInChildren<UnitEffectBase>().FirstOrDefault(e => e.GetType() == prefab.GetType() && e.name.StartsWith(prefab.name));
        }

        public virtual void DoEffect() { }
        public virtual void Ping() { }
    }

    public class FearEffect : UnitEffectBase { }
    public class PotionEffect : UnitEffectBase { }

    public class Effect_IceArrow : UnitEffectBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoEffect() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Ping() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OptimizedDeath() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StandardDeath() { }
    }

    public class ChainLightning : MonoBehaviour { }
    public class GoToBodyPart : MonoBehaviour { }
    public class AddObjectEffect : MonoBehaviour { }
    public class ExplosionEffect : MonoBehaviour { }

    public class SpookySword : MonoBehaviour { }

    public class SpookySwords : MonoBehaviour
    {
        private List<SpookySword> swords = new List<SpookySword>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SpookySword CreateNewSword()
        {
            var sword = new GameObject("SpookySword", typeof(SpookySword), typeof(ProjectileHit)).GetComponent<SpookySword>();
            swords.Add(sword);
            return sword;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attack(int useAttackID) { }
    }

    public class MeleeWeaponAddEffect : MonoBehaviour
    {
        public UnitEffectBase EffectPrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoEffect(Transform hitTransform)
        {
            Unit target = hitTransform != null ? hitTransform.GetComponentInParent<Unit>() : null;
            if (EffectPrefab == null || target == null) return;
            UnitEffectBase effect = Instantiate(EffectPrefab, target.transform.root);
            effect.DoEffect();
        }
    }

    public class CollisionShatter : MonoBehaviour
    {
        public Transform pieceParent;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoEffect() { }
    }

    public class VapireBite : MonoBehaviour
    {
        private DataHandler data;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoAttack() { }
    }

    public class ReaperWings : MonoBehaviour
    {
        private Unit unit;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hold() { }
    }

    public class DarkPHands : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Target() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other) { }
    }

    public class DarkPHand : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Target() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabProjectile() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoThrowFixed() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoThrowAwayFixed() { }
    }

    // Damage sources the mod labels for its recap; none of the stand-in content uses them.
    public class CollisionDamage : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter(Transform hit) { } }
    public class Water : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerStay(Collider other) { } }
    public class KillAfterSeconds : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { } }
    public class Mount : MonoBehaviour
    {
        public DataHandler OtherData;
        [MethodImpl(MethodImplOptions.NoInlining)] public void DoDeath() { }
    }
    public class DamageTrigger : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerStay(Collider other) { } }
    public class BlackHole : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void FixedUpdate() { } }
    public class Telekanesis : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void Pull() { } }
    public class DealDamageToParentUnit : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void Go() { } }
    public class AssassEffect : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void Ping() { } }
    public class ProjectileStickDamage : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void DealDamage() { } }

    public class ParentSpell : MonoBehaviour
    {
        public IEnumerator DoEffect() { yield return null; Debug.Log(name); }
    }

    public class StunEffect : MonoBehaviour
    {
        public IEnumerator DoStun() { yield return null; Debug.Log(name); }
    }
}

namespace Landfall.TABS.AI.Components
{
    public class MoveTransform : MonoBehaviour
    {
        public float randomVelocitySpread = 0.1f;
        public float spread = 0.05f;
        public float projectileSpeedSpread = 0.1f;
    }
}

public class RangeWeapon : Landfall.TABS.Weapon
{
    public GameObject ObjectToSpawn;
    public float spread = 0.05f;
    public float extraSpreadInMelee = 0.1f;
    public float projectileSpeedSpread = 0.1f;
    public float randomPosition = 0.1f;
    public AnimationCurve shootHelpAngleCurve = AnimationCurve.Constant(0f, 180f, 1f);

    // A shot: the projectile is spawned, given its stats and hits the target.
    internal override void Attack(Landfall.TABS.Unit target)
    {
        if (ObjectToSpawn == null) return;
        GameObject shot = Instantiate(ObjectToSpawn, transform.position, transform.rotation);
        TeamHolder.AddTeamHolder(shot, holder, gameObject);
        SetProjectileStats(shot, target.transform);
        foreach (ProjectileHit hit in shot.GetComponentsInChildren<ProjectileHit>()) hit.DoGameplayEffects(target.data.mainRig != null ? target.data.mainRig.transform : target.transform);
        Destroy(shot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetProjectileStats(GameObject spawnedObject, Transform target)
    {
        foreach (ProjectileHit hit in spawnedObject.GetComponentsInChildren<ProjectileHit>(true)) hit.Arm(holder, levelMultiplier);
        foreach (Landfall.TABS.AI.Components.MoveTransform move in spawnedObject.GetComponentsInChildren<Landfall.TABS.AI.Components.MoveTransform>(true)) move.spread = spread;
    }
}

public class ProjectileHit : MonoBehaviour
{
    public float damage = 30f;
    public bool ignoreTeamMates = true;
    private Landfall.TABS.Unit ownUnit;

    internal void Arm(Landfall.TABS.Unit owner, float multiplier) { ownUnit = owner; damage *= multiplier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoGameplayEffects(Transform hit)
    {
        Landfall.TABS.Unit target = hit != null ? hit.GetComponentInParent<Landfall.TABS.Unit>() : null;
        if (target == null || target.healthHandler == null) return;
        if (ignoreTeamMates && ownUnit != null && target.Team == ownUnit.Team) return;
        target.healthHandler.TakeDamage(damage, ownUnit);
    }
}

public class Explosion : MonoBehaviour
{
    public float damage = 100f;
    public float percentDamage;
    public float radius = 3f;
    public float force = 100f;
    public bool ignoreTeamMates;
    public bool onlyTeamMates;
    public bool automatic = true;
    public int layerMask = -1;
    private Landfall.TABS.Unit ownUnit;

    void Start() { if (automatic) { Explode(); Destroy(gameObject, 1f); } }

    // Damages every living unit within the radius.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        TeamHolder holder = GetComponentInParent<TeamHolder>();
        if (ownUnit == null && holder != null) ownUnit = holder.spawnerUnit;
        foreach (Landfall.TABS.Unit unit in FindObjectsOfType<Landfall.TABS.Unit>())
        {
            if (unit.data == null || unit.data.Dead || unit.healthHandler == null) continue;
            if (Vector3.Distance(unit.transform.position, transform.position) > radius) continue;
            bool mate = ownUnit != null && unit.Team == ownUnit.Team;
            if (mate && ignoreTeamMates || !mate && onlyTeamMates) continue;
            unit.healthHandler.TakeDamage(damage + unit.data.maxHealth * percentDamage, ownUnit);
        }
    }
}

public class DamageOverTimeEffect : Landfall.TABS.UnitEffectBase
{
    public float damagePerSecond = 10f;
    public float effectDuration = 5f;
    public Material color;
    public AnimationCurve colorCurve = AnimationCurve.Constant(0f, 1f, 1f);
    private float currentTime;
    private bool running;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoEffect() { running = true; currentTime = 0f; }

    public override void Ping() { currentTime = 0f; }

    // Each frame the unit the effect sits on takes its share of the damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!running) return;
        Landfall.TABS.Unit unit = transform.root.GetComponent<Landfall.TABS.Unit>();
        TeamHolder holder = GetComponent<TeamHolder>();
        if (unit != null && unit.healthHandler != null) unit.healthHandler.TakeDamage(damagePerSecond * damageMultiplier * Time.deltaTime, holder != null ? holder.spawnerUnit : null);
        currentTime += Time.deltaTime;
        if (currentTime >= effectDuration) { running = false; Destroy(gameObject); }
    }
}

public class ProjectileDodgeMove : MonoBehaviour { }

public class CodeAnimation : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Release() { }
}

public class GameObjectPooling
{
    public class PooledInstance
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Release() { }
    }
}
