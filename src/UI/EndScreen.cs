/*
 * Shows the full-screen win or lose overlay at the end of a run, with a title, dimmed stat lines
 * and retry or main-menu buttons. Open builds one overlay after closing any previous one, pauses
 * the battle when one is running, and registers the instance. Update then runs a short intro: it
 * waits for the transition cover to lower, plays the background in, and fades the title, stats and
 * buttons in turn. A mouse click or Back skips the intro to its final state. Buttons only take
 * clicks once the intro is done, and destroying the overlay resumes the battle it paused.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    public class EndScreen : SingletonOverlay<EndScreen>
    {
        /// <summary>
        /// Intro stages run in this order; Done means every element is fully shown and the buttons
        /// take clicks.
        /// </summary>
        private enum Intro { WaitCover, Sweep, Fades, Done }

        private const float TitleFontSize = 72f;
        private const float TitleY = 150f;
        private const float StatFontSize = 36f;
        private const float StatFirstY = 50f;
        private const float StatStep = 50f;
        private const float TextWidth = 900f;
        private const float TitleHeight = 90f;
        private const float StatHeight = 48f;
        private const int SortingOrder = 900;

        /// <summary>
        /// Fade timing in unscaled seconds. Each element fades over IntroFadeSec, after a lead of
        /// IntroLeadSec. Stats start IntroStepSec after the title, and the buttons start one step
        /// after the stats.
        /// </summary>
        private const float IntroFadeSec = 0.4f;
        private const float IntroStepSec = 0.35f;
        private const float IntroLeadSec = 0.15f;

        /// <summary>
        /// Stat lines are white at 35% opacity, dimmer than the full-opacity title.
        /// </summary>
        private static readonly Color StatColor = new Color(1f, 1f, 1f, 0.35f);

        private readonly List<TextMeshProUGUI> stats = new List<TextMeshProUGUI>();
        private readonly List<CanvasGroup> statGroups = new List<CanvasGroup>();
        private readonly List<CanvasGroup> buttonGroups = new List<CanvasGroup>();

        private bool win;
        private Action onRetry;
        private Action onMenu;
        private TextMeshProUGUI title;
        private Button retryButton;
        private Button menuButton;

        private LowPolySurface background;
        private Intro intro;
        private float fadeClock;
        private CanvasGroup titleGroup;

        /// <summary>
        /// True when the overlay opened during a battle and paused it; OnDestroyOverlay reads it to
        /// decide whether to resume.
        /// </summary>
        private bool inBattle;

        /// <summary>
        /// Menu music plays only while no battle is running.
        /// </summary>
        protected override bool WantsMenuMusic => !RoguelikeState.BattleActive;

        /// <summary>
        /// False when no end screen is open.
        /// </summary>
        public static bool InBattle => Instance != null && Instance.inBattle;

        public static EndScreen OpenLose(IList<string> statLines, Action onRetry, Action onMenu)
            => Open(false, statLines, onRetry, onMenu);

        /// <summary>
        /// A win passes no retry callback, and Build adds no retry button for it.
        /// </summary>
        public static EndScreen OpenWin(IList<string> statLines, Action onMenu)
            => Open(true, statLines, null, onMenu);

        private static EndScreen Open(bool win, IList<string> statLines, Action onRetry, Action onMenu)
        {
            // Closes any existing overlay first, so at most one end screen is registered.
            CloseIfOpen();
            GameObject canvas = UiFactory.CreateRootOverlay(win ? "RoguelikeWinOverlay" : "RoguelikeLoseOverlay", SortingOrder, Color.black, false);
            // The battle state is captured before pausing, so OnDestroyOverlay knows whether this
            // screen made the pause.
            bool inBattle = RoguelikeState.BattleActive;
            EndScreen screen = canvas.AddComponent<EndScreen>();
            screen.inBattle = inBattle;
            if (inBattle)
            {
                SetBattlePaused(true);
            }
            screen.win = win;
            screen.onRetry = onRetry;
            screen.onMenu = onMenu;
            // While the intro runs, Back only skips it; a press after that goes to the main menu.
            screen.OnBack = screen.Back;
            screen.Build(canvas.transform, statLines);
            Instance = screen;
            return screen;
        }

        private void Build(Transform parent, IList<string> statLines)
        {
            // The background is parented to the overlay's Backdrop child when there is one, else
            // directly to the canvas.
            Transform backdrop = parent.Find("Backdrop");
            background = UiFactory.AddEndScreenBackground(backdrop != null ? backdrop : parent);
            if (background != null && background.Driver != null)
            {
                // Hidden here so the intro's Sweep stage can play it in once the transition cover
                // is down.
                background.Driver.Hide();
            }

            title = UiFactory.CreateText(parent, "Title", win ? "YOU WIN" : "YOU DIED",
                TitleFontSize, new Vector2(0f, TitleY), new Vector2(TextWidth, TitleHeight),
                TextAlignmentOptions.Center);
            // Every element starts at zero alpha and ignores raycasts until the intro shows it.
            titleGroup = Hidden(title.gameObject);

            if (statLines != null)
            {
                for (int i = 0; i < statLines.Count; i++)
                {
                    // Stats stack downward from StatFirstY in StatStep steps: three lines sit at y
                    // 50, 0 and -50.
                    TextMeshProUGUI stat = UiFactory.CreateText(parent, "Stat" + i,
                        statLines[i], StatFontSize, new Vector2(0f, StatFirstY - i * StatStep),
                        new Vector2(TextWidth, StatHeight), TextAlignmentOptions.Center);
                    stat.color = StatColor;
                    stats.Add(stat);
                    statGroups.Add(Hidden(stat.gameObject));
                }
            }

            if (!win)
            {
                // Only the lose screen gets a retry button.
                retryButton = MenuButtons.CloneMenuButton(parent, "RetryButton", "RETRY LEVEL", Retry, Vector2.zero);
                if (retryButton != null)
                {
                    MenuButtons.FitButtonToLabel(retryButton, 56f, 0f, 96f);
                }
            }

            menuButton = MenuButtons.CloneMenuButton(parent, "MainMenuButton", "MAIN MENU", MainMenu, Vector2.zero);
            // On a loss both buttons are fitted to their labels the same way; on a win the menu
            // button keeps its cloned size.
            if (menuButton != null && !win)
            {
                MenuButtons.FitButtonToLabel(menuButton, 56f, 0f, 96f);
            }

            // Buttons sit one step below the last stat: three stats give 50 - 4 * 50 = -150. On a
            // win LayoutPair receives a null retry button.
            UiFactory.LayoutPair(retryButton, menuButton, StatFirstY - (stats.Count + 1) * StatStep);
            if (retryButton != null)
            {
                buttonGroups.Add(Hidden(retryButton.gameObject));
            }
            if (menuButton != null)
            {
                buttonGroups.Add(Hidden(menuButton.gameObject));
            }
        }

        /// <summary>
        /// Reuses an existing CanvasGroup, so a cloned button doesn't get a second one.
        /// </summary>
        private static CanvasGroup Hidden(GameObject go)
        {
            CanvasGroup group = go.GetComponent<CanvasGroup>();
            if (group == null)
            {
                group = go.AddComponent<CanvasGroup>();
            }
            group.alpha = 0f;
            group.blocksRaycasts = false;
            return group;
        }

        protected override void Update()
        {
            base.Update();
            if (intro == Intro.Done)
            {
                return;
            }
            // Any left click skips the rest of the intro.
            if (Input.GetMouseButtonDown(0))
            {
                FinishIntro();
                return;
            }

            LowPolyMaterial driver = background != null ? background.Driver : null;
            switch (intro)
            {
                case Intro.WaitCover:
                    // Stays in WaitCover while the transition cover is up; the sweep starts on the
                    // first frame the cover is down.
                    if (TransitionCover.IsUp)
                    {
                        return;
                    }
                    intro = Intro.Sweep;
                    if (driver != null)
                    {
                        driver.PlayIn();
                    }
                    break;
                case Intro.Sweep:
                    // Stays in Sweep while the driver's reveal is still sweeping In; with no
                    // background driver it moves on at once.
                    if (driver != null && driver.RevealState == LowPolyMaterial.Reveal.In)
                    {
                        return;
                    }
                    intro = Intro.Fades;
                    fadeClock = 0f;
                    break;
                case Intro.Fades:
                {
                    // Unscaled time keeps the fades independent of Time.timeScale.
                    fadeClock += Time.unscaledDeltaTime;
                    // Example: at fadeClock 0.7, t is 0.55. The title is full, the stats are at
                    // Ease.Out(0.5), and the buttons, at t - 0.7 = -0.15, are still at zero.
                    float t = fadeClock - IntroLeadSec;
                    SetAlpha(titleGroup, FadeAt(t));
                    for (int i = 0; i < statGroups.Count; i++)
                    {
                        SetAlpha(statGroups[i], FadeAt(t - IntroStepSec));
                    }
                    float buttonsAt = FadeAt(t - 2f * IntroStepSec);
                    for (int i = 0; i < buttonGroups.Count; i++)
                    {
                        SetAlpha(buttonGroups[i], buttonsAt);
                    }
                    // The buttons finish last, at fadeClock 0.15 + 0.7 + 0.4 = 1.25 s, and that
                    // ends the intro.
                    if (buttonsAt >= 1f)
                    {
                        FinishIntro();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Maps the time since an element's start to an eased alpha: zero before it starts, one
        /// from IntroFadeSec onward.
        /// </summary>
        private static float FadeAt(float t)
        {
            return Ease.Out(Mathf.Clamp01(t / IntroFadeSec));
        }

        private static void SetAlpha(CanvasGroup group, float alpha)
        {
            if (group != null)
            {
                group.alpha = alpha;
            }
        }

        /// <summary>
        /// Jumps every element to its final state. This is the only place the buttons start taking
        /// raycasts, and repeated calls do nothing.
        /// </summary>
        private void FinishIntro()
        {
            if (intro == Intro.Done)
            {
                return;
            }
            intro = Intro.Done;

            if (background != null && background.Driver != null)
            {
                background.Driver.ShowNow();
            }
            SetAlpha(titleGroup, 1f);
            for (int i = 0; i < statGroups.Count; i++)
            {
                SetAlpha(statGroups[i], 1f);
            }
            for (int i = 0; i < buttonGroups.Count; i++)
            {
                if (buttonGroups[i] == null)
                {
                    continue;
                }
                buttonGroups[i].alpha = 1f;
                buttonGroups[i].blocksRaycasts = true;
            }
        }

        private void Back()
        {
            if (intro != Intro.Done)
            {
                FinishIntro();
                return;
            }
            MainMenu();
        }

        /// <summary>
        /// Pauses or resumes the current game mode's time service. It does nothing when there is no
        /// game mode or time service, and it logs a warning instead of throwing if the call fails.
        /// </summary>
        internal static void SetBattlePaused(bool paused)
        {
            try
            {
                GameModeService service = ServiceLocator.GetService<GameModeService>();
                BaseGameMode current = service != null ? service.CurrentGameMode : null;
                if (current == null || current.TimeService == null)
                {
                    return;
                }
                if (paused)
                {
                    current.TimeService.Pause();
                }
                else
                {
                    current.TimeService.UnPause();
                }
            }
            catch (Exception exception)
            {
                Log.Warn("End screen: could not " + (paused ? "pause" : "unpause") + " the battle ("
                    + exception.Message + ").");
            }
        }

        /// <summary>
        /// Clears both callbacks before invoking, so a repeated click does nothing; closing the
        /// overlay is left to the callback.
        /// </summary>
        private void Retry()
        {
            Action retry = onRetry;
            onRetry = null;
            onMenu = null;
            retry?.Invoke();
        }

        /// <summary>
        /// Clears both callbacks before invoking, so a later press only closes the overlay; with no
        /// callback it closes the overlay directly.
        /// </summary>
        private void MainMenu()
        {
            Action menu = onMenu;
            onMenu = null;
            onRetry = null;
            if (menu != null)
            {
                menu();
            }
            else
            {
                CloseIfOpen();
            }
        }

        protected override void OnDestroyOverlay()
        {
            base.OnDestroyOverlay();
            // Resumes only a pause this screen made, and only while the battle is still active.
            if (inBattle && RoguelikeState.BattleActive)
            {
                SetBattlePaused(false);
            }
        }
    }
}
