/*
 * Runs a timed post-battle results overlay: one clock advances through a fixed list of steps, and
 * each step's 0–1 progress drives the fades, the wireframe view, the camera blend, the background
 * wipe, the chart and the ledger rows. TryOpen is the gate, and Open builds the whole hierarchy
 * once before the first Advance applies the starting state. Update moves the clock (or skips on
 * click), and LateUpdate then feeds the camera, the band rectangle and the wire render. The step
 * start times and the end time are static and shared, and are computed from the tuning on first
 * build. Close and OnDestroy share one idempotent cleanup that restores the camera, disposes the
 * wire view and unpauses the battle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    public class RecapScreen : MonoBehaviour
    {
        public const float DefaultVisibleBars = 4.5f;
        public const int MaxVisibleBars = 12;

        private const int SortingOrder = 850;

        private const string TitleText = "BATTLE RESULT";
        private const string StatsTitle = "STATS";
        /// <summary>
        /// Ledger names for the killing-blow gold and the midas trickle, listed only after a win.
        /// </summary>
        private const string GoldKillsName = "GOLD KILLS";
        private const string MidasName = "MIDAS";
        /// <summary>The purse icon next to a gold value, relative to the value's type size.</summary>
        private const float LedgerCoinScale = 0.9f;
        /// <summary>Clear of the digits and the window's right edge.</summary>
        private const float LedgerCoinGap = 8f;

        /// <summary>Vanilla End Screen text for the continue line, used when it can't be read.</summary>
        private const string PromptFallback = "PRESS [TAB] TO CONTINUE";

        #region Entry points

        /// <summary>
        /// The single live overlay; it is set in Open and cleared in Cleanup only when it still
        /// points at this instance.
        /// </summary>
        public static RecapScreen Instance { get; private set; }
        public static bool IsOpen => Instance != null;

        /// <summary>
        /// Always true, so TryOpen's gate rests on the other checks.
        /// </summary>
        public static bool Enabled => true;

        /// <summary>Starts the debriefing if the feature is on and a battle's end is up, once per battle.</summary>
        public static bool TryOpen(BaseGameMode mode)
        {
            // RecapShown makes this a once-per-battle call: later calls return false until
            // RoguelikeState clears that flag.
            if (!Enabled || RoguelikeState.RecapShown || IsOpen) return false;
            // Refuses while TransitionCover.IsUp or EndScreen.InBattle holds, and this happens
            // before RecapShown is set, so a later call can still open the overlay.
            if (TransitionCover.IsUp || EndScreen.InBattle)
            {
                return false;
            }

            // The flag is set before Open, so a second call made during the build is already
            // refused.
            RoguelikeState.RecapShown = true;
            Open(mode);
            return true;
        }

        public static void CloseIfOpen()
        {
            if (Instance != null) Instance.Close();
        }

        private static RecapScreen Open(BaseGameMode mode)
        {
            // Keeps a single overlay, because Open does not rely on the caller having checked
            // IsOpen.
            CloseIfOpen();

            GameObject host = UiFactory.CreateRootOverlay("RoguelikeRecap", SortingOrder);
            RecapScreen screen = host.AddComponent<RecapScreen>();
            screen.mode = mode;
            Instance = screen;

            // Paused here and unpaused in Cleanup, and only while RoguelikeState.BattleActive
            // holds.
            EndScreen.SetBattlePaused(true);
            screen.Build(host.transform);
            // Applies every step at clock 0 right after the build, so steps with no lead start in
            // their zero-progress state on the first frame.
            screen.Advance(0f);
            Log.Debug($"Recap opened ({(RoguelikeState.LastResultWin ? "win" : "loss")}, focus {BattleStats.Name(BattleStats.LastDeath != null ? BattleStats.LastDeath.unitBlueprint : null)}).");
            return screen;
        }

        #endregion

        #region Tuning

        /// <summary>
        /// Every tuning read goes through RecapTuning.Current, so live values apply at once, except
        /// the cached timeline, which needs InvalidateTimeline.
        /// </summary>
        private static RecapTuning T => RecapTuning.Current;

        /// <summary>How many bar rows are on screen at once.</summary>
        private static float VisibleBars => DefaultVisibleBars;

        #endregion

        #region Timeline

        /// <summary>
        /// The order here is the timeline order, and JumpTo uses each RecapStep value as an index
        /// into this array, so the enum values must match these positions.
        /// </summary>
        private static readonly RecapStep[] Steps =
        {
            RecapStep.Overlay, RecapStep.Wireframe, RecapStep.Camera, RecapStep.Title,
            RecapStep.Panel, RecapStep.Axes, RecapStep.Grid, RecapStep.Bars, RecapStep.Icons,
            RecapStep.Stats,
            RecapStep.Prompt,
        };

        /// <summary>
        /// Per-step progress, 0–1. Advance only ever raises it, so values set to 1 by Skip or
        /// JumpTo survive a clock that lags behind them.
        /// </summary>
        private readonly float[] progress = new float[Steps.Length];
        private BaseGameMode mode;
        private float clock;
        private bool hold;
        private bool closed;
        /// <summary>
        /// Set on the first frame the Overlay step has progress, so the curtains are opened at most
        /// once.
        /// </summary>
        private bool curtainLifted;

        /// <summary>
        /// Shared by all instances and computed lazily; null means the values must be rebuilt from
        /// the tuning.
        /// </summary>
        private static float[] starts;
        private static float endTime;

        /// <summary>
        /// Each start is the running sum of the step leads, and endTime is the latest start plus
        /// duration. For example, leads 0, 0.3, 0.5 with durations 1, 0.2, 0.4 give starts 0, 0.3,
        /// 0.8 and an endTime of max(1, 0.5, 1.2) = 1.2.
        /// </summary>
        private static void ComputeTimeline()
        {
            // Computed once; the leads and durations read afterwards are ignored until
            // InvalidateTimeline clears the cache.
            if (starts != null) return;
            starts = new float[Steps.Length];
            float t = 0f;
            endTime = 0f;
            for (int i = 0; i < Steps.Length; i++)
            {
                t += T.StepLead[i];
                starts[i] = t;
                endTime = Mathf.Max(endTime, t + Duration(i));
            }
        }

        /// <summary>For the tuning menus to refresh the total time while a slider is dragged.</summary>
        public static void InvalidateTimeline()
        {
            starts = null;
            ComputeTimeline();
        }

        /// <summary>
        /// The floor of 0.001 keeps Advance from dividing by zero, so a zero-length step jumps to
        /// full progress a millisecond after it starts.
        /// </summary>
        private static float Duration(int i) => Mathf.Max(0.001f, T.StepDuration[i]);

        private void Update()
        {
            if (closed) return;
            bool done = CurrentStep == RecapStep.Done;
            // A click only skips while something is left to show, so clicks on the finished screen
            // do nothing here.
            if (Input.GetMouseButtonDown(0) && !done) Skip();

            // While Hold is set the clock stops, but Advance still reapplies every step. Unscaled
            // time keeps the timeline running whatever Time.timeScale is, and a negative speed is
            // treated as a stop.
            Advance(hold ? 0f : Time.unscaledDeltaTime * Mathf.Max(0f, T.TimelineSpeed));

            // The chart ticks on raw unscaled time, so Hold and TimelineSpeed do not slow it.
            if (chart != null) chart.Tick(Time.unscaledDeltaTime, done);
        }

        private void LateUpdate()
        {
            if (closed) return;
            if (cameraDriver != null) cameraDriver.Tick(Time.unscaledDeltaTime);
            // The band rectangle is pushed before the wire view renders, so a frame never draws
            // with the previous wipe.
            ApplyBand();
            if (wire != null) wire.Render();
        }

        private void Advance(float dt)
        {
            clock += dt;
            for (int i = 0; i < Steps.Length; i++)
            {
                // A clock before the step's start gives a negative ratio, which clamps to 0. For
                // example, with start 0.3, duration 0.2 and clock 0.4, p is 0.5.
                float p = Mathf.Clamp01((clock - starts[i]) / Duration(i));
                if (p > progress[i]) progress[i] = p;
                // Every step is reapplied on every call, even when its progress did not change.
                Apply(Steps[i], progress[i]);
            }
        }

        #endregion

        #region Effects

        private CanvasGroup wireGroup;
        private RecapWireView wire;
        private RecapCamera cameraDriver;
        private RecapDamageChart chart;
        private CanvasGroup titleGroup;
        /// <summary>
        /// A one-null array lets the Stats loop run harmlessly until BuildStats replaces it with
        /// the real row groups.
        /// </summary>
        private CanvasGroup[] statGroups = { null };
        private RectTransform band;
        /// <summary>
        /// Eased panel progress, 0–1: how far the band is wiped open from its left edge.
        /// </summary>
        private float bandWipe;
        private Image panelImage;
        private Image chartHeaderBg;
        private Image chartBg;
        private Image statsHeaderBg;
        private Image statsBg;
        private CanvasGroup polygonGroup;
        private LowPolySurface polygon;
        /// <summary>
        /// The last sweep state pushed to the driver; null forces the next ApplyPanel to push it
        /// again.
        /// </summary>
        private bool? polygonOn;
        private TextMeshProUGUI prompt;
        private CanvasGroup promptGroup;

        private void Apply(RecapStep step, float p)
        {
            switch (step)
            {
                case RecapStep.Overlay:
                    if (p > 0f && !curtainLifted)
                    {
                        LiftCurtain();
                    }
                    break;
                case RecapStep.Wireframe:
                    if (wireGroup != null) wireGroup.alpha = Ease.Out(p);
                    // The scene stays visible under the fading wireframe until the step completes.
                    if (wire != null) wire.SceneHidden = p >= 1f;
                    break;
                case RecapStep.Camera:
                    if (cameraDriver != null) cameraDriver.Blend = Ease.InOut(p);
                    break;
                case RecapStep.Title:
                    if (titleGroup != null) titleGroup.alpha = Ease.Out(p);
                    break;
                case RecapStep.Panel:
                    ApplyPanel(p);
                    break;
                case RecapStep.Bars:
                    if (chart != null) chart.SetBars(p);
                    break;
                case RecapStep.Stats:
                    for (int i = 0; i < statGroups.Length; i++)
                    {
                        // Stretches progress so each row begins StatStagger later and the last row
                        // ends at p = 1. For example, with 4 groups and a stagger of 0.5, p is
                        // scaled by 2.5: row 0 is full at p = 0.4, and row 3 reaches 2.5 − 1.5 = 1
                        // at p = 1.
                        float t = p * (1f + T.StatStagger * (statGroups.Length - 1)) - i * T.StatStagger;
                        if (statGroups[i] != null) statGroups[i].alpha = Ease.Out(Mathf.Clamp01(t));
                    }
                    break;
                case RecapStep.Prompt:
                    if (promptGroup != null) promptGroup.alpha = Ease.Out(p);
                    break;
                default:
                    // Axes, Grid and Icons fall through here to the chart's own part fades.
                    if (chart != null) chart.SetPart(step, Ease.Out(p));
                    break;
            }
        }

        /// <summary>
        /// The panel's step: fades the backdrop and the backgrounds in, wipes the band open and drives
        /// the polygon sweep, or fades the polygon in where it has no sweep.
        /// </summary>
        private void ApplyPanel(float p)
        {
            bandWipe = Ease.InOut(p);
            float fade = Ease.Out(p);
            Fade(panelImage, T.PanelColor, fade);
            Fade(chartHeaderBg, T.ChartHeaderBackground, fade);
            Fade(chartBg, T.ChartBackground, fade);
            Fade(statsHeaderBg, T.StatsHeaderBackground, fade);
            Fade(statsBg, T.StatsBackground, fade);
            // The five backgrounds fade even when the polygon layer was never built.
            if (polygonGroup == null) return;

            // There is no driver when the surface failed to build or the sweep speed is 0; the
            // layer then just fades with the panel.
            LowPolyMaterial driver = polygon != null && T.PolygonSweepSpeed > 0f ? polygon.Driver : null;
            // With a driver, the group is at full polygon opacity once p is above 0, and the sweep
            // does the reveal; without one, the group's alpha is the fade.
            polygonGroup.alpha = driver != null ? (p > 0f ? T.PolygonOpacity : 0f) : T.PolygonOpacity * Ease.Out(p);
            if (driver == null) return;

            bool now = p > 0f;
            // The driver is only called when the on/off state changes, so PlayIn is not restarted
            // every frame.
            if (polygonOn.HasValue && polygonOn.Value == now) return;
            polygonOn = now;

            if (!now)
            {
                driver.Hide();
            }
            else if (p >= 1f)
            {
                driver.ShowNow();
            }
            else
            {
                driver.PlayIn();
            }
        }

        private static void Fade(Image image, Color color, float alpha)
        {
            if (image == null) return;
            // The tuned colour's alpha is the ceiling: a colour at 0.8 alpha reaches 0.8, not 1.
            // Color is a struct, so the tuning's value is untouched.
            color.a *= alpha;
            image.color = color;
        }

        /// <summary>
        /// Hands the band's screen rectangle, wiped open from its left edge, to the wire view. Written
        /// only when the wipe or the screen size changes.
        /// </summary>
        private void ApplyBand()
        {
            if (wire == null || band == null) return;
            // The floor of 1 avoids dividing by a zero screen size.
            float w = Mathf.Max(1f, Screen.width);
            float h = Mathf.Max(1f, Screen.height);
            if (bandApplied && bandWipe == bandAppliedWipe && w == bandAppliedW && h == bandAppliedH) return;

            band.GetWorldCorners(bandCorners);
            // Corner 0 is bottom-left and corner 2 is top-right; dividing by the screen size gives
            // 0–1 fractions.
            float left = bandCorners[0].x / w;
            // The right edge slides from left toward the full edge. For example, left 0, a full
            // right edge at 1920, w 1920 and a wipe of 0.5 give right = 0.5.
            float right = Mathf.Lerp(left, bandCorners[2].x / w, bandWipe);
            wire.BandRect = Rect.MinMaxRect(left, bandCorners[0].y / h, right, bandCorners[2].y / h);
            bandApplied = true;
            bandAppliedWipe = bandWipe;
            bandAppliedW = w;
            bandAppliedH = h;
        }
        private readonly Vector3[] bandCorners = new Vector3[4];
        private bool bandApplied;
        private float bandAppliedWipe;
        private float bandAppliedW;
        private float bandAppliedH;

        /// <summary>Lifts the vertical curtains while this overlay is what hides them, so the world shows behind it.</summary>
        private void LiftCurtain()
        {
            curtainLifted = true;
            var controller = mode?.CurtainController;
            // The curtains are opened only if they are closed, and a missing mode or controller is
            // skipped.
            if (controller != null && controller.AreCurtainsClosed)
            {
                controller.OpenCurtains();
            }
        }

        #endregion

        #region Skipping

        /// <summary>The step currently being shown, skipped steps included. <see cref="RecapStep.Done"/> when all are shown.</summary>
        public RecapStep CurrentStep
        {
            get
            {
                // The earliest step that has started but not finished.
                for (int i = 0; i < Steps.Length; i++)
                    if (progress[i] < 1f && clock >= starts[i]) return Steps[i];
                // In a gap between steps, where none has started, the next unfinished step counts
                // as current.
                for (int i = 0; i < Steps.Length; i++)
                    if (progress[i] < 1f) return Steps[i];
                return RecapStep.Done;
            }
        }

        /// <summary>
        /// Skips straight to everything shown. Every effect is applied again at full progress,
        /// so there is no per-effect cleanup pass.
        /// </summary>
        public void Skip()
        {
            // The clock is moved to the end as well, so no later Advance can find a step below 1.
            clock = Mathf.Max(clock, endTime);
            for (int i = 0; i < progress.Length; i++) progress[i] = 1f;
            // Clearing the sweep state makes the full-progress pass call ShowNow on the polygon.
            polygonOn = null;
            Advance(0f);
        }

        /// <summary>Jumps so only the given step's effect plays, and replays it. For tuning and debugging.</summary>
        public void JumpTo(RecapStep step)
        {
            if (step == RecapStep.Done)
            {
                // Done has no slot in Steps, so it is handled before it is used as an index.
                Skip();
                return;
            }
            int index = (int)step;
            // Earlier steps are forced complete and this step and later ones are reset, but a
            // later step whose start equals this one plays at the same time.
            for (int i = 0; i < progress.Length; i++) progress[i] = i < index ? 1f : 0f;
            // The clock is set to this step's start, so its progress begins from 0.
            clock = starts[index];
            polygonOn = null;
            Advance(0f);
        }

        /// <summary>
        /// Freezes only the timeline clock; the camera, chart ticks and clicks keep running.
        /// </summary>
        public bool Hold
        {
            get => hold;
            set => hold = value;
        }

        #endregion

        #region Build

        public void Close()
        {
            // Cleanup runs first so the camera and pause state are restored before the object
            // goes; OnDestroy then finds closed set and returns.
            Cleanup();
            Destroy(gameObject);
        }

        private void Cleanup()
        {
            // Idempotent, because both Close and OnDestroy reach here.
            if (closed) return;
            closed = true;
            // A newer overlay opened in the meantime keeps its Instance.
            if (Instance == this) Instance = null;

            if (cameraDriver != null) cameraDriver.Restore();
            cameraDriver = null;
            if (wire != null) wire.Dispose();
            wire = null;

            // The battle is unpaused only while RoguelikeState.BattleActive holds.
            if (RoguelikeState.BattleActive) EndScreen.SetBattlePaused(false);
        }

        private void OnDestroy() => Cleanup();

        private void Build(Transform root)
        {
            // Steps' start times must exist before the first Advance indexes them.
            ComputeTimeline();

            // World-wireframe overlay.
            GameObject wireGo = new GameObject("WireView", typeof(RectTransform), typeof(RawImage), typeof(CanvasGroup));
            wireGo.transform.SetParent(root, false);
            UiFactory.Stretch(wireGo.GetComponent<RectTransform>());
            RawImage wireImage = wireGo.GetComponent<RawImage>();
            wireImage.raycastTarget = false;
            wireGroup = wireGo.GetComponent<CanvasGroup>();
            wireGroup.alpha = 0f;
            wireGroup.blocksRaycasts = false;

            Camera cam = RecapCamera.MainCamera();
            wire = RecapWireView.Create(cam);
            // Without a wire view the full-screen image turns black, so the overlay still hides
            // the scene as it fades in.
            if (wire != null) wire.Bind(wireImage);
            else wireImage.color = Color.black;

            cameraDriver = RecapCamera.Take(cam, BattleStats.FocusPoint(), BattleStats.LastDeath);

            // Full-width background band at the widget's height.
            band = new GameObject("BackgroundBand", typeof(RectTransform)).GetComponent<RectTransform>();
            // Forces ApplyBand to write the rectangle on the first LateUpdate.
            bandApplied = false;
            band.SetParent(root, false);
            band.anchorMin = new Vector2(0f, 0.5f);
            band.anchorMax = new Vector2(1f, 0.5f);
            band.pivot = new Vector2(0.5f, 0.5f);
            // A full-width strip at the widget's vertical centre and height, so it spans the
            // screen behind the widget.
            band.anchoredPosition = new Vector2(0f, T.WidgetCentre.y);
            band.sizeDelta = new Vector2(0f, T.WidgetSize.y);

            if (T.PolygonOn)
            {
                // The polygon layer lives in the band, so it fills the band's full width.
                polygonGroup = Group(band, "PolygonShader");
                UiFactory.Stretch(polygonGroup.transform as RectTransform);
                polygon = AddHeaderSurface(polygonGroup.transform);
            }

            // Self-contained debriefing widget.
            RectTransform widget = new GameObject("Widget", typeof(RectTransform)).GetComponent<RectTransform>();
            widget.SetParent(root, false);
            widget.anchorMin = widget.anchorMax = widget.pivot = new Vector2(0.5f, 0.5f);
            widget.anchoredPosition = T.WidgetCentre;
            widget.sizeDelta = T.WidgetSize;

            panelImage = UiFactory.CreateImage(widget, "Backdrop", null, Color.clear);
            panelImage.raycastTarget = false;
            UiFactory.Stretch(panelImage.rectTransform);

            // Splits the widget horizontally. For example, 0.6 gives the chart 0–0.6 of the width
            // and the stats 0.6–1.
            float split = Mathf.Clamp01(T.ChartSplit);
            RectTransform chartHalf = Part(widget, "Chart", 0f, split);
            chart = RecapDamageChart.Build(chartHalf, BattleStats.All(), VisibleBars);
            // The chart's background rectangles are placed in its plot's space from the header and
            // content boxes it reports.
            Backgrounds(chart.Plot, chart.HeaderBox, chart.ContentBox, T.ChartBackgroundGrow, out chartHeaderBg, out chartBg);

            BuildStats(Part(widget, "Stats", split, 1f));

            TextMeshProUGUI title = UiFactory.CreateText(root, "Title", TitleText, T.TitleFontSize, T.TitlePosition, T.TitleSize, TextAlignmentOptions.Center);
            title.color = T.TitleColor;
            titleGroup = title.gameObject.AddComponent<CanvasGroup>();
            titleGroup.alpha = 0f;
            titleGroup.blocksRaycasts = false;

            // Built with the fallback text, which CopyVanillaPrompt replaces when it finds a
            // label.
            prompt = UiFactory.CreateText(root, "Prompt", PromptFallback, T.PromptFontSize, T.PromptPosition, T.PromptSize, TextAlignmentOptions.Center);
            prompt.color = T.PromptColor;
            prompt.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            prompt.enableWordWrapping = false;
            // No wrapping plus auto-sizing between the minimum size and PromptFontSize means
            // longer copied text shrinks instead of breaking onto a second line.
            prompt.enableAutoSizing = true;
            prompt.fontSizeMin = T.PromptMinFontSize;
            prompt.fontSizeMax = T.PromptFontSize;
            CopyVanillaPrompt(prompt);
            promptGroup = prompt.gameObject.AddComponent<CanvasGroup>();
            promptGroup.alpha = 0f;
            promptGroup.blocksRaycasts = false;

            chart.BuildTooltip(root as RectTransform);
        }

        private static void Backgrounds(RectTransform parent, Rect header, Rect content, float grow,
            out Image headerBg, out Image contentBg)
        {
            // A negative grow is treated as 0.
            grow = Mathf.Max(0f, grow);
            // The content grows left, right and down but not up, and the header grows left, right
            // and up but not down, so the two meet at their shared edge without overlapping.
            contentBg = BackgroundRect(parent, "Background", Rect.MinMaxRect(
                content.xMin - grow, content.yMin - grow,
                content.xMax + grow, content.yMax));
            headerBg = BackgroundRect(parent, "HeaderBackground", Rect.MinMaxRect(
                header.xMin - grow, header.yMin,
                header.xMax + grow, header.yMax + grow));
        }

        private static Image BackgroundRect(RectTransform parent, string name, Rect r)
        {
            Image image = UiFactory.CreateImage(parent, name, null, Color.clear);
            RectTransform rt = image.rectTransform;
            // Anchored at the parent's pivot with a zero pivot, so the rectangle's coordinates are
            // measured from the parent's pivot point.
            rt.anchorMin = rt.anchorMax = parent.pivot;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = r.min;
            rt.sizeDelta = r.size;
            // Moved behind the parent's other children. The header is added second, so it ends up
            // first of all.
            rt.SetAsFirstSibling();
            return image;
        }

        /// <summary>
        /// A hidden, non-interactive container that is faded in through its canvas group.
        /// </summary>
        private static CanvasGroup Group(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(parent, false);
            CanvasGroup group = go.GetComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            group.interactable = false;
            return group;
        }

        private static LowPolySurface AddHeaderSurface(Transform parent)
        {
            Material material = HeaderMaterial(out LowPolyTheme.Style style);
            // Without a material no surface is built, and ApplyPanel then falls back to fading the
            // empty layer.
            if (material == null) return null;
            LowPolyMaterial.Settings settings = style.Settings.Clone();
            // Set from the tuning's sweep speed, clamped to non-negative.
            settings.RevealSpeed = Mathf.Max(0f, T.PolygonSweepSpeed);
            LowPolySurface surface = LowPolySurface.Create(parent, material, settings);
            if (surface != null) surface.name = "HeaderShader";
            return surface;
        }

        internal static Material HeaderMaterial(out LowPolyTheme.Style style)
        {
            style = LowPolyTheme.StyleFor(LowPolyTheme.Slot.Header);
            // A fixed material path is used when the header style names none.
            return CardAssets.MaterialAt(string.IsNullOrEmpty(style.MaterialPath) ? "Assets/Materials/UILowPolyA.mat" : style.MaterialPath);
        }

        /// <summary>One stretched anchor-range container per panel half, so each half lays out like its own widget.</summary>
        private static RectTransform Part(RectTransform widget, string name, float from, float to)
        {
            RectTransform part = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            part.SetParent(widget, false);
            part.anchorMin = new Vector2(from, 0f);
            part.anchorMax = new Vector2(to, 1f);
            // Zero offsets make the part fill exactly its anchor range.
            part.offsetMin = part.offsetMax = Vector2.zero;
            return part;
        }

        /// <summary>
        /// The ledger column, right of the chart. Rows are a title and one line per stat and gold gain
        /// laid out top-down: each name on the left, value (and purse, where gold) on the right, with a
        /// rule under the title and another between rows.
        /// </summary>
        private void BuildStats(RectTransform half)
        {
            statRows.Clear();
            // A negative battle time shows as "--".
            statRows.Add(new StatRow("TIME", BattleStats.BattleSeconds >= 0f ? RunClock.Format(BattleStats.BattleSeconds) : "--"));
            statRows.Add(new StatRow("KILLS", BattleStats.EnemyDeaths.ToString(CultureInfo.InvariantCulture)));
            statRows.Add(new StatRow("DEATHS", BattleStats.PlayerDeaths.ToString(CultureInfo.InvariantCulture)));
            if (RoguelikeState.LastResultWin)
            {
                // The count of gold kills gates the row, but the row shows the gold they earned.
                if (BattleRewards.GoldKills > 0)
                {
                    statRows.Add(new StatRow(GoldKillsName,
                        "+" + BattleRewards.GoldKillGold.ToString(CultureInfo.InvariantCulture), gold: true));
                }
                if (BattleRewards.MidasGold > 0)
                {
                    statRows.Add(new StatRow(MidasName,
                        "+" + BattleRewards.MidasGold.ToString(CultureInfo.InvariantCulture), gold: true));
                }
            }

            // Slot 0 holds the title, and rows fill slots 1 to N, in the order the Stats stagger
            // fades them.
            statGroups = new CanvasGroup[statRows.Count + 1];

            RectTransform ledger = new GameObject("Ledger", typeof(RectTransform)).GetComponent<RectTransform>();
            ledger.SetParent(half, false);
            ledger.anchorMin = ledger.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-centre pivot makes LedgerPosition the ledger's top edge.
            ledger.pivot = new Vector2(0.5f, 1f);
            ledger.anchoredPosition = T.LedgerPosition;
            // Height is title + gap + rows × row height. For example, 40 + 10 + 4 × 30 = 170.
            ledger.sizeDelta = new Vector2(T.LedgerWidth, T.LedgerTitleHeight + T.LedgerRuleGap + statRows.Count * T.LedgerRowHeight);
            float half_w = T.LedgerWidth * 0.5f;
            float content_top = -(T.LedgerTitleHeight + T.LedgerRuleGap);
            // The header box runs from the ledger's top down to the first row, and the content box
            // from there down by the rows' total height; with the numbers above, these are 0 to
            // −50 and −50 to −170.
            Backgrounds(ledger,
                Rect.MinMaxRect(-half_w, content_top, half_w, 0f),
                Rect.MinMaxRect(-half_w, content_top - statRows.Count * T.LedgerRowHeight, half_w, content_top),
                T.StatsBackgroundGrow, out statsHeaderBg, out statsBg);

            // Column header.
            RectTransform title = LedgerLine(ledger, "Title", 0f, T.LedgerTitleHeight);
            LedgerText(title, "Text", StatsTitle, T.LedgerTitleFontSize, TextAlignmentOptions.Left).color = T.LedgerTitleColor;
            float first_row = -(T.LedgerTitleHeight + T.LedgerRuleGap);
            // Placed at the first row's top relative to the title's top, so it sits at the gap's
            // lower edge, under the title.
            Rule(title, "Rule", first_row, T.AxisWidth, T.AxisColor);
            // Each line is built as a Group, so its own CanvasGroup starts hidden and is faded by
            // the Stats step.
            statGroups[0] = title.GetComponent<CanvasGroup>();

            for (int i = 0; i < statRows.Count; i++)
            {
                StatRow stat = statRows[i];
                // Row i's top is first_row − i × row height: with the numbers above, −50, −80,
                // −110 and so on.
                RectTransform line = LedgerLine(ledger, "Stat " + stat.Name, first_row - i * T.LedgerRowHeight, T.LedgerRowHeight);
                LedgerText(line, "Name", stat.Name, T.LedgerNameFontSize, TextAlignmentOptions.Left).color = T.LedgerNameColor;

                TextMeshProUGUI value = LedgerText(line, "Value", stat.Value, T.LedgerValueFontSize, TextAlignmentOptions.Right);
                value.color = T.LedgerValueColor;
                // A gold row's value sits left of its purse: the text's box gives up the icon's room.
                if (stat.Gold && CoinHud.CoinSprite != null)
                {
                    // For example, a value font size of 30 gives a 27-unit purse, and the text
                    // box's right edge moves in by 35.
                    float coin = T.LedgerValueFontSize * LedgerCoinScale;
                    value.rectTransform.offsetMax = new Vector2(-(coin + LedgerCoinGap), 0f);
                    value.color = CoinHud.GainColor;
                    // Without the coin sprite, a gold row keeps the plain value colour and gets no
                    // purse.
                    UiFactory.CreateCoinImage(line, coin, new Vector2(1f, 0.5f));
                }
                // Separates the row from the one above; the first row sits under the title's rule.
                if (i > 0) Rule(line, "Rule", 0f, T.GridWidth, T.GridColor);

                // Index i + 1 because slot 0 is the title.
                statGroups[i + 1] = line.GetComponent<CanvasGroup>();
            }
        }

        /// <summary>Pins the row's top and height to the ledger, leaving its width to the parent.</summary>
        private static RectTransform LedgerLine(RectTransform ledger, string name, float top, float height)
        {
            // Made through Group, so every line starts at alpha 0 with its own canvas group.
            RectTransform line = Group(ledger, name).transform as RectTransform;
            line.anchorMin = new Vector2(0f, 1f);
            line.anchorMax = new Vector2(1f, 1f);
            // A top pivot makes the given top the line's upper edge and lets height grow downward.
            line.pivot = new Vector2(0.5f, 1f);
            line.anchoredPosition = new Vector2(0f, top);
            line.sizeDelta = new Vector2(0f, height);
            return line;
        }

        /// <summary>One label per row side, stretched to the line.</summary>
        private static TextMeshProUGUI LedgerText(RectTransform line, string name, string content,
            float size, TextAlignmentOptions alignment)
        {
            TextMeshProUGUI text = UiFactory.CreateText(line, name, content, size, Vector2.zero, Vector2.zero, alignment);
            UiFactory.Stretch(text.rectTransform);
            text.enableWordWrapping = false;
            return text;
        }

        private static void Rule(RectTransform line, string name, float y, float width, Color color)
        {
            RectTransform r = UiFactory.CreateImage(line, name, null, color).rectTransform;
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(0f, y);
            // The width argument is the rule's thickness; with a 0.5 pivot, the line is centred on
            // y.
            r.sizeDelta = new Vector2(0f, width);
        }

        private struct StatRow
        {
            /// <summary>
            /// The label shown on the left, also used in the line object's name.
            /// </summary>
            public readonly string Name;
            public readonly string Value;
            /// <summary>
            /// Marks a gold row, which gets the gain colour and the purse when the coin sprite
            /// exists.
            /// </summary>
            public readonly bool Gold;
            public StatRow(string name, string value, bool gold = false) { Name = name; Value = value; Gold = gold; }
        }
        private readonly List<StatRow> statRows = new List<StatRow>();

        /// <summary>
        /// Copies the font, sprite asset and text of the vanilla end screen's continue label instead of
        /// shipping bundle assets. The fallback text stays when nothing usable is found.
        /// </summary>
        private void CopyVanillaPrompt(TextMeshProUGUI target)
        {
            try
            {
                UIControlText[] controls = FindObjectsOfType<UIControlText>();
                foreach (UIControlText control in controls)
                {
                    // Only labels named "Control Text" count, and only inside the end-game
                    // screen's hierarchy.
                    if (control == null || control.name != "Control Text") continue;
                    if (!UnderEndGameScreen(control.transform)) continue;

                    TextMeshProUGUI source = control.GetComponent<TextMeshProUGUI>();
                    // Empty labels and unformatted ones still holding a "{0}" placeholder are
                    // skipped, and the search moves on to the next one.
                    if (source == null || string.IsNullOrEmpty(source.text) || source.text.Contains("{0}")) continue;

                    if (source.font != null) target.font = source.font;
                    if (source.spriteAsset != null) target.spriteAsset = source.spriteAsset;
                    target.text = source.text;
                    // The first usable label wins.
                    return;
                }
            }
            catch (Exception e)
            {
                // On any failure the fallback text and font stay, and only a warning is logged.
                Log.Warn($"Recap: could not read the battle's continue label ({e.Message}).");
            }
        }

        private static bool UnderEndGameScreen(Transform t)
        {
            // The walk starts at the parent, so the transform's own name is not checked.
            for (Transform p = t.parent; p != null; p = p.parent)
            {
                if (p.name == "EndGameScreen") return true;
            }
            return false;
        }

        #endregion
    }
}
