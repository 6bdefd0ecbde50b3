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

    public class ItemChoice
    {
        public string Label;
        public string Description;
        public bool Locked;
        public Func<GameObject> ModelPrefab;
        public Vector3 ModelEuler;
        // Rendered above the 3D model as plain colored text, e.g. cost markers.
        public string BottomLabel;
        public Color? BottomLabelColor;
        // Optional small sprite rendered inline with the bottom-label text.
        public Sprite BottomLabelIcon;
        // Tint applied to the inline icon when BottomLabelIcon is set. Null
        // leaves the icon's own colors untouched.
        public Color? BottomLabelIconColor;
        // true => the icon renders to the LEFT of the bottom-label text
        // instead of to its right.
        public bool BottomLabelIconLeading;
        // Fired the moment this entry is picked.
        public Action OnPickStart;
    }
}
