/*
 * Keeps at most one full-screen black overlay. It fades in, runs queued callbacks once fully
 * black, waits for a drop request, holds briefly, then fades out and destroys itself. Raise
 * creates or reuses the cover and queues work, and DropSoon starts the exit either at once or as
 * soon as the fade-in completes. Update drives the phases on capped unscaled time, and a timeout
 * starts the exit if no drop ever arrives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using URandom = UnityEngine.Random;

namespace RoguelikeMode.Roguelike.UI {
    public class TransitionCover : MonoBehaviour {
        public const int SortingOrder = 1000;
        public const float FadeInSec = 0.25f;
        public const float HoldSec = 0.2f;
        public const float FadeOutSec = 0.25f;

        public const float TimeoutSec = 15f;

        // Cap the per-frame advance on long hitches so the alpha eases instead of jumping to 0/1.
        const float MaxStep = 1f / 30f;

        /// <summary>
        /// The live cover. The end of the fade-out or OnDestroy clears it, so the next Raise builds a fresh one.
        /// </summary>
        static TransitionCover instance;

        enum Phase {
            FadingIn,
            Covered,
            Holding,
            FadingOut
        }

        CanvasGroup group;
        Phase phase;
        float alpha;
        float age;
        float holdT;
        bool dropRequested;
        readonly List<Action> onCovered = new List<Action>();

        public static bool IsUp {
            get { return instance != null; }
        }

        public static bool IsCovered {
            // This is false while Holding, even though the screen is still black.
            get { return instance != null && instance.phase == Phase.Covered; }
        }

        // Fades to black; `then` runs as soon as the screen is black. Reuses — never stacks — a live cover,
        // restarting its fade-in if it was already on its way out.
        public static void Raise(Action then = null) {
            if (instance == null) {
                var host = UiFactory.CreateRootOverlay("RoguelikeTransitionCover", SortingOrder,
                    Color.black, false);
                // The cover survives scene loads, so a fade can span a scene change.
                UnityEngine.Object.DontDestroyOnLoad(host);
                instance = host.AddComponent<TransitionCover>();
                instance.group = host.AddComponent<CanvasGroup>();
                instance.phase = Phase.FadingIn;
                instance.alpha = 0f;
                instance.Apply();
                Log.Debug("Transition fade: to black.");
            }
            var cover = instance;
            // Raising again restarts the watchdog and cancels any pending drop, so the caller must
            // call DropSoon again.
            cover.age = 0f;
            cover.dropRequested = false;
            if (cover.phase == Phase.Holding || cover.phase == Phase.FadingOut) {
                // Fade-in resumes from the current alpha. A Holding cover is already at 1, so the
                // next Update makes it Covered and runs its queue.
                cover.phase = Phase.FadingIn;
            }
            cover.Apply();
            if (then == null) return;
            // When the screen is already black, the callback runs now instead of waiting a frame.
            if (cover.phase == Phase.Covered) Run(then);
            else cover.onCovered.Add(then);
        }

        // Requests the hold before fading out. A cover that is already black becomes a hold;
        // one not yet black picks it up the moment it blacks.
        public static void DropSoon() {
            var cover = instance;
            // Once the exit has begun, further drops are ignored.
            if (cover == null || cover.phase == Phase.Holding || cover.phase == Phase.FadingOut) return;
            if (cover.phase == Phase.FadingIn) cover.dropRequested = true;
            else cover.BeginHold();
        }

        void BeginHold() {
            phase = Phase.Holding;
            holdT = 0f;
            Apply();
        }

        // `then` is game code — it must never strand the curtain; a failure is logged and drops the cover.
        static void Run(Action action) {
            try { action(); }
            catch (Exception e) {
                Log.Error("Transition under the fade failed: " + e);
                // Inside Run the cover is always Covered, so this starts the hold at once.
                DropSoon();
            }
        }

        void Apply() {
            if (group == null) return;
            group.alpha = alpha;
            // Fading out is purely visual: the run is usable while the cover fades, so don't block clicks then.
            group.blocksRaycasts = phase != Phase.FadingOut;
        }

        void Update() {
            // Unscaled time keeps fades moving while the game is paused. The 1/30 s cap means a
            // fade takes at least 8 frames, since 0.25 / (1/30) = 7.5.
            float dt = Mathf.Min(Time.unscaledDeltaTime, MaxStep);

            // Watchdog: a cover that is never dropped would otherwise stay up.
            age += dt;

            switch (phase) {
                case Phase.FadingIn:
                    alpha = Mathf.Min(1f, alpha + dt / FadeInSec);
                    Apply();
                    if (alpha < 1f) break;
                    phase = Phase.Covered;
                    // The timeout counts from the moment the screen went black, not from the first
                    // Raise.
                    age = 0f;

                    // Deferred work runs under the black frame. Snapshot before invoking: an action is free to
                    // Raise() again, which appends rather than mutates this list.
                    var ready = onCovered.ToArray();
                    onCovered.Clear();
                    foreach (var action in ready) Run(action);

                    // A deferral may have re-raised, holding or failed this cover; only a still-Covered one drops now.
                    if (instance == this && phase == Phase.Covered && dropRequested) BeginHold();
                    break;
                case Phase.Covered:
                    // Only this phase checks the age: after 15 s of black with no DropSoon, the
                    // normal hold and fade-out begin.
                    if (age > TimeoutSec) {
                        Log.Warn("Transition fade was never dropped; fading out after " + TimeoutSec + " s.");
                        BeginHold();
                    }
                    break;
                case Phase.Holding:
                    holdT += dt;
                    // For example, at 60 fps, 12 frames of 1/60 s reach the 0.2 s hold.
                    if (holdT < HoldSec) break;
                    phase = Phase.FadingOut;
                    Apply();
                    break;
                case Phase.FadingOut:
                    alpha = Mathf.Max(0f, alpha - dt / FadeOutSec);
                    Apply();
                    if (alpha <= 0f) {
                        if (instance == this) instance = null;
                        Destroy(gameObject);
                    }
                    break;
            }
        }

        void OnDestroy() {
            // The check keeps a stale cover's destruction from clearing a newer instance.
            if (instance == this) instance = null;
        }
    }
}
