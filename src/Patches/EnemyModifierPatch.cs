/*
 * Hooks the game's placement, spawning, damage, death, colour and price-label code to apply the
 * run's rolled enemy modifiers and discounts. PlaceLayout and PlaceUnitInternal open a placement
 * window through EnemyPlacingPatch.Placing and Begin/EndPlacement. Blueprint.Spawn calls inside
 * that window roll size and other modifiers through BeginSpawn and EndSpawn. Damage-time patches
 * share static state: MutedDotUpdatePatch.Muting suppresses TakeDamage during a muted
 * damage-over-time tick, and ShockBolt.Hitting counts shock bolt hits in progress. Most hooks
 * check RoguelikeState.BattleActive and report their own exceptions through PatchGuard, and
 * prefixes fall back to running the original method on error.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace RoguelikeMode.Roguelike.Patches
{
    /// <summary>
    /// Announces the enemy team's layout before it is placed.
    /// </summary>
    [HarmonyPatch(typeof(UnitPlacementBrush), nameof(UnitPlacementBrush.PlaceLayout))]
    internal static class EnemyLayoutPatch
    {
        /// <summary>
        /// Only Team2 layouts during an active battle mark the start of an enemy layout.
        /// </summary>
        private static void Prefix(Team team)
        {
            if (!RoguelikeState.BattleActive || team != Team.Team2) return;
            try { EnemyModifiers.BeginEnemyLayout(); }
            catch (Exception e) { PatchGuard.Report("EnemyLayout", e); }
        }
    }

    [HarmonyPatch(typeof(UnitPlacementBrush), "PlaceUnitInternal")]
    internal static class EnemyPlacingPatch
    {
        // Lets the Blueprint.Spawn patch below recognize a placement. Only
        // ever positive around PlaceUnitInternal, which runs synchronously.
        internal static int Placing;

        /// <summary>
        /// Every Team2 placement is tracked, but Team1 placements only when UnitBonusRules.AnyOwned
        /// holds for the run. __state records whether this call entered, so the finalizer undoes
        /// exactly that. Placing is raised before BeginPlacement, so a throw there is still
        /// balanced.
        /// </summary>
        private static void Prefix(UnitBlueprint blueprint, Team team, out bool __state)
        {
            __state = RoguelikeState.BattleActive &&
                      (team == Team.Team2 || (team == Team.Team1 && UnitBonusRules.AnyOwned(RoguelikeState.Current)));
            if (!__state) return;
            Placing++;
            try { EnemyModifiers.BeginPlacement(team, blueprint); }
            catch (Exception e) { PatchGuard.Report("EnemyPlacing", e); }
        }

        // The finalizer always balances the counter, even when the placement
        // threw: the exception may belong to another mod and must not carry a
        // stale annotation onto the next placement of the battle.
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            // Returning __exception unchanged lets Harmony rethrow it; the finalizer only cleans
            // up.
            if (!__state) return __exception;
            // The guard keeps the counter from going below zero.
            if (Placing > 0) Placing--;
            try { EnemyModifiers.EndPlacement(); }
            catch (Exception e) { PatchGuard.Report("EnemyPlacing", e); }
            return __exception;
        }
    }

    /// <summary>
    /// Applies the rolled size to a unit spawned during a placement, scaling
    /// its weapons along with it.
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.Spawn), new[]
    {
        typeof(Vector3), typeof(Quaternion), typeof(Team), typeof(Unit), typeof(float), typeof(bool), typeof(bool),
        typeof(int), typeof(TFBGames.UnitPoolInfo?),
    }, new[]
    {
        ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Normal,
        ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal,
    })]
    internal static class EnemyModifierSpawnPatch
    {
        // Only spawns made inside a placement and for the team being placed get a roll. __state
        // stays default, with Entered false, for skipped spawns and when BeginSpawn throws.
        private static void Prefix(UnitBlueprint __instance, Team team, ref float sentSizeMulti, out EnemyModifiers.PendingRoll __state)
        {
            __state = default;
            if (EnemyPlacingPatch.Placing <= 0 || team != EnemyModifiers.PlacingTeam) return;
            try
            {
                __state = EnemyModifiers.BeginSpawn(__instance);
                float size = __state.Size;
                if (size != 1f)
                {
                    // The rolled size multiplies what the caller already asked for. A request of
                    // 1.2 with a rolled 1.5 spawns at 1.8.
                    sentSizeMulti *= size;
                    // Weapon scaling is switched on for this spawn only. ScaledWeapons records
                    // that this patch switched it on, so the finalizer turns off only a flag it
                    // set itself.
                    if (!__instance.scaleWeapons)
                        __instance.scaleWeapons = __state.ScaledWeapons = true;
                }
            }
            catch (Exception e) { PatchGuard.Report("EnemyModifierSpawn", e); }
        }

        private static Exception Finalizer(UnitBlueprint __instance, Exception __exception, ref Unit unitToSpawn,
            EnemyModifiers.PendingRoll __state)
        {
            // The flag is restored before the Entered check and whether or not Spawn threw, so the
            // blueprint doesn't keep the temporary setting for later spawns.
            if (__state.ScaledWeapons && __instance != null) __instance.scaleWeapons = false;
            if (!__state.Entered) return __exception;
            // EndSpawn is given null when Spawn threw, since unitToSpawn may not hold a finished
            // unit then.
            try { EnemyModifiers.EndSpawn(__state, __exception == null ? unitToSpawn : null); }
            catch (Exception e) { PatchGuard.Report("EnemyModifierSpawn", e); }
            return __exception;
        }
    }

    /// <summary>
    /// Lets enemy modifiers react to a damage-over-time effect as it starts.
    /// </summary>
    [HarmonyPatch(typeof(DamageOverTimeEffect), nameof(DamageOverTimeEffect.DoEffect))]
    internal static class DotImmunityPatch
    {
        private static void Postfix(DamageOverTimeEffect __instance)
        {
            if (!RoguelikeState.BattleActive) return;
            try { EnemyModifierEffects.OnDotStarted(__instance); }
            catch (Exception e) { PatchGuard.Report("DotImmunity", e); }
        }
    }

    // While a muted DoT updates, HealthHandler.TakeDamage is skipped.
    [HarmonyPatch(typeof(DamageOverTimeEffect), nameof(DamageOverTimeEffect.Update))]
    internal static class MutedDotUpdatePatch
    {
        /// <summary>
        /// Set only for the length of one Update of a damage-over-time effect that carries
        /// MutedDot. EnemyModifierDamagePatch reads it to skip TakeDamage.
        /// </summary>
        internal static bool Muting;

        private static void Prefix(DamageOverTimeEffect __instance, out bool __state)
        {
            __state = false;
            if (!RoguelikeState.BattleActive || __instance.GetComponent<MutedDot>() == null) return;
            // __state remembers that this call set the flag, so the finalizer clears it only in
            // that case.
            Muting = __state = true;
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) Muting = false;
            return __exception;
        }
    }

    /// <summary>
    /// Lets defending units change or cancel incoming damage, and lets attackers trigger on-hit
    /// effects afterwards.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.TakeDamage))]
    internal static class EnemyModifierDamagePatch
    {
        /// <summary>
        /// Also used by HauntedDeathPatch to read the handler's unit.
        /// </summary>
        internal static readonly AccessTools.FieldRef<HealthHandler, Unit> UnitRef =
            AccessTools.FieldRefAccess<HealthHandler, Unit>("unit");
        private static readonly AccessTools.FieldRef<HealthHandler, bool> InvulnerableRef =
            AccessTools.FieldRefAccess<HealthHandler, bool>("isInvulnerable");

        /// <summary>
        /// Priority 800 runs this prefix ahead of lower-priority prefixes, so a skip or damage
        /// change made here comes first.
        /// </summary>
        [HarmonyPriority(800)]
        private static bool Prefix(HealthHandler __instance, ref float damage, Unit damager)
        {
            // A muted tick is dropped before any other check, including the check for non-positive
            // damage.
            if (MutedDotUpdatePatch.Muting) return false;
            // Written as !(damage > 0f), so a NaN amount, like zero or negative amounts, goes
            // straight to the original.
            if (!(damage > 0f) || !RoguelikeState.BattleActive) return true;
            try
            {
                Unit unit = UnitRef(__instance);
                if (unit == null || !EnemyModifierEffects.Defends(unit)) return true;
                var data = unit.data;
                // Modifiers stay out while the unit is invulnerable, inside an immunity window, in
                // its first 0.3 seconds of life, or outside battle. In each of these cases the
                // original runs untouched.
                if (data == null || InvulnerableRef(__instance) || data.immunityForSeconds > 0f ||
                    data.lifeTime < 0.3f || !EnemyModifierEffects.InBattle()) return true;
                // OnTakingDamage may change damage through the ref, and a false return skips
                // TakeDamage.
                return EnemyModifierEffects.OnTakingDamage(unit, ref damage, damager);
            }
            catch (Exception e) { PatchGuard.Report("EnemyModifierDamage", e); return true; }
        }

        /// <summary>
        /// Harmony runs postfixes even when a prefix skipped the original, so muted ticks are
        /// excluded here again. The damage seen is the value left by the prefix, so only a hit that
        /// still has positive damage reaches OnHit.
        /// </summary>
        private static void Postfix(HealthHandler __instance, float damage, Unit damager)
        {
            if (damager == null || !(damage > 0f) || MutedDotUpdatePatch.Muting || !RoguelikeState.BattleActive) return;
            try
            {
                // The target is looked up only for attackers that have an on-hit modifier.
                if (!EnemyModifierEffects.HasOnHit(damager)) return;
                Unit target = UnitRef(__instance);
                EnemyModifierEffects.OnHit(damager, target);
            }
            catch (Exception e) { PatchGuard.Report("EnemyModifierDamage", e); }
        }
    }

    /// <summary>
    /// A unit about to die at zero health may be haunted instead, in which
    /// case the death is skipped.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.Die), typeof(Unit))]
    internal static class HauntedDeathPatch
    {
        [HarmonyPriority(800)]
        private static bool Prefix(HealthHandler __instance, ref bool __result)
        {
            if (!RoguelikeState.BattleActive) return true;
            try
            {
                Unit unit = EnemyModifierDamagePatch.UnitRef(__instance);
                // Only a living unit whose health is already at or below zero can be haunted. For
                // example, health of -5 after a final hit qualifies, while a Die call at positive
                // health runs normally.
                if (unit == null || unit.data == null || unit.data.Dead || unit.data.health > 0f ||
                    !EnemyModifierEffects.InBattle()) return true;
                if (!EnemyModifierEffects.TryHaunt(unit)) return true;
                // Setting __result to false tells the caller the unit didn't die, and returning
                // false skips the original Die.
                __result = false;
                return false;
            }
            catch (Exception e) { PatchGuard.Report("HauntedDeath", e); return true; }
        }
    }

    /// <summary>
    /// Units with the freezing modifier skip the ice arrow's DoEffect and Ping.
    /// </summary>
    [HarmonyPatch]
    internal static class FreezeImmunityPatch
    {
        /// <summary>
        /// Both methods share one prefix, which tells them apart by __originalMethod.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Effect_IceArrow), "DoEffect");
            yield return AccessTools.Method(typeof(Effect_IceArrow), "Ping");
        }

        private static bool Prefix(Effect_IceArrow __instance, System.Reflection.MethodBase __originalMethod)
        {
            if (!RoguelikeState.BattleActive) return true;
            try
            {
                Unit unit = __instance.transform.root.GetComponent<Unit>();
                if (!EnemyModifiers.Has(unit, "freezing")) return true;
                // On DoEffect, the effect is disabled at once, because Unity's Destroy only
                // completes at the end of the frame; this stops its own updates before then. Ping
                // is simply skipped.
                if (__originalMethod.Name == "DoEffect")
                {
                    __instance.enabled = false;
                    UnityEngine.Object.Destroy(__instance.gameObject);
                }
                return false;
            }
            catch (Exception e) { PatchGuard.Report("FreezeImmunity", e); return true; }
        }
    }

    /// <summary>
    /// Gaming removes the spread from each shot.
    /// </summary>
    [HarmonyPatch(typeof(RangeWeapon), nameof(RangeWeapon.SetProjectileStats))]
    internal static class GamingAimPatch
    {
        /// <summary>
        /// Runs after the game has set the projectile's stats, so the zeroed spread values replace
        /// the game's values.
        /// </summary>
        private static void Postfix(RangeWeapon __instance, GameObject spawnedObject)
        {
            if (!RoguelikeState.BattleActive || spawnedObject == null) return;
            try
            {
                if (!EnemyModifiers.Has(__instance.transform.root.GetComponent<Unit>(), "gaming")) return;
                // Passing true includes inactive children, covering every MoveTransform on the
                // spawned projectile.
                foreach (var move in spawnedObject.GetComponentsInChildren<MoveTransform>(true))
                {
                    move.randomVelocitySpread = 0;
                    move.spread = 0;
                    move.projectileSpeedSpread = 0;
                }
            }
            catch (Exception e) { PatchGuard.Report("GamingAim", e); }
        }
    }

    /// <summary>
    /// Counts the shock bolt hits in progress.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.DoGameplayEffects))]
    internal static class ShockBoltHitPatch
    {
        /// <summary>
        /// Hitting is a counter rather than a flag, so overlapping hits nest. __state makes the
        /// finalizer decrement only for calls that incremented.
        /// </summary>
        private static void Prefix(ProjectileHit __instance, out bool __state)
        {
            __state = RoguelikeState.BattleActive && __instance != null &&
                      __instance.GetComponent<ShockBolt>() != null;
            if (__state) ShockBolt.Hitting++;
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state && ShockBolt.Hitting > 0) ShockBolt.Hitting--;
            return __exception;
        }
    }

    /// <summary>
    /// Golden enemies get their gold material in place of the team material.
    /// </summary>
    [HarmonyPatch(typeof(TeamColor), nameof(TeamColor.GetTeamMaterial))]
    internal static class GoldenTeamColorPatch
    {
        /// <summary>
        /// A null from MaterialFor leaves the game's own material in place.
        /// </summary>
        private static bool Prefix(TeamColor __instance, ref Material __result)
        {
            if (!RoguelikeState.BattleActive) return true;
            try
            {
                Material golden = GoldenEnemies.MaterialFor(__instance);
                if (golden == null) return true;
                __result = golden;
                return false;
            }
            catch (Exception e) { PatchGuard.Report("GoldenTeamColor", e); return true; }
        }
    }

    /// <summary>
    /// The unit button's cost labels show the discounted cost.
    /// </summary>
    [HarmonyPatch(typeof(UnitButton), nameof(UnitButton.SetupUnit), typeof(UnitButton.UnitButtonData))]
    internal static class UnitButtonCostLabelPatch
    {
        /// <summary>
        /// Either field can be null, in which case that label is left untouched.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CostField =
            GameSurface.Field(typeof(UnitButton), "m_cost");
        private static readonly System.Reflection.FieldInfo CustomCostField =
            GameSurface.Field(typeof(UnitButton), "m_customUnitCost");

        private static void Postfix(UnitButton __instance, UnitButton.UnitButtonData unitButtonData)
        {
            if (!RoguelikeState.BattleActive || unitButtonData == null || unitButtonData.unit == null) return;
            try
            {
                if (!CostRules.IsDiscounted(unitButtonData.unit)) return;
                // Both labels get the same discounted value, overwriting what SetupUnit just
                // wrote.
                string label = CostRules.DisplayCost(unitButtonData.unit).ToString();
                var cost = CostField != null ? CostField.GetValue(__instance) as TMPro.TextMeshProUGUI : null;
                if (cost != null) cost.text = label;
                var customPrice = CustomCostField != null ? CustomCostField.GetValue(__instance) as TMPro.TextMeshProUGUI : null;
                if (customPrice != null) customPrice.text = label;
            }
            catch (Exception e) { PatchGuard.Report("UnitButtonCostLabel", e); }
        }
    }

    /// <summary>
    /// The unit info bar's cost label shows the discounted cost.
    /// </summary>
    [HarmonyPatch(typeof(TFBGames.UnitInfoBar), nameof(TFBGames.UnitInfoBar.SetUnitInfo))]
    internal static class UnitInfoBarCostLabelPatch
    {
        private static readonly System.Reflection.FieldInfo CostField =
            GameSurface.Field(typeof(TFBGames.UnitInfoBar), "unitCost");

        private static void Postfix(TFBGames.UnitInfoBar __instance, Landfall.TABS.UnitBlueprint blueprint)
        {
            if (!RoguelikeState.BattleActive || blueprint == null) return;
            try
            {
                // A missing, empty or "-" label is left as the game set it, so only a label
                // already showing a cost is replaced.
                if (CostField?.GetValue(__instance) is not TMPro.TMP_Text label ||
                    string.IsNullOrEmpty(label.text) || label.text == "-") return;
                if (!CostRules.IsDiscounted(blueprint)) return;
                label.text = CostRules.DisplayCost(blueprint).ToString();
            }
            catch (Exception e) { PatchGuard.Report("UnitInfoBarCostLabel", e); }
        }
    }

    /// <summary>
    /// The radial button's cost label shows the discounted cost.
    /// </summary>
    [HarmonyPatch(typeof(TFBGames.BattleRadialButton), "UpdateData")]
    internal static class RadialButtonCostLabelPatch
    {
        private static readonly System.Reflection.FieldInfo CostField =
            GameSurface.Field(typeof(TFBGames.BattleRadialButton), "costLabel");

        private static void Postfix(TFBGames.BattleRadialButton __instance, Landfall.TABS.IDatabaseEntity data)
        {
            // Radial entries that aren't unit blueprints keep their label.
            if (!RoguelikeState.BattleActive || data is not Landfall.TABS.UnitBlueprint b) return;
            try
            {
                if (CostField?.GetValue(__instance) is not TMPro.TMP_Text label ||
                    string.IsNullOrEmpty(label.text)) return;
                if (!CostRules.IsDiscounted(b)) return;
                label.text = CostRules.DisplayCost(b).ToString();
            }
            catch (Exception e) { PatchGuard.Report("RadialButtonCostLabel", e); }
        }
    }

    /// <summary>
    /// The run's effects for each spawned unit.
    /// </summary>
    [HarmonyPatch(typeof(Landfall.TABS.GameMode.BaseGameMode), nameof(Landfall.TABS.GameMode.BaseGameMode.OnUnitSpawned))]
    internal static class FactionBonusSpawnPatch
    {
        /// <summary>
        /// Applies to every spawned unit of either team while a battle is active.
        /// </summary>
        private static void Postfix(Unit unit, Team team)
        {
            if (!RoguelikeState.BattleActive) return;
            try { RunEffects.ApplyToUnit(unit, team); }
            catch (Exception e) { PatchGuard.Report("FactionBonusSpawn", e); }
        }
    }

    /// <summary>
    /// Keeps the blueprint being placed as the pending cost blueprint.
    /// </summary>
    [HarmonyPatch(typeof(UnitPlacementBrush), "PlaceUnitInternal")]
    internal static class PlaceUnitCostContextPatch
    {
        /// <summary>
        /// Not gated by BattleActive: the pending blueprint is set for every placement. The prior
        /// value is saved, so a nested placement puts back the outer one when it finishes.
        /// </summary>
        private static void Prefix(UnitBlueprint blueprint, out UnitBlueprint __state)
        {
            __state = CostRules.PendingCostBlueprint;
            CostRules.PendingCostBlueprint = blueprint;
        }

        /// <summary>
        /// Running as a finalizer, the restore also happens when placement throws.
        /// </summary>
        private static void Finalizer(UnitBlueprint __state) => CostRules.PendingCostBlueprint = __state;
    }
}
