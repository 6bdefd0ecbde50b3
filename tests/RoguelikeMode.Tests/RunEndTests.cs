/*
 * Winning the run's last battle shows the win screen with the run's time, crown
 * and retries, and the collection records the win, the winning units and the next crown level, once.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace RoguelikeMode.Tests
{
    public class RunEndTests
    {
        [Fact]
        public void LastBattleWonShowsTheWinScreenAndRecordsTheWin()
        {
            Harness game = BattleTests.RunAtBattle(true, "PendingLevelId=\"0:3001\";UnitCounts={\"0:2008\":2,\"0:2005\":3};Retries=2;Tuning.GoldenEnemyChance=0");
            game.Run("place Warden");
            game.Run("place Recruit");
            game.Run("fight");
            game.Run("click Continue");
            game.Run("wait 6");
            game.Run("click Continue");
            string win = game.Run("wait 3") + game.Run("ui");
            Assert.Contains("YOU WIN", win);
            Assert.Contains("Time: 0:", win);
            Assert.Contains("Crown Level: 0", win);
            Assert.Contains("Retries: 2", win);

            // Back home the won run is over: CONTINUE is dimmed.
            game.Run("click MAIN MENU");
            Assert.Contains("CONTINUE (disabled)", game.Run("ui"));
            JObject collection = BattleTests.Saved(game, "collection.json");
            Assert.Equal(1, (int)collection["Wins"]);
            Assert.Equal(1, (int)collection["CrownUnlocked"]);
            Assert.Equal(new[] { "0:2008", "0:2005" }, collection["WinningUnits"].Values<string>());
        }
    }
}
