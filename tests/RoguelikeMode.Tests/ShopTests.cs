/*
 * The shop reached through a run's first two battles. Every offer costs 6000
 * (config.json) against a purse of 10000 and a little, so one buy goes through and the next is refused.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RoguelikeMode.Tests
{
    public class ShopTests
    {
        [Fact]
        public void ShopSellsRefusesRefreshesAndMovesOn()
        {
            // The hand lock, which locks refreshing, is not sold.
            Harness game = Play.NewRun("{ 'StartingBudget': 10000, 'ShopUnitCost': 0, 'MinimumSellValue': 6000, 'ShopItemCost': 6000, 'ItemRarity': { 'hand_lock': 0 } }");
            string ui = Play.Until(game, "SHOP\n");
            int money = Play.Money(ui);

            ui = Play.Act(game, "click 2");
            Assert.Matches(@"Shop: bought \S+ for 6000", ui);
            Assert.Matches("(Unit|Item) granted: ", ui);
            Assert.Equal(money - 6000, Play.Money(ui));
            Assert.Contains("\nSOLD OUT\n", ui);

            // Too little gold left: the next offer refuses and stays.
            string refused = Play.Act(game, "click 2");
            Assert.DoesNotContain("Shop: bought", refused);
            Assert.Equal(money - 6000, Play.Money(refused));
            Assert.Contains("| -6000\n", refused);
            Assert.Single(Regex.Matches(refused, "\nSOLD OUT\n"));
            Assert.Equal(Regex.Matches(ui, @"^\[\d+\]", RegexOptions.Multiline).Count, Regex.Matches(refused, @"^\[\d+\]", RegexOptions.Multiline).Count);

            JObject shop = Shop(game);
            Assert.Equal(new[] { 0 }, shop["SoldSlots"].Select(s => (int)s));
            string[] before = shop["OfferedIds"].Select(o => (string)o).ToArray();
            Assert.Contains("Refreshed offers", Play.Act(game, "click " + Regex.Match(refused, @"^\[(\d+)\] REFRESH", RegexOptions.Multiline).Groups[1].Value));
            string[] after = Shop(game)["OfferedIds"].Select(o => (string)o).ToArray();
            Assert.Equal(before[0], after[0]);
            Assert.Empty(after.Skip(1).Where(o => o.StartsWith("unit:")).Intersect(before.Skip(1)));

            // On to the unit picks, or first to a bonus pick that a bought unit earned.
            ui = Play.Act(game, "click CONTINUE");
            Assert.Contains("CHOOSE A", ui);
            JObject session = Play.Session(game);
            Assert.Equal("CONTINUE", (string)session["Events"][(int)session["CurrentIndex"] - 1]["ChosenId"]);
        }

        private static JObject Shop(Harness game)
        {
            JObject session = Play.Session(game);
            return (JObject)session["Events"][(int)session["CurrentIndex"]];
        }
    }
}
