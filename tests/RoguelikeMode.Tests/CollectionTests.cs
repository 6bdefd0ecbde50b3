/* The COLLECTION screen shows CARDS, ITEMS and LEVELS with the share discovered, owned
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
            // 3 of 19 units, 14 bonuses and 15 modifiers; 1 of 17 items.
            Assert.Contains("CARDS - 6%", cards);
            Assert.Matches(@"\] Tab_levels\n\[6\] Haymaker \| 500\n\[7\] Gleaner", cards);
            game.Run("click Faction_BONUSES");
            Assert.Matches(@"\[6\] MIDAS \| Description\n\[7\] DAMAGE( \| Description\n\[\d+\] [A-Z ]+){12} \| Description\n", game.Run("ui"));
            game.Run("click MODIFIERS");
            Assert.Matches(@"\[6\] METAL \| Description\n\[7\] GOLDEN", game.Run("ui"));

            game.Run("click Tab_items");
            string items = game.Run("ui");
            Assert.Contains("ITEMS - 5%", items);
            game.Run("hover 6");
            Assert.Matches(@"\[6\] STONKS[^\n]*\n\[7\] RoguelikeItem", game.Run("ui"));
            game.Run("hover 7");
            Assert.Contains("[7] ? |", game.Run("ui"));

            game.Run("click Tab_levels");
            string levels = game.Run("ui");
            Assert.Matches(@"LEVELS - [1-9]\d?%", levels);
            Assert.Matches(@"\[6\] Field 5 \| \d+\n\[7\] Field 1 ", levels);
        }
    }
}
