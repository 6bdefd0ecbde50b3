/*
 * Builds and prices a shop's offers. Offers are strings tagged with a unit or item prefix, and
 * BareId strips the tag back to the game id that CardPools or ItemCatalog resolve. FillOffers
 * drives a roll. It decides which empty slots become items, draws all card slots in one batch from
 * CardPools, and draws each item slot through DrawItem by the run's rarity weights, sometimes
 * swapping in a golden version. Weights, ratios and prices all come from the session's RunTuning,
 * with Default as the fallback.
 */
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// What the shop can sell, and how it is rolled. Cards are drawn from the card pools, items by rarity.
    /// </summary>
    public static class Shop
    {
        /// <summary>How many cards a shop offers by default.</summary>
        public const int DefaultCardCount = 6;

        /// <summary>An item count that rolls each slot against the run's item ratio instead.</summary>
        public const int RolledItemCount = -1;
        /// <summary>The share of shop slots an item offer fills by default.</summary>
        public const float DefaultShopItemRatio = 0.33333334f;
        /// <summary>The share of a card's real gold cost a shop charges by default.</summary>
        public const float DefaultShopUnitCost = 0.2f;
        /// <summary>The share of item slots that land on a golden version by default.</summary>
        public const float DefaultGoldenItemChance = 0.05f;

        // Offers carry a kind so the sell path knows what it is selling.
        public const string UnitPrefix = "unit:";
        public const string ItemPrefix = "item:";

        // Reads the tuning knob rather than a const, so a run rolls against the values it recorded.
        private static float GoldenChance(RunTuning t)
            => t.GoldenItemChance;

        /// <summary>
        /// FillOffers passes the unit's GUID, turned into a string by CardPools.IdToString, as the
        /// id here.
        /// </summary>
        public static string UnitOffer(string unitId)
            => UnitPrefix + unitId;

        public static string ItemOffer(string itemId)
            => ItemPrefix + itemId;

        /// <summary>True for a prefixed card offering.</summary>
        public static bool IsUnit(string offerId)
            => offerId != null && offerId.StartsWith(UnitPrefix);

        public static bool IsItem(string offerId)
            => offerId != null && offerId.StartsWith(ItemPrefix);

        /// <summary>The game id behind an offer, either kind.</summary>
        public static string BareId(string offerId)
        {
            if (offerId == null)
                return null;
            if (IsUnit(offerId))
                return offerId.Substring(UnitPrefix.Length);
            // An id with neither prefix comes back unchanged.
            return IsItem(offerId) ? offerId.Substring(ItemPrefix.Length) : offerId;
        }

        /// <summary>A card's shop price, <paramref name="t"/>'s <c>ShopUnitCost</c> share of its real cost, at least its <c>MinimumSellValue</c>.</summary>
        public static int UnitPrice(RunTuning t, UnitBlueprint unit)
        {
            // A missing unit prices at int.MaxValue, the largest possible price.
            if (unit == null)
                return int.MaxValue;
            t ??= RunTuning.Default;
            // Example: a display cost of 300 at the default 0.2 share rounds to 60, while a cost
            // of 30 gives 6, which is raised to the minimum of 10.
            return Mathf.Max(t.MinimumSellValue, Mathf.RoundToInt(CostRules.DisplayCost(unit) * t.ShopUnitCost));
        }

        /// <summary>An offer's shop price: cards their <see cref="UnitPrice"/>, items the run's <c>ShopItemCost</c>, anything unknown <see cref="int.MaxValue"/>.</summary>
        public static int PriceOf(RunTuning t, string offerId)
        {
            t ??= RunTuning.Default;
            if (IsUnit(offerId))
                return UnitPrice(t, CardPools.GetUnit(BareId(offerId)));
            // Every item that ItemCatalog resolves costs the same flat ShopItemCost, and an id it
            // cannot resolve prices at int.MaxValue.
            if (IsItem(offerId))
                return ItemCatalog.ById(BareId(offerId)) != null ? t.ShopItemCost : int.MaxValue;
            return int.MaxValue;
        }

        /// <summary>
        /// The offers still unsold in a shop. Null slots are skipped.
        /// </summary>
        public static List<string> UnsoldIds(ShopEvent shop)
        {
            var ids = new List<string>();
            // A shop with no offer list yields an empty list, never null.
            if (shop == null || shop.OfferedIds == null)
                return ids;
            for (int i = 0; i < shop.OfferedIds.Count; i++)
            {
                // SoldSlots holds positions in OfferedIds, so a sold slot is skipped by its index
                // even when another slot offers the same id.
                if (!shop.SoldSlots.Contains(i) && shop.OfferedIds[i] != null)
                    ids.Add(shop.OfferedIds[i]);
            }
            return ids;
        }

        /// <summary>
        /// Only positive weights are summed, so a zero or negative weight disables an item.
        /// DrawItem skips exactly the same items, which keeps its roll within this total.
        /// </summary>
        private static float TotalItemWeight(RunTuning t)
        {
            var items = ItemCatalog.All;
            float total = 0f;
            for (int i = 0; i < items.Count; i++)
            {
                float weight = t.ItemRarityOf(items[i].Id);
                if (weight > 0f)
                    total += weight;
            }
            return total;
        }

        /// <summary>
        /// Rarity-weighted item draw. Weights live in <paramref name="t"/> keyed by item id so they are tunable per run.
        /// Total weight can legitimately be zero when the weights are all disabled; callers must handle null.
        /// </summary>
        public static ItemDef DrawItem(System.Random rand, RunTuning t)
        {
            t ??= RunTuning.Default;
            float total = TotalItemWeight(t);
            if (total <= 0f)
                return null;
            var all = ItemCatalog.All;
            // Example: weights 1, 0 and 3 give a total of 4. A roll of 2.5 passes the first item
            // at a running sum of 1, skips the zero weight, and lands on the third item at 4.
            double roll = rand.NextDouble() * total;
            double cumulative = 0;
            ItemDef last = null;
            for (int i = 0; i < all.Count; i++)
            {
                float w = t.ItemRarityOf(all[i].Id);
                if (w <= 0f)
                    continue;
                last = all[i];
                cumulative += w;
                if (roll <= cumulative)
                    return all[i];
            }
            // Reached only if rounding leaves the roll above the running sum, in which case the
            // last drawable item takes it.
            return last;
        }

        /// <summary>
        /// Fills every empty slot up to the shop's card count. Item slots take a rarity-weighted draw: a slot that already held an
        /// item takes a fresh one, a card slot gets an item only the first time the shop is rolled. Card slots are drawn from the
        /// card pools. Empty slots left over are dropped from the result.
        /// </summary>
        /// <param name="previous">The shop's offers before the roll. Null or all empty on the first roll.</param>
        /// <param name="exclude">Card offers whose units must not be drawn.</param>
        public static List<string> FillOffers(System.Random rand, RoguelikeSession s, ShopEvent shop,
                                              IList<string> slots, IList<string> previous, ICollection<string> exclude)
        {
            var t = RunTuning.Of(s);
            int capacity = shop.CardCount;
            var filled = new List<string>(capacity);
            // Capacity is the shop's card count. Incoming slots beyond it are dropped, and missing
            // ones start empty.
            for (int i = 0; i < capacity; i++)
                filled.Add(i < slots.Count ? slots[i] : null);

            // Item slots. On the first roll a negative item count rolls each slot against the item ratio; otherwise that many
            // slots are picked at random.
            bool first = previous == null || previous.All(p => p == null);
            // A roll counts as first when there is no previous roll or the previous roll held
            // nothing. When every item weight is disabled, a first roll makes no item slots at
            // all.
            bool any = TotalItemWeight(t) > 0f;
            var itemSlots = new HashSet<int>();
            if (first && any)
            {
                if (shop.ItemCount < 0)
                {
                    // Each slot becomes an item on its own chance, equal to the ratio. At the
                    // default third over six slots that averages two items, but any count from
                    // none to six can come up.
                    for (int i = 0; i < capacity; i++)
                        if (rand.NextDouble() < t.ShopItemRatio)
                            itemSlots.Add(i);
                }
                else
                {
                    // Otherwise exactly min(ItemCount, capacity) distinct slots are chosen, by
                    // drawing positions without replacement.
                    int count = Mathf.Clamp(shop.ItemCount, 0, capacity);
                    var order = Enumerable.Range(0, capacity).ToList();
                    for (int n = 0; n < count && order.Count > 0; n++)
                    {
                        int pick = rand.Next(order.Count);
                        itemSlots.Add(order[pick]);
                        order.RemoveAt(pick);
                    }
                }
            }
            else if (!first)
            {
                // A later roll only re-draws the slots that were already items.
                for (int i = 0; i < capacity; i++)
                    if (i < previous.Count && IsItem(previous[i]))
                        itemSlots.Add(i);
            }

            // Counts the empty slots that will take cards, so the card pools are asked for just
            // that many in one draw. A slot that already holds an offer keeps it, whatever its
            // kind.
            int card_slots = 0;
            for (int i = 0; i < capacity; i++)
            {
                if (filled[i] == null && !itemSlots.Contains(i))
                    card_slots++;
            }
            // Exclusions arrive as offer strings. Only card offers count, and each is reduced to
            // its bare unit id for the draw.
            var skip = exclude != null ? new HashSet<string>(exclude.Where(IsUnit).Select(BareId)) : null;
            // If the pools return fewer cards than asked for, the extra card slots stay empty.
            var cards = card_slots > 0
                ? CardPools.DrawUnits(rand, card_slots, skip).Select(unit => UnitOffer(CardPools.IdToString(unit.Entity.GUID))).ToList()
                : new List<string>();

            // In the second pass, kept slots are left alone, item slots draw an item, and the
            // remaining slots take the drawn cards in order.
            int cardIndex = 0;
            for (int i = 0; i < capacity; i++)
            {
                if (filled[i] != null)
                    continue;
                if (itemSlots.Contains(i))
                {
                    var item = DrawItem(rand, t);
                    // The golden roll happens only when an item was drawn, at the run's
                    // GoldenItemChance, which defaults to 5 in 100.
                    if (item != null && rand.NextDouble() < GoldenChance(t))
                        item = ItemCatalog.GoldenOf(item);
                    // A null draw leaves the item slot empty, and the slot is not backfilled with
                    // a card.
                    if (item != null)
                        filled[i] = ItemOffer(item.Id);
                }
                else if (cardIndex < cards.Count)
                    filled[i] = cards[cardIndex++];
            }
            // Dropping empty slots shifts later offers forward. For example, with six slots and
            // slot 2 empty, the offer from slot 3 becomes position 2 of the result.
            return filled.Where(x => x != null).ToList();
        }
    }
}
