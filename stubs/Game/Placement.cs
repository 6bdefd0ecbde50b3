/* Stand-in for the game: unit placement (the brush that places layouts and the player's units, the battle budget)
   and the placement UI: faction bar, unit buttons in their layout group, unit info bar, radial button, money readout,
   UI style, and the LocalizeText label component. */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.Budget;
using Landfall.TABS.GameMode;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABS.Budget
{
    public class BattleBudget : MonoBehaviour
    {
        public int Total;
        public int Money;

        internal void ResetBudget(int total) { Total = Money = total; }

        // Only the player's side pays for its units.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAfford(int price, Team team) => team != Team.Red || price <= Money;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpendAmount(int amount, Team team) { if (team == Team.Red) Money -= amount; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReturnAmount(int amount, Team team) { if (team == Team.Red) Money = Math.Min(Total, Money + amount); }
    }
}

namespace Landfall.TABS.UnitPlacement
{
    public class UnitPlacementBrush : MonoBehaviour
    {
        public BattleBudget Budget;
        public BaseGameMode GameMode;
        public UnitBlueprint SelectedUnit;
        public GameObject HoveredUnit { get; set; }
        readonly Dictionary<Unit, TABSCampaignLevelAsset.TABSLayoutUnit> placed = new Dictionary<Unit, TABSCampaignLevelAsset.TABSLayoutUnit>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceLayout(TABSCampaignLevelAsset.TABSLayoutUnit[] layout, Team team)
        {
            foreach (var entry in layout ?? new TABSCampaignLevelAsset.TABSLayoutUnit[0])
                if (entry != null && entry.m_unitBlueprint != null) PlaceUnitInternal(entry.m_unitBlueprint, entry.m_position, team, true, false);
        }

        // Places one unit: the player's own units are paid from the budget.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit PlaceUnitInternal(UnitBlueprint blueprint, Vector3 position, Team team, bool campaignUnit, bool checkUserPlacementMaxUnits)
        {
            int price = (int)blueprint.GetUnitCost();
            bool pays = !campaignUnit && team == Team.Red;
            if (pays && !Budget.CanAfford(price, team)) return null;
            blueprint.Spawn(position, Quaternion.LookRotation(team == Team.Red ? Vector3.forward : Vector3.back), team, out Unit unit, 1f, campaignUnit, !campaignUnit, GameMode.Units.Count, null);
            if (pays) Budget.SpendAmount(price, team);
            var entry = new TABSCampaignLevelAsset.TABSLayoutUnit { m_unitBlueprint = blueprint, m_position = position, CampaignUnit = campaignUnit };
            placed[unit] = entry;
            GameMode.TeamLayouts.GetTeamLayout(team).Add(entry);
            GameMode.OnUnitSpawned(unit, team);
            return unit;
        }

        // Takes a placed unit off the field and gives its price back.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveUnitInternal(Unit unit)
        {
            if (unit == null || !placed.TryGetValue(unit, out var entry)) return;
            placed.Remove(unit);
            GameMode.TeamLayouts.GetTeamLayout(unit.Team).Remove(entry);
            if (!unit.CampaignUnit && unit.Team == Team.Red) Budget.ReturnAmount((int)unit.unitBlueprint.GetUnitCost(), unit.Team);
            GameMode.OnUnitRemoved(unit);
            DestroyImmediate(unit.gameObject);
        }
    }
}

namespace Landfall.TABS.UI
{
    public class UILayoutGroup : MonoBehaviour
    {
        public event Action<UnitButton> OnButtonSpawned;
        readonly List<UnitButton> buttons = new List<UnitButton>();

        public UnitButton GetUnitButton(DatabaseID id) => buttons.FirstOrDefault(b => b != null && b.UnitID.Equals(id));

        internal void Clear()
        {
            foreach (UnitButton button in buttons) if (button != null) DestroyImmediate(button.gameObject);
            buttons.Clear();
        }

        internal void SpawnButton(UnitBlueprint unit)
        {
            var go = new GameObject(unit.Name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(transform, false);
            UnitButton button = go.AddComponent<UnitButton>();
            button.Build();
            button.SetupUnit(new UnitButton.UnitButtonData { unit = unit });
            buttons.Add(button);
            OnButtonSpawned?.Invoke(button);
        }
    }
}

namespace Landfall.TABS
{
    public class UnitButton : MonoBehaviour
    {
        public class UnitButtonData
        {
            public UnitBlueprint unit;
        }

        public bool overrideSelection;
        [SerializeField] private LocalizeText m_unitName;
        [SerializeField] private TextMeshProUGUI m_cost;
        [SerializeField] private TextMeshProUGUI m_customUnitCost;
        UnitBlueprint unit;

        public DatabaseID UnitID => unit != null ? unit.Entity.GUID : default;

        internal void Build()
        {
            m_unitName = Label("Name", new Vector2(0f, 10f)).gameObject.AddComponent<LocalizeText>();
            m_cost = Label("Cost", new Vector2(0f, -20f));
            m_customUnitCost = Label("CustomCost", new Vector2(0f, -20f));
            m_customUnitCost.gameObject.SetActive(false);
            GetComponent<Button>().onClick.AddListener(Select);
        }

        TextMeshProUGUI Label(string name, Vector2 position)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(transform, false);
            ((RectTransform)go.transform).anchoredPosition = position;
            return go.GetComponent<TextMeshProUGUI>();
        }

