using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Budget;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using RoguelikeMode.Roguelike.Patches;
using TFBGames;
using TMPro;
using UnityEngine;

namespace RoguelikeMode.Roguelike.Patches
{
    public static class FactionBonusEffects
    {
        public class CrowdApplied : MonoBehaviour
        {
        }

        static readonly string[] FirearmWords = {
            "bullet", "musket", "flintlock", "blunderbuss", "pistol", "revolver", "glock",
            "rifle", "gun", "winchester", "mossberg", "barrett", "garand", "m1911", "m14",
            "m16", "mp5", "mp-40", "ppsh", "kar", "vss", "awp", "ak-47", "desert eagle",
            "double barrel", "doublebarrel", "aa-12"
        };

        public static UnitBlueprint PendingCostBlueprint;

        // Faction of a card-pool unit, the same pooled first faction GivesUnitFor uses. Null when
        // there is no blueprint, or its entity carries no faction.
        private static string FactionIdOf(UnitBlueprint blueprint)
        {
            if (blueprint == null) return null;
            return FactionBonuses.IdOf(CardPools.PrimaryFactionForUnit(blueprint));
        }

        /// <summary>Per-unit faction bonuses (health/damage/speed) for battle units.</summary>
        public static void ApplyToUnit(Unit unit, Team team)
        {
            var session = RoguelikeState.Current;
            if (session == null || unit == null) return;
            bool bonusesActive = session.FactionBonuses != null && session.FactionBonuses.Count > 0;
            string faction = FactionIdOf(unit.unitBlueprint);
            if (team == Team.Team2)
            {
                float sup = (bonusesActive && faction != null)
                    ? FactionBonuses.SuperiorityMultiplier(session, faction)
                    : 1f;
                float enemySpeed = Items.EnemySpeedMultiplier(session);
                float enemyDamage = Items.EnemyDamageMultiplier(session);
                ScaleStats(unit, sup, sup * enemyDamage, sup, sup * enemySpeed, spawnTime: true);
                return;
            }
            if (!bonusesActive && !Items.AffectsPlayerUnits(session)) return;
            float healthMul = Items.HealthMultiplier(session);
            float damageMul = Items.DamageMultiplier(session);
            float hasteMul = Items.HasteMultiplier(session);
            float speedMul = Items.SpeedMultiplier(session);
            float rangeMul = Items.RangeMultiplier(session);
            if (bonusesActive && faction != null)
            {
                // Home-field-advantage rides on top of the unit's own faction's figure.
                float hfa = FactionBonuses.HomeFieldMultiplier(session, faction);
                healthMul *= FactionBonuses.Multiplier(session, faction, FactionBonusKind.Health) * hfa;
                damageMul *= FactionBonuses.Multiplier(session, faction, FactionBonusKind.Damage) * hfa;
                hasteMul *= FactionBonuses.Multiplier(session, faction, FactionBonusKind.Haste) * hfa;
                speedMul *= FactionBonuses.Multiplier(session, faction, FactionBonusKind.Speed) * hfa;
                rangeMul *= FactionBonuses.Multiplier(session, faction, FactionBonusKind.Range);
            }
            ScaleStats(unit, healthMul, damageMul, hasteMul, speedMul, spawnTime: true);
            ScaleWeaponClasses(unit, Items.MeleeDamageMultiplier(session), Items.FirearmDamageMultiplier(session), Items.ShieldDamageMultiplier(session));
            if (rangeMul != 1f)
            {
                bool scaledRange = false;
                foreach (var rw in unit.GetComponentsInChildren<RangeWeapon>(true))
                {
                    if (rw == null) continue;
                    rw.maxRange *= rangeMul;
                    scaledRange = true;
                }
                if (scaledRange) unit.m_AttackDistance *= rangeMul;
            }
        }

        /// <summary>Health / damage / haste / speed scaling for a battle unit, shared by
        /// <see cref="ApplyToUnit"/> and the crowd pass. Outside of <paramref name="spawnTime"/>
        /// max health is scaled along with health.</summary>
        public static void ScaleStats(Unit unit, float health, float damage, float haste, float speed, bool spawnTime)
        {
            if (unit == null || (health == 1f && damage == 1f && haste == 1f && speed == 1f)) return;
            if (health != 1f && unit.data != null)
            {
                unit.data.health *= health;
                if (!spawnTime) unit.data.maxHealth *= health;
            }
            if (damage != 1f || haste != 1f)
            {
                foreach (var weapon in unit.GetComponentsInChildren<Weapon>(true))
                {
                    if (weapon == null) continue;
                    if (damage != 1f) ScaleWeaponDamage(weapon, damage);
                    // haste: faster melee attack speed / ranged in-between-shots cooldown.
                    if (haste != 1f && haste > 0f) weapon.internalCooldown /= haste;
                }
            }
            if (speed != 1f)
            {
                foreach (var movement in unit.GetComponentsInChildren<MovementHandler>(true))
                    if (movement != null) movement.multiplier *= speed;
                foreach (var wheel in unit.GetComponentsInChildren<WheelMovementHandler>(true))
                    if (wheel != null) wheel.multiplier *= speed;
            }
        }

        /// <summary>Scales a weapon's level multiplier, on the weapon and on its Level component.</summary>
        static void ScaleWeaponDamage(Weapon weapon, float factor)
        {
            if (weapon == null || factor == 1f) return;
            weapon.levelMultiplier *= factor;
            weapon.gameObject.FetchComponent<Level>().levelMultiplier *= factor;
        }

