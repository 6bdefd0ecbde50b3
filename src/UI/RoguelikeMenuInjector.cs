/*
 * Adds the roguelike entry to the main menu after a scene loads, and routes a player coming back
 * from a roguelike battle. The coroutine waits two frames. It then either logs a one-time disabled
 * warning, or calls Inject and reads RoguelikeState.PostBattle to reopen the current event, a
 * pending time-bonus roll or the home screen. Every path ends by dropping the transition cover.
 */
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    public static class RoguelikeMenuInjector
    {
        public const string ButtonName = "RoguelikeButton";
        /// <summary>
        /// These flags are static, so each warning is logged once per session however often the
        /// menu loads.
        /// </summary>
        private static bool disabledWarned = false;
        private static bool assetsWarned = false;

        public static IEnumerator InjectAfterSceneLoad()
        {
            yield return null;
            yield return null;
            if (RoguelikeMod.Disabled)
            {
                if (!disabledWarned)
                {
                    disabledWarned = true;
                    Log.Warn("Roguelike Mode is disabled (" + RoguelikeMod.DisabledReason + "), so its menu button is hidden; check for a mod update.");
                }
                TransitionCover.DropSoon();
                yield break;
            }
            Inject();

            // After a roguelike battle returns to the menu: back to the current
            // event after a win or loss (with any pending time-bonus roll after
            // a win), or to the home screen.
            PostBattleIntent intent = RoguelikeState.PostBattle;
            if (intent == PostBattleIntent.MenuAfterWin || intent == PostBattleIntent.MenuAfterLoss)
            {
                bool won = intent == PostBattleIntent.MenuAfterWin;
                // The intent is cleared before yielding so a later menu load does not replay it.
                RoguelikeState.PostBattle = PostBattleIntent.None;
                yield return null;
                // A pending roll is used only after a win, but it is cleared in both cases, so a
                // roll left over from a loss is thrown away.
                var pendingRoll = won ? RoguelikeState.PendingTimeBonusRoll : null;
                RoguelikeState.PendingTimeBonusRoll = null;
                if (pendingRoll != null)
                    TimeBonusRollScreen.Open(pendingRoll, RoguelikeFlow.ShowCurrentEvent);
                else
                    RoguelikeFlow.ShowCurrentEvent();
            }
            else if (intent == PostBattleIntent.MenuHome)
            {
                RoguelikeState.PostBattle = PostBattleIntent.None;
                yield return null;
                RoguelikeFlow.CloseAllScreens();
                RoguelikeScreen.Open(RoguelikeFlow.HomeActions);
            }
            TransitionCover.DropSoon();
        }

        public static void Inject()
        {
            Button campaign = MenuButtons.GetCampaignButton();
            if (campaign == null)
            {
                Log.Warn("The main menu's Campaign button was not found, so the Roguelike button was not added.");
                return;
            }

            var parent = campaign.transform.parent;
            // Find searches direct children only, so a repeat call while the button exists under
            // the same parent does nothing.
            if (parent.Find(ButtonName) != null) return; // already injected

            // Clone the Campaign button so it keeps the game's look. Only the
            // label changes; its Button.onClick is replaced and rebound to our
            // screen.
            GameObject go = UnityEngine.Object.Instantiate(campaign.gameObject, parent);
            go.name = ButtonName;
            go.transform.SetSiblingIndex(campaign.transform.GetSiblingIndex() + 1);

            Button btn = go.GetComponent<Button>();
            // Replacing the event drops the listeners the clone copied from Campaign, so a click
            // never also starts the campaign.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener(() => RoguelikeScreen.Open(RoguelikeFlow.HomeActions));
            // Set explicitly because the clone copies the Campaign button's current interactable
            // state.
            btn.interactable = true;

            MenuButtons.SetLabel(go, "ROGUELIKE");
            if (!CardAssets.AssetsInstalled)
            {
                if (!assetsWarned)
                {
                    assetsWarned = true;
                    Log.Warn("Mod assets are missing at " + CardAssets.BundlePath + ", so the Roguelike button is disabled; reinstall the whole mod.");
                }
                MissingAssetsBadge.Attach(btn);
            }
            var buttons = MainMenuButtons.Instance;
            if (buttons != null)
            {
                // Looked up by reflection and skipped quietly when the method is not found or no
                // menu instance exists.
                MethodInfo rebuildNav = GameSurface.Method(typeof(MainMenuButtons), "RebuildNavigation");
                if (rebuildNav != null) rebuildNav.Invoke(buttons, null);
            }
            Log.Debug("Menu button injected.");
        }
    }
}
