/*
 * Draws a horizontal band of circular markers, one per run event in the session, and scrolls it so
 * the viewed event sits in the middle. Create builds the component and Init adds the connector
 * line, builds slots around the centre with EnsureWindow and either snaps there or starts a slide.
 * Navigate and Replay move the viewed index and call StartSlide. Update then eases the shown
 * centre toward the target over SlideSec of unscaled time, calling Layout each frame to
 * reposition, resize, recolour and fade every slot. Two static fields carry the last shown point
 * between non-preview instances of the same seed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Deity.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// Every run event as a step: the whole history is always there, spacing shows when steps came
    /// together, and past steps get a check so you can see what you've chosen.
    /// </summary>
    public class RunTimeline
        : MonoBehaviour
    {
        // ---- geometry ----
        private const int VisibleEach = 4;              // steps either side of the current one
        private const float SlotSpacing = 120f;
        private const float InactiveDiameter = 64f;     // inactive stroke diameter
        private const float CurrentDiameter = 94f;
        private const float StrokeWidth = 4f;
        private const float IconFrac = 0.62f;           // icon inside the backing circle
        private const float LineThickness = 4f;
        private const float SlideSec = 0.35f;           // the slide catching up to the new index
        private const float EdgeFadeSlots = 1f;         // slots fade out over the last step inside
        /// <summary>
        /// Multiplies the icon alpha of a past unit event whose chosen id is FORFEIT.
        /// </summary>
        private const float ForfeitIconAlpha = 0.35f;   // the not-chosen unit reads dimmer

        private static readonly Color LineColor = new Color(1f, 1f, 1f, 0.18f);
        private static readonly Color BackingPast = new Color(0.16f, 0.18f, 0.26f);
        private static readonly Color BackingFuture = new Color(0.10f, 0.11f, 0.17f);
        private static readonly Color BackingCurrent = new Color(0.22f, 0.25f, 0.36f);
        private static readonly Color IconPast = new Color(0.78f, 0.78f, 0.84f);
        private static readonly Color IconFuture = new Color(0.42f, 0.42f, 0.50f);
        private static readonly Color IconCurrent = Color.white;
        private static readonly Color StrokeColor = Color.white;

        /// <summary>The band's geometry (TimelineLook.For): Classic is the constants above, Polygon the default look.</summary>
        public enum Look { Classic, Polygon }

        // ---- view state, shared across the in-run instances and reset with the session ----
        private static int lastShownSeed;
        /// <summary>
        /// Starts at -1 so that Init's resume test fails until a non-preview timeline has recorded
        /// a point.
        /// </summary>
        private static int lastShownIndex = -1;

        /// <summary>
        /// The most recently created timeline, including previews; OnDestroy clears it only if no
        /// newer one has replaced it.
        /// </summary>
        private static RunTimeline current;
        public static RunTimeline Current { get { return current; } }

        public static int LastShownIndex { get { return lastShownIndex; } }

        // Readable back from the overlay for checks
        public int CurrentIndex { get { return currentIndex; } }
        /// <summary>
        /// Fractional event index at the band's centre, e.g. 5.5 halfway through a slide from 5 to
        /// 6.
        /// </summary>
        public float ShownCenter { get { return shownCenter; } }
        public bool Sliding { get { return sliding; } }

        public RoguelikeSession Session { get { return session; } }
        /// <summary>The event the view is on; Navigate moves it, CurrentIndex stays the run's event.</summary>
        public int CurrentKeyIndex { get { return keyIndex; } }
        /// <summary>
        /// False while the view is navigated away from the run's own event.
        /// </summary>
        public bool AtRun { get { return keyIndex == currentIndex; } }
        /// <summary>Route steps (OnRoute events); an off-route event shares the step before it.</summary>
        public int StepCount { get { return session.Events.FindAll(e => e.OnRoute).Count; } }
        /// <summary>
        /// Counts route events from the start through keyIndex, then subtracts one and floors at
        /// zero. For route flags true, false, true with keyIndex 1, the count is 1, so the step is
        /// 0 and the off-route event shares the first step.
        /// </summary>
        public int CurrentStep { get { return Mathf.Max(0, session.Events.GetRange(0, keyIndex + 1).FindAll(e => e.OnRoute).Count - 1); } }

        private RoguelikeSession session;
        private int currentIndex;
        private int keyIndex;
        private bool preview;
        private TimelineLook lk;
        private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// Inverted sentinels mark an empty window, so the first EnsureWindow call builds every
        /// index in its range.
        /// </summary>
        private int windowMin = int.MaxValue;
        private int windowMax = int.MinValue;
        private RectTransform line;

        private bool sliding;
        private float slideFrom;
        private float slideTo;
        private float slideT;
        private float shownCenter;

        /// <summary>
        /// Each loader takes a callback that receives the sprite, possibly later; DescribeEvent
        /// hands them to steps by event kind.
        /// </summary>
        private Action<Action<Sprite>> unitLoader;
        private Action<Action<Sprite>> levelLoader;
        private Action<Action<Sprite>> battleLoader;

        public static float BandWidth { get { return 1200f; } }
        public static float BandHeight { get { return 110f; } }

        /// <summary>A preview neither resumes from nor records the shown point shared by the in-run timelines.</summary>
        public static RunTimeline Create(Transform parent, RoguelikeSession session, Vector2 anchoredPosition, bool preview, Look look)
        {
            // Returns no timeline for a missing parent or an empty run, so callers must handle
            // null.
            if (parent == null || session == null || session.Events == null || session.Events.Count == 0)
            {
                return null;
            }

            GameObject go = new GameObject("RunTimeline", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = anchoredPosition;
            TimelineLook lk = TimelineLook.For(look);
            rt.sizeDelta = new Vector2(lk.BandWidth, lk.BandHeight);

            RunTimeline timeline = go.AddComponent<RunTimeline>();
            timeline.session = session;
            // Clamps the session's index into the event list, e.g. -1 becomes 0 and 12 becomes 9
            // with ten events.
            timeline.currentIndex = Mathf.Clamp(session.CurrentIndex, 0, session.Events.Count - 1);
            timeline.keyIndex = timeline.currentIndex;
            timeline.preview = preview;
            timeline.lk = lk;
            timeline.Init();
            // Set after Init, so a null return leaves the previous Current in place.
            current = timeline;
            return timeline;
        }

        private void Init()
        {
            // A missing loader only logs a warning; the affected steps fall back to the sprite
            // they were built with.
            unitLoader = TimelineIcons.UnitLoader("PEASANT");
            levelLoader = TimelineIcons.FactionLoader("FACTION_LEGACY");
            battleLoader = TimelineIcons.FactionLoader("FACTION_MEDIEVAL");
            if (unitLoader == null || levelLoader == null || battleLoader == null)
            {
                Log.Warn("Timeline cast incomplete: unit=" + (unitLoader != null) + " level=" + (levelLoader != null) +
                         " battle=" + (battleLoader != null) + " (see TimelineIcons).");
            }

            // Line first, so the slots paint over it.
            GameObject lineGo = new GameObject("Line", typeof(RectTransform), typeof(Image));
            // Created as the first child; Layout also moves it back to first sibling each pass so
            // later siblings draw on top.
            lineGo.transform.SetParent(transform, false);
            line = lineGo.GetComponent<RectTransform>();
            line.pivot = new Vector2(0.5f, 0.5f);
            line.anchorMin = line.anchorMax = new Vector2(0.5f, 0.5f);
            Image lineImage = lineGo.GetComponent<Image>();
            lineImage.color = LineColor;
            lineImage.raycastTarget = false;

            // A return abandons a route, so resume from the point shown last, even if the run moved
            // on while the overlay was closed; capped by the window size for long gaps.
            int center = currentIndex;
            // Resume needs a non-preview timeline of the same seed and a last point strictly
            // behind the run. For example, last 5 and current 7 resumes from 5; last 2 and current
            // 7 is a gap of five, so the band snaps to 7.
            bool resume = !preview && lastShownSeed == session.Seed
                          && lastShownIndex >= 0
                          && lastShownIndex < currentIndex
                          && (currentIndex - lastShownIndex) <= VisibleEach;
            if (resume)
            {
                center = lastShownIndex;
            }

            // Builds slots covering both the resume point and the current index, so neither end of
            // the slide is empty.
            EnsureWindow(center, currentIndex);

            if (resume)
            {
                // keyIndex equals currentIndex here, so the slide ends on the run's event.
                StartSlide(center);
            }
            else
            {
                sliding = false;
                shownCenter = currentIndex;
                Layout(shownCenter);
            }

            if (preview)
            {
                return;
            }
            // Non-preview timelines record the point they end on, so the next one of this seed can
            // resume from it.
            lastShownIndex = currentIndex;
            lastShownSeed = session.Seed;
        }

        private void OnDestroy()
        {
            if (current == this)
            {
                current = null;
            }
        }

        // ---- sliding between the shown position and the run's current step ----
        public void Replay(int fromIndex)
        {
            // A fromIndex outside the run is clamped first, so the slide starts at a real event.
            fromIndex = Mathf.Clamp(fromIndex, 0, session.Events.Count - 1);
            // Replay always ends on the run's event, discarding any navigation.
            keyIndex = currentIndex;
            EnsureWindow(Mathf.Min(fromIndex, currentIndex), Mathf.Max(fromIndex, currentIndex));
            StartSlide(fromIndex);
        }

        /// <summary>Moves the view by delta events (clamped to the run); false when it did not move.</summary>
        public bool Navigate(int delta)
        {
            // Clamping to the run means a move past either end stops at the first or last event; a
            // zero net move returns false without touching the slide.
            int to = Mathf.Clamp(keyIndex + delta, 0, session.Events.Count - 1);
            if (to == keyIndex)
            {
                return false;
            }
            EnsureWindow(Mathf.Min(keyIndex, to), Mathf.Max(keyIndex, to));
            keyIndex = to;
            // Starts from shownCenter rather than the old keyIndex, so pressing again mid-slide
            // continues from where the band currently is.
            StartSlide(shownCenter);
            return true;
        }

        private void StartSlide(float fromIndex)
        {
            sliding = true;
            slideFrom = fromIndex;
            slideTo = keyIndex;
            // slideT runs from 0 to 1; Update advances it and stops at or past 1.
            slideT = 0f;
            shownCenter = slideFrom;
            Layout(shownCenter);
        }

        private void Update()
        {
            if (!sliding)
            {
                return;
            }

            // Unscaled time keeps the slide at SlideSec even when the game's time scale is zero,
            // such as while paused.
            slideT += Time.unscaledDeltaTime / SlideSec;
            if (slideT >= 1f)
            {
                sliding = false;
                // Lands exactly on the target so no easing remainder is left.
                shownCenter = slideTo;
            }
            else
            {
                shownCenter = Mathf.Lerp(slideFrom, slideTo, EaseOut(slideT));
            }

            Layout(shownCenter);
        }

        private static float EaseOut(float t)
        {
            // Quadratic ease-out, fast then slowing: t 0.5 gives 0.75 and t 1 gives 1.
            return 1f - (1f - t) * (1f - t);
        }

        // ---- building the band ----
        private void EnsureWindow(int from, int to)
        {
            // A buffer so the far side of the window never flashes in on entry.
            int each = Mathf.CeilToInt(lk.StepsAt(lk.HalfWidth)) + 1;
            int lo = Mathf.Max(0, from - each);
            int hi = Mathf.Min(session.Events.Count - 1, to + each);
            // Slots are only added, never removed, so the window only grows; indices already
            // inside it are skipped to avoid duplicate slots.
            for (int i = lo; i <= hi; i++)
            {
                if (i >= windowMin && i <= windowMax)
                {
                    continue;
                }
                // Passes the run's currentIndex, so past or forfeit status is fixed when the slot
                // is built, even if the view is elsewhere.
                slots.Add(CreateSlot(DescribeEvent(session, i, currentIndex)));
            }

            windowMin = Mathf.Min(windowMin, lo);
            windowMax = Mathf.Max(windowMax, hi);
        }

        private Slot CreateSlot(Step step)
        {
            Slot slot = new Slot { Step = step };
            GameObject go = new GameObject("Step" + step.Index, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            slot.Root = go.GetComponent<RectTransform>();
            slot.Root.pivot = new Vector2(0.5f, 0.5f);
            slot.Root.anchorMin = slot.Root.anchorMax = new Vector2(0.5f, 0.5f);

            // Children are added as stroke, backing, then icon, so the ring sits behind the
            // backing and the icon draws on top.
            Sprite circle = TimelineIcons.Circle;
            slot.Stroke = MakeImage(slot.Root, "Stroke", circle, StrokeColor, out slot.StrokeRt);
            slot.Backing = MakeImage(slot.Root, "Backing", circle, BackingFuture, out slot.BackingRt);
            slot.Icon = MakeImage(slot.Root, "Icon", step.Icon, IconFuture, out slot.IconRt);
            slot.Icon.enabled = step.Icon != null;

            // Unit and faction art arrive a frame later on some paths.
            slot.Loaded = step.Icon != null;
            if (step.Loader != null)
            {
                Slot captured = slot;
                RunTimeline self = this;
                step.Loader.Invoke(delegate(Sprite sprite)
                {
                    // The Unity null checks skip the callback if the timeline or icon was
                    // destroyed before the sprite arrived; a null sprite leaves the current icon.
                    if (self == null || captured.Icon == null || sprite == null)
                    {
                        return;
                    }
                    captured.Icon.sprite = sprite;
                    captured.Icon.enabled = true;
                    captured.Loaded = true;
                });
            }

            return slot;
        }

        private static Image MakeImage(Transform parent, string name, Sprite sprite, Color color, out RectTransform rt)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            rt = go.GetComponent<RectTransform>();
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Centred on the slot root; Layout sets only sizes on these children, never positions.
            rt.anchoredPosition = Vector2.zero;
            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.color = color;
            return image;
        }

        // ---- positions, sizes, and the fade toward the edges ----
        private void Layout(float center)
        {
            float half = lk.HalfWidth;
            float hi = float.MaxValue;
            // These start reversed: hi becomes the leftmost visible x and lo the rightmost, and if
            // no slot is visible they stay crossed.
            float lo = float.MinValue;
            Slot lineChosen = null;
            float lineChosenRoundness = -1f;

            for (int i = 0; i < slots.Count; i++)
            {
                Slot slot = slots[i];
                float distance = slot.Step.Index - center;
                float abs = Mathf.Abs(distance);
                // Full visibility up to FadeStart steps from the centre, then a linear fall to
                // zero at FadeEnd. With FadeStart 3 and FadeEnd 4, a slot 3.5 steps away gets 0.5.
                // The floor on the divisor avoids dividing by zero when the two are equal.
                float visible = 1f - Mathf.Clamp01((abs - lk.FadeStart) / Mathf.Max(lk.FadeEnd - lk.FadeStart, 0.01f));
                if (visible <= 0f)
                {
                    if (slot.Root.gameObject.activeSelf)
                    {
                        // Fully faded slots are deactivated rather than hidden by alpha alone, and
                        // are skipped for the line span.
                        slot.Root.gameObject.SetActive(false);
                    }
                    continue;
                }
                if (!slot.Root.gameObject.activeSelf)
                {
                    slot.Root.gameObject.SetActive(true);
                }

                float x = lk.XAt(distance);
                if (x < hi) hi = x;
                if (x > lo) lo = x;

                // One at the centre and zero from one step out, so only the nearest slots grow and
                // show a ring: 0.25 steps off gives 0.75.
                float roundness = 1f - Mathf.Clamp01(abs);
                float shade = 1f - Mathf.Clamp01((abs - lk.ColorFadeStart) / Mathf.Max(lk.ColorFadeEnd - lk.ColorFadeStart, 0.01f));
                // Recomputed from the run's index on each pass, so past colouring follows the run,
                // not the navigated view.
                bool past = slot.Step.Index < currentIndex;
                float diameter = Mathf.Lerp(lk.Diameter, lk.SelectedDiameter, roundness);
                Color backing = Color.Lerp(past ? BackingPast : BackingFuture, BackingCurrent, shade);
                // IconTint and IconAlpha default to white and 1, so only shop and forfeit steps
                // change the icon colour.
                Color iconColor = Color.Lerp(past ? IconPast : IconFuture, IconCurrent, shade) * slot.Step.IconTint;
                iconColor.a *= slot.Step.IconAlpha;

                slot.Root.anchoredPosition = new Vector2(x, 0f);
                // The stroke circle is wider by RingWidth on each side, so it shows as a ring of
                // that width around the backing.
                slot.StrokeRt.sizeDelta = Vector2.one * (diameter + lk.RingWidth * 2f);
                slot.BackingRt.sizeDelta = Vector2.one * diameter;
                slot.IconRt.sizeDelta = Vector2.one * (diameter * lk.IconFraction);
                slot.Stroke.color = new Color(StrokeColor.r, StrokeColor.g, StrokeColor.b,
                    roundness * visible);
                slot.Backing.color = new Color(backing.r, backing.g, backing.b, visible);
                slot.Icon.color = new Color(iconColor.r, iconColor.g, iconColor.b, iconColor.a * visible);

                // The strict comparison keeps the first slot on a tie.
                if (roundness > lineChosenRoundness)
                {
                    lineChosenRoundness = roundness;
                    lineChosen = slot;
                }
            }

            // The current step is unique by construction: the first most-round slot wins if two ever tie.
            if (lineChosen != null)
            {
                // Moving it last draws the most central slot over its overlapping neighbours.
                lineChosen.Root.SetAsLastSibling();
            }

            if (line != null)
            {
                // Crossed bounds mean no slot was visible, so there is no span to draw.
                if (hi > lo)
                {
                    line.gameObject.SetActive(false);
                    return;
                }
                line.gameObject.SetActive(true);
                // Limits the line to the band, e.g. visible slots from -700 to 300 with a half
                // width of 600 give a line from -600 to 300.
                hi = Mathf.Max(hi, -half);
                lo = Mathf.Min(lo, half);
                line.anchoredPosition = new Vector2((hi + lo) * 0.5f, 0f);
                line.sizeDelta = new Vector2(Mathf.Max(0f, lo - hi), LineThickness);
                line.SetAsFirstSibling();
            }
        }

        // ---- what each step is ----
        private Step DescribeEvent(RoguelikeSession s, int index, int currentIndex)
        {
            // The currentIndex parameter hides the field of the same name; callers pass the run's
            // index.
            RoguelikeEvent ev = s.Events[index];
            bool past = index < currentIndex;
            Step step = new Step { Index = index, Type = ev.Type };

            SelectUnitEvent unit = ev as SelectUnitEvent;
            if (unit != null)
            {
                // Time-bonus unit events show as reward chests instead of unit art.
                if (unit.TimeBonus)
                {
                    SetChest(step);
                    return step;
                }

                // Forfeit appears only for events already behind the run; a pending unit event
                // always shows as a plain unit.
                step.Kind = (past && unit.ChosenId == "FORFEIT") ? "forfeit" : "unit";
                step.IconName = "PEASANT";
                step.Loader = unitLoader;
                if (step.Kind == "forfeit")
                {
                    step.IconAlpha = ForfeitIconAlpha;
                }
                return step;
            }
            if (ev is SelectLevelEvent)
            {
                step.Kind = "level";
                step.IconName = "FACTION_LEGACY";
                step.Loader = levelLoader;
                return step;
            }
            if (ev is BattleEvent)
            {
                step.Kind = "battle";
                step.IconName = "FACTION_MEDIEVAL";
                step.Loader = battleLoader;
                return step;
            }
            if (ev is ShopEvent)
            {
                step.Kind = "shop";
                step.Icon = TimelineIcons.Coin;
                // Without a coin sprite the step keeps no icon and no name, and its Icon image
                // stays disabled.
                step.IconName = step.Icon != null ? "coin" : null;
                if (step.Icon != null)
                {
                    step.IconTint = CoinHud.IconColor;
                }
                return step;
            }
            // Maps (rolled into the reward right after), rewards, the custom-level chest.
            SetChest(step);
            return step;
        }

        private static void SetChest(Step step)
        {
            step.Kind = "reward";
            step.Icon = TimelineIcons.Chest;
            // A missing chest sprite leaves the step without an icon or a name.
            step.IconName = step.Icon != null ? "chest" : null;
        }

        /// <summary>Diagnostics: what made it onto the band, and with what.</summary>
        public Dictionary<string, object> Describe()
        {
            List<object> shown = new List<object>();
            foreach (Slot slot in slots)
            {
                // Skips slots whose root GameObject has been destroyed, since Unity's null check
                // reports those as null.
                if (slot.Root == null)
                {
                    continue;
                }
                shown.Add(new Dictionary<string, object>
                {
                    { "index", slot.Step.Index },
                    { "type", slot.Step.Type.ToString() },
                    { "kind", slot.Step.Kind },
                    { "icon", slot.Step.IconName },
                    { "loaded", slot.Loaded },
                    { "active", slot.Root.gameObject.activeSelf },
                    { "x", slot.Root.anchoredPosition.x },
                    { "diameter", slot.BackingRt.sizeDelta.x },
                    { "strokeAlpha", slot.Stroke.color.a }
                });
            }
            return new Dictionary<string, object>
            {
                { "currentIndex", currentIndex },
                { "eventCount", session.Events.Count },
                { "shownCenter", shownCenter },
                { "sliding", sliding },
                { "lastShownIndex", lastShownIndex },
                { "icons", new Dictionary<string, object>
                    {
                        { "unit", unitLoader != null ? "PEASANT" : null },
                        { "level", levelLoader != null ? "FACTION_LEGACY" : null },
                        { "battle", battleLoader != null ? "FACTION_MEDIEVAL" : null },
                        { "chest", TimelineIcons.Chest != null ? "chest.png" : null },
                        { "coin", TimelineIcons.Coin != null ? "coin" : null },
                        { "circle", TimelineIcons.Circle != null ? "circle.png" : null }
                    } },
                { "slots", shown }
            };
        }

        /// <summary>
        /// Describes one event independently of its on-screen objects; DescribeEvent fills it and
        /// CreateSlot reads it.
        /// </summary>
        private class Step
        {
            public int Index;
            public RoguelikeEventType Type;
            public string Kind;
            public string IconName;
            public Sprite Icon;
            public Action<Action<Sprite>> Loader;
            public float IconAlpha = 1f;
            public Color IconTint = Color.white;
        }

        /// <summary>
        /// The on-screen objects for one Step; Layout rewrites their positions, sizes and colours
        /// on each pass.
        /// </summary>
        private class Slot
        {
            public Step Step;
            public RectTransform Root;
            public Image Stroke;
            public RectTransform StrokeRt;
            public Image Backing;
            public RectTransform BackingRt;
            public Image Icon;
            public RectTransform IconRt;
            public bool Loaded;
        }
    }
}
