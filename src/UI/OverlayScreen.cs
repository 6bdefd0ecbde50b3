/*
 * Base for full-screen overlay components whose lifetime matches their GameObject. Awake registers
 * the overlay with MenuVisibility and may start menu music; OnDestroy runs subclass cleanup and
 * then unregisters, so open and close notifications stay paired. Update polls the game's back
 * action every frame, and subclasses can veto it or replace closing through OnBack. A static
 * helper delays the preview render-texture trim by one frame.
 */
using System;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameLogic;

namespace RoguelikeMode.Roguelike.UI
{
    // Full-screen overlay screens (Seed & Bans, Shortcuts...). BackBlocked lets a
    // host veto the back action.
    //
    // Back is the in-game binding TABS_Input.PlayerActions.Instance.m_back.
    public abstract class OverlayScreen : MonoBehaviour
    {
        /// <summary>
        /// When set, back runs this instead of Close, so the overlay stays open unless the action
        /// closes it.
        /// </summary>
        protected Action OnBack { get; set; }

        protected virtual void Awake()
        {
            // Paired with OnOverlayClosed in OnDestroy; a subclass overriding Awake must call the
            // base, or the pair breaks.
            MenuVisibility.OnOverlayOpened();
            if (WantsMenuMusic)
                MenuAudio.EnsureMenuMusic();
        }

        // Overlays start the menu music on open unless a subclass opts out.
        protected virtual bool WantsMenuMusic => true;

        // Trims the preview render-texture pool on the next frame when the runner is there to host the
        // coroutine; otherwise trims immediately.
        protected internal static void TrimRtPoolNextFrame()
        {
            if (RoguelikeRunner.Instance != null)
            {
                // The coroutine runs on the runner, not on an overlay, so it still fires if the
                // overlay is destroyed this frame.
                RoguelikeRunner.Instance.StartCoroutine(TrimRtPoolRoutine());
                return;
            }
            PreviewRig.TrimRtPool();
        }

        static System.Collections.IEnumerator TrimRtPoolRoutine() { yield return null; PreviewRig.TrimRtPool(); }

        // Cleanup the subclass owns. Called from OnDestroy.
        protected virtual void OnDestroyOverlay() { }

        void OnDestroy()
        {
            // Subclass cleanup runs before the closed notification.
            OnDestroyOverlay();
            MenuVisibility.OnOverlayClosed();
        }

        // Regaining focus may have discarded render-texture contents, so the previews are invalidated.
        void OnApplicationFocus(bool focus)
        {
            if (!focus)
                return;
            PreviewRig.InvalidateAll();
        }

        // Subclasses return true to veto the back action for this frame.
        protected virtual bool BackBlocked() => false;

        protected virtual void Update()
        {
            // The veto is checked before input is read, so a back press during a blocked frame is
            // dropped, because WasPressed holds for one frame only.
            if (BackBlocked())
                return;
            var input = Landfall.TABS_Input.PlayerActions.Instance;
            if (input != null && input.m_back.WasPressed)
            {
                if (OnBack != null) OnBack();
                else Close();
            }
        }

        public void Close() => Destroy(gameObject);
    }
}
