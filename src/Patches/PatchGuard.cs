/*
 * Counts exceptions from patch sites and logs only the first few per site.
 */
using System;
using System.Collections.Generic;

namespace RoguelikeMode.Roguelike.Patches
{
    // Core patches report exceptions here instead of failing silently: a throw
    // in a prefix leaves vanilla behaviour in place, so the first few failures
    // of each site are logged.
    public static class PatchGuard
    {
        private const int LoggedPerSite = 3;

        private static readonly Dictionary<string, int> counts = new Dictionary<string, int>();

        /// <summary>
        /// The count is raised under a lock. The first three reports per site are logged, and the
        /// third says later ones are suppressed. Later calls still raise the count but log nothing.
        /// </summary>
        public static void Report(string site, Exception e)
        {
            int n;
            lock (counts)
            {
                counts.TryGetValue(site, out n);
                // TryGetValue leaves n at 0 for an unseen site, so the first report stores and
                // logs 1.
                counts[site] = ++n;
            }

            if (n <= LoggedPerSite)
                Log.Error("Patch " + site + " threw (" + n + (n == LoggedPerSite ? ", further reports suppressed" : "") + "); vanilla behaviour used instead: " + e);
        }
    }
}
