/* A new run's free cards, turned face up one click at a time, then all granted. */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RoguelikeMode.Tests
{
    /// <summary>
    /// Drives a new run's free-cards screen from the menu: each click on a face-down card turns one
    /// over, a click on a card already face up changes nothing, and once all three show, the
    /// continue click grants them. Each step is checked on the screen and in the session's first
    /// event, then in the unit counts and the collection file.
    /// </summary>
    public class FreeCardsTests
    {
        [Fact]
        public void EachClickRevealsOneCardAndContinueGrantsThemAll()
        {
            Harness game = Play.NewRun(null);
            string ui = game.Run("ui");
            Assert.Contains("FREE CARDS", ui);
            // Face-down cards list as RoguelikeCard; a turned card lists by its face, which
            // Play.Cards matches by its " | ".
            Assert.Equal(3, Regex.Matches(ui, @"\] RoguelikeCard\n").Count);

            ui = Play.Act(game, "click RoguelikeCard");
            string[] shown = Play.Cards(ui);
            Assert.Single(shown);
            Assert.Equal(2, Regex.Matches(ui, @"\] RoguelikeCard\n").Count);
            // A card already face up turns nothing more over.
            ui = Play.Act(game, "click " + shown[0]);
            Assert.Equal(2, Regex.Matches(ui, @"\] RoguelikeCard\n").Count);
            Assert.Single(FreeCards(game)["RevealedSlots"]);
            Assert.DoesNotContain("Click to continue", ui);

            Play.Act(game, "click RoguelikeCard");
            ui = Play.Act(game, "click RoguelikeCard");
            Assert.Equal(3, Play.Cards(ui).Length);
            // The offered ids are read while the event still holds them, to check the granted
            // counts and the collection below.
            string[] offered = FreeCards(game)["OfferedIds"].Select(o => (string)o).ToArray();

            ui = Play.Act(game, "click Click to continue");
            Assert.Equal(3, Regex.Matches(ui, "Unit granted: ").Count);
            Assert.Contains("CHOOSE A", ui);
            JObject session = Play.Session(game);
            Assert.Equal("CLAIMED", (string)session["Events"][0]["ChosenId"]);
            Assert.Equal(3, offered.Sum(id => (int)session["UnitCounts"][id]));
            string collection = File.ReadAllText(Path.Combine(game.DataDir, "RoguelikeMode", "collection.json"));
            Assert.All(offered, id => Assert.Contains("\"" + id + "\"", collection));
        }

        private static JObject FreeCards(Harness game) => (JObject)Play.Session(game)["Events"][0];
    }
}
