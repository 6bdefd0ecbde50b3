/*
 * Turns a card or item choice into a rendered view. CreateHost makes a centred host object holding
 * a RawImage and the view component, plus a Button only when a click handler is given. The view
 * then sets itself up: on failure the host is destroyed and null is returned; on success
 * WireButton attaches the click.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Landfall.TABS;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Setup shared by every screen that turns choices into rendered cards.
    /// Callers own the holder (position, sizing, scale animation); this builds
    /// the rendered content and optionally wires a click to the card itself.
    /// </summary>
    public static class CardViewFactory
    {
        /// <summary>
        /// Builds a rendered card for a choice as a child of `parent`, clicking
        /// the card itself when `onClick` is given. Returns null when the card can't
        /// be rendered, so the caller can fall back to LegacyCard.
        /// </summary>
        public static Card3D BuildCard(CardChoice choice, Transform parent,
            RectTransform shadowParent, int rtHeight, int msaa, UnityAction onClick, bool tintable = false)
        {
            GameObject host = CreateHost("RoguelikeCard", typeof(Card3D), parent, onClick != null);
            Card3D view = host.GetComponent<Card3D>();
            // A failed setup destroys the whole host, so no empty object is left under parent when
            // the caller switches to LegacyCard.
            if (!view.SetupCard(choice, shadowParent, rtHeight, tintable, msaa))
            {
                Object.Destroy(host);
                return null;
            }
            WireButton(host, view, onClick);
            return view;
        }

        /// <summary>Same as BuildCard for an item.</summary>
        public static ItemView3D BuildItem(ItemChoice choice, Transform parent,
            RectTransform shadowParent, int rtHeight, int msaa, UnityAction onClick, bool staged = false)
        {
            GameObject host = CreateHost("RoguelikeItem", typeof(ItemView3D), parent, onClick != null);
            ItemView3D view = host.GetComponent<ItemView3D>();
            // Failure is handled the same way as in BuildCard.
            if (!view.SetupItem(choice, shadowParent, rtHeight, msaa, staged))
            {
                Object.Destroy(host);
                return null;
            }
            WireButton(host, view, onClick);
            return view;
        }

        private static GameObject CreateHost(string name, System.Type view, Transform parent, bool clickable)
        {
            // The Button exists only when clickable is true, and both builders pass onClick !=
            // null for it. WireButton relies on this pairing: it returns early when there is no
            // handler and otherwise looks up the Button.
            GameObject host = clickable
                ? new GameObject(name, typeof(RectTransform), typeof(RawImage), typeof(Button), view)
                : new GameObject(name, typeof(RectTransform), typeof(RawImage), view);
            host.transform.SetParent(parent, false);
            RectTransform rt = host.GetComponent<RectTransform>();
            Vector2 c = new Vector2(0.5f, 0.5f);
            // Centred anchors and pivot with a zero position place the host at the middle of
            // parent.
            rt.anchorMax = rt.anchorMin = c;
            rt.pivot = c;
            rt.anchoredPosition = Vector2.zero;
            return host;
        }

        /// <summary>
        /// Targets the button at the view's hit area image, with no transition,
        /// and wires the click.
        /// </summary>
        private static void WireButton(GameObject host, ICardView view, UnityAction onClick)
        {
            if (onClick == null) return;
            Button button = host.GetComponent<Button>();
            // With no hit area the button has no target graphic, and Transition.None stops the
            // button from applying any colour or sprite change to the card.
            button.targetGraphic = view.HitArea != null ? view.HitArea.GetComponent<Image>() : null;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(onClick);
        }
    }
}
