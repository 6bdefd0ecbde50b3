/*
 * The unit, level and bonus picks of a run, each driven from the
 * program's start as a player does. A config.json, as the settings screen saves it, narrows what a
 * run draws where a test needs a known case; Play carries a run on to a given screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RoguelikeMode.Tests
{
    public class PickTests
    {
        // Only the Harvest faction (units 0:2001..0:2004) is drawn.
        internal const string HarvestOnly = "'FactionRarity': { '0:1002': 0, '0:1003': 0, '0:1004': 0, '0:1005': 0, '0:1006': 0, '0:1007': 0 }";

        [Fact]
        public void UnitPickGrantsRefreshesAndForfeits()
        {
            // Two copies of each Harvest unit, so a third copy from the free cards and a fourth from a
            // pick crosses the unit milestone; the Garrison refresh bonus on one Recruit gives one free refresh.
            Harness game = Play.NewRun("{ 'StartingBudget': 15, " + HarvestOnly + ", 'StartingUnits': { '0:2001': 2, '0:2002': 2, "
                + "'0:2003': 2, '0:2004': 2, '0:2005': 1 }, 'StartingBonuses': { '0:1002|refresh': 1 } }");
            string ui = Play.Until(game, "CHOOSE A UNIT");
            Assert.Contains("REFRESH x1", ui);
            string[] first = Play.Cards(ui);
            Assert.Equal(3, first.Length);

            // The free refresh redraws without gold: only the Harvest unit not offered before is left.
            ui = Play.Act(game, "click REFRESH");
            Assert.Equal(15, Play.Money(ui));
            Assert.Contains("REFRESH -10", ui);
            Assert.Single(Play.Cards(ui), c => !first.Any(f => Play.Name(f) == Play.Name(c)));

            ui = Play.Act(game, "click REFRESH");
            Assert.Equal(5, Play.Money(ui));
            Assert.Contains("REFRESH -20 (disabled)", ui);
            Assert.Equal(3, Play.Cards(ui).Length);
            // Too little gold: the next refresh is refused and nothing changes.
            string again = Play.Act(game, "click REFRESH");
            Assert.DoesNotContain("Refreshed offers", again);
            Assert.Equal(Play.Cards(ui), Play.Cards(again));
            Assert.Equal(5, Play.Money(again));

            string picked = Play.Cards(ui).First(c => c.EndsWith("| 3 in deck"));
            ui = Play.Act(game, "click " + picked);
            string unitId = Regex.Match(ui, @"Unit granted: (\S+) \(now x4\)").Groups[1].Value;
            Assert.Contains(Play.Name(picked).ToUpperInvariant() + " BONUS - CHOOSE A CARD", ui);
            Assert.Equal(4, (int)Play.Session(game)["UnitCounts"][unitId]);

            // The unit bonus pick grants the chosen modifier.
            ui = Play.Act(game, "click " + Play.Cards(ui)[0]);
            Assert.Contains("Unit bonus granted: ", game.Output);
            Assert.Equal(unitId, (string)Play.Session(game)["UnitBonuses"][0]["UnitId"]);

            Assert.Contains("FORFEIT +20", ui);
            ui = Play.Act(game, "click FORFEIT");
            Assert.Contains("CHOOSE A UNIT", ui);
            Assert.Equal(25, Play.Money(ui));
            Assert.Equal(25, (int)Play.Session(game)["Money"]);

            // The one unit the free cards missed (two copies) is new to the collection; a refresh
            // brings it when it is not on offer.
            if (!ui.Contains("| 2 in deck")) ui = Play.Act(game, "click REFRESH");
            ui = Play.Act(game, "click " + Play.Cards(ui).First(c => c.EndsWith("| 2 in deck")));
            string newId = Regex.Match(ui, @"Unit granted: (\S+) \(now x3\)").Groups[1].Value;
            Assert.Contains("\"" + newId + "\"", File.ReadAllText(Path.Combine(game.DataDir, "RoguelikeMode", "collection.json")));
        }

        [Fact]
        public void LevelPickPaysItsGoldAndStartsItsBattle()
        {
            Harness game = Play.NewRun(null);
            string ui = Play.Until(game, "CHOOSE A LEVEL");
            string[] levels = Play.Cards(ui);
            Assert.Equal(3, levels.Length);
            Assert.All(levels, l => Assert.Matches(@"^Field \d+ \| \+\d+ \| Details$", l));
            int money = Play.Money(ui);

            // A right click turns the card to its details and picks nothing.
            ui = Play.Act(game, "rclick " + levels[1]);
            Assert.Contains("Difficulty: ", ui);
            Assert.Contains("Enemy Army:", ui);
            Assert.Equal(money, Play.Money(ui));
            Assert.Contains("] " + levels[1], Play.Act(game, "rclick Difficulty:"));

            int gold = int.Parse(levels[1].Split(" | ")[1]);
            ui = Play.Act(game, "click " + levels[1]);
            Assert.Contains("Launching battle", game.Output);
            Assert.Contains("] Start", ui);
            JObject session = Play.Session(game);
            Assert.Equal(money + gold, (int)session["Money"]);
            Assert.Equal(2, (int)session["Events"][(int)session["CurrentIndex"]]["Type"]);
            Assert.NotNull((string)session["PendingLevelId"]);
        }

        [Fact]
        public void FactionBonusPickGrantsOrIsSkippedWhenNothingIsLeft()
        {
            // Every Harvest bonus but MIDAS is owned; the three free cards cross two Harvest milestones.
            string owned = string.Join(", ", new[] { "damage", "health", "speed", "cost", "haste", "gold", "homefield", "crowd",
                "range", "refresh", "mitosis", "luck", "superiority" }.Select(b => "'0:1001|" + b + "': 1"));
            Harness game = Play.NewRun("{ " + HarvestOnly + ", 'StartingBonuses': { " + owned + " } }");
            string ui = Play.Until(game, "HARVEST BONUS - CHOOSE A CARD");
            Assert.Equal(new[] { "MIDAS | 3 / 4 | Description" }, Play.Cards(ui));

            ui = Play.Act(game, "click MIDAS");
            Assert.Contains("Faction bonus event with no offers; skipping.", game.Output);
            Assert.Contains("CHOOSE A UNIT", ui);
            JObject session = Play.Session(game);
            Assert.Single(session["FactionBonuses"], b => (string)b["BonusId"] == "midas" && (int)b["Milestone"] == 0);
            Assert.Equal("SKIPPED", (string)session["Events"][(int)session["CurrentIndex"] - 1]["ChosenId"]);
            Assert.Contains("\"midas\"", File.ReadAllText(Path.Combine(game.DataDir, "RoguelikeMode", "collection.json")));
        }
    }

    // Plays a run as a player does: reads the screen and clicks on.
    internal static class Play
    {
        // A fresh program on the given config.json (null: none), with a new run started from the menu.
        public static Harness NewRun(string config)
        {
            Harness game = new Harness();
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(game.DataDir, "RoguelikeMode"));
                JObject saved = JObject.Parse(config);
                saved["Version"] = 2;
                File.WriteAllText(Path.Combine(game.DataDir, "RoguelikeMode", "config.json"), saved.ToString());
                Harness.Restart(game.DataDir);
            }
            game.Run("click ROGUELIKE");
            game.Run(config == null ? "click NEW GAME" : "click CUSTOM RUN");
            return game;
        }

        // A command, then what it logged and what the screen shows once it has settled.
        public static string Act(Harness game, string command) => game.Run(command) + game.Run("wait 1") + game.Run("ui");

        // Goes on through the run (first card of each pick, every free card, each battle) until the screen shows text.
        public static string Until(Harness game, string text)
        {
            string ui = "";
            for (int i = 0; i < 100; i++)
            {
                ui = game.Run("ui");
                if (ui.Contains(text)) return ui;
                if (ui.Contains("] RoguelikeCard")) game.Run("click RoguelikeCard");
                else if (ui.Contains("] Click to continue")) game.Run("click Click to continue");
                else if (ui.Contains("VICTORY") || ui.Contains("DEFEAT")) game.Run("click Continue");
                else if (ui.Contains("] RETRY")) game.Run("click RETRY");
                else if (ui.Contains("] Start"))
                {
                    // Every unit of the run, under each faction tab listed above the units.
                    foreach (Match tab in Regex.Matches(ui.Substring(0, ui.LastIndexOf('\n', ui.IndexOf(" x"))), @"^\[\d+\] (.+)$", RegexOptions.Multiline))
                        foreach (Match m in Regex.Matches(Act(game, "click " + tab.Groups[1].Value), @"^\[\d+\] (.+) x([1-9]\d*)$", RegexOptions.Multiline))
                            game.Run("place " + m.Groups[1].Value + " " + m.Groups[2].Value);
                    game.Run("fight");
                }
                else if (Cards(ui).Length > 0) game.Run("click " + Cards(ui)[0]);
                // Nothing to click while a fade or the time-bonus roll plays.
                else if (ui.Contains("[")) throw new Exception("No way on to '" + text + "' from:\n" + ui);
                game.Run("wait 2");
            }
            throw new Exception("'" + text + "' never showed; the screen:\n" + ui);
        }

        // The card faces on the screen: their labels, texts joined by " | ".
        public static string[] Cards(string ui) =>
            Regex.Matches(ui, @"^\[\d+\] (.+ \| .+)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();

        public static string Name(string card) => card.Split(" | ")[0];

        // The purse, the first line that is a number alone.
        public static int Money(string ui) => int.Parse(Regex.Match(ui, @"^\d+$", RegexOptions.Multiline).Value);

        public static JObject Session(Harness game) =>
            JObject.Parse(File.ReadAllText(Path.Combine(game.DataDir, "RoguelikeMode", "session.json")));
    }
}
