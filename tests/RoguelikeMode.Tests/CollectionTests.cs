/* Job 12 of the program: the COLLECTION screen shows CARDS, ITEMS and LEVELS with the share discovered, owned
   entries first, and lists the bonuses and modifiers. */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace RoguelikeMode.Tests
{
    public class CollectionTests
    {
        [Fact]
        public void CollectionShowsSharesWithOwnedEntriesFirst()
        {
            Harness game = new Harness();
            // Found in earlier runs: the last Harvest unit, bonus and item of their lists, a modifier and a level;
            // and a unit the game no longer has, which counts for nothing.
            Directory.CreateDirectory(Path.Combine(game.DataDir, "RoguelikeMode"));
            File.WriteAllText(Path.Combine(game.DataDir, "RoguelikeMode", "collection.json"), "{\"Version\": 1, \"Units\": [\"0:2004\", \"0:9999\"], " +
                "\"Bonuses\": [\"midas\"], \"Modifiers\": [\"metal\"], \"Items\": [\"stonks\"], \"Levels\": [\"0:3005\"]}");
            Harness.Restart(game.DataDir);
            game.Run("click ROGUELIKE");
            game.Run("click COLLECTION");

            string cards = game.Run("ui");
            // 3 of 16 units, 14 bonuses and 15 modifiers; 1 of 17 items.
            Assert.Contains("CARDS - 6%", cards);
            Assert.Matches(@"\] LEVELS\n\[5\] Haymaker \| 500\n\[6\] Gleaner", cards);
            game.Run("click Faction_BONUSES");
            Assert.Matches(@"\[5\] MIDAS \| Description\n\[6\] DAMAGE( \| Description\n\[\d+\] [A-Z ]+){12} \| Description\n", game.Run("ui"));
            game.Run("click MODIFIERS");
            Assert.Matches(@"\[5\] METAL \| Description\n\[6\] GOLDEN", game.Run("ui"));

            game.Run("click ITEMS");
            string items = game.Run("ui");
            Assert.Contains("ITEMS - 5%", items);
            game.Run("hover 5");
            Assert.Matches(@"\[5\] STONKS[^\n]*\n\[6\] RoguelikeItem", game.Run("ui"));
            game.Run("hover 6");
            Assert.Contains("[6] ? |", game.Run("ui"));

            game.Run("click LEVELS");
            string levels = game.Run("ui");
            Assert.Matches(@"LEVELS - [1-9]\d?%", levels);
            Assert.Matches(@"\[5\] Field 5 \| \d+\n\[6\] Field 1 ", levels);
        }
    }
}
