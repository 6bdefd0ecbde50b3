/*
 * Builds and runs the run-mode main screen as one overlay: Open stores the caller's Actions and
 * calls Build, which creates the title, the crown-level widget, the three stacked buttons and a
 * corner slide-out menu. Each frame, Update hides the whole screen while the config screen or card
 * browser sits on top. When the screen is uncovered again, Update refreshes the custom-run marks
 * and the crown level. Update also keeps the crown widget centred and eases the slide-out menu.
 * The crown picker reports two things back: the level under its centre while scrolling, which
 * previews effects and title colour, and the committed level, which is saved to CollectionStore.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    public class RoguelikeScreen : SingletonOverlay<RoguelikeScreen>
    {
        /// <summary>
        /// The setup callback stores actions before Build runs, because Build reads ContinueLabel
        /// and ContinueAvailable at once and the button callbacks read actions later.
        /// </summary>
        public static RoguelikeScreen Open(Actions actions)
        {
            return OpenOverlay("RoguelikeScreenOverlay", s =>
            {
                s.actions = actions;
                s.Build();
            });
        }

        /// <summary>
        /// Callbacks supplied by the caller; any member may be null, and every use checks for that
        /// first.
        /// </summary>
        private Actions actions;

        /// <summary>
        /// Fades the whole screen out and stops it taking input while another overlay covers it.
        /// </summary>
        private CanvasGroup group;
        private TitleMesh titleMesh;
        private CrownSwarm crownSwarm;
        private TextMeshProUGUI title;
        private RectTransform continueRect;
        private RectTransform collectionRect;

        /// <summary>
        /// Vertical positions shared by Build and ApplyLayout; ApplyLayout adds buttonsShift to
        /// each button Y, so NewGameY -35 becomes -120, the same spot Build uses.
        /// </summary>
        private const float titleY = 260f;
        private const float widgetY = 115f;
        private const float buttonsShift = -85f;

        /// <summary>
        /// Order matters here: titleMesh needs title, crownSwarm needs both, and BuildCrownWidget
        /// hands the crown icon to crownSwarm, so it must follow them. BuildMenu creates the
        /// notification dots that RefreshCustomRun then colours, and newGameButton must exist
        /// before that refresh.
        /// </summary>
        private void Build()
        {
            group = gameObject.AddComponent<CanvasGroup>();
            title = UiFactory.CreateText(transform, "Title", "ROGUELIKE", 72f,
                new Vector2(0f, titleY), new Vector2(900f, 90f),
                TextAlignmentOptions.Center);
            titleMesh = TitleMesh.Create(transform, title);
            crownSwarm = CrownSwarm.Create(transform, titleMesh, title);

            BuildCrownWidget();

            newGameButton = MenuButtons.CloneMenuButton(transform, "NewGameButton",
                NewGameLabel, () =>
                {
                    if (actions.NewGame != null) { actions.NewGame(); }
                },
                new Vector2(0f, -120f));

            // The label is read once at build; it is not refreshed when the screen is uncovered.
            string continueLabel = actions.ContinueLabel != null
                ? actions.ContinueLabel() : "CONTINUE";
            var continueButton = MenuButtons.CloneMenuButton(transform, "ContinueButton",
                continueLabel, () =>
                {
                    if (actions.Continue != null) { actions.Continue(); }
                },
                new Vector2(0f, -210f));
            // Dimmed when no availability check was given or when the check returns false.
            MenuButtons.SetMenuButtonDimmed(continueButton,
                actions.ContinueAvailable == null || !actions.ContinueAvailable());
            // Kept so ApplyLayout can move the button; null when cloning failed.
            continueRect = continueButton != null
                ? continueButton.GetComponent<RectTransform>() : null;
            var collectionButton = MenuButtons.CloneMenuButton(transform, "CollectionButton",
                "COLLECTION", () => CardBrowserScreen.OpenCollection(),
                new Vector2(0f, -300f));
            collectionRect = collectionButton != null
                ? collectionButton.GetComponent<RectTransform>() : null;
            BuildMenu();
            RefreshCustomRun();
            // Back closes the screen, except while BackBlocked holds it.
            OnBack = CloseScreen;
        }

        private const string NewGameLabel = "NEW GAME";
        private const string CustomRunLabel = "CUSTOM RUN";

        /// <summary>
        /// With a custom configuration, the new-game button reads CUSTOM RUN in the custom-run
        /// colour, and both dots (menu button and config item) show in that colour. Otherwise the
        /// label reverts to NEW GAME in white and the dots are cleared. It runs at build and on
        /// every uncover, to pick up config changes made while covered.
        /// </summary>
        private void RefreshCustomRun()
        {
            bool custom = ConfigCatalog.IsCustom(ConfigStore.Data);
            Color tint = ConfigStore.CustomRunColor;
            if (newGameButton != null)
            {
                MenuButtons.SetLabel(newGameButton.gameObject,
                    custom ? CustomRunLabel : NewGameLabel);
                // Passing true also finds the label on an inactive child.
                var text = newGameButton.GetComponentInChildren<TextMeshProUGUI>(true);
                if (text != null)
                {
                    text.color = custom ? tint : Color.white;
                }
            }
            UiFactory.SetNotificationDot(menuDot, custom, tint);
            UiFactory.SetNotificationDot(cogDot, custom, tint);
        }

        /// <summary>
        /// Dot size and its inset from the button corner, in UI units.
        /// </summary>
        private const float DotSize = 16f;
        private const float DotInset = 10f;

        private Button newGameButton;
        private Image menuDot;
        private Image cogDot;

        /// <summary>
        /// The menu button and every item share one top-left anchor and start position. Items sit
        /// stacked under the button and slide down to their own slots as menuT rises.
        /// </summary>
        private void BuildMenu()
        {
            Button menu = UiFactory.CreateIconButton(
                transform, "MenuButton", new Vector2(0f, 1f),
                new Vector2(MenuX, MenuY), MenuButtonSize,
                ConfigIcons.Menu(), ToggleMenu);
            if (menu != null)
            {
                menuDot = UiFactory.AddNotificationDot(
                    menu.GetComponent<RectTransform>(), DotSize, DotInset);
            }

            // Slots are derived from the list count, so clearing first keeps the config item in
            // the first slot.
            menuItems.Clear();
            Button config = AddMenuItem("ConfigButton", ConfigIcons.Cog(), () => ConfigScreen.Open());
            if (config != null)
            {
                cogDot = UiFactory.AddNotificationDot(
                    config.GetComponent<RectTransform>(), DotSize, DotInset);
            }
            // Exit runs CloseScreen, the same action as back.
            AddMenuItem("ExitButton", ConfigIcons.Exit(), CloseScreen);
            // Applies menuT 0, so items start invisible and cannot be clicked.
            ApplyMenuLook();
        }

        private Button AddMenuItem(string name, Action<Action<Sprite>> loader,
            UnityEngine.Events.UnityAction onClick)
        {
            Button button = UiFactory.CreateIconButton(
                transform, name, new Vector2(0f, 1f),
                new Vector2(MenuX, MenuY), MenuButtonSize,
                loader, onClick);
            if (button == null)
            {
                return null;
            }
            // SlotY steps down by one button plus gap per item: config gets -30 - 1 * 76 = -106,
            // and exit gets -30 - 2 * 76 = -182. The added CanvasGroup drives both the fade and
            // the click lock.
            var item = new MenuItem
            {
                Rect = button.GetComponent<RectTransform>(),
                Group = button.gameObject.AddComponent<CanvasGroup>(),
                SlotY = MenuY - (menuItems.Count + 1) * (MenuButtonSize + MenuItemGap)
            };
            menuItems.Add(item);
            return button;
        }

        /// <summary>
        /// Only flips the target; Update animates menuT toward it.
        /// </summary>
        private void ToggleMenu()
        {
            menuOpen = !menuOpen;
        }

        /// <summary>
        /// True while the config screen or the card browser is open over this screen.
        /// </summary>
        private static bool Covered
        {
            get
            {
                return SingletonOverlay<ConfigScreen>.IsOpen
                    || SingletonOverlay<CardBrowserScreen>.IsOpen;
            }
        }

        /// <summary>
        /// wasCovered still holds the previous frame's state, so in the frame a covering overlay
        /// closes, back stays blocked here as well.
        /// </summary>
        protected override bool BackBlocked()
        {
            return Covered || wasCovered;
        }

        private bool wasCovered;

        protected override void Update()
        {
            base.Update();
            if (group != null)
            {
                // Work happens only on the frame covered changes, not every frame.
                bool covered = Covered;
                if (covered != wasCovered)
                {
                    group.alpha = covered ? 0f : 1f;
                    group.blocksRaycasts = !covered;
                    group.interactable = !covered;
                    // Cancels the picker's in-progress interaction when the screen is hidden.
                    if (covered && crownPicker != null)
                    {
                        crownPicker.Cancel();
                    }
                    // Re-reads the config and the saved crown level so changes made while covered
                    // show up.
                    if (!covered)
                    {
                        RefreshCustomRun();
                        if (crownPicker != null) { RefreshCrown(); }
                    }
                    wasCovered = covered;
                }
            }

            // The effects text fades with crownPicker.Side. In beside mode it also follows the
            // centre label's width, which varies with the level shown. Each assignment is skipped
            // when the value is unchanged.
            if (crownPicker != null && lossText != null)
            {
                float side = crownPicker.Side;
                if (lossText.alpha != side)
                {
                    lossText.alpha = side;
                }
                if (CrownEffectsBeside)
                {
                    Vector2 beside = BesidePosition;
                    if (lossText.rectTransform.anchoredPosition != beside)
                    {
                        lossText.rectTransform.anchoredPosition = beside;
                    }
                }
            }

            // Uses unscaled time, so easing still runs when the time scale is zero.
            CentreWidget(Time.unscaledDeltaTime, false);

            // The step is dt / 0.18, so MoveTowards takes the menu from closed to open in 0.18
            // seconds. ApplyMenuLook runs only while menuT is still moving.
            float target = menuOpen ? 1f : 0f;
            if (menuT != target)
            {
                menuT = Mathf.MoveTowards(
                    menuT, target, Time.unscaledDeltaTime / MenuOpenSec);
                ApplyMenuLook();
            }
        }

        /// <summary>
        /// SmoothStep eases both slide and fade. Items take clicks only at menuT 1, so they stay
        /// locked through the whole opening and closing animations.
        /// </summary>
        private void ApplyMenuLook()
        {
            float eased = Mathf.SmoothStep(0f, 1f, menuT);
            bool locked = menuT >= 1f;
            for (int i = 0; i < menuItems.Count; i++)
            {
                MenuItem item = menuItems[i];
                if (item.Rect == null || item.Group == null)
                {
                    continue;
                }
                item.Rect.anchoredPosition =
                    new Vector2(MenuX, Mathf.Lerp(MenuY, item.SlotY, eased));
                item.Group.alpha = eased;
                item.Group.blocksRaycasts = locked;
                item.Group.interactable = locked;
            }
        }

        /// <summary>
        /// Parts of the crown-level widget: the scaled container, the level picker, the x label,
        /// the effects text and the crown icon.
        /// </summary>
        private RectTransform crownWidget;
        private CrownPicker crownPicker;
        private TextMeshProUGUI crownTimes;
        private TextMeshProUGUI lossText;
        private TitleCrown crownIcon;

        /// <summary>
        /// Builds a scaled container holding a row with the crown icon, the x label and the picker;
        /// the effects text hangs on the container, outside the row. The picker's maximum is read
        /// live from CollectionStore.CrownUnlocked, so newly unlocked levels need no rebuild.
        /// </summary>
        private void BuildCrownWidget()
        {
            var widgetObject = new GameObject("CrownWidget", typeof(RectTransform));
            RectTransform crownWidget = widgetObject.GetComponent<RectTransform>();
            crownWidget.SetParent(transform, false);
            crownWidget.anchorMin = crownWidget.anchorMax = new Vector2(0.5f, 0.5f);
            crownWidget.pivot = new Vector2(0.5f, 0.5f);
            crownWidget.anchoredPosition = new Vector2(0f, widgetY);
            crownWidget.sizeDelta = new Vector2(CrownRowWidth, CrownRowHeight);
            crownWidget.localScale = Vector3.one * CrownWidgetScale;
            // The local shadows the field; this assignment is what stores it.
            this.crownWidget = crownWidget;

            var rowObject = new GameObject("CrownRow", typeof(RectTransform));
            RectTransform row = rowObject.GetComponent<RectTransform>();
            row.SetParent(crownWidget, false);
            row.anchorMin = row.anchorMax = new Vector2(0.5f, 0.5f);
            row.pivot = new Vector2(0.5f, 0.5f);
            row.sizeDelta = new Vector2(CrownRowWidth, CrownRowHeight);

            crownIcon = TitleCrown.CreateIcon(row, CrownSize);
            if (crownSwarm != null)
            {
                crownSwarm.SetStaticBody(crownIcon);
            }

            crownTimes = UiFactory.CreateText(row, "CrownTimes", "x",
                SideTimesSize, Vector2.zero, new Vector2(56f, CrownSize),
                TextAlignmentOptions.Center);
            crownTimes.enableWordWrapping = false;
            crownTimes.color = Color.white;

            crownPicker = CrownPicker.Create(row);
            crownPicker.Max = () => CollectionStore.CrownUnlocked;
            crownPicker.Commit = CommitCrown;
            crownPicker.CentreChanged = OnCentre;

            lossText = UiFactory.CreateText(crownWidget, "CrownLoss", "",
                CrownLossFontSize, Vector2.zero,
                new Vector2(CrownRowWidth, CrownLossHeight),
                TextAlignmentOptions.Center);
            lossText.color = CrownLossColor;
            // Starts hidden; Update drives its alpha from the picker.
            lossText.alpha = 0f;

            ApplyPicker();
            PlaceWidgetParts();
            RefreshCrown();
            // Snapping places the widget at its centred X at once instead of easing in from 0.
            CentreWidget(0f, true);
        }

        /// <summary>
        /// Shifts the widget so the span from the crown's left edge to the end of the centre label
        /// is centred, scaled by the widget scale. Example: hitLeft = -50 - 36 = -86; with
        /// CentreWidth 100, hitRight = 130, giving -(44) * 0.5 * 1.5 = -33.
        /// </summary>
        private float WidgetCentredX
        {
            get
            {
                float hitLeft = SideCrownX - CrownSize * 0.5f;
                float hitRight = SideLabelX + crownPicker.CentreWidth;
                return -(hitLeft + hitRight) * 0.5f * CrownWidgetScale;
            }
        }

        /// <summary>
        /// Just right of the centre label, in container units, plus the configurable offset (16, -6
        /// by default).
        /// </summary>
        private Vector2 BesidePosition
        {
            get
            {
                return new Vector2(
                    SideLabelX + crownPicker.CentreWidth + CrownEffectsBesideOffset.x,
                    CrownEffectsBesideOffset.y);
            }
        }

        /// <summary>
        /// Exponential easing: the fraction 1 - exp(-dt / 0.12) does not depend on frame rate and
        /// closes about 0.13 of the gap at 60 fps (dt 0.0167). Within 0.01 it snaps, so the
        /// exact-equality early return is eventually reached.
        /// </summary>
        private void CentreWidget(float dt, bool snap)
        {
            if (crownWidget == null || crownPicker == null)
            {
                return;
            }
            float target = WidgetCentredX;
            Vector2 pos = crownWidget.anchoredPosition;
            if (pos.x == target)
            {
                return;
            }
            pos.x = snap || Mathf.Abs(pos.x - target) < 0.01f
                ? target
                : Mathf.Lerp(pos.x, target, 1f - Mathf.Exp(-dt / RecenterSec));
            crownWidget.anchoredPosition = pos;
        }

        /// <summary>
        /// Pushes every layout constant to the picker, then calls Apply. HitLeft is the crown's
        /// left edge, the same value WidgetCentredX uses.
        /// </summary>
        private void ApplyPicker()
        {
            crownPicker.CrownSize = CrownSize;
            crownPicker.LabelSize = SideLabelSize;
            crownPicker.LabelOffsetY = SideLabelOffsetY;
            crownPicker.Spacing = SideSpacing;
            crownPicker.ViewAbove = SideViewAbove;
            crownPicker.ViewBelow = SideViewBelow;
            crownPicker.EdgeFade = SideEdgeFade;
            crownPicker.NeighbourAlpha = SideNeighbourAlpha;
            crownPicker.LabelX = SideLabelX;
            crownPicker.HitLeft = SideCrownX - CrownSize * 0.5f;
            crownPicker.CarrySec = CrownFlickCarrySec;
            crownPicker.SettleSec = CrownSettleSec;
            crownPicker.FadeSec = CrownHoverFadeSec;
            crownPicker.Apply();
        }

        /// <summary>
        /// Beside mode left-aligns the effects text at BesidePosition with a left-middle pivot.
        /// Otherwise the text is right-aligned under the row, its top-right corner at (10, -60 + 17
        /// * 0.6) = (10, -49.8). The offset lifts the first line by part of the font size.
        /// </summary>
        private void PlaceWidgetParts()
        {
            if (crownIcon != null)
            {
                crownIcon.PlaceIcon(new Vector2(SideCrownX, 0f));
            }
            crownTimes.rectTransform.anchoredPosition = new Vector2(8f, -4f);
            lossText.fontSize = CrownLossFontSize;
            RectTransform lossRect = lossText.rectTransform;
            float offset = CrownLossFontSize * CrownLossFirstLine;
            if (CrownEffectsBeside)
            {
                lossText.alignment = TextAlignmentOptions.MidlineLeft;
                lossRect.pivot = new Vector2(0f, 0.5f);
                lossRect.anchoredPosition = BesidePosition;
            }
            else
            {
                lossText.alignment = TextAlignmentOptions.TopRight;
                lossRect.pivot = new Vector2(1f, 1f);
                lossRect.anchoredPosition = new Vector2(SideLossX, SideLossY + offset);
            }
        }

        /// <summary>
        /// Re-applies every position and size from the constants, then resyncs the crown level.
        /// </summary>
        private void ApplyLayout()
        {
            RectTransform titleRect = title.rectTransform;
            titleRect.anchoredPosition = new Vector2(titleRect.anchoredPosition.x, titleY);
            if (titleMesh != null)
            {
                titleMesh.Relayout();
            }
            crownWidget.anchoredPosition = new Vector2(
                crownWidget.anchoredPosition.x, widgetY);
            if (crownIcon != null)
            {
                crownIcon.Resize(CrownSize);
            }
            ApplyPicker();
            PlaceWidgetParts();
            MoveButton(newGameButton, NewGameY);
            if (continueRect != null)
            {
                continueRect.anchoredPosition = new Vector2(
                    continueRect.anchoredPosition.x, ContinueY + buttonsShift);
            }
            if (collectionRect != null)
            {
                collectionRect.anchoredPosition = new Vector2(
                    collectionRect.anchoredPosition.x, CollectionY + buttonsShift);
            }
            RefreshCrown();
        }

        private void MoveButton(Button button, float y)
        {
            if (button == null)
            {
                return;
            }
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.anchoredPosition = new Vector2(
                rect.anchoredPosition.x, y + buttonsShift);
        }

        /// <summary>
        /// Writes the store only when the level changed; the swarm count is then read back from the
        /// store, so it matches what was saved.
        /// </summary>
        private void CommitCrown(int level)
        {
            if (level != CollectionStore.CrownLevel)
            {
                CollectionStore.SetCrownLevel(level);
            }
            if (crownSwarm != null)
            {
                crownSwarm.SetCount(CollectionStore.CrownLevel);
            }
        }

        /// <summary>
        /// Snaps the picker, effects text, title and swarm to the saved level; the title turns gold
        /// at level 50 and above.
        /// </summary>
        private void RefreshCrown()
        {
            int level = CollectionStore.CrownLevel;
            crownPicker.SnapTo(level);
            ShowCrownEffects(level);
            if (titleMesh != null)
            {
                titleMesh.SetGold(level >= 50, true);
            }
            if (crownSwarm != null)
            {
                crownSwarm.SetCount(level);
            }
        }

        /// <summary>
        /// Runs as the picker's centre level changes while scrolling. It previews effects and title
        /// colour but leaves the swarm and the saved level to CommitCrown.
        /// </summary>
        private void OnCentre(int level)
        {
            ShowCrownEffects(level);
            if (titleMesh != null)
            {
                titleMesh.SetGold(level >= 50, false);
            }
        }

        private void ShowCrownEffects(int level)
        {
            if (lossText == null)
            {
                return;
            }
            // One effect per line; an empty list leaves the text blank.
            lossText.text = string.Join("\n",
                CrownEffects.EffectLines(level).ToArray());
        }

        /// <summary>
        /// Internal static, so they apply to every instance. PlaceWidgetParts reads them when
        /// placing the text, and Update keeps the beside position current.
        /// </summary>
        internal const bool DefaultCrownEffectsBeside = true;
        internal static bool CrownEffectsBeside = true;
        internal static readonly Vector2 DefaultCrownEffectsBesideOffset =
            new Vector2(160f / 10f, -6f);
        internal static Vector2 CrownEffectsBesideOffset = DefaultCrownEffectsBesideOffset;
        private static readonly Color CrownLossColor = new Color(0.95f, 0.30f, 0.30f);

        private const float ColumnShift = -125f;

        private const float NewGameY = -35f;
        private const float ContinueY = -125f;
        private const float CollectionY = -215f;

        private const float CrownWidgetScale = 1.5f;
        private const float CrownRowY = 115f;
        private const float CrownSize = 72f;
        private const float SideCrownX = -50f;
        private const float SideLabelX = 30f;
        private const float SideLabelSize = 40f;
        private const float SideLabelOffsetY = -6f;
        private const float SideSpacing = 40f;
        private const float SideViewAbove = 1f;
        private const float SideViewBelow = 2f;
        private const float SideEdgeFade = 0.5f;
        private const float RecenterSec = 0.12f;
        private const float SideNeighbourAlpha = 0.5f;

        private const float SideTimesSize = 28f;
        private const float SideTimesOffsetY = 2f;

        private const float SideLossX = 10f;
        private const float SideLossY = -60f;

        private const float CrownFlickCarrySec = 0.3f;
        private const float CrownSettleSec = 0.18f;
        private const float CrownHoverFadeSec = 0.15f;
        private const float CrownLossFontSize = 17f;
        private const float CrownRowWidth = 600f;
        private const float CrownRowHeight = 60f;
        private const float CrownLossHeight = 120f;
        private const float CrownLossFirstLine = 0.6f;

        private const float MenuButtonSize = 64f;
        private const float MenuItemGap = 12f;
        private const float MenuOpenSec = 0.18f;
        private const float MenuX = 40f;
        private const float MenuY = -30f;

        /// <summary>
        /// menuOpen is the target state; menuT is the animated progress from 0 (closed) to 1
        /// (open).
        /// </summary>
        private readonly List<MenuItem> menuItems = new List<MenuItem>();
        private bool menuOpen;
        private float menuT;

        /// <summary>
        /// One slide-out item: its rect, its fade group and its fully open Y.
        /// </summary>
        private class MenuItem
        {
            public RectTransform Rect;
            public CanvasGroup Group;
            public float SlotY;
        }

        /// <summary>
        /// Null members turn the action off or fall back to defaults: the label CONTINUE and a
        /// dimmed continue button.
        /// </summary>
        public struct Actions
        {
            public Action NewGame;
            public Action Continue;
            public Func<bool> ContinueAvailable;
            public Func<string> ContinueLabel;
        }
    }
}
