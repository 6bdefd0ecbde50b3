/* The settings screen clamps a typed value and saves it to config.json, refuses a
   non-number, resets an entry, a section and a category, and sets the starting loadout with the grid's [-]
   and [+]; HomeTests starts a new run from what config.json holds. */
using System.IO;
using Xunit;

namespace RoguelikeMode.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsAreClampedSavedAndReset()
        {
            Harness game = new Harness();
            string config = Path.Combine(game.DataDir, "RoguelikeMode", "config.json");
            game.Run("click ROGUELIKE");
            game.Run("click MenuButton");
            game.Run("click ConfigButton");

            game.Run("type Field_starting_budget 99999999");
            game.Run("type Field_forfeit_bonus abc");
            game.Run("type Field_base_options 5");
            string list = game.Run("ui");
            Assert.Matches(@"Starting Budget\n\[\d+\] Reset_starting_budget\n\[\d+\] 1000000\n", list);
            Assert.Matches(@"Forfeit Bonus\n\[\d+\] Reset_forfeit_bonus \(disabled\)\n\[\d+\] 20\n", list);
            Assert.Contains("\"StartingBudget\": 1000000,", File.ReadAllText(config));

            game.Run("type Field_forfeit_bonus 7");
            game.Run("click Reset_starting_budget");
            Assert.Matches(@"Starting Budget\n\[\d+\] Reset_starting_budget \(disabled\)\n\[\d+\] 1000\n.*\n.*\n\[\d+\] 7\n", game.Run("ui"));
            // The Economy section's reset leaves the Card Choices section alone; the category's reset does not.
            game.Run("click Reset_economy");
            Assert.Contains("\"ForfeitBonus\": 20,", File.ReadAllText(config));
            Assert.Contains("\"BaseOptions\": 5,", File.ReadAllText(config));
            game.Run("click CategoryReset");
            Assert.Contains("\"BaseOptions\": 3,", File.ReadAllText(config));
            game.Run("type Field_starting_budget 5000");

            // Starting loadout: Gleaner +2 -1, Apple Tosser +1, Banjo Bard typed past its cap, one bomb.
            game.Run("click Tab_starting_units");
            game.Run("click Plus_unit_0:2001");
            game.Run("click Plus_unit_0:2001");
            game.Run("click Minus_unit_0:2001");
            game.Run("click Plus_unit_0:2002");
            game.Run("type Field_unit_0:2003 999");
            Assert.Matches(@"\] Gleaner \| 60\n\[\d+\] -\n\[\d+\] \+\n\[\d+\] 1\n", game.Run("ui"));
            game.Run("click Tab_starting_items");
            game.Run("click Plus_item_bomb");
            string saved = File.ReadAllText(config);
            Assert.Matches("\"0:2001\": 1,\\s*\"0:2002\": 1,\\s*\"0:2003\": 99", saved);
            Assert.Contains("\"bomb\": 1", saved);
        }
    }
}
