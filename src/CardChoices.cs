/*
 * Turns units, faction bonuses, enemy modifiers, items, levels and shop stock into the card view
 * models that the card UI draws. Most builders read the current run from RoguelikeState.Current
 * for deck counts, money and tuning, and still work when it is null by passing null counts or zero
 * money. Each event-level builder maps every offered id to one card builder, so card order always
 * matches offer order. Icons and item models are handed out as deferred loaders that run only when
 * the UI invokes them. Collection builders reuse the same shapes, then swap in a black frame and
 * the question-mark glyph for entries that CollectionStore has not recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using RoguelikeMode.Roguelike.UI;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    // Builders that turn game objects into showcase cards.
    public static class CardChoices
    {
        // Faction whose colour and icon dress collection bonus and modifier cards.
        public const string CollectionBonusFactionName = "FACTION_SECRET";

        // Alpha of the gold reward on levels that pay nothing.
        private const float ZeroGoldAlpha = 0.55f;

        /// <summary>
        /// Frame colour that replaces the faction colour on every locked or undiscovered card, so
        /// all hidden entries look alike.
        /// </summary>
        private static readonly Color LockedFrameColor = Color.black;

        // Item model overrides that failed to load, warned once each.
        private static readonly HashSet<string> modelWarned = new HashSet<string>();

        /// <summary>
        /// Core unit card, reused by pick events, the deck view, the shop, freebies and the
        /// collection. With counters on it shows the faction roster counter and an "N in deck"
        /// line, and it flags milestones that picking this unit would cross.
        /// </summary>
        public static CardChoice BuildUnitChoice(string id, UnitBlueprint unit, Dictionary<string, int> counts,
            bool includeVoice, bool counters = true)
        {
            // An unknown id still yields a card, labelled with the raw id and not localized
            // because the id is no localization key.
            if (unit == null)
            {
                return new CardChoice { Label = id, Localized = false, DarkCard = true };
            }
            Faction faction = FactionLookup.PrimaryFactionForUnit(unit);
            // TryGetValue writes 0 on a miss, so owned is 0 both for a unit missing from the deck
            // and for null counts.
            int owned = 0;
            if (counts != null) counts.TryGetValue(id, out owned);
            int unitCap;
            int rosterSize;
            // The first out value is what the roster counter shows on the left, as in "3 / 8", and
            // a negative value hides the counter.
            RunGrants.FactionUniqueCounts(faction, counts, out unitCap, out rosterSize);
            // Faction milestone: only for a unit not yet owned, because adding it moves the
            // faction's count from unitCap to unitCap + 1. For example, with unitCap 3 and
            // rosterSize 8, the card is flagged when RunGrants reports an unclaimed crossing
            // between 3 and 4.
            bool milestone = owned == 0 && unitCap >= 0 && rosterSize > 0
                && RunGrants.UnclaimedCrossings(RoguelikeState.Current,
                        FactionLookup.IdOf(faction), unitCap, unitCap + 1, rosterSize).Count > 0;
            // Unit milestone needs real counts, an unclaimed crossing from owned to owned + 1 for
            // this id, and at least one unit bonus left to grant. Without that last check, a
            // crossing with nothing left to give would still light up.
            bool unitMilestone = counters && counts != null
                && RunGrants.UnclaimedUnitCrossings(RoguelikeState.Current, id, owned, owned + 1).Count > 0
                && UnitBonusRules.RemainingIds(RoguelikeState.Current, id).Count > 0;
            CardChoice card = new CardChoice
            {
                Label = unit.Entity.Name,
                Localized = true,
                Badge = CostRules.DisplayCost(unit).ToString(),
                Milestone = milestone,
                UnitMilestone = unitMilestone,
                DarkCard = true,
                FactionColor = faction != null ? faction.m_FactionColor : (Color?)null,
                IconLoader = IconLoader(unit),
                FactionIconLoader = IconLoader(faction),
                FactionLabel = RosterLabel(counters, unitCap, rosterSize),
                BottomLabel = counters ? owned + " in deck" : null,
                Use3DCard = true
            };
            if (includeVoice)
            {
                // The voice is bound to the pick start, not to card creation, so building cards
                // for display alone stays silent.
                card.OnPickStart = () => MenuAudio.PlayUnitVoice(unit);
            }
            return card;
        }

        // Model source: prefab bundle, then the game's own weapon, then its projectile.
        private static void NoteModelFailure(string itemId, string source, Exception e)
        {
            // HashSet.Add returns false for a key already present, and the key joins item id and
            // source. Each item therefore warns once per failing source, however often its model
            // is requested.
            if (!modelWarned.Add(itemId + "|" + source)) return;
            Log.Warn("Item '" + itemId + "' model " + source
                + " failed to load, trying the next source: " + e.Message);
        }

        // Question-mark glyph for locked and undiscovered cards.
        private static Action<Action<Sprite>> QuestionLoader()
        {
            // The sprite is read once, when the loader is made. If it is null then, the callback
            // is never invoked and the card keeps whatever icon it had.
            Sprite question = GlyphBackdrop.QuestionSprite;
            return cb => { if (question != null) cb(question); };
        }

        private static Action<Action<Sprite>> IconLoader(Faction faction)
        {
            // A null faction gives a null loader, and callers store that as "no icon".
            if (faction == null) return null;
            return cb => faction.Entity.GetSpriteIconAsync(sprite => cb(sprite));
        }

        internal static Action<Action<Sprite>> IconLoader(UnitBlueprint unit)
        {
            if (unit == null || unit.Entity == null) return null;
            // Units with no Entity get no loader, just as a null unit does.
            return cb => unit.Entity.GetSpriteIconAsync(sprite => cb(sprite));
        }

        private static Action<Action<Sprite>> LevelIconLoader(TABSCampaignLevelAsset level)
        {
            return cb =>
            {
                // A pre-baked level cell sprite is delivered at once. Only without one does the
                // loader fall back to the asynchronous icon request.
                Sprite baked = level.Entity.LevelCellSpriteIcon;
                if (baked != null)
                {
                    cb(baked);
                    return;
                }
                level.Entity.GetSpriteIconAsync(cb);
            };
        }

        // "owned / total" counter, hidden when counters are off or a count is unknown.
        private static string RosterLabel(bool counters, int owned, int total)
        {
            // Negative counts mean unknown, so the label is dropped rather than showing something
            // like "-1 / 8".
            if (!counters || owned < 0 || total < 0) return null;
            return owned + " / " + total;
        }

        // Collection mode passes no counts. Units that won a run get the gold
        // frame; undiscovered ones hide behind the question-mark glyph.
        public static CardChoice BuildCollectionUnitChoice(string id, UnitBlueprint unit)
        {
            // The discovery state is read before the base card is built. Counts are null and
            // counters are off, so no deck line, roster counter or unit milestone is shown.
            bool unlocked = CollectionStore.HasUnit(id);
            CardChoice card = BuildUnitChoice(id, unit, null, false, false);
            // The gold frame needs both discovery and a recorded winning run, so an undiscovered
            // unit never gets one.
            card.GoldFrame = unlocked && CollectionStore.HasWinningUnit(id);
            // A null unit already came back as the bare id card and is left as is, as are
            // discovered units.
            if (unlocked || unit == null) return card;
            card.FactionColor = LockedFrameColor;
            card.IconLoader = QuestionLoader();
            card.Milestone = false;   // nothing to be owed
            return card;
        }

        public static CardChoice BuildCollectionBonusChoice(FactionBonusDef def)
        {
            // The host faction is looked up by entity name on every call. If no playable faction
            // has that name, the colour and both icons end up null.
            bool unlocked = CollectionStore.HasBonus(def.Id);
            Faction host = FactionLookup.PlayableFactions()
                .FirstOrDefault(f => f.Entity.Name == CollectionBonusFactionName);
            // One loader serves as the faction corner icon in both states. The main icon switches
            // to the question mark when locked, while the description stays readable.
            Action<Action<Sprite>> hostIcon = IconLoader(host);
            CardChoice card = new CardChoice
            {
                Label = def.Title,
                Localized = false,
                Description = FactionBonusCatalog.DescribeGeneric(def),
                DarkCard = true,
                FactionColor = unlocked
                    ? (host != null ? host.m_FactionColor : (Color?)null)
                    : LockedFrameColor,
                IconLoader = unlocked ? hostIcon : QuestionLoader(),
                FactionIconLoader = hostIcon,
                Use3DCard = true,
                MultilineLabel = false
            };
            // Adds the right-mouse hint labelled "Description" to the card.
            MouseGlyph.ApplyRmbHint(card, "Description");
            return card;
        }

        public static CardChoice BuildCollectionModifierChoice(EnemyModifierDef def)
        {
            // Mirrors the collection bonus card: same host faction, frame and icon rules, but the
            // name is upper-cased and the text comes from ModifierText.
            bool unlocked = CollectionStore.HasModifier(def.Id);
            Faction host = FactionLookup.PlayableFactions()
                .FirstOrDefault(f => f.Entity.Name == CollectionBonusFactionName);
            Action<Action<Sprite>> hostIcon = IconLoader(host);
            CardChoice card = new CardChoice
            {
                Label = def.Name.ToUpperInvariant(),
                Localized = false,
                Description = ModifierText(def),
                DarkCard = true,
                FactionColor = unlocked
                    ? (host != null ? host.m_FactionColor : (Color?)null)
                    : LockedFrameColor,
                IconLoader = unlocked ? hostIcon : QuestionLoader(),
                FactionIconLoader = hostIcon,
                Use3DCard = true,
                MultilineLabel = false
            };
            MouseGlyph.ApplyRmbHint(card, "Description");
            return card;
        }

        public static CardChoice BuildDeckUnitChoice(string id, UnitBlueprint unit, bool sellable)
        {
            // With no run in progress, counts stay null, so the card shows no milestones tied to
            // deck counts.
            Dictionary<string, int> counts = RoguelikeState.Current != null
                ? RoguelikeState.Current.UnitCounts : null;
            // Counters are off because the deck view needs no roster counter or "in deck" line.
            // The bottom slot is then free for the sell prompt.
            CardChoice card = BuildUnitChoice(id, unit, counts, false, false);
            if (sellable)
            {
                // The sell value is read from the current run for this id. A value of 4 gives
                // "Sell? " followed by the gain-styled "+4".
                card.BottomLabel = "Sell? " + CoinHud.GainAmount(
                    "+" + RunEconomy.SellValue(RoguelikeState.Current, id));
                card.BottomLabelColor = null;   // the gain tone comes from GainAmount
                card.BottomLabelIcon = CoinHud.CoinSprite;
                card.BottomLabelIconColor = CoinHud.IconColor;
            }
            return card;
        }

        public static CardChoice BuildCollectionLevelChoice(TABSCampaignLevelAsset level)
        {
            // A level or entity that is missing gets a bare "?" card, since every later step reads
            // level.Entity.
            if (level == null || level.Entity == null)
            {
                return new CardChoice { Label = "?", Localized = false, DarkCard = true };
            }
            // Collection levels are keyed by their entity GUID converted by CardPools.IdToString,
            // not by the raw asset.
            bool unlocked = CollectionStore.HasLevel(CardPools.IdToString(level.Entity.GUID));
            Faction faction = FactionLookup.DominantFaction(level);
            CardChoice card = new CardChoice
            {
                Label = level.Entity.Name,
                Localized = true,
                Badge = LevelPool.ArmyValueOf(level).ToString(),
                DarkCard = true,
                FactionColor = faction != null ? faction.m_FactionColor : (Color?)null,
                FactionIconLoader = IconLoader(faction),
                Use3DCard = true,
                MultilineLabel = true
            };
            // Locked levels keep their name and army value badge. Only the frame and icon change,
            // and they keep the default icon shape instead of the wide one used for the level
            // image.
            if (unlocked)
            {
                card.WideIcon = true;
                card.IconLoader = LevelIconLoader(level);
            }
            else
            {
                card.FactionColor = LockedFrameColor;
                card.IconLoader = QuestionLoader();
            }
            return card;
        }

        internal static CardChoice[] BuildUnitCards(SelectUnitEvent ev)
        {
            Dictionary<string, int> counts = RoguelikeState.Current != null
                ? RoguelikeState.Current.UnitCounts : null;
            // Voice is on and counters keep their default, so each offered unit shows deck and
            // roster counts.
            return ev.OfferedIds
                .Select(id => BuildUnitChoice(id, CardPools.GetUnit(id), counts, true))
                .ToArray();
        }

        /// <summary>
        /// Item card whose 3D model is resolved lazily, through the ModelPrefab delegate, only when
        /// the UI asks for it. A null definition gives a locked "?" card with no model.
        /// </summary>
        public static ItemChoice BuildItemChoice(ItemDef def, bool locked = false)
        {
            if (def == null)
            {
                return new ItemChoice { Label = "?", Locked = true };
            }
            ItemChoice card = new ItemChoice
            {
                Label = def.Name,
                Description = def.Description,
                Locked = locked,
                Golden = def.Golden,
                ModelEuler = def.ModelEuler,
                ModelPrefab = () =>
                {
                    GameObject model = null;
                    // Each source sits in its own try block, so an exception from one source is
                    // logged and the next source is still tried.
                    try
                    {
                        if (!string.IsNullOrEmpty(def.ModelBundlePath))
                            model = CardAssets.Load<GameObject>(def.ModelBundlePath);
                    }
                    catch (Exception e)
                    {
                        NoteModelFailure(def.Id, "bundle asset '"
                            + def.ModelBundlePath + "'", e);
                    }
                    // A bundle object counts only if a Renderer exists somewhere beneath it,
                    // inactive children included. An empty shell would otherwise show as an
                    // invisible model.
                    if (model != null && model.GetComponentInChildren<Renderer>(true) != null)
                    {
                        return model;
                    }
                    model = null;   // empty bundle shells fall through to the weapon and projectile below
                    try
                    {
                        if (!string.IsNullOrEmpty(def.ModelWeapon))
                            model = VanillaLookup.GetWeapon(def.ModelWeapon);
                    }
                    catch (Exception e)
                    {
                        NoteModelFailure(def.Id, "weapon '" + def.ModelWeapon + "'", e);
                    }
                    // The weapon is kept only if it renders. Otherwise the projectile is tried,
                    // and its result is returned without a renderer check. When no projectile is
                    // set, the weapon result stands as it is.
                    if (model == null || model.GetComponentInChildren<Renderer>(true) == null)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(def.ModelProjectile))
                                model = VanillaLookup.GetProjectile(def.ModelProjectile);
                        }
                        catch (Exception e)
                        {
                            NoteModelFailure(def.Id, "projectile '"
                                + def.ModelProjectile + "'", e);
                        }
                    }
                    return model;
                }
            };
            MouseGlyph.ApplyRmbHint(card);
            return card;
        }

        // Items not yet discovered are shown locked.
        public static ItemChoice BuildCollectionItemChoice(ItemDef def)
        {
            // The null check comes first so def.Id is never read on a null definition. A null
            // definition gives the "?" card anyway.
            return BuildItemChoice(def, def == null || !CollectionStore.HasItem(def.Id));
        }

        // One undiscovered slot: black frame, question mark, no name.
        public static CardChoice BuildMysteryChoice()
        {
            return new CardChoice
            {
                Label = "",
                Localized = false,
                DarkCard = true,
                Use3DCard = true,
                FactionColor = LockedFrameColor,
                IconLoader = QuestionLoader()
            };
        }

        // One freebie slot's drawn card; null for a slot out of range.
        public static CardChoice BuildFreeCardChoice(FreeCardsEvent ev, int slot)
        {
            // Guards against a missing event, a missing offer list and an out-of-range slot, so
            // callers can probe any index and get null.
            if (ev == null || ev.OfferedIds == null || slot < 0 || slot >= ev.OfferedIds.Count)
            {
                return null;
            }
            string id = ev.OfferedIds[slot];
            Dictionary<string, int> counts = RoguelikeState.Current != null
                ? RoguelikeState.Current.UnitCounts : null;
            // A revealed freebie looks exactly like a normal unit pick, with counters and voice
            // on.
            return BuildUnitChoice(id, CardPools.GetUnit(id), counts, true);
        }

        internal static CardChoice[] BuildFreeCards(FreeCardsEvent ev)
        {
            // A null offer list gives an empty array rather than an exception.
            CardChoice[] cards = new CardChoice[ev.OfferedIds != null ? ev.OfferedIds.Count : 0];
            for (int i = 0; i < cards.Length; i++)
            {
                // Only slots listed in RevealedSlots show their unit; all others stay mystery
                // cards. With three offers and slot 1 revealed, the result is mystery, unit,
                // mystery.
                cards[i] = ev.RevealedSlots != null && ev.RevealedSlots.Contains(i)
                    ? BuildFreeCardChoice(ev, i)
                    : BuildMysteryChoice();
            }
            return cards;
        }

        public static ShopOffer[] BuildShopOffers(ShopEvent ev)
        {
            RoguelikeSession s = RoguelikeState.Current;
            Dictionary<string, int> counts = s != null ? s.UnitCounts : null;
            // Without a run, money is 0, so an offer is affordable only if its price is 0 or less.
            int money = s != null ? s.Money : 0;
            RunTuning tuning = RunTuning.Of(s);
            ShopOffer[] offers = new ShopOffer[ev.OfferedIds != null ? ev.OfferedIds.Count : 0];
            for (int i = 0; i < offers.Length; i++)
            {
                // The raw offer id is used for the price and the item test. Shop.BareId then gives
                // the catalogue or unit id used for the lookup.
                string raw = ev.OfferedIds[i];
                ShopOffer offer = new ShopOffer
                {
                    Slot = i,
                    OfferId = raw,
                    Price = Shop.PriceOf(tuning, raw),
                    Sold = ev.SoldSlots != null && ev.SoldSlots.Contains(i)
                };
                if (Shop.IsItem(raw))
                {
                    offer.Kind = ShopOfferKind.Item;
                    offer.Item = BuildItemChoice(ItemCatalog.ById(Shop.BareId(raw)));
                }
                else
                {
                    string unitId = Shop.BareId(raw);
                    offer.Kind = ShopOfferKind.Card;
                    offer.Card = BuildUnitChoice(unitId, CardPools.GetUnit(unitId), counts, true);
                }
                // A sold slot is never affordable. Otherwise money must cover the price: 10 gold
                // against a price of 12 is not affordable, and 12 against 12 is.
                offer.Affordable = !offer.Sold && money >= offer.Price;
                offers[i] = offer;
            }
            return offers;
        }

        internal static CardChoice[] BuildBonusCards(SelectFactionBonusEvent ev, Faction faction)
        {
            Dictionary<string, int> counts = RoguelikeState.Current != null
                ? RoguelikeState.Current.UnitCounts : null;
            // Counters stay on, so each bonus card shows the faction's roster counter next to its
            // description.
            return ev.OfferedIds
                .Select(id => BuildBonusChoice(FactionBonusCatalog.ById(id), faction, counts, true))
                .ToArray();
        }

        /// <summary>
        /// The description is filled in with the faction's current roster count from
        /// FactionBonusRules. One faction loader serves as both the main icon and the corner icon.
        /// </summary>
        public static CardChoice BuildBonusChoice(FactionBonusDef def, Faction faction,
            Dictionary<string, int> counts, bool counters = true)
        {
            // An unknown bonus id yields a "?" card instead of failing the whole offer.
            if (def == null)
            {
                return new CardChoice { Label = "?", Localized = false, DarkCard = true };
            }
            int unitCap;
            int rosterSize;
            RunGrants.FactionUniqueCounts(faction, counts, out unitCap, out rosterSize);
            Action<Action<Sprite>> icon = IconLoader(faction);
            CardChoice card = new CardChoice
            {
                Label = def.Title,
                Localized = false,
                Badge = null,
                Description = FactionBonusCatalog.Describe(def,
                    FactionBonusRules.RosterCount(FactionLookup.IdOf(faction))),
                DarkCard = true,
                FactionColor = faction != null ? faction.m_FactionColor : (Color?)null,
                IconLoader = icon,
                FactionIconLoader = icon,
                FactionLabel = RosterLabel(counters, unitCap, rosterSize),
                Use3DCard = true,
                MultilineLabel = false
            };
            MouseGlyph.ApplyRmbHint(card, "Description");
            return card;
        }

        /// <summary>
        /// Rebuilds a card from a stored pick, reading the current deck counts but with counters
        /// off, so no roster counter is shown.
        /// </summary>
        public static CardChoice BuildBonusChoice(FactionBonusPick pick)
        {
            Dictionary<string, int> counts = RoguelikeState.Current != null
                ? RoguelikeState.Current.UnitCounts : null;
            return BuildBonusChoice(FactionBonusCatalog.ById(pick.BonusId),
                FactionLookup.Find(pick.FactionId), counts, false);
        }

        public static CardChoice BuildUnitBonusChoice(EnemyModifierDef def, UnitBlueprint unit)
        {
            if (def == null)
            {
                return new CardChoice { Label = "?", Localized = false, DarkCard = true };
            }
            // The frame colour comes from the unit's primary faction, while both icons show the
            // unit itself.
            Faction faction = unit != null ? FactionLookup.PrimaryFactionForUnit(unit) : null;
            Action<Action<Sprite>> icon = IconLoader(unit);
            CardChoice card = new CardChoice
            {
                Label = def.Name.ToUpperInvariant(),
                Localized = false,
                Description = ModifierText(def),
                DarkCard = true,
                FactionColor = faction != null ? faction.m_FactionColor : (Color?)null,
                IconLoader = icon,
                FactionIconLoader = icon,
                Use3DCard = true,
                MultilineLabel = false
            };
            MouseGlyph.ApplyRmbHint(card, "Description");
            return card;
        }

        /// <summary>
        /// A pick whose modifier id no longer resolves turns into the "?" card through the null
        /// check above.
        /// </summary>
        public static CardChoice BuildUnitBonusChoice(UnitBonusPick pick)
        {
            return BuildUnitBonusChoice(EnemyModifiers.ById(pick.ModifierId),
                CardPools.GetUnit(pick.UnitId));
        }

        // {coin} placeholders read as the word "gold".
        private static string ModifierText(EnemyModifierDef def)
        {
            // The text is produced as for the red team in the current run. A null result passes
            // through, leaving the card with no description.
            string text = def.DescriptionFor(RoguelikeState.Current, Team.Red);
            return text == null ? null : text.Replace("{coin}", "gold");
        }

        internal static CardChoice[] BuildUnitBonusCards(SelectUnitBonusEvent ev, UnitBlueprint unit)
        {
            return ev.OfferedIds
                .Select(id => BuildUnitBonusChoice(EnemyModifiers.ById(id), unit))
                .ToArray();
        }

        internal static CardChoice[] BuildLevelCards(SelectLevelEvent ev)
        {
            // OfferedIds must be non-null here; unlike the free card and shop builders, this one
            // has no fallback.
            CardChoice[] cards = new CardChoice[ev.OfferedIds.Count];
            for (int i = 0; i < cards.Length; i++)
            {
                string raw = ev.OfferedIds[i];
                TABSCampaignLevelAsset level = CardPools.GetLevel(raw);
                if (level == null)
                {
                    // An id with no level gets a plain card showing the raw id, without the dark
                    // style or back face.
                    cards[i] = new CardChoice { Label = raw, Localized = false };
                    continue;
                }
                Faction faction = FactionLookup.DominantFaction(level);
                // Greyed when it pays nothing.
                int goldReward = RunEconomy.LevelPickGold(RoguelikeState.Current, level);
                Color coin = CoinHud.GainColor;
                // Only the alpha changes, so a zero reward keeps the gain hue but fades to 0.55. A
                // reward of 5 shows "+5" at full opacity, and 0 shows a faded "+0".
                Color goldToned = goldReward > 0 ? coin : new Color(coin.r, coin.g, coin.b, ZeroGoldAlpha);
                cards[i] = new CardChoice
                {
                    Label = level.Entity.Name,
                    Localized = true,
                    Badge = LevelPool.ArmyValueOf(level).ToString(),
                    CostLabel = "+" + goldReward,
                    CostLabelColor = goldToned,
                    CostLabelIcon = CoinHud.CoinSprite,
                    CostLabelIconColor = CoinHud.IconColor,
                    Badge2 = "+" + goldReward,
                    Badge2Color = goldToned,
                    FactionLabel = null,
                    DarkCard = true,
                    FactionColor = faction != null ? faction.m_FactionColor : (Color?)null,
                    IconLoader = LevelIconLoader(level),
                    FactionIconLoader = IconLoader(faction),
                    Use3DCard = true,
                    WideIcon = true,
                    MultilineLabel = true,
                    BackLines = LevelBackLines(level)
                };
                // Adds the right-mouse hint labelled "Details", which goes with the back lines
                // built below.
                MouseGlyph.ApplyRmbHint(cards[i], "Details");
            }
            return cards;
        }

        // RMB hold back face: difficulty, the enemy army and, when it has units,
        // the player army, each line reading "<unit> x <count>" with the unit's own icon.
        private static List<CardBackLine> LevelBackLines(TABSCampaignLevelAsset level)
        {
            // The back face reads top to bottom: the difficulty header, a spacer, the enemy army,
            // then a spacer and the player army only when the level gives the player any units.
            List<CardBackLine> lines = new List<CardBackLine>();
            lines.Add(new CardBackLine { Text = "Difficulty: "
                + LevelPool.DifficultyPercentOf(level) + "%", Header = true });
            lines.Add(CardBackLine.Spacer());
            AddArmyLines(lines, "Enemy Army:", LevelPool.LevelRoster(level, true));
            List<LevelPool.RosterEntry> player = LevelPool.LevelRoster(level, false);
            if (player.Count > 0)
            {
                lines.Add(CardBackLine.Spacer());
                AddArmyLines(lines, "Player Army:", player);
            }
            return lines;
        }

        private static void AddArmyLines(List<CardBackLine> lines, string header,
            List<LevelPool.RosterEntry> roster)
        {
            // Each army shows its header, then a total cost line with the coin icon, then one line
            // per roster entry. Entries costing 300 and 200 give a total of "500".
            lines.Add(new CardBackLine { Text = header, Header = true });
            lines.Add(new CardBackLine
            {
                Text = roster.Sum(e => e.TotalCost).ToString(),
                Color = CoinHud.InfoColor,
                Icon = CoinHud.CoinSprite,
                IconColor = CoinHud.IconColor
            });
            foreach (LevelPool.RosterEntry entry in roster)
            {
                UnitBlueprint unit = entry.Unit;
                // Units with an Entity get a localized name through SafeLocalize. Those without
                // one fall back to the Unity object name.
                string name = unit.Entity != null
                    ? CardGrid.SafeLocalize(unit.Entity.Name) : unit.name;
                lines.Add(new CardBackLine
                {
                    Text = name + " x " + entry.Count,
                    IconLoader = CardChoices.IconLoader(unit)
                });
            }
        }
    }
}
