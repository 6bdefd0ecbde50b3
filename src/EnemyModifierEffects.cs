/*
 * Applies and runs the enemy modifiers. The Apply methods attach components, overlays or stat
 * scaling to a unit, and hooks such as OnTakingDamage, OnHit, OnDotStarted, ExplodeUnstable,
 * DropPotion and TryHaunt act on single events. Visual numbers are read live through L from
 * EnemyModifierLook.Current, so look edits reach overlays set up later. On-hit spreads share the
 * static lastSpread cooldown table, keyed by target and slot. Reset clears that table along with
 * the overlay pass, the hit-source flag and the bolt counter, and it is the per-run entry point.
 */
namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// Runtime behavior for enemy modifiers. Damage is scaled by RunEffects.DamageFactorOf,
    /// and every guard checks both Unit and Unit.data.
    /// </summary>
    public static class EnemyModifierEffects
    {
        public const float GiantBoost = 0.3f;
        public const float GiantPenalty = 0.1f;
        public const float TinyBoost = 0.3f;
        public const float TinyPenalty = 0.1f;
        public const float UnstableDamage = 125F;
        public const float UnstableRadius = 5F;
        public const float UnstableForce = 1800F;
        public const float HealRadius = 6F;
        public const float HealPerSecond = 0.02F;
        public const float SpreadCooldown = 0.5F;
        public const float ShieldRechargeSeconds = 4F;
        public const float HauntedReviveHealth = 0.5F;
        public const float HauntedReviveImmunity = 0.25F;
        public const float ShockChance = 0.1F;
        public const float ShockLead = 1.2F;
        public const float MetalHealth = 0.02F;
        public const float MetalMaxDamage = 1f;

        // Shocking rolls only when the enemy's projectile or melee hit can be attributed to
        // its own weapon.
        public static bool NeedsHitSource;

        // spread slot per target: 1/2 are the fire/poison statuses, so 3 keeps freezing's
        // ices on their own schedule
        private const int FreezeSlot = 3;

        /// <summary>
        /// Reads the current look on every access, so a changed look applies to the next call
        /// without any caching here.
        /// </summary>
        private static EnemyModifierLook L
        {
            get { return EnemyModifierLook.Current; }
        }

        // Live size numbers so the wiki and in-game text match what applies.
        public static float GiantSize
        {
            get { return L.GiantSize; }
        }

        public static float TinySize
        {
            get { return L.TinySize; }
        }

        public static string GiantDescription()
        {
            // Percent rounds to whole numbers, so 0.3 shows as 30% and the text reads "+30%
            // HP/Damage" with "-10% Speed/Haste" on a second line.
            return "+" + Percent(GiantBoost) + " HP/Damage\n-" + Percent(GiantPenalty) + " Speed/Haste";
        }

        public static string TinyDescription()
        {
            return "+" + Percent(TinyBoost) + " Speed/Haste\n-" + Percent(TinyPenalty) + " HP/Damage";
        }

        private static string Percent(float f)
        {
            return UnityEngine.Mathf.RoundToInt(f * 100F) + "%";
        }

        public static void ApplyGiant(Landfall.TABS.Unit unit, Landfall.TABS.Team team)
        {
            // The first factor is divided by the square of the live size. With a GiantSize of 1.5
            // it becomes 1.3 / 2.25 ≈ 0.58.
            RunEffects.ScaleStats(unit, 1.3F / (GiantSize * GiantSize), 1.3F, 0.9F, 0.9F, true, null);
        }

        public static void ApplyTiny(Landfall.TABS.Unit unit, Landfall.TABS.Team team)
        {
            // Same shape as ApplyGiant with the factors swapped. A TinySize of 0.75 makes the
            // first factor 0.9 / 0.5625 = 1.6.
            RunEffects.ScaleStats(unit, 0.9F / (TinySize * TinySize), 0.9F, 1.3F, 1.3F, true, null);
        }

        public static void ApplyUnstable(Landfall.TABS.Unit unit, Landfall.TABS.Team team)
        {
            if (unit == null)
                return;

            // Only the glow is set here. The blast itself comes from ExplodeUnstable.
            ApplyLook(StatusOverlay.Attach(unit, "unstable"));
        }

        // Death blast from the game's Explosion prefab; falls back to a bare Explosion
        // when the prefab is missing.
        public static void ExplodeUnstable(Landfall.TABS.Unit unit)
        {
            if (unit == null || unit.data == null)
                return;

            // The blast centers on the main rig when there is one, otherwise on the unit's root
            // transform.
            UnityEngine.Vector3 position = unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position;
            UnityEngine.GameObject prefab = GameEffectPrefabs.Explosion;
            UnityEngine.GameObject instance;

            if (prefab != null)
            {
                instance = UnityEngine.Object.Instantiate(prefab, position, UnityEngine.Quaternion.identity);
            }
            else
            {
                // A bare Explosion is not automatic, so the loop below must call Explode on it.
                // The object removes itself after 5 seconds.
                instance = new UnityEngine.GameObject("RL_UnstableExplosion");
                instance.transform.position = position;
                Explosion blast = instance.AddComponent<Explosion>();
                blast.automatic = false;
                blast.layerMask = -1;
                UnityEngine.Object.Destroy(instance, 5F);
            }

            // Registers the dying unit on the blast through TeamHolder before any damage values
            // are set.
            TeamHolder.AddTeamHolder(instance, unit, null);
            // The run-level damage factor scales the base 125, so a factor of 2 gives a 250 blast.
            float damage = UnstableDamage * RunEffects.DamageFactorOf(unit);

            // Includes inactive children, so every Explosion inside the prefab gets the same
            // numbers.
            Explosion[] explosions = instance.GetComponentsInChildren<Explosion>(true);
            for (int i = 0; i < explosions.Length; i++)
            {
                Explosion blast = explosions[i];
                blast.damage = damage;
                blast.percentDamage = 0F;
                blast.radius = UnstableRadius;
                blast.force = UnstableForce;
                // With both flags off, the blast damages units of either team, the dying unit's
                // own allies included.
                blast.ignoreTeamMates = false;
                blast.onlyTeamMates = false;

                // Automatic explosions are left to go off by themselves. The rest are triggered
                // here, after their values are set.
                if (!blast.automatic)
                    blast.Explode();
            }
        }

        // HealingAura walks the unit's team itself.
        public static void ApplyHealthy(Landfall.TABS.Unit unit, Landfall.TABS.Team team)
        {
            if (unit != null)
                unit.gameObject.FetchComponent<HealingAura>();
        }

        public static void ApplyStatus(Landfall.TABS.Unit unit, DotKind kind)
        {
            if (unit == null)
                return;

            unit.gameObject.AddComponent<PermanentStatus>().Kind = kind;
            // Any kind other than Fire gets the toxic overlay.
            ApplyLook(StatusOverlay.Attach(unit, kind == DotKind.Fire ? "flaming" : "toxic"));
        }

        public static void ApplyBlessed(Landfall.TABS.Unit unit, Landfall.TABS.Team team)
        {
            if (unit == null)
                return;

            unit.gameObject.FetchComponent<SoulShield>();
            ApplyLook(StatusOverlay.Attach(unit, "blessed"));
        }

        public static void ApplyHaunted(Landfall.TABS.Unit unit, Landfall.TABS.Team team)
        {
            if (unit != null)
                unit.gameObject.FetchComponent<HauntedSpirit>();
        }

        public static bool TryHaunt(Landfall.TABS.Unit unit)
        {
            HauntedSpirit spirit = unit != null ? unit.GetComponent<HauntedSpirit>() : null;
            // False when the unit is null or carries no HauntedSpirit; otherwise the spirit's
            // Revive result decides.
            return spirit != null && spirit.Revive();
        }

        public static void ApplyTipsy(Landfall.TABS.Unit unit, Landfall.TABS.Team team)
        {
            if (unit != null)
                unit.gameObject.FetchComponent<TipsyLook>();
        }

        public static void DropPotion(Landfall.TABS.Unit unit)
        {
            UnityEngine.GameObject prefab = GameEffectPrefabs.PotionProjectile;
            if (unit == null || unit.data == null || prefab == null)
                return;

            // Spawn height scales with the unit's x scale, floored at 0.5. With a PotionDropHeight
            // of 2, a unit at scale 0.3 hits the floor and drops from 1 above the rig, while a
            // unit at scale 2 drops from 4 above it.
            UnityEngine.Vector3 position = (unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position) + UnityEngine.Vector3.up * L.PotionDropHeight * UnityEngine.Mathf.Max(0.5F, unit.transform.localScale.x);
            // The rotation faces the projectile straight down.
            UnityEngine.GameObject thrown = UnityEngine.Object.Instantiate(prefab, position, UnityEngine.Quaternion.LookRotation(UnityEngine.Vector3.down, UnityEngine.Vector3.forward));
            TeamHolder.AddTeamHolder(thrown, unit, null);
        }

        public static void ApplyShocking(Landfall.TABS.Unit unit, Landfall.TABS.Team team)
        {
            if (unit == null)
                return;

            // Set once any shocking unit exists, and it stays set until Reset.
            NeedsHitSource = true;
            GoldenEnemies.ApplyShocking(unit, team);
        }

        private static void TryShock(Landfall.TABS.Unit damager, Landfall.TABS.Unit target)
        {
            // A nonzero ShockBolt.Hitting blocks the roll. Reset sets the counter back to zero for
            // each run.
            if (ShockBolt.Hitting > 0)
                return;

            BattleStats.SourceContext context = BattleStats.Current;
            // Only hits whose current source label is Weapon or Projectile qualify. Other damage
            // sources never shock.
            if (context.Label != "Weapon" && context.Label != "Projectile")
                return;

            // A null owner still passes. A known owner must be the damager itself, so hits
            // credited to another unit are skipped.
            if (context.Owner != null && context.Owner != damager)
                return;

            float chance = ShockChance;
            // Random.value lies in [0, 1], so a bolt spawns on about one qualifying hit in ten.
            if (UnityEngine.Random.value >= chance)
                return;

            SpawnBolt(damager, target);
        }

        public static UnityEngine.GameObject SpawnBolt(Landfall.TABS.Unit owner, Landfall.TABS.Unit target)
        {
            UnityEngine.GameObject bolt = GameEffectPrefabs.ZeusBolt;
            // Returns null when the bolt prefab, either unit or the target's data is missing.
            if (bolt == null || owner == null || target == null || target.data == null)
                return null;

            UnityEngine.Vector3 targetPosition = target.data.mainRig != null ? target.data.mainRig.position : target.transform.position;
            UnityEngine.Vector3 ownerPosition = owner.data != null && owner.data.mainRig != null ? owner.data.mainRig.position : owner.transform.position;
            // The approach is flattened onto the ground plane and falls back to forward when both
            // units stand on the same spot. Example: an owner at (0,0,0) and a target at (5,2,0)
            // give an approach of (1,0,0). The bolt then spawns at (3.8,2.3,0), which is ShockLead
            // short of the target and 0.3 above it, aimed at the target.
            UnityEngine.Vector3 approach = targetPosition - ownerPosition;
            approach.y = 0F;
            approach = approach.sqrMagnitude > 0.0001F ? approach.normalized : UnityEngine.Vector3.forward;
            UnityEngine.Vector3 position = targetPosition - approach * ShockLead + UnityEngine.Vector3.up * 0.3F;
            UnityEngine.GameObject instance = UnityEngine.Object.Instantiate(bolt, position, UnityEngine.Quaternion.LookRotation(targetPosition - position));
            instance.AddComponent<ShockBolt>();
            TeamHolder.AddTeamHolder(instance, owner, null);

            // Damage already on the prefab is multiplied, not replaced, so a factor of 1.5 turns
            // 100 into 150. Teammates are ignored by every hit and explosion.
            float factor = RunEffects.DamageFactorOf(owner);
            ProjectileHit[] hits = instance.GetComponentsInChildren<ProjectileHit>(true);
            for (int i = 0; i < hits.Length; i++)
            {
                hits[i].damage *= factor;
                hits[i].ignoreTeamMates = true;
            }

            Explosion[] explosions = instance.GetComponentsInChildren<Explosion>(true);
            for (int i = 0; i < explosions.Length; i++)
            {
                explosions[i].damage *= factor;
                explosions[i].ignoreTeamMates = true;
            }

            return instance;
        }

        public static void ApplyFreezing(Landfall.TABS.Unit unit, Landfall.TABS.Team team)
        {
            // Freezing only gets its look at apply time. The ice itself is added in OnHit.
            if (unit != null)
                ApplyLook(StatusOverlay.Attach(unit, "freezing"));
        }

        public static void ApplyAgile(Landfall.TABS.Unit unit, Landfall.TABS.Team team)
        {
            if (unit == null)
                return;

            AgileWind wind = unit.gameObject.FetchComponent<AgileWind>();
            UnityEngine.GameObject dodge = GameEffectPrefabs.ProjectileDodge;
            // A dodge is added at most once per AgileWind. None is added when the prefab is
            // missing or the blueprint already brings its own.
            if (dodge != null && wind.Dodge == null && !HasProjectileDodge(unit.unitBlueprint))
                wind.Dodge = UnityEngine.Object.Instantiate(dodge, unit.transform.position, unit.transform.rotation, unit.transform);
        }

        // A unit whose blueprint already carries a ProjectileDodgeMove gets no second one.
        public static bool HasProjectileDodge(Landfall.TABS.UnitBlueprint blueprint)
        {
            if (blueprint == null || blueprint.objectsToSpawnAsChildren == null)
                return false;

            for (int i = 0; i < blueprint.objectsToSpawnAsChildren.Length; i++)
            {
                UnityEngine.GameObject child = blueprint.objectsToSpawnAsChildren[i];
                // Searches inactive children too, so a disabled dodge move still counts.
                if (child != null && child.GetComponentInChildren<ProjectileDodgeMove>(true) != null)
                    return true;
            }

            return false;
        }

        public static void ApplyGaming(Landfall.TABS.Unit unit, Landfall.TABS.Team team)
        {
            if (unit == null)
                return;

            // Every ranged weapon under the unit, inactive ones included, gets perfect aim.
            RangeWeapon[] weapons = unit.GetComponentsInChildren<RangeWeapon>(true);
            for (int i = 0; i < weapons.Length; i++)
                PerfectAim(weapons[i]);

            GoldenEnemies.ApplyGaming(unit, team);
            unit.gameObject.FetchComponent<GamingHue>();
        }

        public static void PerfectAim(RangeWeapon weapon)
        {
            if (weapon == null)
                return;

            weapon.spread = 0F;
            weapon.extraSpreadInMelee = 0F;
            weapon.projectileSpeedSpread = 0F;
            weapon.randomPosition = 0F;
            // A constant zero curve over 0 to 180 replaces whatever shape the weapon's curve had.
            weapon.shootHelpAngleCurve = UnityEngine.AnimationCurve.Constant(0F, 180F, 0F);
        }

        public static bool IsRanged(Landfall.TABS.UnitBlueprint blueprint)
        {
            if (blueprint == null)
                return false;

            UnityEngine.GameObject right = blueprint.RightWeapon;
            UnityEngine.GameObject left = blueprint.LeftWeapon;
            // Only the weapon prefab roots are checked, so a RangeWeapon on a child object is not
            // seen.
            return (right != null && right.GetComponent<RangeWeapon>() != null)
                || (left != null && left.GetComponent<RangeWeapon>() != null);
        }

        public static void ApplyMetal(Landfall.TABS.Unit unit, Landfall.TABS.Team team)
        {
            if (unit == null || unit.data == null)
                return;

            // The factor is one over health, with a 0.02 floor and health below 1 counted as 1.
            // Health 20 gives 0.05, and any unit above 50 health gets 0.02.
            float source = UnityEngine.Mathf.Max(0.02F, 1F / UnityEngine.Mathf.Max(unit.data.health, 1F));
            RunEffects.ScaleStats(unit, source, 1F, 1F, 1F, true, null);
            unit.gameObject.FetchComponent<MetalBody>();
            GoldenEnemies.ApplyMetal(unit, team);
        }

        public static bool Defends(Landfall.TABS.Unit unit)
        {
            // A null unit or a missing tag reads as false.
            EnemyModifierTag tag = unit != null ? unit.GetComponent<EnemyModifierTag>() : null;
            return tag != null && tag.Defends;
        }

        public static bool OnTakingDamage(Landfall.TABS.Unit unit, ref float damage, Landfall.TABS.Unit damager)
        {
            // Requires a non-null unit. Returning false cancels the hit; returning true lets it
            // land with the possibly reduced damage. The shield is asked first, so an absorbed
            // blow never reaches the metal cap.
            SoulShield shield = unit.GetComponent<SoulShield>();
            if (shield != null && shield.Absorbs(damager))
                return false;

            MetalBody metal = unit.GetComponent<MetalBody>();
            if (metal != null)
            {
                damage = metal.Cap(damage, damager);
                // Written as a negated comparison so that a zero, negative or NaN result also
                // cancels the hit.
                if (!(damage > 0F))
                    return false;
            }

            return true;
        }

        public static void ApplyLook(StatusOverlay overlay)
        {
            if (overlay == null)
                return;

            // Ids not listed here leave the overlay untouched.
            switch (overlay.ModifierId)
            {
                case "blessed":
                    SetLook(overlay, L.ShieldColor, L.ShieldStrength, L.ShieldAdditive, L.ShieldRimPower, L.ShieldRimShare, L.ShieldPulseSpeed, L.ShieldPulseDepth);
                    break;

                case "freezing":
                    // Frost is never additive, whatever else the look says.
                    SetLook(overlay, L.FrostColor, L.FrostStrength, false, L.FrostRimPower, L.FrostRimShare, L.FrostPulseSpeed, L.FrostPulseDepth);
                    break;

                case "unstable":
                    overlay.Color = L.UnstableGlowColor;
                    overlay.Strength = L.UnstableGlowStrength;
                    overlay.Additive = L.UnstableGlowAdditive;
                    overlay.RimPower = L.UnstableGlowRimPower;
                    overlay.RimShare = L.UnstableGlowRimShare;
                    overlay.PulseSpeed = L.UnstableGlowPulseSpeed;
                    overlay.PulseDepth = L.UnstableGlowPulseDepth;
                    break;

                case "flaming":
                case "toxic":
                    // Fire and poison share one branch. The kind decides which tint, rim and pulse
                    // values are read.
                    bool fire = overlay.ModifierId == "flaming";
                    UnityEngine.Color tint;
                    float strength;
                    StatusTint(fire ? DotKind.Fire : DotKind.Poison, out tint, out strength);
                    overlay.Color = tint;
                    overlay.Strength = strength;
                    overlay.Additive = false;
                    overlay.RimPower = fire ? L.FireTintRimPower : L.PoisonTintRimPower;
                    overlay.RimShare = fire ? L.FireTintRimShare : L.PoisonTintRimShare;
                    overlay.PulseSpeed = fire ? L.FireTintPulseSpeed : L.PoisonTintPulseSpeed;
                    overlay.PulseDepth = fire ? L.FireTintPulseDepth : L.PoisonTintPulseDepth;
                    break;
            }
        }

        private static void SetLook(StatusOverlay overlay, UnityEngine.Color color, float strength, bool additive, float rimPower, float rimShare, float pulseSpeed, float pulseDepth)
        {
            overlay.Color = color;
            overlay.Strength = strength;
            overlay.Additive = additive;
            overlay.RimPower = rimPower;
            overlay.RimShare = rimShare;
            overlay.PulseSpeed = pulseSpeed;
            overlay.PulseDepth = pulseDepth;
        }

        // The flat color is the look's number or, when enabled and the DoT prefab carries a
        // visible color, that color. Strength follows the peak of the prefab's color curve.
        private static void StatusTint(DotKind kind, out UnityEngine.Color color, out float strength)
        {
            bool fire = kind == DotKind.Fire;
            DamageOverTimeEffect preset = GameEffectPrefabs.Dot(kind);
            color = fire ? L.FireTintColor : L.PoisonTintColor;
            // Alpha is forced to 1 whatever the look stores.
            color.a = 1F;
            strength = L.StatusTintStrength;
            // Without a DoT prefab, the look's color and default strength stand.
            if (preset == null)
                return;

            // A prefab color counts only if its brightest channel exceeds 0.01. Building a new
            // color drops the prefab's alpha.
            if ((fire ? L.FireTintFromPrefab : L.PoisonTintFromPrefab) && preset.color != null && preset.color.color.maxColorComponent > 0.01F)
            {
                UnityEngine.Color c = preset.color.color;
                color = new UnityEngine.Color(c.r, c.g, c.b);
            }

            UnityEngine.AnimationCurve curve = preset.colorCurve;
            // A curve with fewer than two keys keeps the default strength.
            if (curve == null || curve.length < 2)
                return;

            float peak = 0F;
            UnityEngine.Keyframe[] keys = curve.keys;
            for (int i = 0; i < keys.Length; i++)
                peak = UnityEngine.Mathf.Max(peak, keys[i].value);

            // Example: a peak of 0.8 with a scale of 0.5 gives 0.4, which is then clamped into
            // [min, max]. If max is below min, the upper bound becomes min, so the result is min.
            strength = UnityEngine.Mathf.Clamp(peak * L.StatusTintScale, L.StatusTintMin, UnityEngine.Mathf.Max(L.StatusTintMin, L.StatusTintMax));
        }

        public static DotKind StatusOf(Landfall.TABS.Unit unit)
        {
            // Flaming wins over toxic when a unit has both.
            if (EnemyModifiers.Has(unit, "flaming"))
                return DotKind.Fire;
            if (EnemyModifiers.Has(unit, "toxic"))
                return DotKind.Poison;
            return DotKind.Other;
        }

        public static bool HasOnHit(Landfall.TABS.Unit unit)
        {
            EnemyModifierTag tag = unit != null ? unit.GetComponent<EnemyModifierTag>() : null;
            return tag != null && tag.OnHit;
        }

        // on-hit handling: shocking, then freezing, then flaming/toxic
        public static void OnHit(Landfall.TABS.Unit damager, Landfall.TABS.Unit target)
        {
            // Self-hits, same-team hits and missing units do nothing.
            if (damager == null || target == null || damager == target || target.Team == damager.Team)
                return;

            if (target.data == null || target.data.Dead || damager.data == null || damager.data.Dead)
                return;

            if (EnemyModifiers.Has(damager, "shocking"))
                TryShock(damager, target);

            // Freezing uses its own slot, so it can land on the same hit as the DoT below.
            if (EnemyModifiers.Has(damager, "freezing") && Ready(target, FreezeSlot))
                GameEffectPrefabs.AddEffect(target, GameEffectPrefabs.IceArrow, damager, null);

            DotKind status = StatusOf(damager);
            // The integer value of the DotKind serves as the slot.
            if (status == DotKind.Other || !Ready(target, (int)status))
                return;

            // The DoT is scaled by the damager's run damage factor.
            GameEffectPrefabs.AddDot(target, GameEffectPrefabs.Dot(status), damager, RunEffects.DamageFactorOf(damager));
        }

        /// <summary>
        /// The key is the target's instance id shifted left two bits plus the slot. The value is
        /// the Time.time of the last accepted spread.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, float> lastSpread = new System.Collections.Generic.Dictionary<long, float>();

        // Spread cooldown per target and slot, so the behaviors on one target cannot
        // rate-limit each other.
        private static bool Ready(Landfall.TABS.Unit target, int slot)
        {
            long key = ((long)target.GetInstanceID() << 2) | (long)slot;
            float last;
            // With the 0.5s cooldown, a spread at t=1.0 passes, one at t=1.3 is refused and one at
            // t=1.6 passes. Refused calls do not move the timestamp.
            if (lastSpread.TryGetValue(key, out last) && UnityEngine.Time.time - last < SpreadCooldown)
                return false;

            // Past 1024 entries the whole table is dropped, so every cooldown restarts as ready.
            if (lastSpread.Count > 1024)
                lastSpread.Clear();

            lastSpread[key] = UnityEngine.Time.time;
            return true;
        }

        // A status DoT on a flaming or toxic unit itself is kept for show only.
        public static void OnDotStarted(DamageOverTimeEffect effect)
        {
            if (effect == null)
                return;

            // The unit at the top of the DoT's hierarchy is taken as the one wearing it.
            Landfall.TABS.Unit sourceUnit = effect.transform.root.GetComponent<Landfall.TABS.Unit>();
            DotKind kind = StatusOf(sourceUnit);
            // Only a DoT matching the wearer's own status is muted. For example, a poison DoT on a
            // flaming unit still deals damage.
            if (kind == DotKind.Other || GameEffectPrefabs.KindOf(effect.gameObject.name) != kind)
                return;

            // A zero multiplier and a flat zero color curve remove both the damage and the tint,
            // and the effect is then tagged with MutedDot.
            effect.damageMultiplier = 0F;
            effect.colorCurve = new UnityEngine.AnimationCurve(new UnityEngine.Keyframe(0F, 0F));
            effect.gameObject.FetchComponent<MutedDot>();
        }

        public static void Reset()
        {
            // per-run state
            lastSpread.Clear();
            // Without this between runs, cooldowns, the hit-source flag and the bolt counter would
            // carry over from the previous run.
            StatusOverlayPass.Reset();
            NeedsHitSource = false;
            ShockBolt.Hitting = 0;
        }

        internal static bool InBattle()
        {
            Landfall.TABS.GameState.GameStateManager manager = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
            // False when no GameStateManager is registered.
            return manager != null && manager.GameState == Landfall.TABS.GameState.GameState.BattleState;
        }
    }
}