        // Choosing the unit arms the brush with it and shows it in the info bar.
        void Select()
        {
            BaseGameMode mode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
            if (mode != null && mode.Brush != null) mode.Brush.SelectedUnit = unit;
            TFBGames.UnitInfoBar bar = FindObjectOfType<TFBGames.UnitInfoBar>();
            if (bar != null) bar.SetUnitInfo(unit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupUnit(UnitButtonData unitButtonData)
        {
            unit = unitButtonData.unit;
            m_unitName.Localized = true;
            m_unitName.LocaleID = unit.Name;
            m_cost.text = unit.GetUnitCost().ToString();
            m_customUnitCost.text = m_cost.text;
        }

        public void SetUnlocked(bool unlocked, bool animate) { GetComponent<Button>().interactable = unlocked; }
        public void SetHighlightColor(Color color) { GetComponent<Image>().color = color; }
        public void OnExit() { GetComponent<Image>().color = Color.white; }
    }

    public class PlacementUI : MonoBehaviour
    {
        public static PlacementUI Instance;
        [SerializeField] private List<DatabaseID> m_unitIDs = new List<DatabaseID>();
        [SerializeField] private Landfall.TABS.UI.UILayoutGroup unitLayoutGroup;
        [SerializeField] private Button showMapSelect;
        public PlacementFactionBar FactionBar;

        void Awake() { Instance = this; }

        internal void Init(Landfall.TABS.UI.UILayoutGroup group, Button mapButton) { unitLayoutGroup = group; showMapSelect = mapButton; }

        void Start() { if (FactionBar != null) FactionBar.Spawn(); }

        // Lists every unit of the faction, then draws each listed one.
        public void DrawFaction(Faction faction)
        {
            unitLayoutGroup.Clear();
            m_unitIDs.Clear();
            foreach (UnitBlueprint unit in faction.Units) m_unitIDs.Add(unit.Entity.GUID);
            foreach (DatabaseID id in m_unitIDs.ToArray()) DrawFactionUnit(DM.ContentDatabase.Instance().GetUnitBlueprint(id));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawFactionUnit(UnitBlueprint unit) { unitLayoutGroup.SpawnButton(unit); }
    }

    public class PlacementFactionBar : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn() { Spawn(GameContent.Factions.ToArray(), true); }

        // One button per faction; the first faction's units are drawn.
        public void Spawn(Faction[] factions, bool animate)
        {
            foreach (Transform child in transform.Cast<Transform>().ToArray()) DestroyImmediate(child.gameObject);
            foreach (Faction faction in factions)
            {
                var go = new GameObject(faction.Entity.Name, typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(transform, false);
                var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                label.transform.SetParent(go.transform, false);
                label.AddComponent<LocalizeText>().LocaleID = faction.Entity.Name;
                Faction f = faction;
                go.GetComponent<Button>().onClick.AddListener(() => PlacementUI.Instance.DrawFaction(f));
            }
            if (factions.Length > 0 && PlacementUI.Instance != null) PlacementUI.Instance.DrawFaction(factions[0]);
        }
    }

    public class MoneyUI : MonoBehaviour
    {
        public TextMeshProUGUI moneyText;
        public BattleBudget Budget;

        void Update() { if (moneyText != null && Budget != null) moneyText.text = Budget.Money + " / " + Budget.Total; }
    }

    public class UIStyle
    {
        public Color m_HighlightedColor = new Color(1f, 0.9f, 0.5f);
        public Color m_OutlineColor = Color.black;
    }

    public static class UIStyleManager
    {
        static readonly UIStyle style = new UIStyle();
        public static UIStyle GetStyle() => style;
    }
}

namespace TFBGames
{
    public class UnitInfoBar : MonoBehaviour
    {
        [SerializeField] private TMP_Text unitCost;
        [SerializeField] private TMP_Text unitName;

        internal void Init(TMP_Text name, TMP_Text cost) { unitName = name; unitCost = cost; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUnitInfo(UnitBlueprint blueprint)
        {
            if (unitName != null) unitName.text = blueprint != null ? Localizer.GetSinglePhrase(blueprint.Name) : "";
            if (unitCost != null) unitCost.text = blueprint != null ? blueprint.GetUnitCost().ToString() : "-";
        }
    }

    public class BattleRadialButton : MonoBehaviour
    {
        [SerializeField] private TMP_Text costLabel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateData(IDatabaseEntity data)
        {
            if (costLabel != null) costLabel.text = data is UnitBlueprint unit ? unit.GetUnitCost().ToString() : "";
        }
    }
}

// A text whose content is a phrase key (or, when not localized, the text itself) plus an optional glyph text.
public class LocalizeText : MonoBehaviour
{
    [SerializeField] private bool localized = true;
    [SerializeField] private string localeID;
    public bool GlyphRightAligned;
    [SerializeField] private string glyphText;

    public bool Localized { get => localized; set { localized = value; Refresh(); } }
    public string LocaleID { get => localeID; set { localeID = value; Refresh(); } }
    public string GlyphText { get => glyphText; set { glyphText = value; Refresh(); } }

    void Refresh()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        if (text != null) text.text = localized ? Localizer.GetSinglePhrase(localeID) + glyphText : localeID;
    }
}
