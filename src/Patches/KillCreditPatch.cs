/*
 * Gives BattleRewards a kill, together with its killer, each time HealthHandler.Die actually kills
 * a living unit during a run battle.
 */
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using HarmonyLib;
using System;
using UnityEngine;

namespace RoguelikeMode.Roguelike.Patches
{
    // Credits a kill when this call turned a living unit dead. The killer is the damager,
    // unless it is missing or the unit itself; then the battle's current owner
    // (BattleStats.Current.Owner) is credited.
    [HarmonyPatch(typeof(HealthHandler), "Die", new Type[] { typeof(Unit) })]
    static class KillCreditPatch
    {
        static readonly AccessTools.FieldRef<HealthHandler, Unit> UnitRef =
            AccessTools.FieldRefAccess<HealthHandler, Unit>("unit");
        static readonly AccessTools.FieldRef<HealthHandler, DataHandler> DataRef =
            AccessTools.FieldRefAccess<HealthHandler, DataHandler>("data");

        static void Prefix(HealthHandler __instance, out bool __state)
        {
            // __state is true only when the unit was alive before Die, so a Die call on a unit
            // that is already dead credits nothing.
            __state = false;
            // Skipped entirely unless BattleRewards asks for attribution.
            if (!BattleRewards.NeedsAttribution || !RoguelikeState.BattleActive)
            {
                return;
            }
            try
            {
                DataHandler data = DataRef(__instance);
                // A failed read leaves __state false, so the postfix does nothing.
                __state = data != null && !data.Dead;
            }
            catch (Exception e)
            {
                PatchGuard.Report("KillCredit.Prefix", e);
            }
        }

        static void Postfix(HealthHandler __instance, Unit damager, bool __state)
        {
            if (!__state)
            {
                return;
            }
            try
            {
                DataHandler data = DataRef(__instance);
                // The unit must also be dead after the call, so a Die call that leaves it alive
                // credits nothing.
                if (data == null || !data.Dead)
                {
                    return;
                }
                Unit target = UnitRef(__instance);
                Unit killer = damager != null && damager != target
                    ? damager
                    : BattleStats.Current.Owner;
                // Checked again because the owner fallback may be null or the target itself, and
                // then no kill is credited.
                if (killer != null && killer != target)
                {
                    BattleRewards.OnKill(target, killer);
                }
            }
            catch (Exception e)
            {
                PatchGuard.Report("KillCredit.Postfix", e);
            }
        }
    }
}
