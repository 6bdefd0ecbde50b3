using System.Collections;
using GamepadUI.StateManager.Core;
using HarmonyLib;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Hides the vanilla menu buttons while any mod overlay screen (Play tab /
    /// options / credits) is open.
    ///
    /// While an overlay is up, the menu buttons are closed and their
    /// navigation is disabled, and the interface state manager is frozen.
    /// When the last overlay closes, the buttons are restored one frame later.
    /// </summary>
    public static class MenuVisibility
    {
        private static int openOverlays;
        private static bool hiddenByUs;

        public static bool SuppressStateManager { get { return hiddenByUs; } }

        /// <summary>First overlay wins; later overlays open on top without touching state.</summary>
        public static void OnOverlayOpened()
        {
            openOverlays++;
            if (openOverlays != 1) return;

            var buttons = MainMenuButtons.Instance;
            if (buttons == null)
            {
                Log.Debug("MenuVisibility: no MainMenuButtons instance to hide.");
                return;
            }
            Log.Debug("MenuVisibility: hiding menu (state was " + buttons.State + ").");
            buttons.Close();
            buttons.DisableNavigation();
            hiddenByUs = true;
        }

        /// <summary>
        /// Last overlay gone: defer one frame and bring the menu back.
        /// </summary>
        public static void OnOverlayClosed()
        {
            openOverlays--;
            if (openOverlays > 0) return;
            openOverlays = 0;

            if (RoguelikeRunner.Instance != null)
            {
                RoguelikeRunner.Instance.StartCoroutine(RestoreIfIdle());
            }
        }

        private static IEnumerator RestoreIfIdle()
        {
            yield return null;
            // Another overlay may have opened in the meantime.
            if (openOverlays > 0 || !hiddenByUs) yield break;

            hiddenByUs = false;

            var buttons = MainMenuButtons.Instance;
            if (buttons == null) yield break;

            Log.Debug("MenuVisibility: restoring menu.");
            buttons.EnableNavigation();
            buttons.Open();
        }

        /// <summary>Tab switch: the room (and its buttons) is about to be rebuilt.</summary>
        public static void ResetForNewScene()
        {
            openOverlays = 0;
            hiddenByUs = false;
        }
    }

    /// <summary>
    /// Harmony prefix guard (InterfaceStateManager.Update): skipped while an overlay has hidden the menu.
    /// </summary>
    [HarmonyPatch(typeof(UIStateManager.InterfaceStateManager), "Update")]
    internal static class InterfaceStateManagerFreezePatch
    {
        private static bool Prefix() { return !MenuVisibility.SuppressStateManager; }
    }
}
