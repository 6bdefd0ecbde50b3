using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using RoguelikeMode.Roguelike.Patches;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// Shop prices and offers.
    ///
    /// A shop's offers persist with the event and <see cref="ShopEvent.SoldSlots"/>
    /// records what has been bought, so refreshing replaces only the empty slots.
    /// </summary>
    public static class Shop
    {
        public const int DefaultCardCount = 6;
        public const int DefaultItemCount = 2;

        public const float UnitPriceFraction = 0.2f;
        public const int MinUnitPrice = 10;

        /// <summary>Offer ids are tagged by kind so a unit and an item can share one list.</summary>
        public const string UnitPrefix = "unit:";
        public const string ItemPrefix = "item:";

        public static string UnitOffer(string unitId) { return UnitPrefix + unitId; }
        public static string ItemOffer(string itemId) { return ItemPrefix + itemId; }

        public static bool IsUnit(string offerId) { return offerId != null && offerId.StartsWith(UnitPrefix); }
        public static bool IsItem(string offerId) { return offerId != null && offerId.StartsWith(ItemPrefix); }

        /// <summary>The untagged id. Also accepts an untagged id as is.</summary>
        public static string BareId(string offerId)
        {
            if (offerId == null) return null;
            if (IsUnit(offerId)) return offerId.Substring(UnitPrefix.Length);
            if (IsItem(offerId)) return offerId.Substring(ItemPrefix.Length);
            return offerId;
        }

        /// <summary>
        /// The buy price for one unit: a fraction of its displayed cost, so a faction
        /// bonus that changes a card's cost changes its shop price too.
        /// </summary>
        public static int UnitPrice(UnitBlueprint unit)
        {
            if (unit == null) return int.MaxValue;
            return Mathf.Max(MinUnitPrice, Mathf.RoundToInt(FactionBonusEffects.DisplayCost(unit) * UnitPriceFraction));
        }

        /// <summary>The buy price of any shop offer, unknown ids included.</summary>
        public static int PriceOf(string offerId)
        {
            if (IsUnit(offerId)) return UnitPrice(CardPools.GetUnit(BareId(offerId)));
            if (IsItem(offerId))
            {
                var item = ItemCatalog.ById(BareId(offerId));
                return item != null ? item.Price : int.MaxValue;
            }
            return int.MaxValue;
        }

        /// <summary>The offers still on sale: the slots not bought, empty slots dropped.</summary>
        public static List<string> UnsoldIds(ShopEvent shop)
        {
            var ids = new List<string>();
            if (shop == null || shop.OfferedIds == null) return ids;
            for (int i = 0; i < shop.OfferedIds.Count; i++)
                if (!shop.SoldSlots.Contains(i) && shop.OfferedIds[i] != null) ids.Add(shop.OfferedIds[i]);
            return ids;
        }

        /// <summary>
        /// Fill a shop's offers to <see cref="ShopEvent.CardCount"/> slots. A slot keeps its
        /// previous offer when it still has one; everything else is drawn fresh.
        ///
        /// Units are drawn for the empty unit slots, avoiding the units in <paramref name="exclude"/>.
        /// Each empty item slot gets a random item from the catalogue.
        /// </summary>
        public static List<string> FillOffers(System.Random rand, RoguelikeSession s, ShopEvent shop, IList<string> slots, IList<string> previous, ICollection<string> exclude)
        {
            int cardCount = shop.CardCount;
            var offered = new List<string>(cardCount);
            for (int i = 0; i < cardCount; i++)
                offered.Add(i < slots.Count ? slots[i] : null);

            int itemCount = Mathf.Clamp(shop.ItemCount, 0, cardCount);

            // On a fresh fill the item slots are rolled; on a refresh each slot keeps the kind
            // its previous offer had.
            bool freshFill = previous == null || previous.All(p => p == null);
            var isItemSlot = new HashSet<int>();
            if (freshFill)
            {
                var pool = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(0, cardCount));
                for (int n = 0; n < itemCount && pool.Count > 0; n++)
                {
                    int pick = rand.Next(pool.Count);
                    isItemSlot.Add(pool[pick]);
                    pool.RemoveAt(pick);
                }
            }
            else
            {
                for (int i = 0; i < cardCount; i++)
                    if (i < previous.Count && IsItem(previous[i])) isItemSlot.Add(i);
            }

            int unitSlots = 0;
            for (int i = 0; i < cardCount; i++)
                if (offered[i] == null && !isItemSlot.Contains(i)) unitSlots++;

            var usedUnitIds = exclude != null
                ? new HashSet<string>(exclude.Where(IsUnit).Select(BareId))
                : null;
            var newUnits = unitSlots > 0
                ? CardPools.DrawUnits(rand, unitSlots, usedUnitIds).Select(u => UnitOffer(CardPools.IdToString(u.Entity.GUID))).ToList()
                : new List<string>();

            var items = ItemCatalog.All;
            int nextUnit = 0;
            for (int i = 0; i < cardCount; i++)
            {
                if (offered[i] != null) continue;
                if (isItemSlot.Contains(i))
                {
                    if (items.Count > 0) offered[i] = ItemOffer(items[rand.Next(items.Count)].Id);
                }
                else if (nextUnit < newUnits.Count)
                {
                    offered[i] = newUnits[nextUnit++];
                }
            }

            // Slots that could not be filled are dropped.
            return offered.Where(x => x != null).ToList();
        }
    }
}
