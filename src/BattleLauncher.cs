/*
 * Starts a run's battles and closes them after a win. LaunchBattle turns the level picked for the
 * current Battle event into a one-level campaign: a copy of the level whose budget is the run's
 * money plus the faction gold bonus and whose allowed units and factions are the run's deck. It
 * marks the battle active, records the level in the collection, closes the run's screens and has
 * the game load it. CompleteBattle runs once per launched battle after a win: it records the level
 * as played, hands the winning units to the session, rolls the time bonus and queues its free card
 * on success, then moves the run past the battle and saves it.
 */
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    public static class BattleLauncher
    {
        /// <summary>
        /// Id of the Battle event launched last, or -1; CompleteBattle acts only while the current
        /// event is this one, so a second call cannot move the run on twice.
        /// </summary>
        private static int launchedEventId = -1;

        public static void LaunchBattle()
        {
            if (RoguelikeState.BattleActive)
            {
                return;
            }
            RoguelikeSession s = RoguelikeState.Current;
            if (s == null || !(s.CurrentEvent is BattleEvent) || string.IsNullOrEmpty(s.PendingLevelId))
            {
                Log.Warn("LaunchBattle called without a pending Battle event and level.");
                return;
            }
            TABSCampaignLevelAsset source = CardPools.GetLevel(s.PendingLevelId);
            if (source == null)
            {
                Log.Error("Pending level not found: " + s.PendingLevelId);
                return;
            }

            // The copy is what the game plays and what the roster patches compare against, so the
            // database's own level is never changed.
            TABSCampaignLevelAsset level = Object.Instantiate(source);
            int goldBonus = FactionBonusRules.GoldBudgetBonus(s);
            // Never below 1, so a broke run can still open placement.
            level.m_budget = Mathf.Max(1, s.Money + goldBonus);
            UnitBlueprint[] deck = s.UnitCounts
                .Where(kv => kv.Value > 0)
                .Select(kv => CardPools.GetUnit(kv.Key))
                .Where(u => u != null)
                .ToArray();
            level.AllowedUnits = deck;
            level.AllowedFactions = FactionLookup.FactionsForUnits(deck);
            TABSCampaignAsset campaign = ScriptableObject.CreateInstance<TABSCampaignAsset>();
            campaign.SetData("Roguelike", new TABSCampaignLevelAsset[] { level });

            RoguelikeState.CurrentLevelAsset = level;
            // The enemy side's faction, which HOME FIELD compares with.
            RoguelikeState.CurrentLevelFactionId = FactionLookup.IdOf(FactionLookup.DominantFaction(source));
            RoguelikeState.BattleActive = true;
            RoguelikeState.LastResultWin = false;
            RoguelikeState.PendingTimeBonusRoll = null;
            launchedEventId = s.CurrentEventId;
            CollectionStore.RecordLevel(s.PendingLevelId);
            CollectionStore.SaveIfDirty();
            Log.Info("Launching battle: " + source.Entity.Name + " budget=" + level.m_budget + " (money=" + s.Money
                + " goldBonus=" + goldBonus + ") roster=" + deck.Length + " factions=" + level.AllowedFactions.Length);

            RoguelikeFlow.CloseAllScreens();
            CampaignPlayerDataHolder.StartedPlayingNewCampaign(campaign, 0, false, false);
            GameStateManager gameState = ServiceLocator.GetService<GameStateManager>();
            // A manager still showing a reward is left in that state.
            if (gameState != null && gameState.GameState != GameState.Reward)
            {
                gameState.EnterNoneState();
            }
            TABSSceneManager.LoadCampaign();
        }

        /// <summary>
        /// Called after a won battle, before the main menu loads; the menu then shows the pending
        /// roll, if any, and the event this leaves the run on.
        /// </summary>
        public static void CompleteBattle()
        {
            RoguelikeSession s = RoguelikeState.Current;
            if (s == null || !(s.CurrentEvent is BattleEvent) || s.CurrentEventId != launchedEventId)
            {
                return;
            }
            launchedEventId = -1;
            if (!string.IsNullOrEmpty(s.PendingLevelId))
            {
                s.PlayedLevelIds.Add(s.PendingLevelId);
                s.PendingLevelId = null;
            }
            s.LastBattleUnits = RoguelikeState.LastBattleUnits;

            // The roll happens once, here, from the chance the timer froze at the winner decision;
            // a battle that offered no time bonus rolls nothing.
            if (TimeBonusTimer.Active && TimeBonusTimer.Offered)
            {
                float chance = TimeBonusTimer.ChancePercent;
                float rolled = (float)new System.Random().NextDouble();
                TimeBonusRoll roll = new TimeBonusRoll { ChancePercent = chance, Value01 = rolled, Success = rolled * 100f < chance };
                RoguelikeState.PendingTimeBonusRoll = roll;
                if (roll.Success)
                {
                    // Right after the battle, so it is the next event shown; it is off the route.
                    s.InsertEvent(s.CurrentIndex + 1, new FreeCardsEvent { CardCount = 1, TimeBonus = true });
                }
                Log.Debug("Time bonus roll " + (roll.Success ? "won" : "lost") + " at " + chance.ToString("0.#") + "% (rolled " + (rolled * 100f).ToString("0.#") + ").");
            }

            s.CurrentIndex++;
            RoguelikeFlow.EnsureOffers(s);
            SessionStore.Save(s);
            CollectionStore.SaveIfDirty();
        }

        /// <summary>Forgets the launched battle; part of RoguelikeState.ResetBattleState.</summary>
        public static void ResetLaunch()
        {
            launchedEventId = -1;
        }
    }
}
