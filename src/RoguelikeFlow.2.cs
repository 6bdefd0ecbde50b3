using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using Landfall.TABS.GameState;
using UnityEngine;
using RKI = RoguelikeMode.Roguelike.UI;

namespace RoguelikeMode.Roguelike
{
    public static class RoguelikeFlow
    {
        public const int ForfeitReward = 20;

        // Cap on cards per choice screen.
        public const int MaxOptions = 6;

        // Extra options gained from items, capped so the screen stays readable.
        private static int OptionCount(int cardCount, int extra)
        {
            return Mathf.Min(MaxOptions, cardCount + extra);
        }

        // Each Crown level scales future gold to 90% of the previous level. Use this everywhere
        // gold is added so new rewards inherit it automatically.
        public const float CrownGoldLossPerLevel = 0.1f;

        public static float CrownGoldMultiplier(RoguelikeSession s)
        {
            return s != null ? Mathf.Pow(1f - CrownGoldLossPerLevel, Mathf.Max(0, s.CrownLevel)) : 1f;
        }

        public static int GoldGain(RoguelikeSession s, int amount)
        {
            return Mathf.RoundToInt(amount * CrownGoldMultiplier(s));
        }

        public static RoguelikeSession Session { get { return RoguelikeState.Current; } }

        // Rerolls start at 10 gold and the price goes up 10 for every one used this run.
        public const int RefreshBaseCost = 10;
        public const int RefreshStepCost = 10;

        // Faction whose colors mark earned bonus cards in the Collection.
        public const string CollectionBonusFactionName = "FACTION_SECRET";

        // Selling a unit converts it into gold at this rate (scaled by the Crown multiplier).
        public const int SellReward = 10;

        // Gold the next reroll would cost, given how many have been used.
        public static int RefreshCost(RoguelikeSession s)
        {
            return RefreshBaseCost + (s != null ? s.RefreshesUsed : 0) * RefreshStepCost;
        }

        public static bool CanAffordRefresh(RoguelikeSession s)
        {
            if (s == null) return false;
            return s.FreeRefreshes > 0 || s.Money >= RefreshCost(s);
        }

        // Card-select events whose offers may be rerolled, unless an owned item locks rerolling.
        public static bool IsRefreshableEvent(RoguelikeEvent ev)
        {
            CardSelectEvent sel = ev as CardSelectEvent;
            if (sel == null) return false;
            if (Items.RefreshLocked(Session)) return false;
            return sel.Refreshable;
        }

        public static void Initialize()
        {
            RoguelikeState.Current = SessionStore.Load();

            RKI.RoguelikeScreen.ContinueAvailable = () => Session != null && Session.IsContinuable;
            RKI.RoguelikeScreen.ContinueLabelProvider = BuildContinueLabel;
            RKI.RoguelikeScreen.NewGameAction = ConfirmStartNewGame;
            RKI.RoguelikeScreen.ContinueAction = ContinueGame;
        }

        public static string BuildContinueLabel()
        {
            RoguelikeSession s = Session;
            if (s == null || !s.IsContinuable || s.Events.Count == 0) return "CONTINUE";
            int percent = Mathf.FloorToInt(100f * s.CurrentIndex / (float)s.Events.Count);
            return "CONTINUE - " + percent + "%";
        }

