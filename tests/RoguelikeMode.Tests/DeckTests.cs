/* The DECK button of a run shows its cards (filtered by faction), its items and its route,
   which the arrow keys step through; a unit is sold for gold, but never the last one. */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace RoguelikeMode.Tests
{
    public class DeckTests
    {
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void DeckShowsCardsItemsAndRouteAndSellsUnits()
        {
            Harness game = new Harness();
            // The starting loadout: two Gleaners (Harvest), a Cheerleader (Deputies), a bomb and an apple.
            Directory.CreateDirectory(Path.Combine(game.DataDir, "RoguelikeMode"));
            File.WriteAllText(Path.Combine(game.DataDir, "RoguelikeMode", "config.json"),
                "{\"Version\": 2, \"StartingUnits\": {\"0:2001\": 2, \"0:2013\": 1}, \"StartingItems\": {\"bomb\": 1, \"apple\": 1}}");
            Harness.Restart(game.DataDir);
            game.Run("click ROGUELIKE");
            game.Run("click CUSTOM RUN");
            game.Run("click DECK");

            string cards = game.Run("ui");
            Assert.Equal(2, Count(cards, "] Gleaner | 60 | Sell? +10"));
            Assert.Equal(1, Count(cards, "] Cheerleader | 70 | Sell? +10"));
            game.Run("click Faction_FACTION_DEPUTIES");
            string deputies = game.Run("ui");
            Assert.Contains("] Cheerleader", deputies);
            Assert.DoesNotContain("Gleaner", deputies);
            game.Run("click Faction_FACTION_HARVEST");
            string harvest = game.Run("ui");
            Assert.Equal(2, Count(harvest, "] Gleaner"));
            Assert.DoesNotContain("Cheerleader", harvest);

            // Two sales pay 10 each; Harvest leaves the deck, and the Cheerleader, now the last unit, is not offered.
            Assert.Contains("Sold 0:2001 for 10 (money 1010, x1 left)", game.Run("click Gleaner"));
            Assert.Contains("Sold 0:2001 for 10 (money 1020, x0 left)", game.Run("click Gleaner"));
            string last = game.Run("ui");
            Assert.Matches(@"\] Cheerleader \| 70\n\[\d+\] FactionColumn\n\[\d+\] Faction_FACTION_DEPUTIES\n", last);
            Assert.DoesNotContain("HARVEST", last);
            Assert.DoesNotContain("Sold", game.Run("click Cheerleader"));
            string session = File.ReadAllText(Path.Combine(game.DataDir, "RoguelikeMode", "session.json"));
            Assert.Contains("\"Money\": 1020", session);
            Assert.Contains("\"0:2013\": 1", session);

            game.Run("click Tab_items");
            Assert.Equal(2, Count(game.Run("ui"), "] RoguelikeItem"));
            game.Run("hover RoguelikeItem");
            Assert.Contains("] APPLE", game.Run("ui"));

            game.Run("click Tab_route");
            Assert.Matches(@"STEP 1 / \d+ - NOW\nFREE CARDS", game.Run("ui"));
            game.Run("key RightArrow");
            string next = game.Run("ui");
            Assert.Matches(@"STEP 2 / \d+\n", next);
            Assert.DoesNotContain("NOW", next);
            game.Run("key LeftArrow");
            game.Run("key LeftArrow");
            Assert.Matches(@"STEP 1 / \d+ - NOW", game.Run("ui"));

            // The back input closes the deck over the run's screen.
            game.Run("back");
            string screen = game.Run("ui");
            Assert.Contains("[1] DECK", screen);
            Assert.DoesNotContain("Tab_route", screen);
            // The tabs and the route take their icons from the game's units and factions.
            Assert.DoesNotContain("Timeline cast incomplete", game.Output);
            Assert.DoesNotContain("Item glyph", game.Output);
        }
    }
}