        /// <summary>Per-class weapon damage (melee / firearm / shield artifacts): shields and
        /// firearms by name evidence, melee weapons the rest.</summary>
        public static void ScaleWeaponClasses(Unit unit, float melee, float firearm, float shield)
        {
            if (unit == null || (melee == 1f && firearm == 1f && shield == 1f)) return;
            foreach (var weapon in unit.GetComponentsInChildren<Weapon>(true))
            {
                if (weapon == null) continue;
                if (IsShield(weapon)) ScaleWeaponDamage(weapon, shield);
                else if (IsFirearm(weapon)) ScaleWeaponDamage(weapon, firearm);
                else if (weapon is MeleeWeapon) ScaleWeaponDamage(weapon, melee);
            }
        }

        /// <summary>Name of a weapon's catalogue entity, WeaponItem.Entity.Name, empty when the
        /// weapon carries no entity.</summary>
        public static string WeaponEntityName(Weapon weapon)
        {
            var item = weapon != null ? weapon.GetComponentInParent<WeaponItem>() : null;
            return (item != null && item.Entity != null && item.Entity.Name != null) ? item.Entity.Name : "";
        }

        /// <summary>A shield by its catalogue entity's name ("Large Shield", "Medium Shield").</summary>
        public static bool IsShield(Weapon weapon)
        {
            string name = WeaponEntityName(weapon);
            return name.IndexOf("shield", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Firearm: a RangeWeapon that spawns an object and is either of the hand-gun
        /// type, or whose entity, spawned object or projectile names a gun.</summary>
        public static bool IsFirearm(Weapon weapon)
        {
            var ranged = weapon as RangeWeapon;
            var obj = ranged != null ? ranged.ObjectToSpawn : null;
            if (obj == null) return false;
            if (weapon.m_weaponType == Weapon.WeaponType.HAND_GUN) return true;
            var projectile = obj.GetComponentInChildren<ProjectileEntity>(true);
            string evidence = WeaponEntityName(weapon) + "|" + obj.name + "|"
                + (projectile != null && projectile.Entity != null ? projectile.Entity.Name : "");
            foreach (var word in FirearmWords)
                if (evidence.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>Crowd bonus: each living player unit is scaled by its faction's crowd
        /// multiplier for how many units of that faction are on the field. Run once per battle;
        /// units spawned later get the per-unit bonuses only.</summary>
        public static void ApplyCrowdAtBattleStart()
        {
            var session = RoguelikeState.Current;
            if (session == null || session.FactionBonuses == null || session.FactionBonuses.Count == 0)
                return;
            var units = UnityEngine.Object.FindObjectsOfType<Unit>();
            var counts = new Dictionary<string, int>();
            foreach (var unit in units)
            {
                if (unit == null || unit.Team != Team.Team1 || unit.data == null || unit.data.Dead) continue;
                string f = FactionIdOf(unit.unitBlueprint);
                if (f == null) continue;
                counts.TryGetValue(f, out int n);
                counts[f] = n + 1;
            }
            int applied = 0;
            foreach (var unit in units)
            {
                if (unit == null || unit.Team != Team.Team1 || unit.data == null || unit.data.Dead) continue;
                if (unit.GetComponent<CrowdApplied>() != null) continue;
                string faction = FactionIdOf(unit.unitBlueprint);
                if (faction == null || !counts.TryGetValue(faction, out int own)) continue;
                float factor = FactionBonuses.CrowdMultiplier(session, faction, own);
                if (factor != 1f)
                {
                    // The unit is marked, so it is boosted at most once.
                    unit.gameObject.AddComponent<CrowdApplied>();
                    ScaleStats(unit, factor, factor, factor, factor, spawnTime: false);
                    applied++;
                }
            }
            if (applied > 0)
                Log.Debug("Crowd bonus applied to " + applied + " unit(s).");
        }

        /// <summary>Validation + affordability for units/towers: the pending blueprint's discount
        /// applies to the player's budget checks during a battle.</summary>
        public static int ScaleCost(Team team, int amount)
        {
            if (!RoguelikeState.BattleActive || team != Team.Team1) return amount;
            var blueprint = PendingCostBlueprint;
            if (blueprint == null) return amount;
            try
            {
                return DiscountAmount(blueprint, amount);
            }
            catch (Exception ex)
            {
                PatchGuard.Report("ScaleCost", ex);
                return amount;
            }
        }

        /// <summary>Discount a unit cost by every multiplier that applies to it — the cost artifacts
        /// and the pricing unit's own faction bonus. Pricing and spending share this one function,
        /// so the labels and the placement never disagree.</summary>
        public static int DiscountAmount(UnitBlueprint blueprint, int amount)
        {
            var session = RoguelikeState.Current;
            if (session == null) return amount;
            float factor = Items.CostMultiplier(session);
            if (session.FactionBonuses != null && session.FactionBonuses.Count > 0)
            {
                string faction = FactionIdOf(blueprint);
                if (faction != null)
                    factor *= FactionBonuses.Multiplier(session, faction, FactionBonusKind.Cost);
            }
            if (factor == 1f) return amount;
            return Mathf.RoundToInt(amount * factor);
        }

        /// <summary>The discounted cost to show for a unit — the same figure <see cref="ScaleCost"/>
        /// charges, so widget and reality agree.</summary>
        public static int DisplayCost(UnitBlueprint blueprint)
        {
            return blueprint != null ? DiscountAmount(blueprint, (int)blueprint.GetUnitCost(true)) : 0;
        }

        /// <summary>True when the unit is actually on discount for the run's current faction bonuses.</summary>
        public static bool IsDiscounted(UnitBlueprint blueprint)
        {
            return blueprint != null && DisplayCost(blueprint) != (int)blueprint.GetUnitCost(true);
        }
    }
}
