/*
 * Assembles a run's route as an ordered list of events through chained calls, each of which
 * appends one event with its settings and returns the same builder. Build checks the sequence and
 * returns a copy, so chaining more calls afterwards does not change a list already handed out. The
 * checks only log warnings: one for a shop whose item count is above its card count, and one for a
 * battle with no level select since the previous battle. No event is removed or changed by these
 * checks.
 */
using System.Collections.Generic;

namespace RoguelikeMode.Roguelike
{
    public class RoguelikeFlowBuilder
    {
        private readonly List<RoguelikeEvent> events = new List<RoguelikeEvent>();

        public RoguelikeFlowBuilder ThenUnitSelect(int cardCount = 3)
        {
            events.Add(new SelectUnitEvent { CardCount = cardCount });
            return this;
        }

        /// <summary>
        /// Appends `times` unit picks that all share one card count. Zero or a negative `times`
        /// adds nothing.
        /// </summary>
        public RoguelikeFlowBuilder ThenUnitSelects(int times, int cardCount = 3)
        {
            for (int i = 0; i < times; i++)
            {
                ThenUnitSelect(cardCount);
            }

            return this;
        }

        public RoguelikeFlowBuilder ThenLevelSelect(
            float difficultyPercentile = 0f,
            float deviation = 0.05f,
            int cardCount = 3)
        {
            events.Add(new SelectLevelEvent
            {
                DifficultyPercentile = difficultyPercentile,
                DifficultyDeviation = deviation,
                CardCount = cardCount
            });
            return this;
        }

        /// <summary>
        /// The ItemCount default of -1 is stored as is and matches the ShopEvent field default.
        /// </summary>
        public RoguelikeFlowBuilder ThenShop(int cardCount = 6, int itemCount = -1)
        {
            events.Add(new ShopEvent { CardCount = cardCount, ItemCount = itemCount });
            return this;
        }

        public RoguelikeFlowBuilder ThenFreeCards(int cardCount = 3)
        {
            events.Add(new FreeCardsEvent { CardCount = cardCount });
            return this;
        }

        public RoguelikeFlowBuilder ThenBattle(bool timeBonus = true)
        {
            events.Add(new BattleEvent { TimeBonus = timeBonus });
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
            return new List<RoguelikeEvent>(events);
        }

        private void Validate()
        {
            // Records whether a level select has been seen since the last battle. Each battle
            // consumes it, so the sequence LevelSelect, Battle, Battle warns only for the battle
            // at position 2.
            bool selectLevelPending = false;
            for (int i = 0; i < events.Count; i++)
            {
                // This only logs: the event keeps the ItemCount it was given.
                if (events[i] is ShopEvent shop && shop.ItemCount > shop.CardCount)
                {
                    Log.Warn($"Flow warning: Shop at position {i} has ItemCount {shop.ItemCount} above its CardCount {shop.CardCount}; it will be clamped at draw time.");
                }

                if (events[i] is SelectLevelEvent)
                {
                    selectLevelPending = true;
                }
                else if (events[i] is BattleEvent)
                {
                    if (!selectLevelPending)
                    {
                        Log.Warn($"Flow warning: Battle at position {i} has no Select Level event before it; it will have no pending level to play.");
                    }

                    selectLevelPending = false;
                }
            }
        }
    }
}
