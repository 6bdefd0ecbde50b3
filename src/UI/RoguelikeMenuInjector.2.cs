/*
 * Waits two frames after a scene load and then adds a ROGUELIKE button to the main menu by cloning
 * the campaign button. If the mod is disabled, it warns once and adds nothing. After a won battle,
 * it takes the pending bonus roll and shows the time-bonus screen before the current event, or
 * shows the event directly if there is no roll. The button opens RoguelikeScreen, a
 * single-instance overlay whose crown widget reads and writes CollectionStore.CrownLevel and
 * places the icon, number and +/- buttons around the measured width of the number group.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Clones the campaign button into a ROGUELIKE entry on the main menu.
    /// The clone's click event is replaced with one that opens the roguelike screen.
    /// </summary>
    public static class RoguelikeMenuInjector
    {
        public const string ButtonName = "RoguelikeButton";
        /// <summary>
        /// Static, so the disabled warning is logged once per process rather than on every menu
        /// load.
        /// </summary>
        private static bool disabledWarned;

        public static IEnumerator InjectAfterSceneLoad()
        {
            // Two empty yields let two frames pass before the menu is searched or changed.
            yield return null;
            yield return null;
            if (RoguelikeMod.Disabled)
            {
                if (!disabledWarned)
                {
                    disabledWarned = true;
                    Log.Warn("Roguelike Mode is disabled: " + RoguelikeMod.DisabledReason + ". The ROGUELIKE menu button is not shown; check for a mod update.");
                }
                yield break;
            }
            Inject();
            Log.Debug("Lighting: " + LightingProbe.Fingerprint());
            // Both flags are cleared before anything else runs, so a later menu load does not
            // replay the post-battle flow; a lost battle only clears them.
            if (RoguelikeState.ReturnedFromBattle)
            {
                bool won = RoguelikeState.ReturnedFromBattleWin;
                RoguelikeState.ReturnedFromBattle = false;
                RoguelikeState.ReturnedFromBattleWin = false;
                if (won)
                {
                    // One more frame passes after the button is injected before the next screen
                    // opens.
                    yield return null;
                    BonusRollResult roll = RoguelikeState.PendingBonusRoll;
                    // Clearing the roll as it is taken means it is shown at most once.
                    RoguelikeState.PendingBonusRoll = null;
                    if (roll != null)
                    {
                        TimeBonusRollScreen.Open(roll, RoguelikeFlow.ShowCurrentEvent);
                    }
                    else
                    {
                        RoguelikeFlow.ShowCurrentEvent();
                    }
                }
            }
        }

        /// <summary>
        /// Can run on every scene load without duplicating the button: if a sibling named
        /// ButtonName already exists under the campaign button's parent, it returns early. With no
        /// campaign button, it logs a warning and does nothing.
        /// </summary>
        public static void Inject()
        {
            Button campaign = UiFactory.GetCampaignButton();
            if (campaign == null)
            {
                Log.Warn("CampaignButton not found; menu injection skipped.");
                return;
            }
            Transform parent = campaign.transform.parent;
            if (parent.Find(ButtonName) != null)
            {
                return;
            }

            GameObject clone = Object.Instantiate(campaign.gameObject, parent);
            clone.name = ButtonName;
            // Puts the clone directly after the campaign button in sibling order, so it is laid
            // out just below or beside it.
            clone.transform.SetSiblingIndex(campaign.transform.GetSiblingIndex() + 1);
            Button button = clone.GetComponent<Button>();
            // A fresh event replaces the whole click event copied from the campaign button, so the
            // clone's listeners from the original are dropped and the click opens only the
            // roguelike screen.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(delegate { RoguelikeScreen.Open(); });
            button.interactable = true;
            UiFactory.SetLabel(clone, "ROGUELIKE");

            MainMenuButtons menu = MainMenuButtons.Instance;
            if (menu != null)
            {
                // Looked up by reflection; when the menu instance or the method is missing, the
                // button stays in place and navigation is not rebuilt.
                MethodInfo rebuild = GameSurface.Method(typeof(MainMenuButtons), "RebuildNavigation");
                if (rebuild != null) rebuild.Invoke(menu, null);
            }
            Log.Debug("Menu button injected.");
        }
    }

    /// <summary>
    /// Roguelike overlay: title, crown-level widget, COLLECTION, NEW GAME, CONTINUE
    /// and BACK. BACK returns to the menu.
    /// </summary>
    public class RoguelikeScreen : OverlayScreen
    {
        /// <summary>
        /// The one open overlay. Open hands it back instead of building a second one, and
        /// OnDestroyOverlay clears it.
        /// </summary>
        private static RoguelikeScreen instance;

        // Crown-level widget: icon and number centered on a row at CrownRowY with the
        // +/- buttons beside them, and the gold-gain loss on its own row below.
        private const float CrownRowY = 245f;
        private const float CrownIconSize = 44f;
        private static readonly Color CrownLossColor = new Color(0.95f, 0.3f, 0.3f);
        private const float CrownFontSize = 40f;
        private const float CrownGap = 14f;
        private const float CrownButtonGap = 26f;
        private const float CrownLossY = 200f;
        private const float CrownLossFontSize = 26f;

        private TMPro.TextMeshProUGUI crownText;
        private TMPro.TextMeshProUGUI lossText;
        private Image crownIcon;
        private Button minusButton;
        private Button plusButton;
        /// <summary>The unit whose icon is shown beside the crown level.</summary>
        private const string CrownUnitName = "UNIT_MEDIEVAL_THEKING";

        public static System.Action NewGameAction;
        public static System.Action ContinueAction;
        public static System.Func<bool> ContinueAvailable;
        public static System.Func<string> ContinueLabelProvider;

        /// <summary>
        /// Returns null only when the overlay object could not be created.
        /// </summary>
        public static RoguelikeScreen Open()
        {
            if (instance != null) return instance;
            GameObject go = UiFactory.CreateOverlay("RoguelikeScreenOverlay");
            if (go == null) return null;
            instance = go.AddComponent<RoguelikeScreen>();
            instance.Build();
            return instance;
        }

        public static bool IsOpen { get { return instance != null; } }

        /// <summary>Load-time teardown hook: destroy the overlay if it's up.</summary>
        public static void CloseIfOpen()
        {
            if (instance != null) instance.Close();
        }

        private void Build()
        {
            MenuAudio.EnsureMenuMusic();

            UiFactory.CreateText(transform, "Title", "ROGUELIKE", 72f, new Vector2(0f, 320f), new Vector2(900f, 90f), TMPro.TextAlignmentOptions.Center);

            BuildCrownWidget();

            // COLLECTION pinned to the top-left corner.
            Button collection = UiFactory.CloneMenuButton(transform, "CollectionButton", "COLLECTION",
                delegate { DeckViewerScreen.OpenCollection(); }, Vector2.zero);
            if (collection != null)
            {
                UiFactory.FitButtonToLabel(collection, 56f, 0f, 96f);
                RectTransform crt = collection.GetComponent<RectTransform>();
                crt.pivot = crt.anchorMin = crt.anchorMax = new Vector2(0f, 1f);
                // With its pivot and anchors at the top-left corner, the button sits 40 units in
                // from the left edge and 30 units down.
                crt.anchoredPosition = new Vector2(CrownFontSize, -30f);
            }

            UiFactory.CloneMenuButton(transform, "NewGameButton", "NEW GAME",
                delegate { if (NewGameAction != null) NewGameAction(); }, new Vector2(0f, 90f));
            // The label and the availability below are read once while the screen is built, so
            // later changes show only after the screen is reopened.
            string continueLabel = ContinueLabelProvider != null ? ContinueLabelProvider() : "CONTINUE";
            Button cont = UiFactory.CloneMenuButton(transform, "ContinueButton", continueLabel,
                delegate { if (ContinueAction != null) ContinueAction(); }, new Vector2(0f, 0f));
            if (cont != null)
            {
                // A missing ContinueAvailable delegate counts as unavailable, and the label is
                // dimmed to 35% alpha to match the disabled button.
                bool available = ContinueAvailable != null && ContinueAvailable();
                cont.interactable = available;
                if (!available)
                {
                    TMPro.TextMeshProUGUI whiteText = cont.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
                    if (whiteText != null) whiteText.color = new Color(1f, 1f, 1f, 0.35f);
                }
            }
            UiFactory.CloneMenuButton(transform, "BackButton", "BACK", delegate { Close(); }, new Vector2(0f, -140f));

            // Back input closes the screen the same way the BACK button does.
            OnBack = Close;
        }

        /// <summary>Refresh the crown widget if the screen is currently open (callers
        /// change CollectionStore.CrownLevel while they sit on top of this overlay).</summary>
        public static void RefreshIfOpen()
        {
            // The crownText check skips the refresh until BuildCrownWidget has run.
            if (instance != null && instance.crownText != null) instance.RefreshCrown();
        }

        private void BuildCrownWidget()
        {
            // One centered container at CrownRowY holding the icon, the number and the
            // +/- buttons.
            RectTransform widget = new GameObject("CrownWidget", typeof(RectTransform)).GetComponent<RectTransform>();
            widget.SetParent(transform, false);
            widget.pivot = widget.anchorMin = widget.anchorMax = new Vector2(0.5f, 0.5f);
            widget.anchoredPosition = new Vector2(0f, CrownRowY);
            widget.sizeDelta = new Vector2(600f, 60f);
            // The initial size is a placeholder; RefreshCrown resizes the text to its preferred
            // width.
            crownText = UiFactory.CreateText(widget, "CrownLevel", "x 0", CrownFontSize, Vector2.zero, new Vector2(CrownLossY, 60f), TMPro.TextAlignmentOptions.MidlineLeft);
            var loaderFn = TimelineIcons.UnitLoader(CrownUnitName);
            crownIcon = null;
            if (loaderFn != null)
            {
                GameObject iconGo = new GameObject("CrownIcon", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(widget, false);
                crownIcon = iconGo.GetComponent<Image>();
                crownIcon.preserveAspect = true;
                crownIcon.raycastTarget = false;
                crownIcon.color = CoinHud.IconColor;
                // The icon stays hidden until the asynchronous sprite arrives. If no unit matches,
                // there is no icon and the number group is centred without it.
                crownIcon.enabled = false;
                RectTransform iconRect = crownIcon.rectTransform;
                iconRect.pivot = iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 0.5f);
                iconRect.sizeDelta = new Vector2(CrownIconSize, CrownIconSize);
                // The callback checks the captured component with Unity's null check, so a sprite
                // that arrives after the screen is destroyed is ignored.
                RoguelikeScreen self = this;
                loaderFn(delegate(UnityEngine.Sprite sprite)
                {
                    if (self == null || self.crownIcon == null || sprite == null) return;
                    self.crownIcon.sprite = sprite;
                    self.crownIcon.enabled = true;
                });
            }
            minusButton = UiFactory.CloneMenuButton(widget, "CrownMinus", "-", delegate { Adjust(-1); }, Vector2.zero);
            plusButton = UiFactory.CloneMenuButton(widget, "CrownPlus", "+", delegate { Adjust(1); }, Vector2.zero);
            if (minusButton != null) UiFactory.FitButtonToLabel(minusButton, 56f, 0f, 96f);
            if (plusButton != null) UiFactory.FitButtonToLabel(plusButton, 56f, 0f, 96f);
            // Loss text on its own row under the widget.
            lossText = UiFactory.CreateText(transform, "CrownLoss", "", CrownLossFontSize, new Vector2(0f, CrownLossY), new Vector2(600f, CrownFontSize), TMPro.TextAlignmentOptions.Center);
            lossText.color = CrownLossColor;
            RefreshCrown();
        }

        private void Adjust(int delta)
        {
            // Any limits on the new level are left to SetCrownLevel. RefreshCrown then reads the
            // stored value back, so the display always shows what was actually stored.
            CollectionStore.SetCrownLevel(CollectionStore.CrownLevel + delta);
            RefreshCrown();
        }

        private void RefreshCrown()
        {
            var icon = crownIcon;
            int level = CollectionStore.CrownLevel;
            int unlocked = CollectionStore.CrownUnlocked;
            crownText.text = "x " + level;
            // Forces the text mesh to update so that preferredWidth reflects the new text before
            // the layout math.
            crownText.ForceMeshUpdate();
            float numberWidth = crownText.preferredWidth;
            float iconWidth = icon != null ? CrownIconSize + CrownGap : 0f;
            float groupW = iconWidth + numberWidth;
            // The icon and number are centred as one group. For example, with an icon and a
            // 50-wide number: iconWidth 58, groupW 108, groupStart -54, icon centre -32, number
            // centre -54+58+25 = 29, and the buttons sit at ±80.
            float groupStart = -groupW / 2f;
            if (icon != null) icon.rectTransform.anchoredPosition = new Vector2(groupStart + CrownIconSize / 2f, 0f);
            crownText.rectTransform.anchoredPosition = new Vector2(groupStart + iconWidth + numberWidth / 2f, 0f);
            crownText.rectTransform.sizeDelta = new Vector2(numberWidth + 4f, 60f);
            // +/- anchor to the centered number-group edges with a fixed gap.
            PlaceButton(minusButton, -(groupW / 2f + CrownButtonGap), level > 0);
            PlaceButton(plusButton, groupW / 2f + CrownButtonGap, level < unlocked);
            // Each crown level compounds a 10% cut in gold gain. Level 3 gives 1-0.729 = 0.271,
            // shown as "-27% gold gain"; level 0 shows nothing.
            int lossPct = Mathf.RoundToInt((1f - Mathf.Pow(0.9f, level)) * 100f);
            lossText.text = level > 0 ? ("-" + lossPct + "% gold gain") : "";
        }

        private static void PlaceButton(Button button, float edgeX, bool enabled)
        {
            if (button == null) return;
            RectTransform rt = button.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Pivoting on the edge nearest the group makes the minus button grow leftward and the
            // plus button grow rightward from edgeX, so the gap stays fixed whatever their widths.
            rt.pivot = new Vector2(edgeX < 0f ? 1f : 0f, 0.5f);
            rt.anchoredPosition = new Vector2(edgeX, 0f);
            button.interactable = enabled;
            // Dim the label along with the button.
            TMPro.TextMeshProUGUI label = button.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            if (label != null) label.color = new Color(1f, 1f, 1f, enabled ? 1f : 0.35f);
        }

        // -- In-game widget inspection --

        public static Dictionary<string, object> DescribeCrown()
        {
            // Returns null while the screen is closed; otherwise it gives a snapshot of the
            // widget's text, loss line, button states and whether an icon exists.
            RoguelikeScreen screen = instance;
            if (screen == null) return null;
            return new Dictionary<string, object>
            {
                { "text", screen.crownText != null ? screen.crownText.text : null },
                { "loss", screen.lossText != null ? screen.lossText.text : null },
                { "minusEnabled", screen.minusButton != null && screen.minusButton.interactable },
                { "plusEnabled", screen.plusButton != null && screen.plusButton.interactable },
                { "icon", screen.crownIcon != null },
            };
        }

        protected override void OnDestroyOverlay()
        {
            // Clears the static reference only when it still points at this overlay.
            if (instance == this) instance = null;
        }
    }
}
