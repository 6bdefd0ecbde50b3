/*
 * Assembles the ordered list of events a run walks through, using chained calls that each append
 * one event and return the same builder. Build first runs soft checks that only log warnings, then
 * returns a copy of the list. The checks flag shop item counts outside 0..CardCount and any battle
 * that has no level select since the previous battle.
 */
using System.Collections.Generic;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// Fluent builder for the linear event list a run will walk.
    /// <code>
    /// var flow = new RoguelikeFlowBuilder()
    ///     .ThenUnitSelect()
    ///     .ThenLevelSelect()
    ///     .ThenBattle()
    ///     .ThenLevelSelect()
    ///     .ThenShop()
    ///     .ThenBattle()
    ///     .ThenLevelSelect()
    ///     .ThenBattle()
    ///     .ThenWin()
    ///     .Build();
    /// </code>
    /// </summary>
    public class RoguelikeFlowBuilder
    {
        /// <summary>
        /// The events in call order. The builder keeps this list and hands out only copies of it.
        /// </summary>
        private readonly List<RoguelikeEvent> events = new List<RoguelikeEvent>();

        public RoguelikeFlowBuilder ThenUnitSelect(int cardCount = 3)
        {
            events.Add(new SelectUnitEvent { CardCount = cardCount });
            return this;
        }

        public RoguelikeFlowBuilder ThenUnitSelects(int times, int cardCount = 3)
        {
            // A times value of zero or less appends nothing.
            for (int i = 0; i < times; i++) ThenUnitSelect(cardCount);
            return this;
        }

        public RoguelikeFlowBuilder ThenLevelSelect(
            float difficultyPercentile = 0f,
            float deviation = 0.05f,
            int cardCount = 3,
            int income = 50)
        {
            // Each argument is copied straight onto the event; with the defaults, the event gets
            // percentile 0, deviation 0.05, three cards and an income of 50.
            events.Add(new SelectLevelEvent
            {
                DifficultyPercentile = difficultyPercentile,
                DifficultyDeviation = deviation,
                CardCount = cardCount,
                BaseIncome = income
            });
            return this;
        }

        public RoguelikeFlowBuilder ThenShop(int cardCount = Shop.DefaultCardCount, int itemCount = Shop.DefaultItemCount)
        {
            events.Add(new ShopEvent { CardCount = cardCount, ItemCount = itemCount });
            return this;
        }

        /// <summary>Reward screen: units offered for free.</summary>
        public RoguelikeFlowBuilder ThenFreeCards(int cardCount = 3)
        {
            events.Add(new FreeCardsEvent { CardCount = cardCount });
            return this;
        }

        public RoguelikeFlowBuilder ThenBattle()
        {
            events.Add(new BattleEvent());
            return this;
        }

        public RoguelikeFlowBuilder ThenWin()
        {
            events.Add(new WinEvent());
            return this;
        }

        public List<RoguelikeEvent> Build()
        {
            Validate();
            // Returns a copy, so later chained calls on the same builder leave a flow that was
            // already built unchanged.
            return new List<RoguelikeEvent>(events);
        }

        private void Validate()
        {
            // Soft checks: warn rather than throw, since unusual flows may be intentional.
            bool levelSelectSinceLastBattle = false;
            for (int i = 0; i < events.Count; i++)
            {
                var shop = events[i] as ShopEvent;
                // For example, ThenShop(4, 5) triggers this warning, and Shop.FillOffers later
                // clamps the item count to 4.
                if (shop != null && (shop.ItemCount < 0 || shop.ItemCount > shop.CardCount))
                    Log.Warn($"Flow warning: Shop at position {i} has ItemCount {shop.ItemCount} outside 0..{shop.CardCount}; it will be clamped at draw time.");

                if (events[i] is SelectLevelEvent)
                {
                    // Records that a level select has been seen, so the next battle has a pending
                    // level.
                    levelSelectSinceLastBattle = true;
                }
                else if (events[i] is BattleEvent)
                {
                    if (!levelSelectSinceLastBattle)
                        Log.Warn($"Flow warning: Battle at position {i} has no Select Level event before it; it will have no pending level to play.");
                    // Reset after every battle so each battle needs its own level select. For
                    // example, LevelSelect, Battle, Battle warns at position 2.
                    levelSelectSinceLastBattle = false;
                }
            }
        }
    }
}
