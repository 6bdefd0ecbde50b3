/*
 * Defines the two kinds of shop offer: cards and items.
 */
using InControl;
using SplitAndSplinter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // ---- Enums -------------------------------------------------------------

    public enum ShopOfferKind
    {
        Card,
        Item
    }
}
