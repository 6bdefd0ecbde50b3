/*
 * Hosts a run timeline inside a clipped panel and keeps two caption lines below it, showing the
 * position and the event kind. Create builds the panel, which starts hidden. Show replaces any
 * timeline, and Clear destroys it and resets the input state. Update turns held keys or gamepad
 * directions and accumulated wheel scrolling into single steps through Navigate, which refreshes
 * the captions only when the timeline actually moved.
 */
using System;
using Landfall.TABS.GameState;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>
    /// The scroll handler only receives events because the panel's Image is a raycast target.
    /// </summary>
    public class TimelinePanel : MonoBehaviour, IScrollHandler
    {
        TextMeshProUGUI eventCaption;
        TextMeshProUGUI eventKind;
        RunTimeline timeline;
        RunTimeline.Look look;
        private LowPolySurface backdrop;

        public RunTimeline Timeline { get { return timeline; } }

        private void OnDestroy()
        {
        }

        private static readonly Vector2 EventCaptionSizeDelta = new Vector2(600, 32);
        const string NowSuffix = "  -  NOW";

        private void StyleCaptions()
        {
            TimelineLook lk = TimelineLook.For(look);
            // Places the captions below the band. With the default look, -(136/2 + 40) = -108 for
            // the position line and -148 for the kind line.
            float anchor = -(lk.BandHeight * 0.5f + lk.CaptionGap);
            Style(eventCaption, lk.CaptionSize, lk.CaptionColor, lk.CaptionBold, anchor);
            Style(eventKind, lk.KindSize, lk.KindColor, lk.KindBold, anchor - lk.KindGap);
        }

        private static void Style(TextMeshProUGUI text, float size, Color color, bool bold, float y)
        {
            if (text == null) return;
            text.fontSize = size;
            text.color = color;
            text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            text.rectTransform.anchoredPosition = new Vector2(0f, y);
        }

        public static TimelinePanel Create(Transform parent, Vector2 offsetMin, Vector2 offsetMax, RunTimeline.Look look = RunTimeline.Look.Classic)
        {
            // RectMask2D clips the timeline and backdrop to the panel's rect.
            var go = new GameObject("TimelinePanel", new[] {typeof(RectTransform), typeof(Image), typeof(RectMask2D)});
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
            var img = go.GetComponent<Image>();
            img.color = TabbedChrome.PanelColor;
            img.raycastTarget = true;
            var panel = go.AddComponent<TimelinePanel>();
            panel.look = look;
            if (look == RunTimeline.Look.Polygon)
            {
                img.color = Color.black;
                panel.backdrop = UiFactory.AddTimelineBackground(rt);
                // Moved to the first sibling so the backdrop draws behind the captions and the
                // timeline.
                if (panel.backdrop != null) panel.backdrop.transform.SetAsFirstSibling();
            }
            panel.eventCaption = UiFactory.CreateText(rt, "Caption", "", 22, Vector2.zero, EventCaptionSizeDelta, TextAlignmentOptions.Center);
            panel.eventKind = UiFactory.CreateText(rt, "Kind", "", 18, Vector2.zero, EventCaptionSizeDelta, TextAlignmentOptions.Center);
            // Overwrites the 22 and 18 font sizes passed above with the look's sizes and
            // positions.
            panel.StyleCaptions();
            // Starts hidden; the caller is expected to activate it.
            go.SetActive(false);
            return panel;
        }

        public RunTimeline Show(RoguelikeSession session, bool preview)
        {
            // Clear destroys the old timeline and resets the input state, so nothing carries over
            // between sessions.
            Clear();
            timeline = RunTimeline.Create(transform, session, Vector2.zero, preview, look);
            RefreshCaption();
            return timeline;
        }

        public void Clear()
        {
            if (timeline != null)
            {
                UnityEngine.Object.Destroy(timeline.gameObject);
                // Nulled at once so Update and Navigate stop using the timeline.
                timeline = null;
            }
            navHeld = 0;
            navRepeat = 0f;
            wheelAccum = 0f;
            if (eventCaption != null) eventCaption.text = "";
            if (eventKind != null) eventKind.text = "";
        }

        public bool Navigate(int delta)
        {
            // Returns false when there is no timeline or it did not move; the captions are left as
            // they were.
            if (timeline == null || !timeline.Navigate(delta)) return false;
            RefreshCaption();
            return true;
        }

        private void RefreshCaption()
        {
            RoguelikeSession session = timeline != null ? timeline.Session : null;
            if (session == null || session.Events == null) return;
            int count = session.Events.Count;
            // Indices are clamped to the event range. With zero events they clamp to 0 and the
            // kind line stays empty.
            int shown = Mathf.Clamp(timeline.CurrentIndex, 0, Mathf.Max(0, count - 1));
            int keyShown = Mathf.Clamp(timeline.CurrentKeyIndex, 0, Mathf.Max(0, count - 1));
            bool atRun = timeline.AtRun;
            string position = look == RunTimeline.Look.Polygon
                ? "STEP " + (timeline.CurrentStep + 1) + " / " + timeline.StepCount
                : "EVENT " + (shown + 1) + " / " + count;
            if (eventCaption != null) eventCaption.text = position + (atRun ? NowSuffix : "");
            // The kind comes from CurrentKeyIndex, which may differ from the index used in the
            // classic counter.
            if (eventKind != null) eventKind.text = count > 0 ? EventKindLabel(session.Events[keyShown]) : "";
        }

        private static string EventKindLabel(RoguelikeEvent ev)
        {
            if (ev == null) return "";
            switch (ev.Type)
            {
                case RoguelikeEventType.SelectUnit: return "UNIT PICK";
                case RoguelikeEventType.SelectLevel: return "LEVEL PICK";
                case RoguelikeEventType.Battle: return "BATTLE";
                case RoguelikeEventType.Shop: return "SHOP";
                case RoguelikeEventType.FreeCards: return "FREE CARDS";
                case RoguelikeEventType.Win: return "WIN";
                case RoguelikeEventType.Lose: return "LOSE";
                case RoguelikeEventType.SelectFactionBonus: return "FACTION BONUS";
                case RoguelikeEventType.SelectUnitBonus: return "UNIT BONUS";
                // Any other type falls back to its enum name in upper case.
                default: return ev.Type.ToString().ToUpperInvariant();
            }
        }

        // Held direction re-fires after the first value then every repeat value.
        private const float NavFirstRepeatSec = 0.35f;
        private const float NavRepeatSec = 0.08f;
        /// <summary>One navigation per notch: a mouse wheel click.</summary>
        private const float WheelNotch = 1f;

        /// <summary>
        /// Direction (-1, 0 or 1) that is currently held and has already fired, so a change of
        /// direction counts as a fresh press.
        /// </summary>
        private int navHeld;
        private float navRepeat;
        /// <summary>
        /// Wheel movement not yet spent as whole notches, so small trackpad deltas add up across
        /// frames.
        /// </summary>
        private float wheelAccum;

        public void OnScroll(PointerEventData eventData)
        {
            if (timeline == null || eventData == null) return;
            // Subtracted so a positive scroll delta (wheel up) moves back and wheel down moves
            // forward.
            wheelAccum -= eventData.scrollDelta.y;
        }

        private void Update()
        {
            if (timeline == null)
            {
                // With no timeline, pending wheel movement is dropped so it cannot fire when one
                // is shown.
                navHeld = 0;
                wheelAccum = 0f;
                return;
            }

            int held = 0;
            if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A)) held--;
            if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D)) held++;
            Landfall.TABS_Input.PlayerActions actions = Landfall.TABS_Input.PlayerActions.Instance;
            if (actions != null)
            {
                if (actions.m_uiLeft != null && actions.m_uiLeft.IsPressed) held--;
                if (actions.m_uiRight != null && actions.m_uiRight.IsPressed) held++;
            }
            // Clamped so keyboard and gamepad held the same way count once, while opposite
            // directions cancel out.
            held = Mathf.Clamp(held, -1, 1);

            if (held == 0)
            {
                navHeld = 0;
                navRepeat = 0f;
            }
            else if (held != navHeld)
            {
                navHeld = held;
                navRepeat = NavFirstRepeatSec;
                // A new press fires at once. Holding then repeats after 0.35 s and every 0.08 s
                // after that, about 10 steps in the first second, in frame-sized increments.
                Navigate(held);
            }
            else
            {
                navRepeat -= Time.unscaledDeltaTime;
                if (navRepeat <= 0f)
                {
                    navRepeat = NavRepeatSec;
                    Navigate(held);
                }
            }

            // Each whole notch is one step, and the remainder is kept. An accumulated 2.5 gives
            // two forward steps and leaves 0.5.
            while (wheelAccum >= WheelNotch)
            {
                wheelAccum -= WheelNotch;
                Navigate(1);
            }
            while (wheelAccum <= -WheelNotch)
            {
                wheelAccum += WheelNotch;
                Navigate(-1);
            }
        }
    }
}
