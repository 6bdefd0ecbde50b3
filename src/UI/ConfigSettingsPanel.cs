/*
 * Builds and runs the scrolling list of setting rows for one category at a time. Build places the
 * category's loose entries two per row, then adds one collapsible section for each matching
 * ConfigSection. A section's rows are created only when it is first expanded, and its open state
 * is remembered by section id across category switches. Every row goes into rows, and edits or
 * resets call the edited callback so the owning screen can refresh its resets. Update animates the
 * section chevrons, while TrackFocus records the last frame any input field was focused, which
 * InputLatched reports.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    public class ConfigSettingsPanel : MonoBehaviour
    {
        private const float ScrollSensitivity = 60f;

        private static readonly Color RowColor = new Color(0f, 0f, 0f, 0.45f);
        private static readonly Vector2 FieldSize = new Vector2(200f, 48f);
        internal static readonly Color FieldColor = new Color(0f, 0f, 0f, 0.6f);
        private const float ListPadding = 20f;
        private const float ListSpacing = 12f;
        private const float RowHeight = 72f;
        private const float RowCornerRadius = 16f;
        private const float RowNameInset = 24f;
        private const float RowNameSize = 26f;
        private const float RowRightInset = 16f;
        private const float RowFieldGap = 12f;
        private const float FieldCornerRadius = 12f;
        private const float FieldFontSize = 26f;
        private const int FieldCharacterLimit = 7;
        private const int ColorFieldCharacterLimit = 9;
        private const int FloatFieldCharacterLimit = 8;
        private const float ResetButtonSize = 48f;
        private const float ResetIconSize = 28f;
        private static readonly Color SectionHeaderColor = new Color(0f, 0f, 0f, 0.6f);
        private static readonly Color ChildRowColor = new Color(0f, 0f, 0f, 0.35f);
        private const float SectionHeaderHeight = 72f;
        private const float SectionBodyIndent = 24f;
        private const float SectionBodySpacing = 12f;
        private const float ChildRowHeight = 60f;
        private const float SectionArrowSec = 0.15f;
        private const float SectionArrowClosedAngle = 0f;
        private const float SectionArrowOpenAngle = -90f;
        private const float SectionArrowIconSize = 28f;

        /// <summary>
        /// Built turns true once rows exist. Expanded is the wanted state, and Open is the
        /// chevron's animated progress from 0 (closed) to 1 (open), trailing Expanded.
        /// </summary>
        internal sealed class Section
        {
            public ConfigSection Def;
            public RectTransform Body;
            public RectTransform Arrow;
            public Button Reset;
            public Image ResetIcon;
            public bool Built;
            public bool Expanded;
            public float Open;
            public readonly List<ConfigRow> Rows = new List<ConfigRow>();
        }

        private RectTransform listContent;
        private readonly List<ConfigRow> rows = new List<ConfigRow>();
        private readonly List<Section> sections = new List<Section>();
        /// <summary>
        /// Keyed by section id. Clear leaves this map intact, so a section expanded earlier is
        /// still expanded when its category is selected again.
        /// </summary>
        private readonly Dictionary<string, bool> expandedMemory = new Dictionary<string, bool>();
        private Action edited;
        /// <summary>
        /// Static, so each faction id is warned about at most once, shared by every panel instance.
        /// </summary>
        private static readonly HashSet<string> factionNameWarned = new HashSet<string>();

        internal List<ConfigRow> Rows { get { return rows; } }

        /// <summary>
        /// Creates the scroll panel inside the content area with 20 px padding and 12 px spacing.
        /// Rows stretch to full width and take their own preferred heights. This component is then
        /// attached to the panel root.
        /// </summary>
        internal static ConfigSettingsPanel Create(Transform parent, Action edited)
        {
            RectTransform content;
            VerticalLayoutGroup layout;
            RectTransform panelRoot = UiFactory.CreateScrollPanel<VerticalLayoutGroup>(
                parent, "ConfigPanel", TabbedChrome.PanelColor, ScrollSensitivity, out content, out layout);
            panelRoot.offsetMin = TabbedChrome.ContentOffsetMin;
            panelRoot.offsetMax = TabbedChrome.ContentOffsetMax;
            layout.padding = new RectOffset((int)ListPadding, (int)ListPadding, (int)ListPadding,
                                            (int)ListPadding);
            layout.spacing = ListSpacing;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            var view = panelRoot.gameObject.AddComponent<ConfigSettingsPanel>();
            view.listContent = content;
            view.edited = edited;
            return view;
        }

        private void Update()
        {
            TickSections();
        }

        internal void Clear()
        {
            if (listContent != null)
            {
                // Walks backwards because each detach shifts later indices. Children are detached
                // before Destroy because Destroy takes effect only at the end of the frame; if
                // they stayed attached, the layout would still count them beside rows built in the
                // same frame.
                for (int i = listContent.childCount - 1; i >= 0; i--)
                {
                    Transform child = listContent.GetChild(i);
                    child.SetParent(null, false);
                    Destroy(child.gameObject);
                }
            }
            // expandedMemory is deliberately kept.
            rows.Clear();
            sections.Clear();
        }

        /// <summary>
        /// Starting at -10 keeps InputLatched false from the very first frame.
        /// </summary>
        private int lastFocusedFrame = -10;

        /// <summary>
        /// Called once per frame by the screen with the grid rows, so focus in either panel counts.
        /// </summary>
        internal void TrackFocus(List<ConfigRow> others)
        {
            if (AnyFocused(rows) || AnyFocused(others))
                lastFocusedFrame = Time.frameCount;
        }

        private static bool AnyFocused(List<ConfigRow> list)
        {
            foreach (ConfigRow row in list)
            {
                if (row.Field != null && row.Field.isFocused)
                    return true;
            }
            return false;
        }


        /// <summary>
        /// True on the frame a field was seen focused and on the next one. For example, focus last
        /// seen on frame 100 latches frames 100 and 101, and frame 102 is free.
        /// </summary>
        internal bool InputLatched
        {
            get { return Time.frameCount <= lastFocusedFrame + 1; }
        }

        /// <summary>
        /// Expects Clear to have run first. Entries with no section are added before any section
        /// header, so they always appear above the sections.
        /// </summary>
        internal void Build(string categoryId)
        {
            var loose = new List<ConfigEntry>();
            foreach (ConfigEntry entry in ConfigCatalog.InCategory(categoryId, null))
            {
                if (entry.Section == null)
                    loose.Add(entry);
            }
            BuildRowsInPairs(loose, listContent, false);

            foreach (ConfigSection def in ConfigCatalog.Sections)
            {
                if (def.Category == categoryId)
                    BuildSection(def);
            }

            RefreshSectionResets();
            // Scrolls back to the top and lays out at once, so the new category starts at its
            // first row.
            listContent.anchoredPosition = Vector2.zero;
            LayoutRebuilder.ForceRebuildLayoutImmediate(listContent);
        }

        /// <summary>
        /// Fills each pair row's cells 0 and 1 in turn. For example, three entries give one full
        /// pair row and a second pair row with only cell 0.
        /// </summary>
        private List<ConfigRow> BuildRowsInPairs(IEnumerable<ConfigEntry> entries, RectTransform parent, bool child)
        {
            var built = new List<ConfigRow>();
            RectTransform pair = null;
            foreach (ConfigEntry entry in entries)
            {
                if (pair == null)
                {
                    pair = BuildPairRow(parent, child);
                    built.Add(BuildRow(entry, UiFactory.CreatePairCell(pair, 0)));
                }
                else
                {
                    built.Add(BuildRow(entry, UiFactory.CreatePairCell(pair, 1)));
                    pair = null;
                }
            }
            return built;
        }

        private static RectTransform BuildPairRow(RectTransform parent, bool child)
        {
            return UiFactory.CreatePairRow(parent, child ? ChildRowColor : RowColor, RowCornerRadius,
                child ? ChildRowHeight : RowHeight);
        }

        private ConfigRow BuildRow(ConfigEntry entry, RectTransform rt)
        {
            rt.gameObject.name = "Entry_" + entry.Id;

            TextMeshProUGUI name = UiFactory.CreateText(rt, "Name", RowLabel(entry), RowNameSize,
                Vector2.zero, Vector2.zero, TextAlignmentOptions.MidlineLeft);
            RectTransform nameRt = name.rectTransform;
            nameRt.anchorMin = new Vector2(0f, 0f);
            nameRt.anchorMax = new Vector2(1f, 1f);
            nameRt.pivot = new Vector2(0f, 0.5f);
            nameRt.offsetMin = new Vector2(RowNameInset, 0f);
            // The right edge leaves 16 + 48 + 12 + 200 + 12 = 288 px clear, so a long name is cut
            // with an ellipsis before the field and reset button.
            nameRt.offsetMax = new Vector2(-(RowRightInset + ResetButtonSize + 12f + FieldSize.x + RowFieldGap), 0f);
            name.enableWordWrapping = false;
            name.overflowMode = TextOverflowModes.Ellipsis;

            var row = new ConfigRow
            {
                Entry = entry, Section = entry.Section, FactionId = ConfigCatalog.FactionIdOf(entry),
                Edited = edited
            };
            ConfigRow captured = row;

            row.Reset = BuildIconSquare(rt, "Reset_" + entry.Id, new Vector2(-RowRightInset, 0f),
                ConfigIcons.Refresh(), ResetIconSize, delegate { captured.ResetToDefault(); });
            row.ResetIcon = UiFactory.IconOf(row.Reset);

            // The field's right edge sits 16 + 48 + 12 = 76 px from the row's right edge, just
            // left of the reset button.
            Vector2 fieldPos = new Vector2(-(RowRightInset + ResetButtonSize + RowFieldGap), 0f);
            int characterLimit;
            TMP_InputField.ContentType contentType;
            // Float, int and colour entries get a text field, and bools get a toggle button. Any
            // other kind gets neither and shows only its name and reset button.
            if (FieldKind(entry, out characterLimit, out contentType))
            {
                row.Field = BuildNumberField(row, rt, FieldSize, new Vector2(1f, 0.5f), fieldPos,
                    FieldFontSize, characterLimit, contentType);
                // Percent floats use the Custom content type, so PercentChar alone decides which
                // keystrokes are kept.
                if (contentType == TMP_InputField.ContentType.Custom)
                    row.Field.onValidateInput = PercentChar;
            }
            else if (entry is BoolConfigEntry)
            {
                row.Toggle = UiFactory.CreateTextButton(rt, "Toggle_" + entry.Id,
                    entry.Display(ConfigStore.Data), FieldFontSize, new Vector2(1f, 0.5f),
                    fieldPos, FieldSize, delegate { captured.Flip(); }, true, FieldColor,
                    Mathf.Min(12f, FieldSize.y * 0.25f));
                row.Toggle.GetComponent<RectTransform>().pivot = new Vector2(1f, 0.5f);
                row.ToggleLabel = row.Toggle.GetComponentInChildren<TextMeshProUGUI>();
            }

            rows.Add(row);
            // Sets the initial text, reset state, stepper dimming and colour tint.
            row.Refresh();
            return row;
        }

        private static bool FieldKind(ConfigEntry entry, out int characterLimit,
            out TMP_InputField.ContentType contentType)
        {
            // Float is tested before int. The character limits are 8 for floats, 7 for ints and 9
            // for colours.
            var floatEntry = entry as FloatConfigEntry;
            if (floatEntry != null)
            {
                characterLimit = FloatFieldCharacterLimit;
                contentType = floatEntry.Percent
                    ? TMP_InputField.ContentType.Custom
                    : TMP_InputField.ContentType.DecimalNumber;
                return true;
            }
            if (entry is IntConfigEntry)
            {
                characterLimit = FieldCharacterLimit;
                contentType = TMP_InputField.ContentType.IntegerNumber;
                return true;
            }
            if (entry is ColorConfigEntry)
            {
                characterLimit = ColorFieldCharacterLimit;
                contentType = TMP_InputField.ContentType.Standard;
                return true;
            }
            characterLimit = 0;
            contentType = TMP_InputField.ContentType.Standard;
            return false;
        }

        /// <summary>
        /// For faction entries, uses the localised faction name when one can be found. Otherwise,
        /// and after any exception, it uses entry.Name.
        /// </summary>
        private static string RowLabel(ConfigEntry entry)
        {
            string factionId = ConfigCatalog.FactionIdOf(entry);
            if (factionId != null)
            {
                try
                {
                    Faction faction = FactionLookup.Find(factionId);
                    if (faction != null && faction.Entity != null &&
                        !string.IsNullOrEmpty(faction.Entity.Name))
                    {
                        string name = CardGrid.SafeLocalize(faction.Entity.Name);
                        if (!string.IsNullOrEmpty(name))
                            return name;
                    }
                }
                catch (Exception ex)
                {
                    // HashSet.Add returns false for an id already warned about, so repeats stay
                    // silent.
                    if (factionNameWarned.Add(factionId))
                        Log.Warn("Faction rarity row '" + factionId + "': its name is not available (" + ex.Message + ").");
                }
            }
            return entry.Name;
        }

        internal static Color ResetIconColor(bool enabled)
        {
            // An enabled icon takes the custom-run colour, and a disabled one is white at 35%
            // opacity.
            return enabled ? ConfigStore.CustomRunColor : new Color(1f, 1f, 1f, 0.35f);
        }

        private static Button BuildIconSquare(RectTransform parent, string name, Vector2 anchoredPos,
            Action<Action<Sprite>> icon, float iconSize, UnityEngine.Events.UnityAction onClick)
        {
            return UiFactory.CreateIconButton(parent, name, new Vector2(1f, 0.5f), anchoredPos,
                ResetButtonSize, icon, onClick, FieldColor, 12f, iconSize, false);
        }

        internal static TMP_InputField BuildNumberField(ConfigRow row, RectTransform parent,
            Vector2 size, Vector2 anchor, Vector2 anchoredPos, float fontSize, int characterLimit,
            TMP_InputField.ContentType contentType)
        {
            ConfigRow captured = row;
            // The field opens showing the entry's display text and commits each submitted value
            // through the captured row.
            return UiFactory.CreateNumberField(parent, "Field_" + row.Entry.Id, size, anchor, anchoredPos,
                fontSize, characterLimit, contentType, FieldColor, Mathf.Min(12f, size.y * 0.25f),
                row.Entry.Display(ConfigStore.Data), delegate(string value) { captured.Commit(value); });
        }

        /// <summary>
        /// Returning '\0' makes TextMeshPro drop the typed character. Only digits, '.', ',' and '%'
        /// get through.
        /// </summary>
        private static char PercentChar(string text, int charIndex, char addedChar)
        {
            if (!char.IsDigit(addedChar) && addedChar != '.' && addedChar != ',' && addedChar != '%')
                return '\0';
            return addedChar;
        }

        private void BuildSection(ConfigSection def)
        {
            var section = new Section { Def = def };
            bool remembered;
            // A remembered state wins over the section's StartsExpanded default.
            section.Expanded = expandedMemory.TryGetValue(def.Id, out remembered)
                ? remembered
                : def.StartsExpanded;
            // Open starts at its target, so a rebuilt section's chevron does not animate.
            section.Open = section.Expanded ? 1f : 0f;
            sections.Add(section);

            GameObject header = new GameObject("Section_" + def.Id, typeof(RectTransform), typeof(Image),
                typeof(Button), typeof(LayoutElement));
            header.transform.SetParent(listContent, false);
            RectTransform headerRt = header.GetComponent<RectTransform>();
            Image headerImage = header.GetComponent<Image>();
            UiFactory.StyleRounded(headerImage, SectionHeaderColor, RowCornerRadius);
            headerImage.raycastTarget = true;
            LayoutElement headerLayout = header.GetComponent<LayoutElement>();
            headerLayout.minHeight = SectionHeaderHeight;
            headerLayout.preferredHeight = SectionHeaderHeight;

            TextMeshProUGUI sectionName = UiFactory.CreateText(headerRt, "Name", def.Name, RowNameSize,
                Vector2.zero, Vector2.zero, TextAlignmentOptions.MidlineLeft);
            RectTransform nameRt = sectionName.rectTransform;
            nameRt.anchorMin = new Vector2(0f, 0f);
            nameRt.anchorMax = new Vector2(0.5f, 1f);
            nameRt.pivot = new Vector2(0f, 0.5f);
            nameRt.offsetMin = new Vector2(RowNameInset, 0f);
            nameRt.offsetMax = new Vector2(0f, 0f);

            Section captured = section;
            Button arrow = BuildIconSquare(headerRt, "Arrow_" + def.Id, new Vector2(-RowRightInset, 0f),
                ConfigIcons.Chevron(), SectionArrowIconSize, delegate { ToggleSection(captured); });
            section.Arrow = UiFactory.IconOf(arrow).rectTransform;
            ApplyArrow(section);

            // The section reset sits 76 px from the right edge, just left of the 48 px chevron
            // button.
            section.Reset = BuildIconSquare(headerRt, "Reset_" + def.Id,
                new Vector2(-(RowRightInset + ResetButtonSize + 12f), 0f), ConfigIcons.Refresh(),
                SectionArrowIconSize, delegate { ResetSection(captured.Def.Id); });
            section.ResetIcon = UiFactory.IconOf(section.Reset);

            // Clicking anywhere on the header toggles the section, just as the chevron does.
            header.GetComponent<Button>().onClick.AddListener(delegate { ToggleSection(captured); });

            GameObject body = new GameObject("SectionBody_" + def.Id, typeof(RectTransform),
                typeof(VerticalLayoutGroup));
            body.transform.SetParent(listContent, false);
            section.Body = body.GetComponent<RectTransform>();
            VerticalLayoutGroup bodyLayout = body.GetComponent<VerticalLayoutGroup>();
            bodyLayout.padding = new RectOffset((int)SectionBodyIndent, 0, 0, 0);
            bodyLayout.spacing = SectionBodySpacing;
            bodyLayout.childAlignment = TextAnchor.UpperCenter;
            bodyLayout.childControlWidth = true;
            bodyLayout.childControlHeight = true;
            bodyLayout.childForceExpandWidth = true;
            bodyLayout.childForceExpandHeight = false;

            // The body stays hidden until it has rows; BuildSectionRows is what shows it.
            body.SetActive(false);

            if (section.Expanded)
                BuildSectionRows(section);
        }

        /// <summary>
        /// The Built flag stops rows being created twice. Rows are taken from
        /// ConfigCatalog.InSection for the current data and are drawn as child rows.
        /// </summary>
        private void BuildSectionRows(Section section)
        {
            if (section == null || section.Built || section.Body == null)
                return;
            section.Built = true;
            section.Rows.AddRange(
                BuildRowsInPairs(ConfigCatalog.InSection(section.Def.Id, ConfigStore.Data),
                                 section.Body, true));
            section.Body.gameObject.SetActive(true);
            if (listContent != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(listContent);
        }

        private void ToggleSection(Section section)
        {
            if (section == null)
                return;
            section.Expanded = !section.Expanded;
            expandedMemory[section.Def.Id] = section.Expanded;
            // The first expansion builds the rows, and BuildSectionRows already shows the body and
            // redoes the layout, so the steps below would repeat that work.
            if (section.Expanded && !section.Built)
            {
                BuildSectionRows(section);
                return;
            }

            if (section.Body != null)
                section.Body.gameObject.SetActive(section.Expanded);
            if (listContent != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(listContent);
        }

        /// <summary>
        /// rows also holds section rows, so built rows of this section are redrawn. Sections never
        /// expanded have no rows to redraw. The edited callback then refreshes the section and
        /// category reset buttons.
        /// </summary>
        internal void ResetSection(string sectionId)
        {
            ConfigStore.ResetSection(sectionId);
            foreach (ConfigRow row in rows)
            {
                if (row.Entry.Section == sectionId)
                    row.Refresh();
            }
            if (edited != null)
                edited();
        }

        private void TickSections()
        {
            // Dividing by 0.15 makes a full swing take 0.15 s of unscaled time, ignoring time
            // scale. At 60 fps each step is about 0.11, so roughly nine frames.
            float delta = Time.unscaledDeltaTime / SectionArrowSec;
            foreach (Section section in sections)
            {
                float target = section.Expanded ? 1f : 0f;
                if (Mathf.Approximately(section.Open, target))
                    continue;
                section.Open = Mathf.MoveTowards(section.Open, target, delta);
                ApplyArrow(section);
            }
        }

        /// <summary>
        /// SmoothStep eases the turn. Open 0 gives 0°, 1 gives -90°, and 0.5 gives -45°.
        /// </summary>
        private static void ApplyArrow(Section section)
        {
            if (section.Arrow == null)
                return;
            float t = Mathf.SmoothStep(0f, 1f, section.Open);
            section.Arrow.localRotation = Quaternion.Euler(0f, 0f,
                Mathf.Lerp(SectionArrowClosedAngle, SectionArrowOpenAngle, t));
        }

        internal void RefreshSectionResets()
        {
            ConfigData data = ConfigStore.Data;
            foreach (Section section in sections)
            {
                if (section.Reset == null)
                    continue;
                bool modified = ConfigCatalog.IsSectionModified(data, section.Def.Id);
                // An unmodified section's reset button is both hidden and made non-interactable.
                section.Reset.gameObject.SetActive(modified);
                section.Reset.interactable = modified;
                if (section.ResetIcon != null)
                    section.ResetIcon.color = ResetIconColor(modified);
            }
        }
    }
}
