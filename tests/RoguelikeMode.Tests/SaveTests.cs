/*
 * The saves session.json, collection.json and config.json are written
 * through their stores with a .prev copy and read back on the next start; a damaged file is set aside
 * and its .prev copy used (or the defaults, when that is damaged too); the collection is saved when the
 * game quits.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RoguelikeMode.Tests
{
    /// <summary>
    /// Each test drives the program through a Harness on its own data directory and checks the JSON
    /// it leaves in the RoguelikeMode folder, read through the HomeTests helpers.
    /// </summary>
    public class SaveTests
    {
        // Saves each file twice through the program: the crown level, a setting and a run.
        private static Harness SaveEachTwice()
        {
            // Seeding CrownUnlocked at 3 lets the picker climb to level 2, so the collection is
            // written at level 1 and again at level 2.
            Harness game = new Harness();
            HomeTests.Prepare(game, "collection.json", "{\"Version\":1,\"CrownUnlocked\":3}");
            game.Run("click ROGUELIKE");
            // Each scroll raises the crown level by one and saves the collection, so level 1 ends
            // in the .prev copy and level 2 in collection.json.
            game.Run("scroll CrownPicker 1");
            game.Run("scroll CrownPicker 1");
            game.Run("click MenuButton");
            game.Run("click ConfigButton");
            // Two typed budgets give config.json two saves: 1500 moves into the .prev copy and
            // 1200 stays current.
            game.Run("type Field_starting_budget 1500");
            game.Run("type Field_starting_budget 1200");
            game.Run("back");
            game.Run("click CUSTOM RUN");
            // The run is saved when it starts, with no slot revealed, and again once this card is
            // revealed, so the .prev copy keeps the empty list.
            game.Run("click RoguelikeCard");
            return game;
        }

        /// <summary>
        /// Builds the previous copy's name from a stem, so "config" reads config.prev.json.
        /// </summary>
        private static JObject Prev(Harness game, string stem) => HomeTests.Read(game, stem + ".prev.json");

        [Fact]
        public void EachFileKeepsItsPreviousCopyAndIsReadBack()
        {
            Harness game = SaveEachTwice();
            Assert.Equal(2, (int)HomeTests.Read(game, "collection.json")["CrownLevel"]);
            Assert.Equal(1, (int)Prev(game, "collection")["CrownLevel"]);
            Assert.Equal(1200, (int)HomeTests.Read(game, "config.json")["StartingBudget"]);
            Assert.Equal(1500, (int)Prev(game, "config")["StartingBudget"]);
            Assert.Single(HomeTests.Read(game, "session.json")["Events"][0]["RevealedSlots"]);
            Assert.Empty(Prev(game, "session")["Events"][0]["RevealedSlots"]);

            // The restart reads every file back from the same data directory, so what the screens
            // show from here on comes only from disk.
            Harness.Restart(game.DataDir);
            game.Run("click ROGUELIKE");
            string home = game.Run("ui");
            Assert.Contains("] CUSTOM RUN", home);
            Assert.Contains("-4% gold gain +5% enemy modifier chance", home);
            game.Run("click CONTINUE");
            string run = game.Run("ui");
            Assert.Contains("\n1200\n", run);
            // Counting the lines that end in the card's label checks how many cards the restored
            // run shows, not just that one is there.
            Assert.Equal(2, run.Split('\n').Count(l => l.EndsWith("] RoguelikeCard")));
        }

        [Fact]
        public void DamagedFilesAreSetAsideAndThePrevCopyUsed()
        {
            Harness game = SaveEachTwice();
            // Damaging collection.prev.json as well leaves the collection with no readable copy,
            // while session and config still have good .prev copies.
            foreach (string name in new[] { "session.json", "config.json", "collection.json", "collection.prev.json" })
                File.WriteAllText(HomeTests.SaveFile(game, name), "{ damaged");
            Harness.Restart(game.DataDir);
            game.Run("click ROGUELIKE");
            string home = game.Run("ui");
            Assert.Contains("Run restored from session.prev.json", game.Output);
            Assert.Contains("Config restored from config.prev.json", game.Output);
            Assert.Contains("collection.prev.json unreadable too", game.Output);
            Assert.Contains("] CONTINUE - 0%", home);
            Assert.Contains("] CUSTOM RUN", home);
            // The values from the .prev copies are written back as the current files: budget 1500
            // and the run with no slot revealed.
            Assert.Equal(1500, (int)HomeTests.Read(game, "config.json")["StartingBudget"]);
            Assert.Empty(HomeTests.Read(game, "session.json")["Events"][0]["RevealedSlots"]);
            string[] files = Directory.GetFiles(Path.Combine(game.DataDir, "RoguelikeMode")).Select(Path.GetFileName).ToArray();
            foreach (string stem in new[] { "session", "config", "collection", "collection.prev" })
                Assert.Contains(files, f => f.StartsWith(stem + ".bad.") && File.ReadAllText(HomeTests.SaveFile(game, f)) == "{ damaged");
            // The collection's defaults are not written back when they are loaded, so once its
            // file is set aside no collection.json exists.
            Assert.DoesNotContain("collection.json", files);
        }

        [Fact]
        public void SessionFromANewerBuildIsRefusedAndLeftInPlace()
        {
            Harness game = SaveEachTwice();
            string path = HomeTests.SaveFile(game, "session.json");
            JObject newer = HomeTests.Read(game, "session.json");
            // A Version above what this build reads must be refused and left byte for byte as it
            // was, with no .bad copy and no fallback to session.prev.json.
            newer["Version"] = 99;
            File.WriteAllText(path, newer.ToString());
            Harness.Restart(game.DataDir);
            game.Run("click ROGUELIKE");
            Assert.Contains("session.json refused (saved by a newer Roguelike Mode", game.Output);
            Assert.DoesNotContain("Run restored", game.Output);
            Assert.Equal(newer.ToString(), File.ReadAllText(path));
            Assert.DoesNotContain(Directory.GetFiles(Path.Combine(game.DataDir, "RoguelikeMode")), f => Path.GetFileName(f).StartsWith("session.bad."));
        }

        [Fact]
        public void CollectionIsSavedWhenTheGameQuits()
        {
            // The collection is saved as cards are won; a save that fails (its temporary file blocked) leaves it
            // to be saved when the game quits.
            string dir = Path.Combine(Path.GetTempPath(), "roguelike-tests", Guid.NewGuid().ToString("N"));
            string file = Path.Combine(dir, "RoguelikeMode", "collection.json");
            // A directory standing at the temporary path makes writing collection.json.tmp fail,
            // so every collection save before the block is removed fails.
            Directory.CreateDirectory(file + ".tmp");
            // Starts true so that the assertion below fails if midway never runs.
            bool savedBeforeQuit = true;
            // Midway records whether collection.json exists after the commands, then removes the
            // block so the save made on Quit can succeed.
            string log = StartTests.RunProgram(dir, "click ROGUELIKE\nclick NEW GAME\nclick RoguelikeCard\nclick RoguelikeCard\nclick RoguelikeCard\n" +
                "click Click to continue\nwait 3\nback\nback\n", midway: () => { savedBeforeQuit = File.Exists(file); Directory.Delete(file + ".tmp"); },
                after: "click Quit\n");
            Assert.Contains("Failed to save collection.json", log);
            Assert.False(savedBeforeQuit);
            JObject run = JObject.Parse(File.ReadAllText(Path.Combine(dir, "RoguelikeMode", "session.json")));
            JObject collection = JObject.Parse(File.ReadAllText(file));
            Assert.NotEmpty(collection["Units"]);
            // The saved Units must match the ids in the run's UnitCounts as sorted sequences, so
            // the save on quit carries every unit the run holds.
            Assert.Equal(((JObject)run["UnitCounts"]).Properties().Select(p => p.Name).OrderBy(n => n), collection["Units"].Values<string>().OrderBy(n => n));
        }
    }
}
