using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // One shop offer for the JSON `teamshop` screen: a card OR an item, its
    // price, a sold-out flag, and whether the owning teammate can pay for it.
    public class ShopOffer
    {
        public int Slot;
        public ShopOfferKind Kind;           // card or item
        public CardChoice Card;              // set when Kind == Card (reuses the 3D card / popup)
        public ItemChoice Item;              // set when Kind == Item (reuses the model screen)
        public int Price;
        public bool Sold;
        public bool Affordable;              // the teammate has enough money
        public string OfferId;               // stable id for Buy
    }

    // Result of buying a shop offer: the team money after the purchase and
    // the REFRESH button state.
    public class ShopBuyResult
    {
        public int Money;
        public bool RefreshEnabled;
        public int RefreshCost;
        public int FreeRefreshes;
    }
}