        // New roguelike path - draft a handful of cards before the first battle,
        // then progress event by event from there.
        public static List<RoguelikeEvent> BuildDefaultEvents()
        {
            return new RoguelikeFlowBuilder()
                .ThenFreeCards(3)
                .ThenUnitSelects(3, 3)
                .ThenLevelSelect(0.00f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenLevelSelect(0.02f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenShop(6, 2)
                .ThenUnitSelects(3, 3)
                .ThenLevelSelect(0.04f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenLevelSelect(0.06f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenShop(6, 2)
                .ThenUnitSelects(3, 3)
                .ThenLevelSelect(0.08f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenLevelSelect(0.10f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenShop(6, 2)
                .ThenUnitSelects(3, 3)
                .ThenLevelSelect(0.125f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenLevelSelect(0.15f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenShop(6, 2)
                .ThenUnitSelects(3, 3)
                .ThenLevelSelect(0.20f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenLevelSelect(0.20f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenShop(6, 2)
                .ThenUnitSelects(3, 3)
                .ThenLevelSelect(0.30f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenLevelSelect(0.30f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenShop(6, 2)
                .ThenUnitSelects(3, 3)
                .ThenLevelSelect(0.45f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenLevelSelect(0.45f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenShop(6, 2)
                .ThenUnitSelects(3, 3)
                .ThenLevelSelect(0.60f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenLevelSelect(0.60f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenShop(6, 2)
                .ThenUnitSelects(3, 3)
                .ThenLevelSelect(0.80f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenLevelSelect(0.80f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenShop(6, 2)
                .ThenUnitSelects(3, 3)
                .ThenLevelSelect(1.00f, 0.05f, 3, 50)
                .ThenBattle()
                .ThenWin()
                .Build();
        }

        public static void StartNewGame()
        {
            SessionStore.Archive("new run");
            RoguelikeSession s = new RoguelikeSession
            {
                Seed = new System.Random().Next(),
                Events = BuildDefaultEvents(),
                // Run starts at whatever Crown level the player unlocked in the Collection.
                CrownLevel = CollectionStore.CrownLevel
            };

            RoguelikeState.Current = s;
            EnsureOffers(s);
            SessionStore.Save(s);
            ShowCurrentEvent();
        }

        public static void ConfirmStartNewGame()
        {
            RoguelikeSession s = Session;
            if (s == null || !s.IsContinuable)
            {
                StartNewGame();
                return;
            }

            var ms = ServiceLocator.GetService<Landfall.TABS.ModalPanel>();
            if (ms == null)
            {
                StartNewGame();
                return;
            }

            ms.Choice(
                "Start a new run?",
                "This will overwrite your current roguelike run.",
                () => StartNewGame(),
                () => { }
            );
        }

        public static void ContinueGame()
        {
            RoguelikeSession s = Session;
            if (s == null || !s.IsContinuable) return;

            EnsureOffers(s);
            SessionStore.Save(s);
            ShowCurrentEvent();
        }

        private static System.Random RandFor(RoguelikeSession s)
        {
            // Mixing the refresh count into the seed makes a rerolled card draw a fresh
            // set, instead of redrawing the same options and possibly the same card.
            CardSelectEvent card = s.CurrentEvent as CardSelectEvent;
            int refreshes = card != null ? card.RefreshCount : 0;
            return new System.Random(s.Seed + s.CurrentIndex * 7919 + refreshes * 104729);
        }

        // Fills an active select's offers if they are still missing.
        // exclude - ids that must not be drawn again (the current offers when rerolling),
        //           so a refresh always changes the cards rather than resampling the same pool.
        public static void EnsureOffers(RoguelikeSession s, ICollection<string> exclude = null)
        {
            CardSelectEvent card = s.CurrentEvent as CardSelectEvent;
            if (card == null) return;
            if (card.OfferedIds != null && card.OfferedIds.Count > 0) return;

            card.OfferedIds = DrawOffers(s, card, exclude);

            // A small pool can run out of unexcluded entries - offering fewer options beats
            // an empty screen, so allow a repeat in that case.
            if (card.OfferedIds.Count == 0 && exclude != null && exclude.Count > 0)
                card.OfferedIds = DrawOffers(s, card, null);
        }

        private static List<string> DrawOffers(RoguelikeSession s, CardSelectEvent card,
                                               ICollection<string> exclude)
        {
            // Items add to the offer count (capped, see OptionCount). Held once so
            // every event kind below sees the same gain within a single pool fill.
            int extra = Items.ExtraOptions(s);

            if (card is SelectUnitEvent || card is FreeCardsEvent)
            {
                return CardPools.DrawUnits(RandFor(s),
                        card is SelectUnitEvent ? OptionCount(card.CardCount, extra) : card.CardCount, exclude)
                    .Select(u => CardPools.IdToString(u.Entity.GUID)).ToList();
            }
            if (card is ShopEvent shop)
            {
                var slots = new string[shop.CardCount];
                return Shop.FillOffers(RandFor(s), s, shop, slots, null, exclude);
            }
            if (card is SelectLevelEvent levels)
            {
                return CardPools.DrawLevelsByDifficulty(RandFor(s),
                        OptionCount(levels.CardCount, extra), s,
                        levels.DifficultyPercentile, levels.DifficultyDeviation, exclude)
                    .Select(l => CardPools.IdToString(l.Entity.GUID)).ToList();
            }
            if (card is SelectFactionBonusEvent bonus)
            {
                return FactionBonuses.DrawOffers(RandFor(s), s, bonus.FactionId,
                    OptionCount(bonus.CardCount, extra), exclude);
            }
            return new List<string>();
        }

        // price: refresh_cost = RefreshBaseCost + refreshes_used_this_run * RefreshStepCost
        // (10 on a fresh run, 20 after one reroll, 30 after two...). A granted free refresh
        // costs nothing and does not move the counter. Returns false when nothing is
        // rerollable or there is not enough gold.
        public static bool RefreshOffers()
        {
            RoguelikeSession s = Session;
            CardSelectEvent card = s != null ? s.CurrentEvent as CardSelectEvent : null;
            if (card == null || !IsRefreshableEvent(card) || !CanAffordRefresh(s)) return false;

            int before = s.Money;
            int cost = 0;

            // A free refresh is used first; pay nothing and don't advance the growing
            // cost. Otherwise charge the run's current rate.
            if (s.FreeRefreshes > 0)
            {
                s.FreeRefreshes--;
            }
            else
            {
                cost = RefreshCost(s);
                s.Money -= cost;
                s.RefreshesUsed++;
            }
            card.RefreshCount++;

            // Shop: bought slots stay where they are; only unbought slots reroll,
            // and the unsold offers are excluded from the redraw.
            if (card is ShopEvent shop && shop.OfferedIds != null)
            {
                var previous = shop.OfferedIds.ToList();
                var seen = Shop.UnsoldIds(shop);
                var slots = shop.OfferedIds.ToArray();
                for (int i = 0; i < slots.Length; i++)
                {
                    if (shop.SoldSlots == null || !shop.SoldSlots.Contains(i)) slots[i] = null;
                }
                shop.OfferedIds = Shop.FillOffers(RandFor(s), s, shop, slots, previous, seen);
            }
            else
            {
                // Other events hold no per-pass decisions, so straight redraw.
                var previous = card.OfferedIds;
                card.OfferedIds = null;
                EnsureOffers(s, previous);
            }

            SessionStore.Save(s);
            Log.Debug("Refreshed offers for " + cost + " gold (money " + before + " -> " + s.Money
                + ", refreshes " + s.RefreshesUsed + ", free left " + s.FreeRefreshes
                + ", event refresh #" + card.RefreshCount + "): " + string.Join(", ", card.OfferedIds.ToArray()));
            return true;
        }

        public static void ShowCurrentEvent()
        {
            CloseAllScreens();

            RoguelikeSession s = Session;
            if (s == null) return;

            RoguelikeEvent ev = s.CurrentEvent;
            if (ev == null || s.Completed)
            {
                RKI.RoguelikeScreen.Open();
                return;
            }

            switch (ev)
            {
                case SelectUnitEvent units:
                    ShowUnitSelect(units);
                    return;
                case SelectLevelEvent levels:
                    ShowLevelSelect(levels);
                    return;
                case SelectFactionBonusEvent bonus:
                    ShowFactionBonusSelect(bonus);
                    return;
                case ShopEvent shop:
                    ShowShop(shop);
                    return;
                case FreeCardsEvent free:
                    ShowFreeCards(free);
                    return;
                case BattleEvent _:
                    LaunchBattle();
                    return;
                case WinEvent _:
                    if (!s.Completed)
                    {
                        s.Completed = true;
                        SessionStore.Save(s);
                        // The Crown level attempted here = the bonus earned. Record it so the
                        // Collection's bonus cards and the next run's starting Crown reflect it.
                        CollectionStore.RecordWin(s.CrownLevel);
                        Log.Info("Run WON at crown " + s.CrownLevel + "; wins on file now "
                            + CollectionStore.Wins + ", crown unlocked up to " + CollectionStore.CrownUnlocked);
                    }
                    CloseAllScreens();
                    RKI.RoguelikeScreen.Open();
                    return;
            }
        }

        // Every roguelike screen, one close path.
        public static void CloseAllScreens()
        {
            RKI.DeckViewerScreen.CloseIfOpen();
            RKI.RoguelikeScreen.CloseIfOpen();
            RKI.CardScreenBase.CloseIfOpen();
            RKI.TimeBonusRollScreen.CloseIfOpen();
        }

        // Leave the current screen for the roguelike home menu.
        private static void BackToHome()
        {
            CloseAllScreens();
            RKI.RoguelikeScreen.Open();
        }

        // Unique units of the faction, and which of them would count as collected
        // (the roster can carry backup copies of the same unit, so distinct ids).
        public static void FactionUniqueCounts(Faction faction, Dictionary<string, int> counts,
                                               out int owned, out int total)
        {
            owned = -1; total = -1;
            if (faction == null) return;
            var roster = CardPools.RosterUnitIds(faction);
            total = roster.Count;
            owned = counts == null ? 0
                : roster.Count(unitId => counts.TryGetValue(unitId, out int n) && n > 0);
        }

        // The card every unit selection shows: portrait art, banner, in-deck count.
        public static RKI.CardChoice BuildUnitChoice(string id, UnitBlueprint unit,
                                                     Dictionary<string, int> counts, bool includeVoice,
                                                     bool counters = true)
        {
            if (unit == null) return new RKI.CardChoice { Label = id, Localized = false, DarkCard = true };
            Faction uf = CardPools.PrimaryFactionForUnit(unit);
            int n = 0;
            if (counts != null) counts.TryGetValue(id, out n);
            FactionUniqueCounts(uf, counts, out int owned, out int total);
            // A first copy that completes a faction milestone draws the golden frame.
            bool milestone = n == 0 && owned >= 0 && total > 0
                && UnclaimedCrossings(Session, FactionBonuses.IdOf(uf), owned, owned + 1, total).Count > 0;

            return new RKI.CardChoice
            {
                Label = unit.Entity.Name,
                Localized = true,
                Badge = Patches.FactionBonusEffects.DisplayCost(unit).ToString(),
                Milestone = milestone,
                DarkCard = true,
                IconLoader = cb => unit.Entity.GetSpriteIconAsync(sprite => cb(sprite)),
                FactionColor = uf != null ? (Color?)uf.m_FactionColor : null,
                FactionIconLoader = uf != null
                    ? (Action<Action<Sprite>>)(cb => uf.Entity.GetSpriteIconAsync(sprite => cb(sprite)))
                    : null,
                FactionLabel = counters && owned >= 0 && total >= 0 ? owned + " / " + total : null,
                BottomLabel = counters ? n + " in deck" : null,
                Use3DCard = true,
                OnPickStart = includeVoice ? new Action(() => RKI.MenuAudio.PlayUnitVoice(unit)) : (Action)null
            };
        }

        // One faction bonus card. counts is the deck's current unit counts
        // (null outside a run - then no progress is shown).
        // counters shows the faction progress line.
        public static RKI.CardChoice BuildBonusChoice(FactionBonusDef def, Faction faction,
                                                      Dictionary<string, int> counts, bool counters = true)
        {
            if (def == null) return new RKI.CardChoice { Label = "?", Localized = false, DarkCard = true };
            FactionUniqueCounts(faction, counts, out int owned, out int total);

            Action<Action<Sprite>> factionIcon = faction != null
                ? (Action<Action<Sprite>>)(cb => faction.Entity.GetSpriteIconAsync(sprite => cb(sprite)))
                : null;

            var choice = new RKI.CardChoice
            {
                Label = def.Title,
                Localized = false,
                Badge = null,
                Description = FactionBonusCatalog.Describe(def, FactionBonuses.RosterCount(FactionBonuses.IdOf(faction))),
                DarkCard = true,
                Use3DCard = true,
                MultilineLabel = false,
                FactionColor = faction != null ? (Color?)faction.m_FactionColor : null,
                FactionIconLoader = factionIcon,
                IconLoader = factionIcon,
                FactionLabel = counters && owned >= 0 && total >= 0 ? owned + " / " + total : null
            };
            RKI.MouseGlyph.ApplyRmbHint(choice);
            return choice;
        }

        // A bonus already picked this run, shown without the progress line.
        public static RKI.CardChoice BuildBonusChoice(FactionBonusPick pick)
        {
            Dictionary<string, int> counts = Session != null ? Session.UnitCounts : null;
            return BuildBonusChoice(FactionBonusCatalog.ById(pick.BonusId),
                FactionBonuses.Find(pick.FactionId), counts, false);
        }

        private static Action<Action<Sprite>> QuestionLoader()
        {
            Sprite question = RKI.GlyphBackdrop.QuestionSprite;
            return cb => { if (question != null) cb(question); };
        }

        // Collection view: every unit, locked ones black with a question mark.
        // No in-run counters - copies and faction progress mean nothing out of run.
        public static RKI.CardChoice BuildCollectionUnitChoice(string id, UnitBlueprint unit)
        {
            bool owned = CollectionStore.HasUnit(id);
            RKI.CardChoice card = BuildUnitChoice(id, unit, null, false, counters: false);
            if (owned || unit == null) return card;
            card.FactionColor = LockedFrameColor;
            card.IconLoader = QuestionLoader();
            card.Milestone = false;
            return card;
        }

        // Collection view: every bonus card, colored with the secret faction's
        // colors when earned, black with a question mark until then.
        public static RKI.CardChoice BuildCollectionBonusChoice(FactionBonusDef def)
        {
            bool earned = CollectionStore.HasBonus(def.Id);
            Faction secret = CardPools.PlayableFactions()
                .FirstOrDefault(f => f.Entity.Name == CollectionBonusFactionName);
            Action<Action<Sprite>> icon = secret != null
                ? (Action<Action<Sprite>>)(cb => secret.Entity.GetSpriteIconAsync(sprite => cb(sprite)))
                : null;
            var choice = new RKI.CardChoice
            {
                Label = def.Title,
                Localized = false,
                Description = FactionBonusCatalog.DescribeGeneric(def),
                DarkCard = true,
                Use3DCard = true,
                MultilineLabel = false,
                FactionColor = !earned ? LockedFrameColor
                    : secret != null ? (Color?)secret.m_FactionColor : null,
                IconLoader = earned ? icon : QuestionLoader(),
                FactionIconLoader = icon
            };
            RKI.MouseGlyph.ApplyRmbHint(choice);
            return choice;
        }

        // ------------------------------------------------------------- selling

        // A card can be sold as long as the deck holds more than one card in total.
        public static bool CanSell(RoguelikeSession s)
        {
            return s != null && s.UnitCounts != null && s.UnitCounts.Values.Sum() > 1;
        }

        // Deck view card for a unit, with the sell reward as its bottom line when sellable.
        public static RKI.CardChoice BuildDeckUnitChoice(string id, UnitBlueprint unit, bool sellable)
        {
            Dictionary<string, int> counts = Session != null ? Session.UnitCounts : null;
            RKI.CardChoice card = BuildUnitChoice(id, unit, counts, false, counters: false);
            // Sell labels display the REAL gold granted (crown penalty applied), so the
            // reward shown always matches what SellUnit pays out.
            if (sellable)
            {
                card.BottomLabel = "Sell? +" + GoldGain(Session, SellReward);
                card.BottomLabelColor = RoguelikeMode.Roguelike.UI.CoinHud.IconColor;
                card.BottomLabelIcon = RoguelikeMode.Roguelike.UI.CoinHud.CoinSprite;
                card.BottomLabelIconColor = RoguelikeMode.Roguelike.UI.CoinHud.IconColor;
            }
            return card;
        }

        // Converts one copy of the unit into gold. Removing the only remaining copy
        // of the run's last card is refused (a deck can never reach zero).
        public static bool SellUnit(string unitId)
        {
            RoguelikeSession s = Session;
            if (s == null || string.IsNullOrEmpty(unitId)) return false;
            if (!s.UnitCounts.TryGetValue(unitId, out int n) || n <= 0) return false;
            if (!CanSell(s)) return false;

            if (n == 1) s.UnitCounts.Remove(unitId);
            else s.UnitCounts[unitId] = n - 1;

            int gain = GoldGain(s, SellReward);
            s.Money += gain;
            SessionStore.Save(s);
            Log.Debug("Sold " + unitId + " for " + gain + " (money now " + s.Money + ", copies left " + (n - 1) + ")");
            return true;
        }

        // Collection view of a level: its art once played, black with a question mark until then.
        public static RKI.CardChoice BuildCollectionLevelChoice(TABSCampaignLevelAsset level)
        {
            if (level == null || level.Entity == null) return new RKI.CardChoice { Label = "?", Localized = false, DarkCard = true };
            bool unlocked = CollectionStore.HasLevel(CardPools.IdToString(level.Entity.GUID));
            Faction faction = CardPools.DominantFaction(level);

            var choice = new RKI.CardChoice
            {
                Label = level.Entity.Name,
                Localized = true,
                Badge = CardPools.ArmyValueOf(level).ToString(),
                DarkCard = true,
                Use3DCard = true,
                MultilineLabel = true,
                FactionColor = faction != null ? (Color?)faction.m_FactionColor : null,
                FactionIconLoader = faction != null
                    ? (Action<Action<Sprite>>)(cb => faction.Entity.GetSpriteIconAsync(cb))
                    : null,
            };
            if (unlocked)
            {
                choice.WideIcon = true;
                choice.IconLoader = cb =>
                {
                    Sprite levelIcon = level.Entity.LevelCellSpriteIcon;
                    if (levelIcon != null) { cb(levelIcon); return; }
                    level.Entity.GetSpriteIconAsync(cb);
                };
            }
            else
            {
                // The card goes black when the level hasn't been played yet.
                choice.FactionColor = LockedFrameColor;
                choice.IconLoader = QuestionLoader();
            }
            return choice;
        }

        private static RKI.CardChoice[] BuildUnitCards(SelectUnitEvent ev)
        {
            Dictionary<string, int> counts = Session != null ? Session.UnitCounts : null;
            return ev.OfferedIds
                .Select(id => BuildUnitChoice(id, CardPools.GetUnit(id), counts, true))
                .ToArray();
        }

        // An item card: its model is the named weapon, or the named projectile when
        // the weapon is missing or has nothing to render.
        public static RKI.ItemChoice BuildItemChoice(ItemDef def, bool locked = false)
        {
            if (def == null) return new RKI.ItemChoice { Label = "?", Locked = true };

            var choice = new RKI.ItemChoice
            {
                Label = def.Name,
                Description = def.Description,
                Locked = locked,
                ModelEuler = def.ModelEuler,
                ModelPrefab = () =>
                {
                    GameObject model = null;
                    try
                    {
                        if (!string.IsNullOrEmpty(def.ModelWeapon))
                            model = Utilities.GetWeapon(def.ModelWeapon);
                    }
                    catch (Exception e)
                    {
                        Log.Debug("Item model weapon '" + def.ModelWeapon + "': " + e.Message);
                    }
                    if (model == null || model.GetComponentInChildren<Renderer>(true) == null)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(def.ModelProjectile))
                                model = Utilities.GetProjectile(def.ModelProjectile);
                        }
                        catch (Exception e)
                        {
                            Log.Debug("Item model projectile '" + def.ModelProjectile + "': " + e.Message);
                        }
                    }
                    return model;
                }
            };
            RKI.MouseGlyph.ApplyRmbHint(choice);
            return choice;
        }

        // Collection view: items not yet owned show locked.
        public static RKI.ItemChoice BuildCollectionItemChoice(ItemDef def)
        {
            return BuildItemChoice(def, def == null || !CollectionStore.HasItem(def.Id));
        }

        // Face-down card: a question mark over a black card until it is revealed.
        public static RKI.CardChoice BuildMysteryChoice()
        {
            return new RKI.CardChoice
            {
                Label = "",
                Localized = false,
                DarkCard = true,
                Use3DCard = true,
                FactionColor = LockedFrameColor,
                IconLoader = QuestionLoader()
            };
        }

        // ---- Free cards ----

        // One revealed slot, from the event's stored offers.
        public static RKI.CardChoice BuildFreeCardChoice(FreeCardsEvent ev, int slot)
        {
            if (ev == null || ev.OfferedIds == null || slot < 0 || slot >= ev.OfferedIds.Count) return null;
            string id = ev.OfferedIds[slot];
            Dictionary<string, int> counts = Session != null ? Session.UnitCounts : null;
            return BuildUnitChoice(id, CardPools.GetUnit(id), counts, true);
        }

        // The full screen model. Unrevealed slots are mystery cards.
        private static RKI.CardChoice[] BuildFreeCards(FreeCardsEvent ev)
        {
            var cards = new RKI.CardChoice[ev.OfferedIds != null ? ev.OfferedIds.Count : 0];
            for (int i = 0; i < cards.Length; i++)
                cards[i] = ev.RevealedSlots != null && ev.RevealedSlots.Contains(i)
                    ? BuildFreeCardChoice(ev, i) : BuildMysteryChoice();
            return cards;
        }

        // A card was flipped over: record it (one-way, persisted) and return its
        // revealed form. Returns null when the slot was already revealed.
        public static RKI.CardChoice RevealFreeCard(int slot)
        {
            RoguelikeSession s = Session;
            FreeCardsEvent ev = s != null ? s.CurrentEvent as FreeCardsEvent : null;
            if (ev == null || ev.OfferedIds == null || slot < 0 || slot >= ev.OfferedIds.Count) return null;
            if (ev.RevealedSlots == null) ev.RevealedSlots = new List<int>();
            if (ev.RevealedSlots.Contains(slot)) return null;

            ev.RevealedSlots.Add(slot);
            SessionStore.Save(s);
            Log.Debug("Free card revealed: slot " + slot + " = " + ev.OfferedIds[slot]
                + " (" + ev.RevealedSlots.Count + "/" + ev.OfferedIds.Count + ")");
            return BuildFreeCardChoice(ev, slot);
        }

        public static bool AllFreeCardsRevealed(FreeCardsEvent ev)
        {
            if (ev == null || ev.OfferedIds == null) return false;
            for (int i = 0; i < ev.OfferedIds.Count; i++)
                if (ev.RevealedSlots == null || !ev.RevealedSlots.Contains(i)) return false;
            return true;
        }

        // Takes every revealed card and moves on. Only legal once all are revealed.
        public static bool ClaimFreeCards()
        {
            RoguelikeSession s = Session;
            FreeCardsEvent ev = s != null ? s.CurrentEvent as FreeCardsEvent : null;
            if (ev == null || !AllFreeCardsRevealed(ev)) return false;

            for (int i = 0; i < ev.OfferedIds.Count; i++)
                GrantUnit(s, ev.OfferedIds[i]);
            ev.ChosenId = "CLAIMED";
            Log.Debug("Free cards claimed: " + string.Join(", ", ev.OfferedIds.ToArray()));
            Advance();
            return true;
        }

        private static void ShowFreeCards(FreeCardsEvent ev)
        {
            if (ev.OfferedIds == null || ev.OfferedIds.Count == 0)
            {
                Log.Warn("Free cards event with no offers; skipping.");
                Advance();
                return;
            }

            bool[] revealed = new bool[ev.OfferedIds.Count];
            for (int i = 0; i < revealed.Length; i++)
                revealed[i] = ev.RevealedSlots != null && ev.RevealedSlots.Contains(i);

            RKI.FreeCardsScreen.Open(ev.TimeBonus ? "TIME BONUS" : "FREE CARDS", BuildFreeCards(ev), revealed,
                RevealFreeCard, () => ClaimFreeCards(), BackToHome);
        }

        // ---- Shop event ----

        // The shop screen's offer list for the current ShopEvent.
        public static RKI.ShopOffer[] BuildShopOffers(ShopEvent ev)
        {
            RoguelikeSession s = Session;
            Dictionary<string, int> counts = s != null ? s.UnitCounts : null;
            int money = s != null ? s.Money : 0;

            var offers = new RKI.ShopOffer[ev.OfferedIds != null ? ev.OfferedIds.Count : 0];
            for (int i = 0; i < offers.Length; i++)
            {
                string id = ev.OfferedIds[i];
                var offer = new RKI.ShopOffer
                {
                    Slot = i,
                    OfferId = id,
                    Price = Shop.PriceOf(id),
                    Sold = ev.SoldSlots != null && ev.SoldSlots.Contains(i)
                };
                if (Shop.IsItem(id))
                {
                    offer.Kind = RKI.ShopOfferKind.Item;
                    offer.Item = BuildItemChoice(ItemCatalog.ById(Shop.BareId(id)));
                }
                else
                {
                    string unitId = Shop.BareId(id);
                    offer.Kind = RKI.ShopOfferKind.Card;
                    offer.Card = BuildUnitChoice(unitId, CardPools.GetUnit(unitId), counts, true);
                }
                offer.Affordable = !offer.Sold && money >= offer.Price;
                offers[i] = offer;
            }
            return offers;
        }

        // Buys one slot: deducts gold, grants the card, and marks the slot sold.
        // Returns the new state the screen needs, or null when the buy is not legal.
        public static RKI.ShopBuyResult BuyShopOffer(int slot)
        {
            RoguelikeSession s = Session;
            ShopEvent ev = s != null ? s.CurrentEvent as ShopEvent : null;
            if (ev == null || ev.OfferedIds == null || slot < 0 || slot >= ev.OfferedIds.Count) return null;
            if (ev.SoldSlots == null) ev.SoldSlots = new List<int>();
            if (ev.SoldSlots.Contains(slot)) return null;

            string id = ev.OfferedIds[slot];
            int price = Shop.PriceOf(id);
            if (price > s.Money) return null;

            s.Money -= price;
            if (Shop.IsItem(id))
                GrantItem(s, Shop.BareId(id));
            else
                GrantUnit(s, Shop.BareId(id));
            ev.SoldSlots.Add(slot);
            SessionStore.Save(s);
            Log.Debug("Shop: bought slot " + slot + " (" + id + ") for " + price
                + "; money now " + s.Money);

            return new RKI.ShopBuyResult
            {
                Money = s.Money,
                RefreshEnabled = IsRefreshableEvent(ev) && CanAffordRefresh(s),
                RefreshCost = RefreshCost(s),
                FreeRefreshes = s.FreeRefreshes
            };
        }

        // Closes the shop and moves on; purchases were already granted as they were made.
        public static bool LeaveShop()
        {
            RoguelikeSession s = Session;
            ShopEvent ev = s != null ? s.CurrentEvent as ShopEvent : null;
            if (ev == null) return false;
            ev.ChosenId = "CONTINUE";
            Log.Debug("Shop left with " + (ev.SoldSlots != null ? ev.SoldSlots.Count : 0) + " slot(s) bought.");
            Advance();
            return true;
        }

        private static RKI.RefreshDescriptor BuildShopRefresh(ShopEvent ev)
        {
            var refresh = BuildRefresh(() => Array.Empty<RKI.CardChoice>());
            var inner = refresh.OnRefresh;
            refresh.OnRefresh = () =>
            {
                var result = inner();
                if (result != null) result.Offers = BuildShopOffers(ev);
                return result;
            };
            return refresh;
        }

        private static void ShowShop(ShopEvent ev)
        {
            if (ev.OfferedIds == null || ev.OfferedIds.Count == 0)
            {
                Log.Warn("Shop event with no offers; skipping.");
                Advance();
                return;
            }
            RKI.ShopScreen.Open("SHOP", BuildShopOffers(ev), BuyShopOffer, BuildShopRefresh(ev),
                () => LeaveShop(), BackToHome);
        }

        private static RKI.RefreshDescriptor BuildRefresh(Func<RKI.CardChoice[]> rebuild)
        {
            RoguelikeSession s = Session;
            return new RKI.RefreshDescriptor
            {
                Cost = RefreshCost(s),
                Free = s != null ? s.FreeRefreshes : 0,
                Enabled = s != null && IsRefreshableEvent(s.CurrentEvent) && CanAffordRefresh(s),
                OnRefresh = () =>
                {
                    if (!RefreshOffers()) return null;
                    RoguelikeSession after = Session;
                    return new RKI.RefreshResult
                    {
                        Cards = rebuild(),
                        Money = after.Money,
                        NextCost = RefreshCost(after),
                        NextFree = after.FreeRefreshes,
                        NextEnabled = IsRefreshableEvent(after.CurrentEvent) && CanAffordRefresh(after)
                    };
                }
            };
        }

        // The wired-up screens call these when the player picks a card. Forfeiting is mutually exclusive with picking -
        // once you pick a unit, the round is committed and the forfeit choice is gone.

        private static void ShowUnitSelect(SelectUnitEvent ev)
        {
            RKI.CardSelectScreen.Open(
                ev.TimeBonus ? "TIME BONUS - CHOOSE A UNIT" : "CHOOSE A UNIT",
                BuildUnitCards(ev),
                ChooseUnitCard,
                "FORFEIT  +" + GoldGain(Session, ForfeitReward),
                () => Forfeit(),
                BackToHome,
                forfeitAllowed: ForfeitAllowed(),
                markChosen: true,
                refresh: BuildRefresh(() => BuildUnitCards(ev)));
        }

        // Opens the deck viewer.
        public static void OpenDeckViewer()
        {
            RKI.DeckViewerScreen.Open();
        }

        private static void ShowFactionBonusSelect(SelectFactionBonusEvent ev)
        {
            Faction faction = FactionBonuses.Find(ev.FactionId);
            if (ev.OfferedIds == null || ev.OfferedIds.Count == 0)
            {
                Log.Warn("Faction bonus event with no offers; skipping.");
                Advance();
                return;
            }
            string factionName = faction != null && faction.Entity != null
                ? (Localizer.GetSinglePhrase(faction.Entity.Name) ?? "FACTION")
                : "FACTION";
            RKI.CardSelectScreen.Open(
                factionName.ToUpperInvariant() + " BONUS - CHOOSE A CARD",
                BuildBonusCards(ev, faction),
                ChooseFactionBonusCard,
                null,
                null,
                BackToHome,
                forfeitAllowed: true,
                markChosen: true,
                refresh: BuildRefresh(() => BuildBonusCards(ev, faction)));
        }

        private static RKI.CardChoice[] BuildBonusCards(SelectFactionBonusEvent ev, Faction faction)
        {
            Dictionary<string, int> counts = Session != null ? Session.UnitCounts : null;
            return ev.OfferedIds
                .Select(id => BuildBonusChoice(FactionBonusCatalog.ById(id), faction, counts))
                .ToArray();
        }

        public static void ChooseFactionBonusCard(int index)
        {
            RoguelikeSession s = Session;
            SelectFactionBonusEvent ev = s != null ? s.CurrentEvent as SelectFactionBonusEvent : null;
            if (ev == null || ev.OfferedIds == null || index < 0 || index >= ev.OfferedIds.Count) return;

            string id = ev.OfferedIds[index];
            ev.ChosenId = id;
            s.FactionBonuses.Add(new FactionBonusPick
            {
                FactionId = ev.FactionId,
                BonusId = id,
                Milestone = ev.Milestone
            });
            Log.Debug("Faction bonus chosen: " + id + " for faction " + ev.FactionId
                + " (milestone " + ev.Milestone + ")");
            ApplyOneOffBonus(s, ev.FactionId, FactionBonusCatalog.ById(id));
            CollectionStore.RecordBonus(id);
            Advance();
        }

        // One-off bonuses (Refresh, Mitosis) act the moment they are taken instead of
        // waiting for battles or unit draws.
        private static void ApplyOneOffBonus(RoguelikeSession s, string factionId, FactionBonusDef def)
        {
            if (s == null || def == null || !def.OneOff) return;
            switch (def.Kind)
            {
                case FactionBonusKind.Refresh:
                {
                    // +1 free refresh per copy of the faction's units already in the deck.
                    int copies = FactionBonuses.UnitCopiesInFaction(s, factionId);
                    s.FreeRefreshes += copies;
                    Log.Debug("Refresh bonus: +" + copies + " free refresh(es), now " + s.FreeRefreshes + ".");
                    break;
                }
                case FactionBonusKind.Mitosis:
                {
                    // Doubles the count of every owned card from the faction.
                    int added = 0;
                    foreach (string id in s.UnitCounts.Keys.ToList())
                    {
                        if (s.UnitCounts[id] <= 0 || FactionBonuses.FactionIdOfUnit(id) != factionId) continue;
                        added += s.UnitCounts[id];
                        s.UnitCounts[id] *= 2;
                    }
                    Log.Debug("Mitosis bonus: " + added + " member card(s) duplicated.");
                    break;
                }
            }
        }

        // Forfeit converts the unit pick for [ForfeitReward] gold and is only offered
        // once the run has at least one card in its deck.
        private static bool ForfeitAllowed()
        {
            RoguelikeSession s = Session;
            return s != null && s.UnitCounts.Values.Sum() > 0;
        }

        private static void ShowLevelSelect(SelectLevelEvent ev)
        {
            RKI.CardSelectScreen.Open(
                "CHOOSE A LEVEL",
                BuildLevelCards(ev),
                ChooseLevelCard,
                null,
                null,
                BackToHome,
                forfeitAllowed: true,
                markChosen: false,
                refresh: BuildRefresh(() => BuildLevelCards(ev)));
        }

        private static RKI.CardChoice[] BuildLevelCards(SelectLevelEvent ev)
        {
            int[] percents = CardPools.CashBonusPercents(ev.OfferedIds);
            int money = Session != null ? Session.Money : 0;
            Faction skull = CardPools.SkullFaction();
            var cards = new RKI.CardChoice[ev.OfferedIds.Count];
            for (int i = 0; i < cards.Length; i++)
            {
                string id = ev.OfferedIds[i];
                TABSCampaignLevelAsset level = CardPools.GetLevel(id);
                if (level == null)
                {
                    cards[i] = new RKI.CardChoice { Label = id, Localized = false };
                    continue;
                }

                Faction faction = CardPools.DominantFaction(level);
                // Includes item round gold and the crown penalty, so the displayed amount
                // matches what the pick will actually grant.
                int total = GoldGain(Session, CardPools.LevelIncome(money, percents[i], ev.BaseIncome + Items.RoundGold(Session)));
                // Zero-income levels read dimmed.
                Color Coin = RKI.CoinHud.TextColor;
                Color incomeColor = total > 0 ? Coin : new Color(Coin.r, Coin.g, Coin.b, 0.55f);
                cards[i] = new RKI.CardChoice
                {
                    Label = level.Entity.Name,
                    Localized = true,
                    Badge = CardPools.ArmyValueOf(level).ToString(),
                    BadgeIconLoader = skull != null
                        ? (Action<Action<Sprite>>)(cb => skull.Entity.GetSpriteIconAsync(cb))
                        : null,
                    BadgeIconCount = CardPools.DifficultySkulls(percents[i]),
                    Badge2 = "+" + total,
                    Badge2Color = incomeColor,
                    BottomLabel = "+" + total,
                    BottomLabelColor = incomeColor,
                    BottomLabelIcon = RKI.CoinHud.CoinSprite,
                    BottomLabelIconColor = RKI.CoinHud.IconColor,
                    FactionLabel = null,
                    DarkCard = true,
                    Use3DCard = true,
                    WideIcon = true,
                    MultilineLabel = true,
                    FactionColor = faction != null ? (Color?)faction.m_FactionColor : null,
                    FactionIconLoader = faction != null
                        ? (Action<Action<Sprite>>)(cb => faction.Entity.GetSpriteIconAsync(cb))
                        : null,
                    IconLoader = cb =>
                    {
                        Sprite levelIcon = level.Entity.LevelCellSpriteIcon;
                        if (levelIcon != null) { cb(levelIcon); return; }
                        level.Entity.GetSpriteIconAsync(cb);
                    },
                };
            }
            return cards;
        }

        public static void ChooseUnitCard(int index)
        {
            RoguelikeSession s = Session;
            SelectUnitEvent ev = s != null ? s.CurrentEvent as SelectUnitEvent : null;
            if (ev == null || ev.OfferedIds == null || index < 0 || index >= ev.OfferedIds.Count) return;

            string id = ev.OfferedIds[index];
            ev.ChosenId = id;
            GrantUnit(s, id);
            Advance();
        }

        // Grants one copy of a unit: the run's deck and name first, then the
        // lifetime collection.
        // Also queues a faction bonus select when this grant completes another of
        // the faction's progression milestones.
        internal static void GrantUnit(RoguelikeSession s, string id)
        {
            if (s == null || string.IsNullOrEmpty(id)) return;

            s.UnitCounts.TryGetValue(id, out int before);
            s.UnitCounts[id] = before + 1;
            UnitBlueprint unit = CardPools.GetUnit(id);
            if (unit != null)
                s.UnitNames[id] = unit.Entity.Name;
            CollectionStore.RecordUnit(id);
            Log.Debug("Unit granted: " + id + " (now x" + s.UnitCounts[id] + ")");

            QueueFactionBonusIfEarned(s, unit, wasOwned: before > 0);
        }

        // Grants one copy of a player item. One-off effects fire right now;
        // everything else is read back from the owned list when a battle is set up.
        internal static void GrantItem(RoguelikeSession s, string itemId)
        {
            ItemDef def = ItemCatalog.ById(itemId);
            if (s == null || def == null) return;
            if (s.Items == null) s.Items = new List<string>();
            s.Items.Add(itemId);
            CollectionStore.RecordItem(itemId);
            Log.Debug("Item granted: " + itemId + " (now x" + Items.CountOwned(s, itemId)
                + "; " + Items.Summary(s) + ")");
            ApplyOneOffItem(s, def);
        }

        // One-off item effects, applied at buy time.
        private static void ApplyOneOffItem(RoguelikeSession s, ItemDef def)
        {
            if (s == null || def == null || !def.OneOff) return;
            switch (def.Kind)
            {
                case ItemKind.FreeRefreshes:
                {
                    int granted = Mathf.RoundToInt(def.Magnitude);
                    s.FreeRefreshes += granted;
                    Log.Debug(def.Name + ": +" + granted + " free refresh(es), now " + s.FreeRefreshes + ".");
                    break;
                }
                case ItemKind.ButcherKnife:
                {
                    // Each owned copy is either doubled (chance = Magnitude) or removed.
                    var rng = new System.Random(s.Seed + 31 * Items.TotalOwned(s) + 7);
                    int extras = 0, collapsed = 0;
                    foreach (string id in s.UnitCounts.Keys.ToList())
                    {
                        int n = s.UnitCounts[id];
                        if (n <= 0) continue;
                        int removed = 0;
                        for (int i = 0; i < n; i++)
                        {
                            if (rng.NextDouble() < def.Magnitude) { removed += 2; extras++; }
                            else collapsed++;
                        }
                        s.UnitCounts[id] = removed;
                    }
                    // Safety: the deck must never end empty.
                    if (s.UnitCounts.Values.All(v => v <= 0))
                    {
                        string first = s.UnitCounts.Keys.FirstOrDefault();
                        if (first != null) s.UnitCounts[first] = 1;
                    }
                    Log.Debug(def.Name + ": " + extras + " card(s) duplicated, " + collapsed + " removed.");
                    break;
                }
            }
        }

        // Where a bonus select queued right now goes: right after the current event,
        // behind bonus selects already waiting - so pending layers stack in the order
        // their milestones were crossed.
        private static int QueueInsertIndex(RoguelikeSession s)
        {
            int insert = s.CurrentIndex + 1;
            while (insert < s.Events.Count && s.Events[insert] is SelectFactionBonusEvent) insert++;
            return insert;
        }

        // Milestone card counts crossed by a unique-card count change, minus every
        // milestone already claimed for the faction - claimed ones never reward again.
        public static List<int> UnclaimedCrossings(RoguelikeSession s, string factionId,
                                                   int before, int after, int total)
        {
            List<int> crossed = FactionMilestones.CrossedAll(before, after, total);
            if (s != null && factionId != null && s.ClaimedMilestones != null
                && s.ClaimedMilestones.TryGetValue(factionId, out List<int> claimed) && claimed != null)
                crossed.RemoveAll(claimed.Contains);
            return crossed;
        }

        // Queues a faction bonus select (inserted ahead of any pending events) for
        // every progression milestone crossed by a unit just added - normally exactly
        // one, more on large jumps. A copy of an already owned unit does not raise the
        // unique count, so it crosses nothing.
        private static void QueueFactionBonusIfEarned(RoguelikeSession s, UnitBlueprint unit, bool wasOwned)
        {
            if (s == null || unit == null) return;
            Faction faction = CardPools.PrimaryFactionForUnit(unit);
            string factionId = FactionBonuses.IdOf(faction);
            if (factionId == null) return;

            FactionUniqueCounts(faction, s.UnitCounts, out int owned, out int total);
            int beforeCount = wasOwned ? owned : owned - 1;
            List<int> crossed = UnclaimedCrossings(s, factionId, beforeCount, owned, total);

            if (crossed.Count == 0) return;

            // Bonus budget: one layer per remaining unclaimed, unqueued bonus of the
            // faction. Past that the milestone passes silently - no empty/duplicate layers.
            int remaining = FactionBonuses.RemainingIds(s, factionId).Count;
            int layers = Mathf.Min(crossed.Count, remaining);
            string crossedText = string.Join(",", crossed.Select(m => m.ToString()).ToArray());
            if (layers == 0)
            {
                Log.Debug("Faction milestones [" + crossedText + "] for " + factionId
                    + " but every bonus is already owned; no bonus event queued.");
                return;
            }

            // Claimed-milestone record: permanent, what stops both re-rewards and
            // back-rewards no matter how the count moves afterwards.
            if (!s.ClaimedMilestones.TryGetValue(factionId, out List<int> claimed))
                s.ClaimedMilestones[factionId] = claimed = new List<int>();

            int queueInsert = QueueInsertIndex(s);
            for (int i = 0; i < layers; i++)
            {
                claimed.Add(crossed[i]);
                s.Events.Insert(queueInsert + i, new SelectFactionBonusEvent
                {
                    FactionId = factionId,
                    Milestone = crossed[i],
                    CardCount = 3
                });
            }
            Log.Debug("Faction milestones [" + crossedText + "] reached for " + factionId
                + " (" + beforeCount + " -> " + owned + " / " + total + "): " + layers
                + " bonus select(s) queued"
                + (layers < crossed.Count ? " (capped by remaining bonuses)" : "") + ".");
        }

        public static bool Forfeit()
        {
            RoguelikeSession s = Session;
            SelectUnitEvent ev = s != null ? s.CurrentEvent as SelectUnitEvent : null;
            if (ev == null) return false;

            ev.ChosenId = "FORFEIT";
            s.Money += GoldGain(s, ForfeitReward);
            Log.Debug("Forfeited unit pick; money now " + s.Money);
            Advance();
            return true;
        }

        public static void ChooseLevelCard(int index)
        {
            RoguelikeSession s = Session;
            SelectLevelEvent ev = s != null ? s.CurrentEvent as SelectLevelEvent : null;
            if (ev == null || ev.OfferedIds == null || index < 0 || index >= ev.OfferedIds.Count) return;

            string id = ev.OfferedIds[index];
            ev.ChosenId = id;

            // remember the level so the Battle event can launch it
            s.PendingLevelId = id;

            int bonus = CardPools.CashBonusPercents(ev.OfferedIds)[index];
            int before = s.Money;
            s.Money += GoldGain(s, CardPools.LevelIncome(s.Money, bonus, ev.BaseIncome + Items.RoundGold(s)));
            Log.Debug("Level chosen: " + id + " (+" + ev.BaseIncome + " income, +" + bonus
                + "% cash: " + before + " -> " + s.Money + ")");
            Advance();
        }

        private static void Advance()
        {
            RoguelikeSession s = Session;
            s.CurrentIndex++;
            EnsureOffers(s);
            SessionStore.Save(s);
            ShowCurrentEvent();
        }

        // Called when Harmony wraps up a battle initiated by us. Advances past the
        // Battle event so the next show picks up the reward or loss screen.
        public static void CompleteBattle()
        {
            RoguelikeSession s = Session;
            if (s == null) return;

            if (!string.IsNullOrEmpty(s.PendingLevelId))
            {
                s.PlayedLevelIds.Add(s.PendingLevelId);
                s.PendingLevelId = null;
            }

            // Roll the speed bonus once, when the battle completes; the result is kept
            // for the roll screen, and a win queues one free card.
            if (SpeedIncentiveTimer.Active)
            {
                float chance = SpeedIncentiveTimer.ChancePercent;
                float rolled = (float)new System.Random().NextDouble(); // 0..1
                bool won = rolled * 100f < chance;
                RoguelikeState.PendingBonusRoll = new BonusRollResult
                {
                    ChancePercent = chance,
                    Value01 = rolled,
                    Success = won
                };
                if (won)
                {
                    s.Events.Insert(s.CurrentIndex + 1,
                        new FreeCardsEvent { CardCount = 1, TimeBonus = true });
                    Log.Debug("Speed bonus roll WON at " + chance.ToString("0.#") + "% (rolled "
                        + (rolled * 100f).ToString("0.#") + "): one free card queued.");
                }
                else
                {
                    Log.Debug("Speed bonus roll lost at " + chance.ToString("0.#") + "% (rolled "
                        + (rolled * 100f).ToString("0.#") + ").");
                }
            }

            s.CurrentIndex++;
            EnsureOffers(s);
            SessionStore.Save(s);
        }

        public static void LaunchBattle()
        {
            if (RoguelikeState.BattleActive) return;

            RoguelikeSession s = Session;
            if (s == null || !(s.CurrentEvent is BattleEvent))
            {
                Log.Warn("LaunchBattle called without a pending Battle event.");
                return;
            }

            if (string.IsNullOrEmpty(s.PendingLevelId))
            {
                Log.Warn("No pending level id; cannot launch battle.");
                return;
            }

            TABSCampaignLevelAsset sourcelevel = CardPools.GetLevel(s.PendingLevelId);
            if (sourcelevel == null)
            {
                Log.Error("Pending level not found: " + s.PendingLevelId);
                return;
            }

            TABSCampaignLevelAsset levelToPlay = UnityEngine.Object.Instantiate(sourcelevel);

            // The round's budget is the player's gold plus any faction gold bonus,
            // never below 1.
            int goldBonus = FactionBonuses.GoldBudgetBonus(s);
            levelToPlay.m_budget = Mathf.Max(1, s.Money + goldBonus);

            var deckUnits = s.UnitCounts
                .Where(kv => kv.Value > 0)
                .Select(kv => CardPools.GetUnit(kv.Key))
                .Where(u => u != null)
                .ToArray();
            levelToPlay.AllowedUnits = deckUnits;
            // The allowed factions are those of the deck's units.
            levelToPlay.AllowedFactions = CardPools.FactionsForUnits(deckUnits);
            var c = ScriptableObject.CreateInstance<TABSCampaignAsset>();
            c.SetData("Roguelike", new TABSCampaignLevelAsset[] { levelToPlay });

            RoguelikeState.CurrentLevelAsset = levelToPlay;
            RoguelikeState.CurrentLevelFactionId = FactionBonuses.IdOf(CardPools.DominantFaction(sourcelevel));
            RoguelikeState.BattleActive = true;
            CollectionStore.RecordLevel(s.PendingLevelId);
            RoguelikeState.LastResultWin = false;
            RoguelikeState.PendingBonusRoll = null;
            Log.Info("Launching battle: " + sourcelevel.Entity.Name + " budget=" + levelToPlay.m_budget
                + " (money=" + s.Money + " goldBonus=" + goldBonus + ") roster=" + deckUnits.Length
                + " factions=" + levelToPlay.AllowedFactions.Length);

            // Close every roguelike screen before loading the battle.
            CloseAllScreens();

            CampaignPlayerDataHolder.StartedPlayingNewCampaign(c, 0, false, false);
            GameStateManager gameStateManager = ServiceLocator.GetService<GameStateManager>();
            if (gameStateManager != null && gameStateManager.GameState != GameState.Reward)
            {
                gameStateManager.EnterNoneState();
            }
            TABSSceneManager.LoadCampaign();
        }

        public static object SessionSummary()
        {
            RoguelikeSession s = Session;
            if (s == null) return null;
            CardSelectEvent card = s.CurrentEvent as CardSelectEvent;
            SelectLevelEvent levels = s.CurrentEvent as SelectLevelEvent;
            ShopEvent shop = s.CurrentEvent as ShopEvent;
            FreeCardsEvent free = s.CurrentEvent as FreeCardsEvent;
            object shopSummary = null;
            if (shop != null && shop.OfferedIds != null)
            {
                RKI.ShopOffer[] offers = BuildShopOffers(shop);
                shopSummary = new Dictionary<string, object>
                {
                    { "itemCount", shop.ItemCount },
                    { "unsold", offers.Count(o => !o.Sold) },
                    { "offers", offers.Select(o => (object)new Dictionary<string, object>
                        {
                            { "slot", o.Slot },
                            { "kind", o.Kind.ToString().ToLowerInvariant() },
                            { "id", Shop.BareId(o.OfferId) },
                            { "price", o.Price },
                            { "sold", o.Sold },
                            { "affordable", o.Affordable }
                        }).ToList() }
                };
            }
            List<object> levelBonuses = null;
            if (levels != null && levels.OfferedIds != null && levels.OfferedIds.Count > 0)
            {
                levelBonuses = new List<object>();
                int[] percents = CardPools.CashBonusPercents(levels.OfferedIds);
                for (int i = 0; i < percents.Length; i++)
                    levelBonuses.Add(new Dictionary<string, object>
                    {
                        { "percent", percents[i] },
                        { "amount", CardPools.CashBonusAmount(s.Money, percents[i]) },
                        { "base", levels.BaseIncome },
                        { "total", GoldGain(s, CardPools.LevelIncome(s.Money, percents[i], levels.BaseIncome + Items.RoundGold(s))) },
                        { "skulls", CardPools.DifficultySkulls(percents[i]) }
                    });
            }
            return new Dictionary<string, object>
            {
                { "money", s.Money },
                { "levelBaseIncome", levels != null ? (object)levels.BaseIncome : null },
                { "items", s.Items },
                { "itemHealthMultiplier", Items.HealthMultiplier(s) },
                { "itemEffects", Items.Summary(s) },
                { "itemRoundGold", Items.RoundGold(s) },
                { "itemExtraOptions", Items.ExtraOptions(s) },
                { "crownLevel", s.CrownLevel },
                { "crownGoldMultiplier", CrownGoldMultiplier(s) },
                { "refreshLocked", Items.RefreshLocked(s) },
                { "shop", shopSummary },
                { "revealed", free != null ? free.RevealedSlots : null },
                { "allRevealed", free != null ? (object)AllFreeCardsRevealed(free) : null },
                { "refreshesUsed", s.RefreshesUsed },
                { "refreshCost", RefreshCost(s) },
                { "freeRefreshes", s.FreeRefreshes },
                { "claimedMilestones", s.ClaimedMilestones },
                { "refreshAllowed", (IsRefreshableEvent(s.CurrentEvent) && CanAffordRefresh(s)) },
                { "eventRefreshCount", card != null ? (object)card.RefreshCount : null },
                { "levelBonuses", levelBonuses },
                { "goldBudgetBonus", FactionBonuses.GoldBudgetBonus(s) },
                { "factionBonusCount", s.FactionBonuses != null ? s.FactionBonuses.Count : 0 },
                { "currentIndex", s.CurrentIndex },
                { "eventCount", s.Events.Count },
                { "currentEvent", s.CurrentEvent != null ? s.CurrentEvent.Type.ToString() : null },
                { "offered", card != null ? card.OfferedIds : null },
                { "units", s.UnitCounts },
                { "unitNames", s.UnitNames },
                { "pendingLevel", s.PendingLevelId },
                { "playedLevels", s.PlayedLevelIds },
                { "completed", s.Completed },
                { "completedBattles", s.PlayedLevelIds != null ? s.PlayedLevelIds.Count : 0 },
                { "levelSelectPercentile", levels != null ? (object)levels.DifficultyPercentile : null },
                { "levelSelectDeviation", levels != null ? (object)levels.DifficultyDeviation : null },
                { "continueLabel", BuildContinueLabel() }
            };
        }

        // Locked-card frame color.
        private static readonly Color LockedFrameColor = Color.black;
    }
}
