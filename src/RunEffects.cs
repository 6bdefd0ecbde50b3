/*
 * Scales units as they spawn and once at battle start, and works out faction cost factors.
 * ApplyToUnit reads the current session and splits on team. Blue units get run tuning, the crown
 * level and faction superiority. Every other unit gets item multipliers combined with faction
 * bonuses, which ScaleStats, ScaleWeaponClasses and a range pass apply in place to health, weapons
 * and movement handlers. Item multipliers and cost factors are cached in static fields during a
 * battle, and SyncCache rebuilds them when the session object or its item or bonus count changes.
 * ApplyCrowdAtBattleStart counts player units per faction before scaling them, and tags each
 * scaled unit so a repeat call skips it.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    // Applies purchased items and faction bonuses to spawned units, and holds the stat
    // scaling they share. Faction bonuses are never registered with the game: the crowd
    // term runs at battle start and the rest sits on the spawn path.
    public static class RunEffects
    {
        // The game's defaults for enemy health and damage.
        public const float DefaultEnemyHealth = 1f;
        public const float DefaultEnemyDamage = 1f;

        // A weapon whose item name contains this word is treated as a shield.
        private const string ShieldWord = "shield";

        // Per-battle cache of item effects, valid for one session and its item and bonus counts.
        private static RunEffects.ItemEffects itemEffectsCache;
        /// <summary>
        /// False means itemEffectsCache holds nothing usable. A default struct would have every
        /// multiplier at zero, so this flag, not the struct, says whether the cache is filled.
        /// </summary>
        private static bool hasItemEffects;
        /// <summary>
        /// Compared by reference, so a new session object drops the caches even when its counts
        /// match the old ones.
        /// </summary>
        private static RoguelikeSession cacheSession;
        /// <summary>
        /// Item and bonus counts seen at the last sync. A purchase or a bonus pick during a battle
        /// changes one of them and forces a rebuild on the next read.
        /// </summary>
        private static int cacheItemCount;
        private static int cacheBonusCount;

        // Run tuning times the crown level's multiplier. A null session counts as crown level 0.
        public static float EnemyHealthMultiplier(RoguelikeSession s)
        {
            // Example: tuning enemy health 1.5 and a crown multiplier of 1.2 give 1.8.
            return RunTuning.Of(s).EnemyHealth * CrownEffects.EnemyHealthMultiplier(s?.CrownLevel ?? 0);
        }

        public static float EnemyDamageMultiplier(RoguelikeSession s)
        {
            // Built like the health multiplier, from the damage entries of run tuning and crown
            // effects.
            return RunTuning.Of(s).EnemyDamage * CrownEffects.EnemyDamageMultiplier(s?.CrownLevel ?? 0);
        }

        // Which faction a unit blueprint fights for. Null for no blueprint or an
        // unfactioned unit.
        internal static string FactionIdOf(UnitBlueprint blueprint)
        {
            if (blueprint == null)
            {
                return null;
            }
            // Only the unit's primary faction is used. It is resolved first and then mapped to its
            // id.
            return FactionLookup.IdOf(FactionLookup.PrimaryFactionForUnit(blueprint));
        }

        // Scales a freshly spawned unit. Enemies get the run's difficulty and their faction's
        // superiority. Player units get item effects and their faction's bonuses.
        public static void ApplyToUnit(Unit unit, Team team)
        {
            // Does nothing outside a run: with no current session, units spawn unscaled.
            var session = RoguelikeState.Current;
            if (session == null || unit == null)
            {
                return;
            }
            // anyBonus gates every faction lookup below, so a run with no bonus picks never
            // queries FactionBonusRules.
            var anyBonus = session.FactionBonuses != null && session.FactionBonuses.Count > 0;
            var factionId = FactionIdOf(unit.unitBlueprint);

            // Read before the team split, because enemies also use the enemy-facing item
            // multipliers.
            ItemEffects items = CachedItemEffects(session);
            // Blue is the enemy side. Every other team takes the player path below.
            if (team == Team.Blue)
            {
                // Enemy units: faction superiority, item effects aimed at enemies, and run tuning.
                var superiority = anyBonus && factionId != null
                    ? FactionBonusRules.SuperiorityMultiplier(session, factionId)
                    : 1f;
                // Superiority scales all four stats. Example: superiority 1.2 and an enemy health
                // multiplier of 1.8 give 2.16 times health, and damage also takes
                // items.EnemyDamage.
                ScaleStats(unit,
                    health: superiority * EnemyHealthMultiplier(session),
                    damage: superiority * items.EnemyDamage * EnemyDamageMultiplier(session),
                    haste: superiority,
                    speed: superiority * items.EnemySpeed,
                    spawnTime: true);
                // EnemyModifiers runs on both paths: after scaling for enemies, and before scaling
                // for player units.
                EnemyModifiers.OnModifiedUnitSpawned(unit, team);
                return;
            }

            EnemyModifiers.OnModifiedUnitSpawned(unit, team);

            // Exits early when neither bonuses nor items would change a player unit.
            // EnemyModifiers has already run by this point.
            if (!anyBonus && !items.AffectsPlayerUnits)
            {
                return;
            }

            var health = items.Health;
            var damage = items.Damage;
            var haste = items.Haste;
            var speed = items.Speed;
            var range = items.Range;
            // Units without a faction keep the bare item multipliers.
            if (anyBonus && factionId != null)
            {
                // The home-field multiplier applies on top of the health, damage, haste and speed bonuses.
                var bonus = FactionBonusRules.HomeFieldMultiplier(session, factionId);
                // Example: item health 1.1, faction health 1.2 and home-field 1.05 give 1.1 × 1.2
                // × 1.05 ≈ 1.386.
                health *= FactionBonusRules.Multiplier(session, factionId, FactionBonusKind.Health) * bonus;
                damage *= FactionBonusRules.Multiplier(session, factionId, FactionBonusKind.Damage) * bonus;
                haste *= FactionBonusRules.Multiplier(session, factionId, FactionBonusKind.Haste) * bonus;
                speed *= FactionBonusRules.Multiplier(session, factionId, FactionBonusKind.Speed) * bonus;
                // Range stretches ranged weapons only — a sword's reach is unchanged.
                range *= FactionBonusRules.Multiplier(session, factionId, FactionBonusKind.Range);
            }

            // Weapons are collected once and shared by ScaleStats and ScaleWeaponClasses. When
            // neither would touch a weapon, the list stays null, since ScaleStats skips the weapon
            // loop and ScaleWeaponClasses returns early. Inactive children are included.
            var weapons = items.MeleeDamage == 1f && items.FirearmDamage == 1f
                && items.ShieldDamage == 1f && damage == 1f && haste == 1f
                ? null
                : unit.GetComponentsInChildren<Weapon>(true);
            ScaleStats(unit, health, damage, haste, speed, spawnTime: true, weapons: weapons);
            // Runs after the general damage pass, so the two compound on a weapon: damage 1.2 and
            // melee 1.5 leave a melee weapon at 1.8 times.
            ScaleWeaponClasses(unit, items.MeleeDamage, items.FirearmDamage, items.ShieldDamage, weapons);

            // Range is handled here rather than in ScaleStats, so the crowd bonus, which only
            // calls ScaleStats, never changes range.
            if (range != 1f)
            {
                var scaled = false;
                foreach (var rangeWeapon in unit.GetComponentsInChildren<RangeWeapon>(true))
                {
                    if (rangeWeapon == null)
                    {
                        continue;
                    }
                    ((Weapon)rangeWeapon).maxRange *= range;
                    scaled = true;
                }
                // The unit's attack distance grows only when at least one ranged weapon was
                // scaled, so units without ranged weapons keep their attack distance.
                if (scaled)
                {
                    unit.m_AttackDistance *= range;
                }
            }
        }

        // Health scales the current bar, and the maximum too unless at spawn time. Damage
        // and haste go through the unit's weapons. Speed goes through its movement handlers.
        public static void ScaleStats(Unit unit, float health, float damage, float haste, float speed, bool spawnTime, Weapon[] weapons = null)
        {
            if (unit == null)
            {
                return;
            }
            // Multipliers that are all exactly 1 touch nothing, so callers can pass neutral values
            // freely.
            if (health == 1f && damage == 1f && haste == 1f && speed == 1f)
            {
                return;
            }
            if (health != 1f && unit.data != null)
            {
                // Example: with spawnTime false and a factor of 1.25, a unit at 80 of 100 ends at
                // 100 of 125. At spawn time only the 80 moves.
                unit.data.health *= health;
                if (!spawnTime)
                {
                    unit.data.maxHealth *= health;
                }
            }
            if (damage != 1f)
            {
                // Records the unit's damage factor for DamageFactorOf.
                unit.gameObject.FetchComponent<DamageFactor>().Value *= damage;
            }
            // Damage and haste both need the weapons, so one loop serves both.
            if (damage != 1f || haste != 1f)
            {
                // The given weapon list is reused when the caller already collected it.
                foreach (var weapon in weapons ?? unit.GetComponentsInChildren<Weapon>(true))
                {
                    if (weapon == null)
                    {
                        continue;
                    }
                    if (damage != 1f)
                    {
                        ScaleWeaponDamage(weapon, damage);
                    }
                    // Haste shortens the weapon's cooldown.
                    if (haste != 1f && haste > 0f)
                    {
                        // Example: haste 2 turns a cooldown of 1 into 0.5. Zero or negative haste
                        // is skipped, so the division stays defined.
                        weapon.internalCooldown /= haste;
                    }
                }
            }
            if (speed != 1f)
            {
                // Each handler's multiplier is scaled in place, so repeated calls compound.
                // Ordinary and wheeled movement handlers are both covered.
                foreach (var handler in unit.GetComponentsInChildren<MovementHandler>(true))
                {
                    if (handler != null)
                    {
                        handler.multiplier *= speed;
                    }
                }
                foreach (var handler in unit.GetComponentsInChildren<WheelMovementHandler>(true))
                {
                    if (handler != null)
                    {
                        handler.multiplier *= speed;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the factor ScaleStats accumulates. A unit never scaled for damage has no component
        /// and reads 1.
        /// </summary>
        internal static float DamageFactorOf(Unit unit)
        {
            var factor = unit != null ? unit.GetComponent<DamageFactor>() : null;
            return factor != null ? factor.Value : 1f;
        }

        private static void ScaleWeaponDamage(Weapon weapon, float factor)
        {
            if (weapon == null || factor == 1f)
            {
                return;
            }
            // The same factor goes on the weapon's own multiplier and on the Level component of
            // its object, and each call multiplies on top of earlier ones.
            weapon.levelMultiplier *= factor;
            weapon.gameObject.FetchComponent<Level>().levelMultiplier *= factor;
        }

        // Per-class damage. Shield wins the classification over firearm, and firearm wins
        // over melee.
        public static void ScaleWeaponClasses(Unit unit, float melee, float firearm, float shield, Weapon[] weapons = null)
        {
            // Returns early when no class multiplier differs from 1, so the weapons are not
            // searched for nothing.
            if (unit == null || (melee == 1f && firearm == 1f && shield == 1f))
            {
                return;
            }
            foreach (var weapon in weapons ?? unit.GetComponentsInChildren<Weapon>(true))
            {
                if (weapon == null)
                {
                    continue;
                }
                // Only the first matching class applies. A ranged weapon that is neither a shield
                // nor a firearm matches no class and is left unchanged.
                if (IsShield(weapon))
                {
                    ScaleWeaponDamage(weapon, shield);
                }
                else if (IsFirearm(weapon))
                {
                    ScaleWeaponDamage(weapon, firearm);
                }
                else if (weapon is MeleeWeapon)
                {
                    ScaleWeaponDamage(weapon, melee);
                }
            }
        }

        // The name of the weapon's item, or "" when there is none.
        internal static string WeaponEntityName(Weapon weapon)
        {
            // Searches upward from the weapon, so the item component can sit on the weapon itself
            // or on any parent.
            var wearable = weapon != null ? weapon.GetComponentInParent<WeaponItem>() : null;
            return wearable != null && wearable.Entity != null && wearable.Entity.Name != null
                ? wearable.Entity.Name : "";
        }

        internal static bool IsShield(Weapon weapon)
        {
            // Case-insensitive substring test: an item named "Tower Shield" matches.
            return WeaponEntityName(weapon).IndexOf(ShieldWord, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsFirearm(Weapon weapon)
        {
            var ranged = weapon as RangeWeapon;
            var projectile = ranged != null ? ranged.ObjectToSpawn : null;
            // Only a ranged weapon with a projectile can count as a firearm. Melee weapons, and
            // ranged ones without ObjectToSpawn, return false before any name check.
            if (projectile == null)
            {
                return false;
            }
            if (weapon.m_weaponType == Weapon.WeaponType.RangedFirearm)
            {
                return true;
            }
            // Otherwise the item's name, the projectile's name or the projectile's entity
            // name must carry a firearm word.
            if (HasFirearmWord(WeaponEntityName(weapon)) || HasFirearmWord(projectile.name))
            {
                return true;
            }
            // The last check in the chain. It also searches the projectile's inactive children.
            var projectileEntity = projectile.GetComponentInChildren<ProjectileEntity>(true);
            return projectileEntity != null && projectileEntity.Entity != null
                && HasFirearmWord(projectileEntity.Entity.Name);
        }

        // Gun nouns only.
        private static readonly string[] FirearmWords = { "bullet", "musket", "flintlock", "blunderbuss",
            "pistol", "revolver", "glock", "rifle", "gun", "winchester", "mossberg", "barrett", "garand",
            "m1911", "m14", "m16", "mp5", "mp-40", "ppsh", "kar", "vss", "awp", "ak-47", "desert eagle",
            "double barrel", "doublebarrel", "aa-12" };

        private static bool HasFirearmWord(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            // Tries each word as a case-insensitive substring in list order and returns at the
            // first hit: "Sniper Rifle" matches on "rifle".
            foreach (var word in FirearmWords)
            {
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        // At battle start, each living player unit gets its faction's crowd multiplier.
        // The multiplier depends on how many units of that faction are on the field. A
        // unit is scaled at most once.
        public static void ApplyCrowdAtBattleStart()
        {
            var session = RoguelikeState.Current;
            // Needs a session with at least one faction bonus, since without one no crowd term can
            // apply.
            if (session == null || session.FactionBonuses == null || session.FactionBonuses.Count == 0)
            {
                return;
            }
            // Two passes. The first counts every living player unit per faction, so each unit in
            // the second pass sees the full count rather than a running one.
            var units = new List<KeyValuePair<Unit, string>>();
            var counts = new Dictionary<string, int>();
            foreach (var unit in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                // Red is the player side here. Enemies and dead units are neither counted nor
                // scaled.
                if (unit == null || unit.Team != Team.Red || unit.data == null || unit.data.Dead)
                {
                    continue;
                }
                var factionId = FactionIdOf(unit.unitBlueprint);
                if (factionId == null)
                {
                    continue;
                }
                units.Add(new KeyValuePair<Unit, string>(unit, factionId));
                counts.TryGetValue(factionId, out var count);
                counts[factionId] = count + 1;
            }
            var applied = 0;
            foreach (var pair in units)
            {
                var unit = pair.Key;
                // Units already tagged are skipped but were still counted, so a later call
                // computes the same crowd size.
                if (unit.GetComponent<CrowdApplied>() != null)
                {
                    continue;
                }
                // Example: five living units of one faction each get CrowdMultiplier(session,
                // faction, 5).
                var multiplier = FactionBonusRules.CrowdMultiplier(session, pair.Value, counts[pair.Value]);
                // Units with a neutral multiplier are not tagged, so a later call can still scale
                // them if the count has changed.
                if (multiplier == 1f)
                {
                    continue;
                }
                // The tag is added before scaling. spawnTime false scales maximum health together
                // with current health.
                unit.gameObject.AddComponent<CrowdApplied>();
                ScaleStats(unit, multiplier, multiplier, multiplier, multiplier, spawnTime: false);
                applied++;
            }
            if (applied > 0)
            {
                Log.Debug("Crowd bonus applied to " + applied + " unit(s).");
            }
        }

        // The unit's accumulated damage factor; absent on every unscaled unit.
        public class DamageFactor : MonoBehaviour
        {
            public float Value = 1f;
        }

        // Marks a unit that already received the crowd bonus.
        public class CrowdApplied : MonoBehaviour
        {
        }

        // Every item multiplier, read once per battle. Health, damage, haste, speed and
        // range also take the crown-wide multiplier.
        internal struct ItemEffects
        {
            /// <summary>
            /// Player-side multipliers, where 1 means no change.
            /// </summary>
            public float Health, Damage, Haste, Speed, Range;
            public float MeleeDamage, FirearmDamage, ShieldDamage;
            // EnemySpeed and EnemyDamage apply to every enemy spawn.
            public float EnemySpeed, EnemyDamage;
            public bool AffectsPlayerUnits;

            public static ItemEffects Of(RoguelikeSession s)
            {
                var effects = new ItemEffects
                {
                    Health = ItemRules.HealthMultiplier(s),
                    Damage = ItemRules.DamageMultiplier(s),
                    Haste = ItemRules.HasteMultiplier(s),
                    Speed = ItemRules.SpeedMultiplier(s),
                    Range = ItemRules.RangeMultiplier(s),
                    MeleeDamage = ItemRules.MeleeDamageMultiplier(s),
                    FirearmDamage = ItemRules.FirearmDamageMultiplier(s),
                    ShieldDamage = ItemRules.ShieldDamageMultiplier(s),
                    EnemySpeed = ItemRules.EnemySpeedMultiplier(s),
                    EnemyDamage = ItemRules.EnemyDamageMultiplier(s)
                };
                // Example: item health 1.2 and a crown-wide 1.1 give 1.32. Class damage and the
                // enemy fields are left out of this step.
                var all = ItemRules.CrownAllMultiplier(s);
                effects.Health *= all;
                effects.Damage *= all;
                effects.Haste *= all;
                effects.Speed *= all;
                effects.Range *= all;
                // The enemy fields are excluded, so items that only affect enemies still let
                // ApplyToUnit return early for player units.
                effects.AffectsPlayerUnits = effects.Health != 1f || effects.Damage != 1f
                    || effects.Speed != 1f || effects.Haste != 1f || effects.Range != 1f
                    || effects.MeleeDamage != 1f || effects.FirearmDamage != 1f || effects.ShieldDamage != 1f;
                return effects;
            }
        }

        // Drops the per-battle caches.
        internal static void InvalidateBattleCache()
        {
            // Both caches are always reset together.
            costFactorCache.Clear();
            hasItemEffects = false;
            cacheSession = null;
        }

        // The caches hold while the session is the same object and its item and bonus
        // counts are unchanged.
        private static void SyncCache(RoguelikeSession session)
        {
            var items = session.Items != null ? session.Items.Count : 0;
            var bonuses = session.FactionBonuses != null ? session.FactionBonuses.Count : 0;
            // A different session or changed counts drop both caches, and then the new baseline is
            // stored.
            if (ReferenceEquals(session, cacheSession) && items == cacheItemCount && bonuses == cacheBonusCount)
            {
                return;
            }
            InvalidateBattleCache();
            cacheSession = session;
            cacheItemCount = items;
            cacheBonusCount = bonuses;
        }

        private static ItemEffects CachedItemEffects(RoguelikeSession session)
        {
            // Outside a battle nothing is cached, so every call recomputes from the session's
            // current items.
            if (!RoguelikeState.BattleActive)
            {
                return ItemEffects.Of(session);
            }
            SyncCache(session);
            if (!hasItemEffects)
            {
                itemEffectsCache = ItemEffects.Of(session);
                hasItemEffects = true;
            }
            return itemEffectsCache;
        }

        // A faction's cost factor is cached for the battle; outside a battle it is
        // computed fresh.
        internal static float CostFactor(RoguelikeSession session, string factionId)
        {
            if (!RoguelikeState.BattleActive)
            {
                return ComputeCostFactor(session, factionId);
            }
            SyncCache(session);
            // A null faction id is stored under the empty-string key, because Dictionary keys
            // cannot be null.
            var key = factionId ?? "";
            if (!costFactorCache.TryGetValue(key, out var factor))
            {
                factor = ComputeCostFactor(session, factionId);
                costFactorCache[key] = factor;
            }
            return factor;
        }

        private static float ComputeCostFactor(RoguelikeSession session, string factionId)
        {
            // The item cost multiplier, times the faction's cost bonus when a faction is given.
            var factor = ItemRules.CostMultiplier(session);
            // Without a faction only the item multiplier applies. Example: item cost 0.9 and a
            // faction cost bonus of 0.8 give 0.72.
            if (factionId != null)
            {
                factor *= FactionBonusRules.Multiplier(session, factionId, FactionBonusKind.Cost);
            }
            return factor;
        }

        private static readonly Dictionary<string, float> costFactorCache
            = new Dictionary<string, float>();
    }
}
