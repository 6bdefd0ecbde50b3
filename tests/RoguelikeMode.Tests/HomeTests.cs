/*
 * The roguelike home screen with its buttons and crown picker, a new run
 * built from the settings and the crown (asking first, and archiving, when a run exists), and a run
 * continued after the program restarts on the same event with the same offers.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RoguelikeMode.Tests
{
    /// <summary>
    /// Drives the roguelike home screen, the crown picker, new-run creation and continuing after a
    /// restart. Tests set up earlier sessions by writing save files and restarting through Prepare,
    /// then read the files the program writes back with Read. A new run started over an existing
    /// one asks first and moves the old session into the archive folder, which keeps twenty files.
    /// Offers compares card faces without regard to their order on the screen.
    /// </summary>
    public class HomeTests
    {
        internal static string SaveFile(Harness game, string name) => Path.Combine(game.DataDir, "RoguelikeMode", name);

        // Files as an earlier session of the program left them; the restart reads them.
        internal static void Prepare(Harness game, string name, string json)
        {
            // Prepare restarts after every write, so a test may call it once per file and the last
            // restart reads them all.
            Directory.CreateDirectory(Path.GetDirectoryName(SaveFile(game, name)));
            File.WriteAllText(SaveFile(game, name), json);
            Harness.Restart(game.DataDir);
        }

        internal static JObject Read(Harness game, string name) => JObject.Parse(File.ReadAllText(SaveFile(game, name)));

        [Fact]
        public void HomeScreenOffersItsActions()
        {
            Harness game = new Harness();
            game.Run("click ROGUELIKE");
            string home = game.Run("ui");
            Assert.Contains("] NEW GAME", home);
            Assert.Contains("] CONTINUE (disabled)", home);
            Assert.Contains("] COLLECTION", home);

            game.Run("click MenuButton");
            game.Run("click ConfigButton");
            // A starting budget that differs from the default turns NEW GAME into CUSTOM RUN, as
            // the next checks show.
            game.Run("type Field_starting_budget 1500");
            game.Run("back");
            home = game.Run("ui");
            Assert.Contains("] CUSTOM RUN", home);
            Assert.DoesNotContain("NEW GAME", home);

            game.Run("click ExitButton");
            string menu = game.Run("ui");
            Assert.DoesNotContain("CUSTOM RUN", menu);
            Assert.Contains("] Campaign", menu);
        }

        [Fact]
        public void CrownPickerSetsTheLevelUpToTheUnlocked()
        {
            Harness game = new Harness();
            Prepare(game, "collection.json", "{\"Version\":1,\"CrownUnlocked\":11,\"CrownLevel\":2}");
            game.Run("click ROGUELIKE");
            Assert.Contains("-4% gold gain +5% enemy modifier chance", game.Run("ui"));

            // Three steps up from crown level 2 give level 5, and the choice is saved to
            // collection.json straight away.
            game.Run("scroll CrownPicker 3");
            Assert.Contains("-10% gold gain +5% enemy health +5% enemy damage +5% enemy modifier chance", game.Run("ui"));
            Assert.Equal(5, (int)Read(game, "collection.json")["CrownLevel"]);

            // Past the unlocked level the picker stops at it.
            game.Run("scroll CrownPicker 20");
            game.Run("hover CrownPicker");
            string top = game.Run("ui");
            Assert.Contains("-100 starting gold", top);
            // The picker's level shows as a line by itself; 12 never does because CrownUnlocked is
            // 11.
            Assert.Contains("\n11\n", top);
            Assert.DoesNotContain("\n12\n", top);
            Assert.Equal(11, (int)Read(game, "collection.json")["CrownLevel"]);
        }

        [Fact]
        public void NewRunStartsFromTheSettingsAndCrown()
        {
            Harness game = new Harness();
            Prepare(game, "collection.json", "{\"Version\":1,\"CrownUnlocked\":10,\"CrownLevel\":10}");
            Prepare(game, "config.json", "{\"Version\":2,\"StartingBudget\":1500,\"StartingUnits\":{\"0:2015\":2,\"0:2001\":1,\"0:9999\":1}," +
                "\"StartingBonuses\":{\"0:1001|damage\":1},\"StartingItems\":{\"apple\":1,\"banjo\":2}}");
            game.Run("click ROGUELIKE");
            string first = game.Run("click CUSTOM RUN") + game.Run("ui");
            Assert.Contains("Config names a starting unit '0:9999' the game does not have; skipped.", first);
            Assert.Contains("FREE CARDS", first);
            // The 1500 budget less the 100 starting gold that crown 10 takes gives 1400, shown on
            // the screen and saved as Money.
            Assert.Contains("\n1400\n", first);

            JObject run = Read(game, "session.json");
            Assert.Equal(1400, (int)run["Money"]);
            Assert.Equal(10, (int)run["CrownLevel"]);
            // The unknown unit 0:9999 is dropped, and the other units keep their order and counts.
            Assert.Equal("{\"0:2015\":2,\"0:2001\":1}", run["UnitCounts"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("damage", (string)run["FactionBonuses"][0]["BonusId"]);
            // Items are expanded by count, so banjo with 2 becomes two entries.
            Assert.Equal(new[] { "apple", "banjo", "banjo" }, run["Items"].Values<string>());
            Assert.Equal(71, run["Events"].Count());
            Assert.Equal(3, run["Events"][0]["OfferedIds"].Count());
        }

        [Fact]
        public void NewGameOverARunAsksAndArchivesIt()
        {
            Harness game = new Harness();
            string archive = Path.Combine(game.DataDir, "RoguelikeMode", "archive");
            Directory.CreateDirectory(archive);
            // Twenty-one archived sessions with write times one day apart; session.20200100 has
            // the earliest.
            for (int i = 0; i < 21; i++)
            {
                File.WriteAllText(Path.Combine(archive, "session.2020010" + i + ".json"), "{}");
                File.SetLastWriteTimeUtc(Path.Combine(archive, "session.2020010" + i + ".json"), new System.DateTime(2020, 1, 1).AddDays(i));
            }
            game.Run("click ROGUELIKE");
            game.Run("click NEW GAME");
            string old = File.ReadAllText(SaveFile(game, "session.json"));
            game.Run("back");
            // A run just started reports 0% progress on the CONTINUE button.
            Assert.Contains("] CONTINUE - 0%", game.Run("ui"));

            game.Run("click NEW GAME");
            Assert.Contains("Start a new run?", game.Run("ui"));
            game.Run("click No");
            // Answering No leaves both the current session and the archive untouched.
            Assert.Equal(old, File.ReadAllText(SaveFile(game, "session.json")));
            Assert.Equal(21, Directory.GetFiles(archive).Length);

            game.Run("click NEW GAME");
            game.Run("click Yes");
            Assert.Contains("FREE CARDS", game.Run("ui"));
            Assert.NotEqual(old, File.ReadAllText(SaveFile(game, "session.json")));
            string[] kept = Directory.GetFiles(archive);
            // The old session is archived and the earliest-written file is dropped, so 21 plus 1
            // less 2 leaves 20.
            Assert.Equal(20, kept.Length);
            Assert.Contains(kept, f => File.ReadAllText(f) == old);
            Assert.DoesNotContain(kept, f => f.EndsWith("session.20200100.json"));
        }

        [Fact]
        public void ContinueAfterRestartShowsTheSameOffers()
        {
            Harness game = new Harness();
            game.Run("click ROGUELIKE");
            game.Run("click NEW GAME");
            // Three clicks turn over every free card, so the continue click grants them.
            for (int i = 0; i < 3; i++) game.Run("click RoguelikeCard");
            game.Run("click Click to continue");
            game.Run("wait 3");
            // A unit pick, or a faction-bonus pick when the free cards crossed a milestone.
            string pick = game.Run("ui");
            Assert.Contains("CHOOSE A", pick);

            // Restarting on the same data folder leaves the session as the run saved it before the
            // pick.
            Harness.Restart(game.DataDir);
            game.Run("click ROGUELIKE");
            // With the free-cards event done, progress reads 1%.
            Assert.Contains("] CONTINUE - 1%", game.Run("ui"));
            game.Run("click CONTINUE");
            string again = game.Run("ui");
            // The first screen line, the pick's title, matches, so the run resumes on the same
            // event.
            Assert.Equal(pick.Split('\n')[0], again.Split('\n')[0]);
            Assert.Equal(Offers(pick), Offers(again));
            // Without this, two empty offer lists would pass the equality above.
            Assert.True(Offers(again).Length >= 2);
        }

        // The cards on the screen, by their faces, in a fixed order.
        private static string[] Offers(string ui) =>
            Regex.Matches(ui, @"\] (.+ \| .+)").Select(m => m.Groups[1].Value).OrderBy(s => s).ToArray();
    }
}
