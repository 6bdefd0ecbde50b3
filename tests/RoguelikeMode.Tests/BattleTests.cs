/*
 * A run's battle loads with the run's roster, budget, bonuses and rolled
 * enemy modifiers; a won battle shows the recap, settles the kill gold (golden, MIDAS) and moves the run
 * on; a lost one offers RETRY and HOME. Each test starts from a run the program saved at NEW GAME, edited
 * to stand on a battle as a drafted run would, and continued after a restart.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RoguelikeMode.Roguelike.UI;
using UnityEngine;
using Xunit;

namespace RoguelikeMode.Tests
{
    public class BattleTests
    {
        // Harvest: Gleaner 0:2001, Apple Tosser 0:2002, Banjo Bard 0:2003; Garrison: Recruit 0:2005, Warden 0:2008.
        // Level 0:3001 fields an Apple Tosser and a Banjo Bard, level 0:3003 four Frost units.
        // A run on its first (or last) battle with the given session edits (path=json;...), continued.
        internal static Harness RunAtBattle(bool lastBattle, string edits)
        {
            Harness game = new Harness();
            game.Run("click ROGUELIKE");
            game.Run("click NEW GAME");
            JObject run = JObject.Parse(File.ReadAllText(SessionPath(game)));
            var events = run["Events"].ToList();
            int battle = lastBattle ? events.FindLastIndex(e => (int)e["Type"] == 2) : events.FindIndex(e => (int)e["Type"] == 2);
            run["CurrentIndex"] = battle;
            foreach (string edit in edits.Split(';'))
            {
                string[] pair = edit.Split('=', 2);
                run.SelectToken(pair[0]).Replace(JToken.Parse(pair[1]));
            }
            File.WriteAllText(SessionPath(game), run.ToString());
            Harness.Restart(game.DataDir);
            game.Run("click ROGUELIKE");
            game.Run("click CONTINUE");
            return game;
        }

        internal static string SessionPath(Harness game) => Path.Combine(game.DataDir, "RoguelikeMode", "session.json");

        internal static JObject Saved(Harness game, string file) =>
            JObject.Parse(File.ReadAllText(Path.Combine(game.DataDir, "RoguelikeMode", file)));

        [Fact]
        public void BattleLoadsTheRunsRosterBudgetEffectsAndModifiers()
        {
            int reported = Landfall.TABS.TABSAnalytics.BattlesReported;
            // Seed 4 rolls Metal on the Apple Tosser and Blessed on the Banjo Bard; crown 6 adds 10% enemy health.
            Harness game = RunAtBattle(false, "PendingLevelId=\"0:3001\";UnitCounts={\"0:2001\":3,\"0:2002\":2};Money=500;"
                + "Seed=4;Tuning.GoldenEnemyChance=1.0;CrownLevel=6;Items=[\"apple\"];FactionBonuses=["
                + "{\"FactionId\":\"0:1001\",\"BonusId\":\"gold\"},{\"FactionId\":\"0:1001\",\"BonusId\":\"cost\"},"
                + "{\"FactionId\":\"0:1001\",\"BonusId\":\"health\"},{\"FactionId\":\"0:1001\",\"BonusId\":\"crowd\"}]");
            Assert.Contains("budget=550 (money=500 goldBonus=50)", game.Output);
            string field = game.Run("ui");
            Assert.Contains("] Gleaner x3\n54\n", field.Replace("\r", ""));
            Assert.Contains("550 / 550", field);
            Assert.DoesNotContain("Map", field);
            // Only the run's faction and units: no other faction, and no Harvest unit the run lacks.
            Assert.DoesNotContain("Garrison", field);
            Assert.DoesNotContain("] Banjo Bard", field);

            Assert.Contains("Banjo Bard is not allowed in this battle.", game.Run("place Banjo Bard"));
            Assert.Contains("Placed 3 Gleaner; money 388/550. No more could be placed", game.Run("place Gleaner 4"));
            // Taken back, a unit returns its run cost.
            Assert.Contains("Took back 1 Gleaner; money 442/550.", game.Run("unplace Gleaner"));
            Assert.Contains("Placed 1 Gleaner; money 388/550.", game.Run("place Gleaner"));
            field = game.Run("hover Blue Banjo Bard") + game.Run("ui");
            Assert.Contains("Blessed", field);
            Assert.Contains("unit: Blue Banjo Bard 176/176", field);
            Assert.Contains("unit: Blue Apple Tosser 2/2", field);
            Assert.Contains("unit: Red Gleaner 89/89", field);

            // The Gleaners win; the game would report the battle and unlock an achievement.
            foreach (var service in UnityEngine.Object.FindObjectsOfType<Landfall.TABS.AchievementService>()) service.Unlocked.Clear();
            Assert.Contains("Blue Banjo Bard dead", game.Run("fight"));
            Assert.Contains("Crowd bonus applied to 3 unit(s).", game.Output);
            Assert.NotNull(GameObject.Find("RoguelikeTimerHud"));
            Assert.Equal(reported, Landfall.TABS.TABSAnalytics.BattlesReported);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<Landfall.TABS.AchievementService>().SelectMany(a => a.Unlocked));
        }

        [Fact]
        public void WonBattleShowsTheRecapPaysItsGoldAndMovesOn()
        {
            // Seed 19 makes the Apple Tosser golden (and the Banjo Bard tipsy); Garrison holds MIDAS.
            Harness game = RunAtBattle(false, "PendingLevelId=\"0:3001\";UnitCounts={\"0:2008\":2,\"0:2005\":1};Seed=19;"
                + "Tuning.GoldenEnemyChance=1.0;FactionBonuses=[{\"FactionId\":\"0:1002\",\"BonusId\":\"midas\"}]");
            game.Run("place Warden");
            game.Run("place Recruit");
            Assert.Contains("Red Warden", game.Run("fight"));
            game.Run("click Continue");
            // A bar per source (Warden, Recruit), then the stats.
            string recap = (game.Run("wait 6") + game.Run("ui")).Replace("\r", "");
            Assert.Contains("180\n40\nDAMAGE", recap);
            Assert.Contains("TIME\n0:0", recap);
            Assert.Contains("KILLS\n2\nDEATHS\n1\nGOLD KILLS\n+10\nMIDAS\n+2", recap);

            game.Run("click Continue");
            Assert.Contains("Time bonus roll won at 100%", game.Output);
            Assert.True(TimeBonusRollScreen.IsOpen);
            Assert.Contains("TIME BONUS", game.Run("wait 6") + game.Run("ui"));
            JObject run = Saved(game, "session.json");
            Assert.Equal(1012, (int)run["Money"]);
            Assert.Equal("0:3001", (string)run["PlayedLevelIds"][0]);
            Assert.Equal(6, (int)run["CurrentIndex"]);
            Assert.Contains("0:3001", Saved(game, "collection.json")["Levels"].Values<string>());
        }

        [Fact]
        public void LostBattleOffersRetryAndHome()
        {
            Harness game = RunAtBattle(false, "PendingLevelId=\"0:3003\";UnitCounts={\"0:2001\":3};Tuning.GoldenEnemyChance=0");
            game.Run("place Gleaner");
            Assert.Contains("Red Gleaner dead", game.Run("fight"));
            game.Run("click Continue");
            game.Run("wait 5");
            game.Run("click Continue");
            // The game's continue again, under the lose screen, opens no second one.
            game.Run("click Continue");
            string lose = game.Run("wait 3") + game.Run("ui");
            Assert.Contains("YOU DIED", lose);
            Assert.Contains("Retries: 0", lose);
            Assert.Contains("] MAIN MENU", lose);
            Assert.Single(Saved(game, "session.json")["Events"], e => (int)e["Type"] == 7);

            game.Run("click RETRY LEVEL");
            Assert.Contains("] Start", game.Run("ui"));
            Assert.Equal(1, (int)Saved(game, "session.json")["Retries"]);
            game.Run("fight");
            game.Run("click Continue");
            game.Run("wait 5");
            game.Run("click Continue");
            game.Run("wait 3");
            game.Run("click MAIN MENU");
            Assert.Contains("CONTINUE", game.Run("wait 3") + game.Run("ui"));
        }
    }
}
