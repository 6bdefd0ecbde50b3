/*
 * Locates the game's effect and projectile prefabs among the loaded assets and applies them to
 * units. Two lookups run lazily, each only once, and fill static caches. Resolve covers fire,
 * poison and the explosion, and runs on the first call to Dot or Explosion. ResolveExtras covers
 * the chapter assets, and runs the first time any of their properties is read. Each search keeps
 * only objects outside any scene, ranks them by a list of exact names in order, and usually falls
 * back to the first match. AddDot and AddEffect then put a copy under a unit, adjust it, tag it
 * with the attacker's team and call DoEffect, or ping the copy the unit already carries.
 */
using System.Collections.Generic;
using DM;
using Landfall.TABS;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// The game's own effect and projectile prefabs, found by the shape of them rather than
    /// their names. Fire, poison and the boom are borrowed for the modifiers; the fear, potion,
    /// zeus and wind ones for the chapter modifiers.
    ///
    /// Found rather than referenced because the copies in the game's sprawling asset bundles
    /// are awake and active at all times - only the ones in regular scenes are lit the way
    /// gameplay expects. Instantiating one of those yields a half-built copy with no damage in
    /// it, which is why explosions never appeared for anyone. Only an actual copy survives
    /// dormant, ready for `DoEffect` when a unit gains the effect: instantiating the game's own
    /// laser spark at what became `DamageOverTimeEffect.E_Blowdart` corrupted that prefab into
    /// one the game rejects for missing its explosion, breaking the game's launcher. So assets
    /// are filtered by object name too, never just by type.
    /// </summary>
    public static class GameEffectPrefabs
    {
        /// <summary>
        /// Each name list is searched in order, so an earlier entry wins over a later one when
        /// several candidates are present. If no name matches, Prefer falls back to the first
        /// candidate.
        /// </summary>
        static readonly string[] FireNames = { "6__E_FireArrowEffect", "E_FireArrowEffect", "E_FireEffect" };
        static readonly string[] PoisonNames = { "E_Blowdart" };
        static readonly string[] ExplosionNames = { "E_ExplosionBombCannon", "E_Leg_BarrelE_ExplosionBombBarrel", "E_ExplosionBomb", "E_Explosion" };

        /// <summary>
        /// Set at the start of Resolve, so the search runs only once per process and its results
        /// are kept for good, nulls included.
        /// </summary>
        static bool resolved;
        static DamageOverTimeEffect fire;
        static DamageOverTimeEffect poison;
        static GameObject explosion;

        /// <summary>
        /// Which damage-over-time visual an effect is, judged from its name.
        /// E_Fire.ObjectToSpawn is null, so such an effect paints nothing unless one is
        /// supplied - which is why borrowed status prefabs were silently invisible.
        /// </summary>
        public static DotKind KindOf(string objectName)
        {
            // Null or empty names count as Other, so they never qualify as a fire or poison
            // candidate.
            if (string.IsNullOrEmpty(objectName))
                return DotKind.Other;

            string n = objectName.ToLowerInvariant();
            // Fire is tested before poison, so a name containing both, such as "fire_poison",
            // counts as Fire. "E_Blowdart" lowercases to "e_blowdart" and matches only the poison
            // test.
            if (n.Contains("fire") || n.Contains("burn") || n.Contains("flame") || n.Contains("lava"))
                return DotKind.Fire;
            if (n.Contains("poison") || n.Contains("venom") || n.Contains("acid") || n.Contains("blowdart"))
                return DotKind.Poison;
            return DotKind.Other;
        }

        public static DamageOverTimeEffect Dot(DotKind kind)
        {
            Resolve();
            // Any kind other than Fire or Poison gets null. Either cached result may also be null
            // when the search found nothing.
            return kind == DotKind.Poison ? poison : kind == DotKind.Fire ? fire : null;
        }

        public static GameObject Explosion
        {
            get { Resolve(); return explosion; }
        }

        /// <summary>A copy that could not survive wrapped in another object: it has no scene.</summary>
        static bool IsAsset(Component c)
        {
            // An object in a loaded scene has a valid scene, while prefab assets returned by
            // Resources.FindObjectsOfTypeAll have none. That is what separates assets from live
            // instances here.
            return c != null && !c.gameObject.scene.IsValid();
        }

        static void Resolve()
        {
            if (resolved)
                return;
            resolved = true;

            var fireAssets = new List<DamageOverTimeEffect>();
            var poisonAssets = new List<DamageOverTimeEffect>();
            // FindObjectsOfTypeAll also returns inactive objects and live scene instances, which
            // is why every result is checked with IsAsset first.
            foreach (var dot in Resources.FindObjectsOfTypeAll<DamageOverTimeEffect>())
            {
                if (!IsAsset(dot))
                    continue;
                DotKind kind = KindOf(dot.gameObject.name);
                if (kind == DotKind.Fire) fireAssets.Add(dot);
                else if (kind == DotKind.Poison) poisonAssets.Add(dot);
            }
            // The game's own copy when there is one: the shipped assets exist in two builds,
            // and a stray copy is the same shape as the real thing but subtly off.
            fire = Prefer(fireAssets, FireNames);
            poison = Prefer(poisonAssets, PoisonNames);

            var explosions = new List<GameObject>();
            foreach (var boom in Resources.FindObjectsOfTypeAll<Explosion>())
            {
                if (!IsAsset(boom))
                    continue;
                // Real fire too, not just our own damage: the asset bundles are full of dummy
                // explosions with nothing attached, and spawning one of those as a modifier did
                // nothing at all, leaving the game's generic effect to stand in.
                if (boom.damage <= 0f || boom.onlyTeamMates)
                    continue;

                // Several Explosion components can share one prefab root, so the root is what gets
                // kept and deduplicated. Roots whose names read as fire or poison are left out, so
                // the explosion never doubles as a status effect.
                GameObject root = boom.transform.root.gameObject;
                if (KindOf(root.name) != DotKind.Other || explosions.Contains(root))
                    continue;
                explosions.Add(root);
            }

            // With no named match, the first surviving root in search order is used.
            foreach (string name in ExplosionNames)
            {
                explosion = explosions.Find(r => r.name == name);
                if (explosion != null)
                    break;
            }
            if (explosion == null && explosions.Count > 0)
                explosion = explosions[0];

            if (fire == null)
                Log.Warn("Enemy modifiers: no burn effect found; Flaming enemies go without fire.");
            if (poison == null)
                Log.Warn("Enemy modifiers: no poison effect found; Toxic enemies go without poison.");
            if (explosion == null)
                Log.Warn("Enemy modifiers: no explosion prefab found; Unstable enemies explode without visuals.");

            // Reports each pick by name, or "-" for none, with the candidate counts behind it.
            Log.Debug("Enemy modifiers: fire=" + (fire != null ? fire.gameObject.name : "-")
                + " poison=" + (poison != null ? poison.gameObject.name : "-")
                + " explosion=" + (explosion != null ? explosion.name : "-")
                + " (of " + fireAssets.Count + " fire, " + poisonAssets.Count + " poison, " + explosions.Count + " explosions)");
        }

        /// <summary>
        /// The game's own copy in preference to a look-alike: another mod's wrapper, duplicate or
        /// spawn pool that merely happens to share the name.
        /// </summary>
        static DamageOverTimeEffect Prefer(List<DamageOverTimeEffect> found, string[] names)
        {
            // An emitter the game actually plays: they also sit in level art as dummies that do
            // nothing.
            var working = found.FindAll(d => d.GetComponentInChildren<GoToBodyPart>(true) != null);
            // The GoToBodyPart filter only narrows the list when it leaves something. Candidates
            // that all lack that component still yield a result.
            if (working.Count > 0)
                found = working;

            foreach (string name in names)
            {
                // Once the filter has narrowed the list, a named object without GoToBodyPart can
                // no longer be chosen.
                var hit = found.Find(d => d.gameObject.name == name);
                if (hit != null)
                    return hit;
            }
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>A name that avoids {@null.name}, which is itself a faked null.</summary>
        static string NameOf(Component c)
        {
            return c != null ? c.gameObject.name : "-";
        }

        /// <summary>
        /// Attaches damage over time to a unit the proper way: through `UnitEffectBase`, so the
        /// game applies the effect and ticks the damage. Placing a copy in the scene by itself
        /// renders nothing - the game never calls `DoEffect` on one.
        ///
        /// The copy loses its own spread and has its damage scaled before it is applied.
        /// </summary>
        public static UnitEffectBase AddDot(Unit target, DamageOverTimeEffect prefab, Unit attacker, float damageMultiplier)
        {
            // Both adjustments run on the fresh copy before DoEffect. For example, a multiplier of
            // 0.5 on a copy whose damageMultiplier is 1 leaves it at 0.5. When the unit already
            // carries the effect, the existing one is pinged and neither adjustment is made.
            return AddEffect(target, prefab, attacker, delegate(UnitEffectBase effect)
            {
                StripSpread(effect.gameObject);
                effect.damageMultiplier *= damageMultiplier;
            });
        }

        /// <summary>
        /// Applies an effect to a unit properly: through `UnitEffectBase`, which is what the game
        /// itself does. Both status and AOE modifiers come this way - placing a copy in the scene
        /// by itself renders nothing, because the game never calls `DoEffect` on one.
        /// <paramref name="prepare"/> adjusts the copy before it is applied.
        /// </summary>
        public static UnitEffectBase AddEffect(Unit target, UnitEffectBase prefab, Unit attacker, System.Action<UnitEffectBase> prepare = null)
        {
            // Returns null without changing anything when the target is missing or dead or the
            // prefab is null, so callers must allow for a null result.
            if (target == null || prefab == null || target.data == null || target.data.Dead)
                return null;

            // One source stays one process: an effect the unit already carries is pinged
            // rather than doubled up.
            UnitEffectBase existing = UnitEffectBase.AddEffectToTarget(target.gameObject, prefab);
            // Prepare is never run on an existing effect, so that effect keeps the settings it was
            // first applied with.
            if (existing != null)
            {
                existing.Ping();
                return existing;
            }

            // Parent it under the unit's root.
            UnitEffectBase effect = UnityEngine.Object.Instantiate<UnitEffectBase>(prefab, target.transform.root);
            if (prepare != null)
                prepare(effect);
            // Position is set after prepare but before DoEffect, so the effect starts where the
            // target stands.
            effect.transform.position = target.transform.position;

            // Direction-sensitive effects (fear, ice, potions) need something to point at; the
            // game gives thrown ones the thrower the same way.
            if (attacker != null && attacker.data != null && attacker.data.mainRig != null && target.data.mainRig != null)
            {
                Vector3 toward = target.data.mainRig.position - attacker.data.mainRig.position;
                // The 0.0001 threshold is a distance of 0.01. Below it, the direction is too close
                // to zero for LookRotation, and the copy keeps the prefab's rotation.
                if (toward.sqrMagnitude > 0.0001f)
                    effect.transform.rotation = Quaternion.LookRotation(toward);
            }

            // Team data is attached before DoEffect, so the effect already has its source when it
            // starts. A null attacker is passed on as it is.
            TeamHolder.AddTeamHolder(effect.gameObject, attacker, null);
            effect.DoEffect();
            return effect;
        }

        // ---- Chapter modifiers -----------------------------------------------------------

        static readonly string[] FearNames = { "E_Fear" };
        static readonly string[] PotionDebuffNames = { "E_PotionEffect" };
        static readonly string[] PotionNames = { "P_Potion_1 Prefabs_VB", "P_Potion" };
        static readonly string[] ZeusNames = { "P_Zeus_1 Prefabs_VB", "P_Zeus" };
        static readonly string[] IceNames = { "E_IceArrowEffect" };
        static readonly string[] ShoutNames = { "E_Shout" };
        static readonly string[] DodgeNames = { "ProjectileDodge_Quickdraw", "ProjectileDodge_Superboxer", "ProjectileDodge_Cool2", "ProjectileDodge_Painter" };

        // Weapons and moves by their database IDs.
        const int PotionWeaponId = 1696187187;     // "Potion", which Tipsy throws
        const int ZeusWeaponId = 398103782;        // "Zeus", Shocking's lightning
        const int QuickdrawDodgeId = 1062462407;   // Quickdraw's dodge

        /// <summary>
        /// Kept apart from resolved, so the chapter assets are only searched for when one of the
        /// properties below is first read.
        /// </summary>
        static bool extrasResolved;
        static FearEffect fear;
        static PotionEffect potionDebuff;
        static GameObject potionProjectile;
        static GameObject zeusBolt;
        static Effect_IceArrow iceArrow;
        static ParticleSystem shoutWind;
        static GameObject projectileDodge;

        /// <summary>
        /// Every getter triggers the one-time ResolveExtras, so reading any one of them fills all
        /// seven caches.
        /// </summary>
        public static FearEffect Fear { get { ResolveExtras(); return fear; } }
        public static PotionEffect PotionDebuff { get { ResolveExtras(); return potionDebuff; } }
        public static GameObject PotionProjectile { get { ResolveExtras(); return potionProjectile; } }
        public static GameObject ZeusBolt { get { ResolveExtras(); return zeusBolt; } }
        public static Effect_IceArrow IceArrow { get { ResolveExtras(); return iceArrow; } }
        public static ParticleSystem ShoutWind { get { ResolveExtras(); return shoutWind; } }
        public static GameObject ProjectileDodge { get { ResolveExtras(); return projectileDodge; } }

        static void ResolveExtras()
        {
            if (extrasResolved)
                return;
            extrasResolved = true;

            // These three rank by name only, with no further checks; an asset of the right type is
            // taken even when no name matches.
            fear = PreferAsset<FearEffect>(FearNames);
            potionDebuff = PreferAsset<PotionEffect>(PotionDebuffNames);
            iceArrow = PreferAsset<Effect_IceArrow>(IceNames);

            // By ID first, falling back to the prefab names.
            var db = ContentDatabase.Instance()?.LandfallContentDatabase;
            // The null-coalescing fallback works here because ProjectileOf returns a plain null.
            // The fallback matches names only and requires no extra component.
            potionProjectile = ProjectileOf(db, PotionWeaponId) ?? PreferProjectile(PotionNames, null);

            // Only Zeus's own bolt will do: it must carry ChainLightning.
            zeusBolt = ProjectileOf(db, ZeusWeaponId);
            // A database bolt without ChainLightning is discarded, and the name search that
            // follows requires that component as well.
            if (zeusBolt == null || zeusBolt.GetComponent<ChainLightning>() == null)
                zeusBolt = PreferProjectile(ZeusNames, typeof(ChainLightning));
            foreach (string name in ShoutNames)
            {
                // Names form the outer loop, so a match for an earlier name in ShoutNames wins
                // over any later name.
                foreach (var ps in Resources.FindObjectsOfTypeAll<ParticleSystem>())
                {
                    if (!IsAsset(ps) || ps.transform.root.name != name)
                        continue;
                    // Wind itself: the shared shout effect also carries a ground ring.
                    if (!ps.trails.enabled)
                        continue;
                    // The first asset particle system under a matching root with trails enabled is
                    // taken.
                    shoutWind = ps;
                    break;
                }
                if (shoutWind != null)
                    break;
            }

            // The database result is only kept when it carries a ProjectileDodgeMove somewhere in
            // its children, inactive ones included.
            projectileDodge = db?.GetCombatMove(new DatabaseID(-1, QuickdrawDodgeId));

            if (projectileDodge == null || projectileDodge.GetComponentInChildren<ProjectileDodgeMove>(true) == null)
            {
                var candidates = new List<GameObject>();
                foreach (var d in Resources.FindObjectsOfTypeAll<ProjectileDodgeMove>())
                {
                    // Several ProjectileDodgeMove components can share a root, so roots are
                    // deduplicated before ranking.
                    if (IsAsset(d) && !candidates.Contains(d.transform.root.gameObject))
                        candidates.Add(d.transform.root.gameObject);
                }
                // Clears the rejected database move, so the name search below starts from nothing.
                projectileDodge = null;
                foreach (string name in DodgeNames)
                {
                    projectileDodge = candidates.Find(r => r.name == name);
                    if (projectileDodge != null)
                        break;
                }
                // With no named match, the first root found is used.
                if (projectileDodge == null && candidates.Count > 0)
                    projectileDodge = candidates[0];
            }

            if (fear == null) Log.Warn("Enemy modifiers: no fear effect found; Haunted enemies wear no skull.");
            if (potionDebuff == null) Log.Warn("Enemy modifiers: no potion effect found; Tipsy enemies wear no swirl.");
            if (potionProjectile == null) Log.Warn("Enemy modifiers: no potion projectile found; Tipsy enemies drop nothing.");
            if (zeusBolt == null) Log.Warn("Enemy modifiers: no chain-lightning bolt found; Shocking enemies spawn no lightning.");
            if (iceArrow == null) Log.Warn("Enemy modifiers: no ice arrow effect found; Freezing enemies inflict no freeze.");
            if (shoutWind == null) Log.Warn("Enemy modifiers: no shout wind found; Agile enemies wear no wind.");
            if (projectileDodge == null) Log.Warn("Enemy modifiers: no projectile dodge found; Agile enemies dodge nothing.");

            Log.Debug("Enemy modifiers: fear=" + NameOf(fear)
                + " potionDebuff=" + NameOf(potionDebuff)
                + " potion=" + NameOf(potionProjectile)
                + " zeus=" + NameOf(zeusBolt)
                + " ice=" + NameOf(iceArrow)
                + " wind=" + NameOf(shoutWind)
                + " dodge=" + NameOf(projectileDodge));
        }

        /// <summary>
        /// Works like Prefer but without the working-emitter filter. Any asset of type T qualifies,
        /// the names only rank the candidates, and the first one found is the fallback.
        /// </summary>
        static T PreferAsset<T>(string[] names) where T : Component
        {
            var found = new List<T>();
            foreach (var c in Resources.FindObjectsOfTypeAll<T>())
            {
                if (IsAsset(c))
                    found.Add(c);
            }
            foreach (string name in names)
            {
                var hit = found.Find(c => c.gameObject.name == name);
                if (hit != null)
                    return hit;
            }
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>
        /// The game's own projectile for a given weapon, straight from the database by ID.
        /// </summary>
        static GameObject ProjectileOf(DM.LandfallContentDatabase db, int id)
        {
            // The result is null when the database is null, when the weapon is missing, when it
            // has no RangeWeapon, or when the object it spawns lacks ProjectileHit.
            GameObject weapon = db?.GetWeapon(new DatabaseID(-1, id));
            var rw = weapon != null ? weapon.GetComponent<RangeWeapon>() : null;
            GameObject proj = rw != null ? rw.ObjectToSpawn : null;
            return proj != null && proj.GetComponent<ProjectileHit>() != null ? proj : null;
        }


        /// <summary>
        /// The object's name, or "-" when there is none.
        /// </summary>
        static string NameOf(GameObject go)
        {
            return go != null ? go.name : "-";
        }

        /// <summary>
        /// Unlike the other searches, this one has no fallback to the first candidate. With no name
        /// match it returns null, and the caller's warning reports that.
        /// </summary>
        static GameObject PreferProjectile(string[] names, System.Type with)
        {
            var found = new List<GameObject>();
            foreach (var p in Resources.FindObjectsOfTypeAll<ProjectileHit>())
            {
                // Only top-level prefabs count, so a ProjectileHit nested inside another asset is
                // skipped.
                if (!IsAsset(p) || p.transform.parent != null)
                    continue;
                // When a component type is given, candidates without it are skipped before the
                // names are compared.
                if (with != null && p.GetComponent(with) == null)
                    continue;
                found.Add(p.gameObject);
            }
            foreach (string name in names)
            {
                var hit = found.Find(g => g.name == name);
                if (hit != null)
                    return hit;
            }
            return null;
        }

        /// <summary>
        /// Strips the spread a released effect brings with it: its own timed scatter of
        /// blasts (`AddObjectEffect`/`ExplosionEffect`) and its own damaging boom. Both can
        /// sit on the particle child rather than the root, which is why `GetComponent`
        /// alone never found them.
        /// </summary>
        static void StripSpread(GameObject effect)
        {
            // Inactive children are included, since these components may sit on a disabled
            // particle child.
            foreach (var add in effect.GetComponentsInChildren<AddObjectEffect>(true))
            {
                if (add == null)
                    continue;
                GameObject go = add.gameObject;
                // Only ExplosionEffect and Explosion components on the same object as an
                // AddObjectEffect are removed; the AddObjectEffect itself stays. DestroyImmediate
                // removes them at once, whereas Destroy would leave them until the end of the
                // frame, after DoEffect has already run.
                foreach (var ee in go.GetComponents<ExplosionEffect>())
                    Object.DestroyImmediate(ee);
                foreach (var ex in go.GetComponents<Explosion>())
                    Object.DestroyImmediate(ex);
            }
        }
    }
}
