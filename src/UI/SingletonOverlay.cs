/*
 * Keeps at most one live overlay per subclass in a static Instance slot, because each closed
 * generic type gets its own static. Opening again returns the live screen without rebuilding it,
 * and the close paths and the destroy hook clear the slot only when it still holds this screen.
 */
using System;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    // Open-one-at-a-time machinery for overlays: a static instance slot, IsOpen, open-once,
    // close-if-open, self-clearing CloseScreen and destroy hook.
    // A subclass passes itself as T and supplies its content to OpenOverlay.
    public abstract class SingletonOverlay<T> : OverlayScreen where T : SingletonOverlay<T>
    {
        protected static T Instance { get; set; }

        public static bool IsOpen => Instance != null;

        // The build runs once, right after the overlay and its behaviour are in place.
        protected static T OpenOverlay(string overlayName, Action<T> build)
        {
            // The build callback doesn't run again for a screen that is already open.
            if (Instance != null) return Instance;
            var go = UiFactory.CreateOverlay(overlayName);
            if (go == null) return null;
            // Set before build runs, so IsOpen is already true inside the build.
            Instance = go.AddComponent<T>();
            build(Instance);
            return Instance;
        }

        public static void CloseIfOpen()
        {
            var screen = Instance;
            if (screen == null) return;
            // Cleared before Close, so anything Close triggers already sees the overlay as shut.
            Instance = null;
            screen.Close();
        }

        protected void CloseScreen()
        {
            if (Instance == this) Instance = null;
            Close();
        }

        protected override void OnDestroyOverlay()
        {
            if (Instance == this) Instance = null;
        }
    }
}
