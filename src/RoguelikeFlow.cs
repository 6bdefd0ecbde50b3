/*
 * Runs a roguelike session as a flat list of events walked by index, with the live session held in
 * RoguelikeState.Current. Each step opens the screen that matches the current event's type. The
 * screen's callbacks stamp the event with an outcome and call Advance, which moves the index,
 * draws offers for the next event, saves and shows that event. Offers come from a Random seeded by
 * the session seed, event id and refresh count, and are stored on the event once drawn, so a
 * reloaded run shows the same choices. A lost battle inserts a LoseEvent behind it, and a retry
 * removes that event and steps back onto the battle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Landfall.TABS;
using Landfall.TABS.AssetCreation;
using Landfall.TABS.Workshop;
using RoguelikeMode.Roguelike.Patches;
using RoguelikeMode.Roguelike.UI;
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike
{
    public static class RoguelikeFlow
    {
        public const int DefaultMaxOptions = 6;
        public const int DefaultBaseOptions = 3;

        /// <summary>
        /// Number of cards in the opening free-cards event of the default sequence.
        /// </summary>
        public const int OpeningFreeCards = 3;

        /// <summary>
        /// Passed to every ThenUnitSelects call: at the start of the run and after each shop.
        /// </summary>
        private const int UnitPicksPerRound = 3;

        /// <summary>
        /// Multiplies the event id in the offer seed, so that neighbouring events draw from
        /// well-separated seeds.
        /// </summary>
        private const int SeedEventPrime = 7919;

        /// <summary>
        /// Multiplies the refresh count in the offer seed. Each refresh moves the seed by this
        /// step: seed 100, event 3, refresh 1 gives 100 + 23757 + 104729 = 128586.
        /// </summary>
        private const int SeedRefreshPrime = 104729;

        /// <summary>
        /// Clamps the requested count plus item extras to the range 1 to MaxOptions, and never
        /// returns less than 1. Example: 3 cards, 2 extra, MaxOptions 4 gives 4. MaxOptions 0 or
        /// less caps the result at 1.
        /// </summary>
        private static int OptionCount(RunTuning t, int cardCount, int extra)
        {
            return Mathf.Clamp(cardCount + extra, 1, Mathf.Max(1, t.MaxOptions));
        }

        /// <summary>
        /// Only card-select events marked Refreshable can be rerolled, and item rules on the live
        /// session can lock them. Battles, losses and wins are always false.
        /// </summary>
        public static bool IsRefreshableEvent(RoguelikeEvent ev)
        {
            CardSelectEvent card = ev as CardSelectEvent;
            return card != null && card.Refreshable && !ItemRules.RefreshLocked(RoguelikeState.Current);
        }

        public static void Initialize()
        {
            // Replaces whatever session is in memory with the one SessionStore returns.
            RoguelikeState.Current = SessionStore.Load();
        }

        /// <summary>
        /// A fresh set of callbacks on each read. The delegates read RoguelikeState.Current when
        /// invoked, so the home buttons reflect the session at click time.
        /// </summary>
        public static RoguelikeScreen.Actions HomeActions
        {
            get
            {
                return new RoguelikeScreen.Actions
                {
                    ContinueAvailable = delegate { return RoguelikeState.Current != null && RoguelikeState.Current.IsContinuable; },
                    ContinueLabel = delegate { return BuildContinueLabel(); },
                    NewGame = delegate { ConfirmStartNewGame(); },
                    Continue = delegate { ContinueGame(); },
                };
            }
        }

        public static string BuildContinueLabel()
        {
            var session = RoguelikeState.Current;
            if (session == null || !session.IsContinuable || session.Events.Count == 0)
            {
                return "CONTINUE";
            }
            // Progress is the index over the event count, floored. Index 10 of 40 gives "CONTINUE
            // - 25%".
            var pct = Mathf.FloorToInt(100f * session.CurrentIndex / session.Events.Count);
            return "CONTINUE - " + pct + "%";
        }

        public static List<RoguelikeEvent> BuildDefaultEvents()
        {
            return BuildDefaultEvents(RunTuning.FromConfig());
        }

        /// <summary>
        /// A null tuning falls back to RunTuning.Default. The chain gives 17 level-select/battle
        /// pairs whose difficulty percentile rises from 0 to 1.00 with a deviation of 0.05. There
        /// is a shop plus unit picks after every second battle, which makes 8 shops, and the run
        /// ends with a final battle and a win.
        /// </summary>
        public static List<RoguelikeEvent> BuildDefaultEvents(RunTuning t)
        {
            if (t is null)
            {
                t = RunTuning.Default;
            }
            int baseOptions = t.BaseOptions;
            float diffDev = 0.05f;
            var builder = new RoguelikeFlowBuilder()
                .ThenFreeCards(OpeningFreeCards)
                .ThenUnitSelects(UnitPicksPerRound, baseOptions)
                .ThenLevelSelect(0f, diffDev, baseOptions).ThenBattle(true)
                .ThenLevelSelect(0.02f, diffDev, baseOptions).ThenBattle(true)
                .ThenShop(6, -1).ThenUnitSelects(UnitPicksPerRound, baseOptions)
                .ThenLevelSelect(0.04f, diffDev, baseOptions).ThenBattle(true)
                .ThenLevelSelect(0.07f, diffDev, baseOptions).ThenBattle(true)
                .ThenShop(6, -1).ThenUnitSelects(UnitPicksPerRound, baseOptions)
                .ThenLevelSelect(0.10f, diffDev, baseOptions).ThenBattle(true)
                .ThenLevelSelect(0.13f, diffDev, baseOptions).ThenBattle(true)
                .ThenShop(6, -1).ThenUnitSelects(UnitPicksPerRound, baseOptions)
                .ThenLevelSelect(0.17f, diffDev, baseOptions).ThenBattle(true)
                .ThenLevelSelect(0.22f, diffDev, baseOptions).ThenBattle(true)
                .ThenShop(6, -1).ThenUnitSelects(UnitPicksPerRound, baseOptions)
                .ThenLevelSelect(0.27f, diffDev, baseOptions).ThenBattle(true)
                .ThenLevelSelect(0.33f, diffDev, baseOptions).ThenBattle(true)
                .ThenShop(6, -1).ThenUnitSelects(UnitPicksPerRound, baseOptions)
                .ThenLevelSelect(0.39f, diffDev, baseOptions).ThenBattle(true)
                .ThenLevelSelect(0.46f, diffDev, baseOptions).ThenBattle(true)
                .ThenShop(6, -1).ThenUnitSelects(UnitPicksPerRound, baseOptions)
                .ThenLevelSelect(0.54f, diffDev, baseOptions).ThenBattle(true)
                .ThenLevelSelect(0.64f, diffDev, baseOptions).ThenBattle(true)
                .ThenShop(6, -1).ThenUnitSelects(UnitPicksPerRound, baseOptions)
                .ThenLevelSelect(0.75f, diffDev, baseOptions).ThenBattle(true)
                .ThenLevelSelect(0.86f, diffDev, baseOptions).ThenBattle(true)
                .ThenShop(6, -1).ThenUnitSelects(UnitPicksPerRound, baseOptions)
                .ThenLevelSelect(1.00f, diffDev, baseOptions).ThenBattle(false)
                .ThenWin();
            // The returned events carry no ids yet; StartNewGame numbers them before any offer is
            // drawn.
            return builder.Build();
        }

        public static void StartNewGame()
        {
            StartNewGame(true);
        }

        /// <summary>
        /// Order matters here. The events are numbered before EnsureOffers because RandFor seeds
        /// from CurrentEventId. The session becomes current and gets its starting deck before the
        /// first draw, and it is saved only once its offers exist. A seed may be passed in;
        /// otherwise a random one is used.
        /// </summary>
        private static void StartNewGame(bool show, int? seed = null)
        {
            SessionStore.Archive("new run");
            var tuning = RunTuning.FromConfig();
            var session = new RoguelikeSession
            {
                Seed = seed ?? new System.Random().Next(),
                Tuning = tuning,
                Events = BuildDefaultEvents(tuning),
                CrownLevel = CollectionStore.CrownLevel,
                Money = CrownEffects.StartingBudget(ConfigStore.StartingBudget, CollectionStore.CrownLevel),
            };
            session.NumberEvents();
            RoguelikeState.Current = session;
            Log.Info("New run started at crown " + session.CrownLevel + ".");
            RunGrants.GrantStartingDeck(session);
            EnsureOffers(session);
            SessionStore.Save(session);
            if (show)
            {
                ShowCurrentEvent();
            }
        }

        /// <summary>
        /// Only prompts when a continuable run would be overwritten and a ModalPanel service
        /// exists; otherwise it starts straight away. The cancel action does nothing.
        /// </summary>
        public static void ConfirmStartNewGame()
        {
            var session = RoguelikeState.Current;
            if (session == null || !session.IsContinuable)
            {
                StartNewGame();
                return;
            }
            var modal = ServiceLocator.GetService<ModalPanel>();
            if (modal == null)
            {
                StartNewGame();
                return;
            }
            modal.Choice(
                "Start a new run?",
                "This will overwrite your current roguelike run.",
                new UnityEngine.Events.UnityAction(delegate { StartNewGame(); }),
                new UnityEngine.Events.UnityAction(delegate { }));
        }

        /// <summary>
        /// EnsureOffers is a no-op when the saved event already holds offers, so resuming shows
        /// exactly the choices that were on screen before.
        /// </summary>
        public static void ContinueGame()
        {
            var session = RoguelikeState.Current;
            if (session == null || !session.IsContinuable)
            {
                return;
            }
            EnsureOffers(session);
            SessionStore.Save(session);
            ShowCurrentEvent();
        }

        /// <summary>
        /// Deterministic per event and per refresh: the same seed, event id and refresh count
        /// always give the same sequence. That is why a reroll must bump RefreshCount before it
        /// draws.
        /// </summary>
        private static System.Random RandFor(RoguelikeSession s)
        {
            var card = s.CurrentEvent as CardSelectEvent;
            int refreshes = card != null ? card.RefreshCount : 0;
            return new System.Random(s.Seed + s.CurrentEventId * SeedEventPrime + refreshes * SeedRefreshPrime);
        }

        /// <summary>
        /// Draws only for a card-select event that has no offers yet. If excluding the previous
        /// offers leaves nothing, the draw is repeated with no exclusion, so a refresh on a small
        /// pool still yields offers, possibly the same ones.
        /// </summary>
        public static void EnsureOffers(RoguelikeSession s, ICollection<string> exclude = null)
        {
            var card = s.CurrentEvent as CardSelectEvent;
            if (card == null || (card.OfferedIds != null && card.OfferedIds.Count > 0))
            {
                return;
            }
            card.OfferedIds = DrawOffers(s, card, exclude);
            if (card.OfferedIds.Count == 0 && exclude != null && exclude.Count > 0)
            {
                card.OfferedIds = DrawOffers(s, card, null);
            }
        }

        /// <summary>
        /// Dispatches on the event's runtime type. Free cards draw exactly CardCount, ignoring item
        /// extras and MaxOptions, while unit, level and bonus picks go through OptionCount. Any
        /// other event type gets an empty list.
        /// </summary>
        private static List<string> DrawOffers(RoguelikeSession s, CardSelectEvent card, ICollection<string> exclude)
        {
            int extra = ItemRules.ExtraOptions(s);
            var t = RunTuning.Of(s);
            if (card is SelectUnitEvent || card is FreeCardsEvent)
            {
                int option = card is SelectUnitEvent ? OptionCount(t, card.CardCount, extra) : card.CardCount;
                return CardPools.DrawUnits(RandFor(s), option, exclude).Select(u => CardPools.IdToString(u.Entity.GUID)).ToList();
            }
            if (card is ShopEvent shop)
            {
                // A null slot array of CardCount length asks the shop to fill every slot.
                return Shop.FillOffers(RandFor(s), s, shop, new string[shop.CardCount], null, exclude);
            }
            if (card is SelectLevelEvent level)
            {
                return LevelPool.DrawLevelsByDifficulty(RandFor(s), OptionCount(t, level.CardCount, extra), s, level.DifficultyPercentile, level.DifficultyDeviation, exclude)
                    .Select(l => CardPools.IdToString(l.Entity.GUID)).ToList();
            }
            if (card is SelectFactionBonusEvent fb)
            {
                return FactionBonusRules.DrawOffers(RandFor(s), s, fb.FactionId, OptionCount(t, fb.CardCount, extra), exclude);
            }
            if (card is SelectUnitBonusEvent ub)
            {
                return UnitBonusRules.DrawOffers(RandFor(s), s, ub.UnitId, OptionCount(t, ub.CardCount, extra), exclude);
            }
            return new List<string>();
        }

        // Spend one refresh, roll fresh offers from the same pools, persist.
        public static bool RefreshOffers()
        {
            var s = RoguelikeState.Current;
            var card = s != null ? s.CurrentEvent as CardSelectEvent : null;
            // Fails without side effects when there is no live session, the event can't be
            // rerolled, or the player can't pay.
            if (card is null || !IsRefreshableEvent(card) || !RunEconomy.CanAffordRefresh(s))
            {
                return false;
            }
            int moneyBefore = s.Money;
            int cost = 0;
            // Free refreshes are used first and neither cost gold nor count toward RefreshesUsed;
            // only paid refreshes do.
            if (s.FreeRefreshes > 0)
            {
                s.FreeRefreshes--;
            }
            else
            {
                cost = RunEconomy.RefreshCost(s);
                s.Money -= cost;
                s.RefreshesUsed++;
            }
            // Bumped before the redraw so RandFor yields a new seed; without it the reroll would
            // draw the same offers again.
            card.RefreshCount++;
            if (card is ShopEvent shop && shop.OfferedIds != null)
            {
                // Only the unsold slots are redrawn; the offers they held are excluded from the redraw.
                var prevOfferedShop = shop.OfferedIds.ToList();
                // Taken before the slots are cleared, while the shop still holds the old unsold
                // offers.
                var prevExclude = Shop.UnsoldIds(shop);
                string[] slots = shop.OfferedIds.ToArray();
                for (var i = 0; i < slots.Length; i++)
                {
                    // Sold slots keep their ids in place, so the indices in SoldSlots still point
                    // at the bought offers.
                    if (!shop.SoldSlots.Contains(i))
                    {
                        slots[i] = null;
                    }
                }
                shop.OfferedIds = Shop.FillOffers(RandFor(s), s, shop, slots, prevOfferedShop, prevExclude);
            }
            else
            {
                List<string> prevOffered = card.OfferedIds;
                // Cleared so EnsureOffers doesn't return early; the old offers become the
                // exclusion set.
                card.OfferedIds = null;
                EnsureOffers(s, prevOffered);
            }
            SessionStore.Save(s);
            Log.Debug("Refreshed offers for " + cost + " gold (money " + moneyBefore + " -> " + s.Money + ", free left " + s.FreeRefreshes + ")");
            return true;
        }

        public static void ShowCurrentEvent()
        {
            // Every transition starts from a clean screen stack, so each branch below only has to
            // open its own screen.
            CloseAllScreens();
            var s = RoguelikeState.Current;
            if (s is null)
            {
                return;
            }
            var ev = s.CurrentEvent;
            // A completed run always routes home. The win branch therefore runs its bookkeeping
            // and shows the win screen only the first time the WinEvent is reached.
            if (ev is null || s.Completed)
            {
                RoguelikeScreen.Open(HomeActions);
                return;
            }
            if (ev is SelectUnitEvent unitEvent)
            {
                ShowUnitSelect(unitEvent);
                return;
            }
            if (ev is SelectLevelEvent levelEvent)
            {
                ShowLevelSelect(levelEvent);
                return;
            }
            if (ev is SelectFactionBonusEvent factionBonusEvent)
            {
                ShowFactionBonusSelect(factionBonusEvent);
                return;
            }
            if (ev is SelectUnitBonusEvent unitBonusEvent)
            {
                ShowUnitBonusSelect(unitBonusEvent);
                return;
            }
            if (ev is ShopEvent shopEvent)
            {
                ShowShop(shopEvent);
                return;
            }
            if (ev is FreeCardsEvent freeCardsEvent)
            {
                ShowFreeCards(freeCardsEvent);
                return;
            }
            if (ev is BattleEvent)
            {
                // Battles have no menu screen; the launcher starts the fight for the current
                // event.
                BattleLauncher.LaunchBattle();
                return;
            }
            if (ev is LoseEvent)
            {
                // This is the menu-side lose screen: RETRY goes through RetryLevel and HOME
                // through BackToHome.
                EndScreen.OpenLose(RunStatLines(s), new Action(RetryLevel), new Action(BackToHome));
                return;
            }
            if (ev is WinEvent)
            {
                if (!s.Completed)
                {
                    // Completed is set and saved before the collection records the win, so a later
                    // call can't record the win twice.
                    s.Completed = true;
                    SessionStore.Save(s);
                    CollectionStore.RecordWinningUnits(s.LastBattleUnits);
                    CollectionStore.RecordWin(s.CrownLevel);
                    Log.Info("Run won at crown " + s.CrownLevel + " (time " + RunClock.Format(s.EventSeconds) + ", retries " + s.Retries + ", wins " + CollectionStore.Wins + ").");
                }
                EndScreen.OpenWin(RunStatLines(s), new Action(BackToHome));
            }
        }

        private static string[] RunStatLines(RoguelikeSession s)
        {
            return new[] { "Time: " + RunClock.Format(s.EventSeconds), "Crown Level: " + CollectionStore.CrownLabel(s.CrownLevel), "Retries: " + s.Retries };
        }

        /// <summary>
        /// Only inserts a LoseEvent while sitting on a battle, so a second call on the same defeat
        /// just saves and doesn't stack losses.
        /// </summary>
        public static void RecordDefeat()
        {
            var s = RoguelikeState.Current;
            if (s == null)
            {
                return;
            }
            if (s.CurrentEvent is BattleEvent)
            {
                // The Lose Screen rides on top of the battle: record it right behind the battle and advance, so the screen RETRY clears is a LoseEvent, like the menu flow
                s.InsertEvent(s.CurrentIndex + 1, new LoseEvent());
                // The index moves onto the new LoseEvent, so the run is saved showing the lose
                // screen.
                s.CurrentIndex++;
            }
            SessionStore.Save(s);
            Log.Info("Battle lost: " + s.PendingLevelId + ".");
        }

        // Drop the Lose Screen back into its battle. False if there was no battle to return to.
        private static bool BackToLostBattle(RoguelikeSession s)
        {
            if (s == null || !(s.CurrentEvent is LoseEvent))
            {
                return false;
            }
            // The LoseEvent is removed and the index steps back even when the event before it
            // turns out not to be a battle. In that case the run is saved on that earlier event.
            s.Events.RemoveAt(s.CurrentIndex);
            s.CurrentIndex--;
            if (!(s.CurrentEvent is BattleEvent))
            {
                Log.Warn("Retry: no lost battle before the Lose Screen.");
                SessionStore.Save(s);
                return false;
            }
            // Retries count only when a battle was actually restored.
            s.Retries++;
            SessionStore.Save(s);
            Log.Debug("Retrying level " + s.PendingLevelId + " (retries this run: " + s.Retries + ").");
            return true;
        }

        public static void RetryLevel()
        {
            var s = RoguelikeState.Current;
            if (s == null || !(s.CurrentEvent is LoseEvent))
            {
                return;
            }
            // Relaunches the battle when one was restored; otherwise it shows whatever event the
            // index now points at.
            if (BackToLostBattle(s))
            {
                BattleLauncher.LaunchBattle();
                return;
            }
            ShowCurrentEvent();
        }

        // Record the defeat and open the Lose Screen over the battle.
        public static void ShowLoseInBattle()
        {
            var s = RoguelikeState.Current;
            if (s == null)
            {
                return;
            }
            // s is the same session object RecordDefeat updates, so the stat lines read its saved
            // state.
            RecordDefeat();
            EndScreen.OpenLose(RunStatLines(s), new Action(RetryInPlace), new Action(ExitBattleToHome));
        }

        // Restart the lost battle in place, without going back through the menu.
        public static void RetryInPlace()
        {
            // With no battle to return to, it leaves for the main menu instead.
            if (!BackToLostBattle(RoguelikeState.Current))
            {
                ExitBattleToHome();
                return;
            }
            // Clears the timers and the last-result flags left by the lost fight before the match
            // restarts.
            TimeBonusTimer.Clear();
            BattleTimerHud.Close();
            RoguelikeState.LastResultWin = false;
            RoguelikeState.PendingTimeBonusRoll = null;
            EndScreen.CloseIfOpen();
            var mode = BattleExit.CurrentMode;
            if (mode != null)
            {
                // The match is unpaused before RestartMatch runs.
                mode.TimeService.UnPause();
            }
            // The intent is set before the restart, so it is already in place when the restart is
            // handled.
            RoguelikeState.PostBattle = PostBattleIntent.RetryInPlace;
            BattleExit.RestartMatch(mode);
        }

        public static void ExitBattleToHome()
        {
            // All of the teardown runs inside the cover callback. The end screen closes, the
            // finished match is reset and the intent is marked MenuHome, all before the main menu
            // loads.
            TransitionCover.Raise(delegate
            {
                EndScreen.CloseIfOpen();
                BattleExit.ResetFinishedMatch(BattleExit.CurrentMode);
                RoguelikeState.PostBattle = PostBattleIntent.MenuHome;
                TABSSceneManager.LoadMainMenu();
            });
        }

        /// <summary>
        /// Counts a restart made during a fight as a retry. Unlike a defeat it inserts no LoseEvent
        /// and leaves the index alone.
        /// </summary>
        public static void RecordBattleRestart()
        {
            var s = RoguelikeState.Current;
            if (s is null)
            {
                return;
            }
            s.Retries++;
            SessionStore.Save(s);
            Log.Debug("Battle restarted mid-fight (retries this run: " + s.Retries + ").");
        }

        public static void CloseAllScreens()
        {
            ConfigScreen.CloseIfOpen();
            CardBrowserScreen.CloseIfOpen();
            RoguelikeScreen.CloseIfOpen();
            CardScreenBase.CloseIfOpen();
            TimeBonusRollScreen.CloseIfOpen();
            EndScreen.CloseIfOpen();
        }

        /// <summary>
        /// Leaves the session untouched on its current event, so Continue resumes at the same step.
        /// </summary>
        private static void BackToHome()
        {
            CloseAllScreens();
            RoguelikeScreen.Open(HomeActions);
        }

        /// <summary>
        /// Returns null for a bad slot or one already turned over, so repeated clicks don't reveal
        /// a card twice. Each reveal is saved, so face-up cards survive a reload.
        /// </summary>
        public static CardChoice RevealFreeCard(int slot)
        {
            var s = RoguelikeState.Current;
            var ev = s != null ? s.CurrentEvent as FreeCardsEvent : null;
            if (ev is null || ev.OfferedIds is null || slot < 0 || slot >= ev.OfferedIds.Count)
            {
                return null;
            }
            if (ev.RevealedSlots is null)
            {
                ev.RevealedSlots = new List<int>();
            }
            if (ev.RevealedSlots.Contains(slot))
            {
                return null;
            }
            ev.RevealedSlots.Add(slot);
            SessionStore.Save(s);
            return CardChoices.BuildFreeCardChoice(ev, slot);
        }

        /// <summary>
        /// A non-null but empty offer list counts as fully revealed, because the loop never runs.
        /// </summary>
        public static bool AllFreeCardsRevealed(FreeCardsEvent ev)
        {
            if (ev is null || ev.OfferedIds is null)
            {
                return false;
            }
            for (var i = 0; i < ev.OfferedIds.Count; i++)
            {
                if (ev.RevealedSlots is null || !ev.RevealedSlots.Contains(i))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool ClaimFreeCards()
        {
            var s = RoguelikeState.Current;
            var ev = s != null ? s.CurrentEvent as FreeCardsEvent : null;
            // Resolve stamps "CLAIMED" before anything is granted, so a stale second click fails
            // here and grants nothing.
            if (ev is null || !AllFreeCardsRevealed(ev) || !Resolve(ev, "CLAIMED"))
            {
                return false;
            }
            for (var i = 0; i < ev.OfferedIds.Count; i++)
            {
                RunGrants.GrantUnit(s, ev.OfferedIds[i], true, true);
            }
            Advance();
            return true;
        }

        private static void ShowFreeCards(FreeCardsEvent ev)
        {
            if (ev.OfferedIds is null || ev.OfferedIds.Count == 0)
            {
                Log.Warn("Free cards event with no offers; skipping.");
                Skip(ev);
                return;
            }
            // Cards already revealed in an earlier visit reopen face up.
            var faceUp = new bool[ev.OfferedIds.Count];
            for (var i = 0; i < faceUp.Length; i++)
            {
                faceUp[i] = ev.RevealedSlots != null && ev.RevealedSlots.Contains(i);
            }
            var screen = FreeCardsScreen.Open(
                ev.TimeBonus ? "TIME BONUS" : "FREE CARDS",
                CardChoices.BuildFreeCards(ev), faceUp, RevealFreeCard, delegate { ClaimFreeCards(); }, BackToHome);
            if (screen != null)
            {
                // Rebuilt from the event on each read, so the screen sees the current offers.
                screen.CurrentCards = delegate { return CardChoices.BuildFreeCards(ev); };
            }
        }

        // Buy the offer in a slot. Null when there's nothing to buy (out of range, already bought, or can't afford).
        public static ShopBuyResult BuyShopOffer(int slot)
        {
            var s = RoguelikeState.Current;
            var ev = s != null ? s.CurrentEvent as ShopEvent : null;
            // Out-of-range slots and a missing shop or offer list return null with no money spent.
            if (ev is null || ev.OfferedIds is null || slot < 0 || slot >= ev.OfferedIds.Count)
            {
                return null;
            }
            if (ev.SoldSlots is null)
            {
                ev.SoldSlots = new List<int>();
            }
            if (ev.SoldSlots.Contains(slot))
            {
                return null;
            }
            string offer = ev.OfferedIds[slot];
            int price = Shop.PriceOf(RunTuning.Of(s), offer);
            // A price equal to the money on hand is allowed and leaves zero gold.
            if (price > s.Money)
            {
                return null;
            }
            s.Money -= price;
            // Shop.IsItem decides whether the offer is granted as an item or as a unit; BareId
            // gives the id that is passed to the grant.
            if (Shop.IsItem(offer))
            {
                RunGrants.GrantItem(s, Shop.BareId(offer), true, true);
            }
            else
            {
                RunGrants.GrantUnit(s, Shop.BareId(offer), true, true);
            }
            // Marked sold after the grant; a later refresh keeps this slot's id in place.
            ev.SoldSlots.Add(slot);
            SessionStore.Save(s);
            CollectionStore.SaveIfDirty();
            Log.Debug("Shop: bought " + offer + " for " + price + "; money now " + s.Money);
            // Gives the screen the new money and the refresh state, which may have changed now
            // that gold was spent.
            return new ShopBuyResult
            {
                Money = s.Money,
                RefreshEnabled = IsRefreshableEvent(ev) && RunEconomy.CanAffordRefresh(s),
                RefreshCost = RunEconomy.RefreshCost(s),
                FreeRefreshes = s.FreeRefreshes,
            };
        }

        // Close the Shop and advance.
        public static bool LeaveShop()
        {
            var s = RoguelikeState.Current;
            var ev = s != null ? s.CurrentEvent as ShopEvent : null;
            // "CONTINUE" is stamped as the outcome, so a repeated leave click is rejected instead
            // of advancing twice.
            if (ev is null || !Resolve(ev, "CONTINUE"))
            {
                return false;
            }
            Advance();
            return true;
        }

        /// <summary>
        /// Wraps the generic refresh with an empty card builder. After a successful refresh it
        /// attaches the redrawn shop offers; a failed refresh still returns null.
        /// </summary>
        private static RefreshDescriptor BuildShopRefresh(ShopEvent ev)
        {
            var descriptor = BuildRefresh(() => new CardChoice[0]);
            var onRefresh = descriptor.OnRefresh;
            descriptor.OnRefresh = delegate
            {
                var refresh = onRefresh();
                if (refresh != null)
                {
                    refresh.Offers = CardChoices.BuildShopOffers(ev);
                }
                return refresh;
            };
            return descriptor;
        }

        private static void ShowShop(ShopEvent ev)
        {
            // A shop with no offers is resolved as SKIPPED and passed over.
            if (ev.OfferedIds is null || ev.OfferedIds.Count == 0)
            {
                Log.Warn("Shop event with no offers; skipping.");
                Skip(ev);
                return;
            }
            var screen = ShopScreen.Open(
                "SHOP", CardChoices.BuildShopOffers(ev), BuyShopOffer,
                BuildShopRefresh(ev),
                delegate { LeaveShop(); }, BackToHome);
            if (screen != null)
            {
                screen.CurrentCards = delegate { return CardChoices.BuildShopOffers(ev).Select(o => o != null ? o.Card : null).ToArray(); };
            }
        }

        /// <summary>
        /// Cost, Free and Enabled are fixed when the screen opens. CanRefreshNow and OnRefresh read
        /// the live session on each call. rebuild runs after RefreshOffers, so the returned cards
        /// show the new draw.
        /// </summary>
        private static RefreshDescriptor BuildRefresh(Func<CardChoice[]> rebuild)
        {
            var session = RoguelikeState.Current;
            return new RefreshDescriptor
            {
                Cost = RunEconomy.RefreshCost(session),
                Free = session != null ? session.FreeRefreshes : 0,
                Enabled = session != null && IsRefreshableEvent(session.CurrentEvent) && RunEconomy.CanAffordRefresh(session),
                CanRefreshNow = delegate
                {
                    var s = RoguelikeState.Current;
                    return s != null && IsRefreshableEvent(s.CurrentEvent) && RunEconomy.CanAffordRefresh(s);
                },
                OnRefresh = delegate
                {
                    if (!RefreshOffers())
                    {
                        // Null tells the screen nothing changed: the refresh was refused and no
                        // gold was spent.
                        return null;
                    }
                    var s = RoguelikeState.Current;
                    return new RefreshResult
                    {
                        Cards = rebuild(),
                        Money = s.Money,
                        NextCost = RunEconomy.RefreshCost(s),
                        NextFree = s.FreeRefreshes,
                        NextEnabled = IsRefreshableEvent(s.CurrentEvent) && RunEconomy.CanAffordRefresh(s),
                    };
                },
            };
        }

        private static void ShowUnitSelect(SelectUnitEvent ev)
        {
            // The sub-button is the forfeit. Its label shows the gold a forfeit would pay right
            // now, and it is enabled only while the player holds at least one unit.
            var screen = CardSelectScreen.Open(
                "CHOOSE A UNIT", CardChoices.BuildUnitCards(ev), ChooseUnitCard,
                footerLabel: "FORFEIT  " + CoinHud.GainAmount("+" + RunEconomy.ForfeitGold(RoguelikeState.Current)), onFooter: delegate { Forfeit(); }, onBack: BackToHome,
                footerEnabled: ForfeitAllowed(),
                animatePick: true,
                refresh: BuildRefresh(() => CardChoices.BuildUnitCards(ev)));
            if (screen != null)
            {
                screen.CurrentCards = delegate { return CardChoices.BuildUnitCards(ev); };
            }
        }

        private static void ShowFactionBonusSelect(SelectFactionBonusEvent ev)
        {
            var faction = FactionLookup.Find(ev.FactionId);
            if (ev.OfferedIds is null || ev.OfferedIds.Count == 0)
            {
                Log.Warn("Faction bonus event with no offers; skipping.");
                Skip(ev);
                return;
            }
            // Falls back to "FACTION" when the faction, its entity or its phrase is missing.
            string factionName = faction != null && faction.Entity != null ? Localizer.GetSinglePhrase(faction.Entity.Name) : "FACTION";
            if (factionName is null)
            {
                factionName = "FACTION";
            }
            var screen = CardSelectScreen.Open(
                factionName.ToUpperInvariant() + " BONUS - CHOOSE A CARD",
                CardChoices.BuildBonusCards(ev, faction), ChooseFactionBonusCard,
                footerLabel: null, onFooter: null, onBack: BackToHome, footerEnabled: true, animatePick: true,
                refresh: BuildRefresh(() => CardChoices.BuildBonusCards(ev, faction)));
            if (screen != null)
            {
                screen.CurrentCards = delegate { return CardChoices.BuildBonusCards(ev, faction); };
            }
        }

        private static void ShowUnitBonusSelect(SelectUnitBonusEvent ev)
        {
            var unit = CardPools.GetUnit(ev.UnitId);
            // Also skipped when the unit id no longer resolves, since the title and cards need the
            // unit.
            if (ev.OfferedIds is null || ev.OfferedIds.Count == 0 || unit is null)
            {
                Log.Warn("Unit bonus event with no offers or no unit; skipping.");
                Skip(ev);
                return;
            }
            var screen = CardSelectScreen.Open(
                (unit.Entity != null ? (Localizer.GetSinglePhrase(unit.Entity.Name) ?? "UNIT") : "UNIT").ToUpperInvariant() + " BONUS - CHOOSE A CARD",
                CardChoices.BuildUnitBonusCards(ev, unit), ChooseUnitBonusCard,
                footerLabel: null, onFooter: null, onBack: BackToHome, footerEnabled: true, animatePick: true,
                refresh: BuildRefresh(() => CardChoices.BuildUnitBonusCards(ev, unit)));
            if (screen != null)
            {
                screen.CurrentCards = delegate { return CardChoices.BuildUnitBonusCards(ev, unit); };
            }
        }

        // Resolve the click into its card, validating the slot, the event and its id
        private static bool TryTakePick<T>(int index, out RoguelikeSession s, out T ev, out string id) where T : CardSelectEvent
        {
            s = RoguelikeState.Current;
            ev = s?.CurrentEvent as T;
            id = null;
            if (ev is null || ev.OfferedIds is null || index < 0 || index >= ev.OfferedIds.Count)
            {
                return false;
            }
            id = ev.OfferedIds[index];
            // The offered id itself becomes the outcome, and the pick fails if the event was
            // already resolved.
            return Resolve(ev, id);
        }

        // Stamp the event with its outcome. False if it's already resolved (a stale screen callback).
        private static bool Resolve(CardSelectEvent ev, string outcome)
        {
            // A non-null ChosenId means resolved. Outcomes are either an offered id or a marker
            // such as SKIPPED, CLAIMED, CONTINUE or FORFEIT.
            if (ev.ChosenId != null)
            {
                Log.Warn(ev.Type + " event " + ev.Id + " is already resolved (" + ev.ChosenId + "); ignoring " + outcome + ".");
                return false;
            }
            ev.ChosenId = outcome;
            return true;
        }

        private static void Skip(CardSelectEvent ev)
        {
            // Resolve's result is not checked; Skip advances either way.
            Resolve(ev, "SKIPPED");
            Advance();
        }

        public static void ChooseFactionBonusCard(int index)
        {
            if (!TryTakePick(index, out RoguelikeSession s, out SelectFactionBonusEvent ev, out string unitId))
            {
                return;
            }
            Log.Debug("Faction bonus chosen: " + unitId + " for " + ev.FactionId + " (milestone " + ev.Milestone + ")");
            // The faction bonus is granted for the event's milestone.
            RunGrants.GrantBonus(s, ev.FactionId, unitId, ev.Milestone, true, true);
            Advance();
        }

        public static void ChooseUnitBonusCard(int index)
        {
            if (!TryTakePick(index, out RoguelikeSession s, out SelectUnitBonusEvent ev, out string extraId))
            {
                return;
            }
            Log.Debug("Unit bonus chosen: " + extraId + " for " + ev.UnitId + " (milestone " + ev.Milestone + ")");
            RunGrants.GrantUnitBonus(s, ev.UnitId, extraId, ev.Milestone, true);
            Advance();
        }

        // A forfeit needs a card to give up.
        private static bool ForfeitAllowed()
        {
            var session = RoguelikeState.Current;
            // Sums the counts across all units, so holding any single unit permits a forfeit.
            return session != null && session.UnitCounts.Values.Sum() > 0;
        }

        private static void ShowLevelSelect(SelectLevelEvent ev)
        {
            // Level picks pass animatePick: false.
            CardSelectScreen.Open("CHOOSE A LEVEL", CardChoices.BuildLevelCards(ev), ChooseLevelCard,
                footerLabel: null, onFooter: null, onBack: BackToHome, footerEnabled: true, animatePick: false,
                refresh: BuildRefresh(() => CardChoices.BuildLevelCards(ev)));
        }

        public static void ChooseUnitCard(int index)
        {
            if (!TryTakePick(index, out RoguelikeSession s, out SelectUnitEvent ev, out string entityId))
            {
                return;
            }
            RunGrants.GrantUnit(s, entityId, true, true);
            Advance();
        }

        // Give up this unit pick for gold. False if there is no open unit pick to forfeit.
        public static bool Forfeit()
        {
            var s = RoguelikeState.Current;
            var ev = s != null ? s.CurrentEvent as SelectUnitEvent : null;
            if (ev is null || !Resolve(ev, "FORFEIT"))
            {
                return false;
            }
            // The gold is computed after the event is stamped, from the session as it stands at
            // that moment.
            s.Money += RunEconomy.ForfeitGold(s);
            Log.Debug("Forfeited unit pick; money now " + s.Money);
            Advance();
            return true;
        }

        public static void ChooseLevelCard(int index)
        {
            if (!TryTakePick(index, out RoguelikeSession s, out SelectLevelEvent ev, out string levelId))
            {
                return;
            }
            // Remembered for the following battle and for the defeat and retry log lines.
            s.PendingLevelId = levelId;
            var level = CardPools.GetLevel(levelId);
            int moneyBefore = s.Money;
            // Interest is computed on the money held before this pick's reward, so the reward
            // earns no interest in the same step.
            int interest = RunEconomy.RoundInterestGold(s, moneyBefore);
            s.Money += RunEconomy.LevelPickGold(s, level) + interest;
            Log.Debug("Level chosen: " + levelId + " (army " + LevelPool.ArmyValueOf(level) + ", reward " + RunEconomy.LevelReward(level, RunTuning.Of(s)) + ", interest " + interest + ": " + moneyBefore + " -> " + s.Money + ")");
            Advance();
        }

        private static void Advance()
        {
            var s = RoguelikeState.Current;
            // The order is load-bearing. The index moves first, so EnsureOffers and RandFor see
            // the next event. Offers are drawn before the save so the stored run holds them. The
            // screen opens last, once the state is settled.
            s.CurrentIndex++;
            EnsureOffers(s);
            SessionStore.Save(s);
            CollectionStore.SaveIfDirty();
            ShowCurrentEvent();
        }
    }
}
