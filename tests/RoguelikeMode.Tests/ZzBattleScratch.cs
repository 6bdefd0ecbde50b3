/* scratch (jobs-battle), to be deleted */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Newtonsoft.Json.Linq;
using RoguelikeMode.Roguelike;
using Xunit;

namespace RoguelikeMode.Tests
{
    public class ZzBattleScratch
    {
        static string Mods(int seed, TABSCampaignLevelAsset level, int eventId)
        {
            MethodInfo roll = typeof(EnemyModifiers).GetMethod("Roll01", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo pick = typeof(EnemyModifiers).GetMethod("Pick", BindingFlags.NonPublic | BindingFlags.Static);
            return string.Join(",", level.BlueUnits.Select((u, i) => ((EnemyModifierDef)pick.Invoke(null, new object[] { u.m_unitBlueprint, (double)roll.Invoke(null, new object[] { seed, eventId, i, 2 }) }))?.Id));
        }

        [Fact]
        public void Seeds()
        {
            Harness game = new Harness();
            var sb = new System.Text.StringBuilder();
            for (int lv = 1; lv <= 6; lv++)
            {
                var level = CardPools.GetLevel("0:" + (3000 + lv));
                for (int seed = 1; seed <= 40; seed++) sb.AppendLine(lv + " " + seed + " " + Mods(seed, level, 5) + " | " + string.Join(",", level.BlueUnits.Select(u => u.m_unitBlueprint.name)));
            }
            File.WriteAllText("/tmp/jbattle/seeds.txt", sb.ToString());
        }

        public static void Dmg(HealthHandler __instance, float damage, Unit damager)
        {
            Unit u = __instance.GetComponent<Unit>();
            var st = new System.Diagnostics.StackTrace();
            string via = string.Join("<", Enumerable.Range(1, Math.Min(6, st.FrameCount - 1)).Select(i => st.GetFrame(i).GetMethod()).Where(m => m != null).Select(m => m.DeclaringType?.Name + "." + m.Name).Where(n => !n.Contains("Dmg") && !n.Contains("DMD")).Take(3));
            File.AppendAllText("/tmp/jbattle/out.txt", "  dmg " + u?.Team + " " + u?.unitBlueprint?.name + " " + damage.ToString("0.#") + " hp=" + u?.data?.health.ToString("0.#") + " by " + damager?.unitBlueprint?.name + " via " + via + "\n");
        }

        [Fact]
        public void Drive()
        {
            new HarmonyLib.Harmony("jbattle").Patch(typeof(HealthHandler).GetMethod("TakeDamage"), null, new HarmonyLib.HarmonyMethod(typeof(ZzBattleScratch).GetMethod("Dmg")));
            Harness game = new Harness();
            game.Run("click ROGUELIKE");
            game.Run("click NEW GAME");
            string[] cfg = File.ReadAllLines("/tmp/jbattle/cfg.txt");
            string path = Path.Combine(game.DataDir, "RoguelikeMode", "session.json");
            JObject s = JObject.Parse(File.ReadAllText(path));
            foreach (string kv in cfg[0].Split(';'))
            {
                string[] p = kv.Split('=', 2);
                s.SelectToken(p[0]).Replace(JToken.Parse(p[1]));
            }
            File.WriteAllText(path, s.ToString());
            Harness.Restart(game.DataDir);
            foreach (string l in cfg.Skip(1))
            {
                if (l == "#tags") { foreach (var t in EnemyModifierTag.Live) game.Run("# x"); File.AppendAllText("/tmp/jbattle/out.txt", string.Join("\n", EnemyModifierTag.Live.Select(t => t.Unit.Team + " " + t.Unit.unitBlueprint.name + " " + string.Join("+", t.Ids))) + "\n"); continue; }
                File.AppendAllText("/tmp/jbattle/out.txt", "> " + l + "\n" + game.Run(l));
            }
        }
    }
}
