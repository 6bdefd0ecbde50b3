/*
 * Keeps pooled releases from breaking play. It skips Release on a CodeAnimation that Unity has
 * already destroyed, and swallows any exception from a pooled instance's Release. Both count the
 * skip in one shared tally.
 */
using System;
using HarmonyLib;

namespace RoguelikeMode.Roguelike.Patches
{
    [HarmonyPatch(typeof(CodeAnimation), "Release")]
    internal static class CodeAnimationReleaseGuard
    {
        private static bool Prefix(CodeAnimation __instance)
        {
            // Unity's overloaded == treats a destroyed object as null, so this catches destroyed
            // instances too.
            if (__instance == null)
            {
                PooledReleaseGuard.NoteSkipped("CodeAnimation destroyed");
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(GameObjectPooling.PooledInstance), "Release")]
    internal static class PooledReleaseGuard
    {
        private static int skipped;

        internal static void NoteSkipped(string why)
        {
            skipped++;
            // Logs the 1st, 2nd and 3rd skips and then every 100th, such as 100 and 200.
            if (skipped <= 3 || skipped % 100 == 0)
                Log.Warn("Pooled release guard: " + why + " (" + skipped + " so far).");
        }

        private static Exception Finalizer(Exception __exception)
        {
            if (__exception == null)
                return null;

            NoteSkipped("swallowed " + __exception.GetType().Name + " from a pooled instance's Release: " + __exception.Message);
            return null;
        }
    }
}
