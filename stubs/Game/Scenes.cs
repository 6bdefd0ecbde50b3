/* Stand-in for the game: the two scenes built in code ("MainMenu": menu canvas, main menu buttons, campaign level
   selection with its level-button template, music; "GameScene": game mode, state manager, budget, brush, placement
   UI, money readout, start and end-of-match buttons, camera), scene loading (TABSSceneManager, the campaign data
   holder) and the scene UI types the mod touches: MainMenuButtons, LevelSelector/LevelSelection, MapGrid, scene
   description and map selection, and the interface state manager. */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.Budget;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UI;
using Landfall.TABS.UnitPlacement;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Landfall.TABS
{
    public static class TABSSceneManager
    {
        public static void LoadMainMenu() => SceneManager.LoadScene("MainMenu");
        public static void LoadCampaign() => SceneManager.LoadScene("GameScene");
    }

    public static class CampaignPlayerDataHolder
    {
        public static TABSCampaignAsset CurrentCampaign;
        public static int CurrentLevelIndex;

        public static TABSCampaignLevelAsset CurrentLevel =>
            CurrentCampaign != null && CurrentLevelIndex >= 0 && CurrentLevelIndex < CurrentCampaign.LevelsInCampaign.Length ? CurrentCampaign.LevelsInCampaign[CurrentLevelIndex] : null;

        public static void StartedPlayingNewCampaign(TABSCampaignAsset campaign, int levelIndex, bool fromSave, bool tutorial)
        {
            CurrentCampaign = campaign;
            CurrentLevelIndex = levelIndex;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadCampaignLevelWithIndex(int index)
        {
            CurrentLevelIndex = index;
            TABSSceneManager.LoadCampaign();
        }
    }

    public class SceneDescriptionUI : MonoBehaviour
    {
        [SerializeField] private Button m_mapSelectionButton;

        internal void Init(Button mapButton) { m_mapSelectionButton = mapButton; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start() { }
    }

    public class MapSettings : MonoBehaviour
    {
        public static MapSettings Instance;
        public Vector3 m_mapCenter;
        void Awake() { Instance = this; }
    }

    public class MainCam : MonoBehaviour
    {
        public static MainCam instance;
        public Camera m_camera;
        void Awake() { instance = this; m_camera = GetComponent<Camera>(); }
    }

    // The battle camera's controls.
    public class CameraMovement : MonoBehaviour { public Vector3 Velocity; }
    public class MouseLook : MonoBehaviour { }
    public class CameraSmoothing : MonoBehaviour { }
    public class CameraMovementZoomIn : MonoBehaviour { }
    public class CamGrab : MonoBehaviour { }

    // The label of an input prompt.
    public class UIControlText : MonoBehaviour { }

    public class MapSelectionCanvas : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowMap() { gameObject.SetActive(true); }
    }

    public class UIMapSelector : MonoBehaviour
    {
        static bool open;
        public GameObject Panel;

        public static void SetOpen(bool value) { open = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenMapSelector()
        {
            SetOpen(true);
            if (Panel != null) Panel.SetActive(open);
        }
    }

    // Builds the two scenes of the game.
    internal static class GameScenes
    {
        internal static void BuildMainMenu()
        {
            GameServices.Ensure();
            Basics();
            Transform canvas = Canvas("Canvas");
            Transform safeSpace = Fill(Rect("SafeSpace", Fill(Rect("TitleSafe", canvas))));
            Transform main = Rect("Main", safeSpace);
            Transform group = Rect("Group", main);
            Button campaign = MenuButton(group, "CampaignButton", "MAINMENU_CAMPAIGN");
            MenuButton(group, "QuitButton", "MAINMENU_QUIT").onClick.AddListener(Application.Quit);
            main.gameObject.AddComponent<MainMenuButtons>().Group = group.gameObject;

            Transform select = Rect("LevelSelect", canvas);
            LevelSelection selection = select.gameObject.AddComponent<LevelSelection>();
            Transform panel = Rect("Panel", select);
            Transform levels = Rect("Levels", panel);
            MenuButton(panel, "BackButton", "MENU_BACK").onClick.AddListener(selection.Close);
            panel.gameObject.SetActive(false);
            GameObject template = new GameObject("LevelButton", typeof(RectTransform), typeof(Image), typeof(Button), typeof(MapGrid));
            template.transform.SetParent(select, false);
            template.GetComponent<MapGrid>().Build();
            template.SetActive(false);
            selection.Init(template, panel.gameObject, levels);
            campaign.onClick.AddListener(selection.Open);

            canvas.gameObject.AddComponent<UIStateManager.InterfaceStateManager>();
            ServiceLocator.GetService<MusicHandler>()?.PlayMenuMusic();
        }

        internal static void BuildGameScene()
        {
            GameServices.Ensure();
            if (CampaignPlayerDataHolder.CurrentLevel == null)
                CampaignPlayerDataHolder.StartedPlayingNewCampaign(GameContent.Campaigns[0], 0, false, false);
            Basics();
            Camera.main.gameObject.AddComponent<MainCam>();
            foreach (Type control in new[] { typeof(CameraMovement), typeof(MouseLook), typeof(CameraSmoothing), typeof(CameraMovementZoomIn), typeof(CamGrab) })
                Camera.main.gameObject.AddComponent(control);
            new GameObject("MapSettings").AddComponent<MapSettings>();
            var modeObject = new GameObject("GameMode");
            GameStateManager states = modeObject.AddComponent<GameStateManager>();
            CampaignGameMode mode = modeObject.AddComponent<CampaignGameMode>();
            modeObject.AddComponent<GameModeService>().CurrentGameMode = mode;
            BattleBudget budget = modeObject.AddComponent<BattleBudget>();
            budget.ResetBudget(CampaignPlayerDataHolder.CurrentLevel.m_budget);
            UnitPlacementBrush brush = modeObject.AddComponent<UnitPlacementBrush>();
            brush.Budget = budget;
            brush.GameMode = mode;
            mode.Brush = brush;
            mode.CurtainController = modeObject.AddComponent<CurtainController>();
            modeObject.AddComponent<BattleStarter>();
            ServiceLocator.RegisterService(states);
            ServiceLocator.RegisterService(modeObject.GetComponent<GameModeService>());

            Transform canvas = Canvas("Canvas");
            Transform placement = Rect("PlacementUI", canvas);
            PlacementUI ui = placement.gameObject.AddComponent<PlacementUI>();
            ui.FactionBar = Rect("FactionBar", placement).gameObject.AddComponent<PlacementFactionBar>();
            UILayoutGroup group = Rect("Units", placement).gameObject.AddComponent<UILayoutGroup>();
            Button placementMap = MenuButton(placement, "MapButton", "MENU_MAP");
            ui.Init(group, placementMap);

            Transform info = Rect("UnitInfoBar", canvas);
            info.gameObject.AddComponent<TFBGames.UnitInfoBar>().Init(Text(info, "Name", ""), Text(info, "Cost", "-"));

            Transform money = Rect("Money", canvas);
            MoneyUI moneyUI = money.gameObject.AddComponent<MoneyUI>();
            moneyUI.Budget = budget;
            moneyUI.moneyText = Text(money, "Amount", budget.Money.ToString());
            Rect("Coin", money).gameObject.AddComponent<Image>().sprite = GameContent.Icon;

            MenuButton(canvas, "StartButton", "BATTLE_START").onClick.AddListener(states.EnterBattleState);

            Transform description = Rect("SceneDescription", canvas);
            description.gameObject.AddComponent<SceneDescriptionUI>().Init(MenuButton(description, "MapButton", "MENU_MAP"));
            Transform selector = Rect("MapSelector", canvas);
            UIMapSelector mapSelector = selector.gameObject.AddComponent<UIMapSelector>();
            mapSelector.Panel = Rect("Panel", selector).gameObject;
            mapSelector.Panel.SetActive(false);
            placementMap.onClick.AddListener(mapSelector.OpenMapSelector);

            Transform end = Rect("EndGameScreen", canvas);
            Text(end, "Title", "");
            Button proceed = MenuButton(end, "ContinueButton", "BATTLE_CONTINUE");
            proceed.onClick.AddListener(mode.RestartMatch);
            proceed.transform.Find("Label").name = "Control Text";
            proceed.GetComponentInChildren<LocalizeText>().gameObject.AddComponent<UIControlText>();
            end.gameObject.SetActive(false);
            mode.EndPanel = end.gameObject;
        }

        static void Basics()
        {
            var camera = new GameObject("Main Camera", typeof(Camera));
            camera.tag = "MainCamera";
            new GameObject("EventSystem", typeof(EventSystem));
        }

        static Transform Canvas(string name) => new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster)).transform;

        internal static Transform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.transform;
        }

        // The title's safe area covers the whole canvas.
        static Transform Fill(Transform t)
        {
            var rect = (RectTransform)t;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
            return t;
        }

        internal static TextMeshProUGUI Text(Transform parent, string name, string text)
        {
            var label = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        // A button whose label is a phrase.
        internal static Button MenuButton(Transform parent, string name, string phrase)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            Text(go.transform, "Label", "").gameObject.AddComponent<LocalizeText>().LocaleID = phrase;
            return go.GetComponent<Button>();
        }
    }

    // Waits one frame after the scene is built, then enters placement as the game does.
    internal class BattleStarter : MonoBehaviour
    {
        void Start() { GetComponent<GameStateManager>().EnterPlacementState(); }
    }
}

public class UISounds : MonoBehaviour
{
    public string EnterRef;
}

public class MainMenuButtons : MonoBehaviour
{
    public static MainMenuButtons Instance;
    public GameObject Group;
    public bool IsOpen => Group != null && Fade.alpha > 0f;
    public bool NavigationEnabled = true;
    Button[] buttons = new Button[0];

    void Awake() { Instance = this; RebuildNavigation(); }
    void OnDestroy() { if (Instance == this) Instance = null; }

    // Closing fades the menu out through its CanvasGroup; its buttons stay in the scene, found by their path.
    CanvasGroup Fade => Group.GetComponent<CanvasGroup>() ?? Group.AddComponent<CanvasGroup>();
    public void Open() { if (Group != null) Show(true); }
    public void Close() { if (Group != null) Show(false); }
    void Show(bool on) { CanvasGroup g = Fade; g.alpha = on ? 1f : 0f; g.interactable = g.blocksRaycasts = on; }
    public void EnableNavigation() { NavigationEnabled = true; }
    public void DisableNavigation() { NavigationEnabled = false; }

    // The buttons the menu steps through, in order.
    public void RebuildNavigation() { buttons = Group != null ? Group.GetComponentsInChildren<Button>() : new Button[0]; }
}

public class LevelSelector : MonoBehaviour
{
    [SerializeField] protected GameObject m_templateLevelButton;
}

// The campaign's level list: a button per level, made from the template, loads that level.
public class LevelSelection : LevelSelector
{
    GameObject panel;
    Transform list;

    internal void Init(GameObject template, GameObject levelPanel, Transform levels) { m_templateLevelButton = template; panel = levelPanel; list = levels; }

    public void Open()
    {
        MainMenuButtons.Instance?.Close();
        UIStateManager.InterfaceStateManager.MenuShown = false;
        panel.SetActive(true);
        foreach (Transform child in list.Cast<Transform>().ToArray()) DestroyImmediate(child.gameObject);
        TABSCampaignAsset campaign = GameContent.Campaigns[0];
        for (int i = 0; i < campaign.LevelsInCampaign.Length; i++)
        {
            GameObject button = Instantiate(m_templateLevelButton, list);
            button.SetActive(true);
            TABSCampaignLevelAsset level = campaign.LevelsInCampaign[i];
            button.name = level.Entity.Name;
            button.GetComponent<MapGrid>().Setup(level.Entity.LevelCellSpriteIcon, level.Entity.Name, true);
            int index = i;
            button.GetComponent<Button>().onClick.AddListener(() => Load(index));
        }
    }

    public void Close()
    {
        panel.SetActive(false);
        UIStateManager.InterfaceStateManager.MenuShown = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(int levelIndex)
    {
        CampaignPlayerDataHolder.StartedPlayingNewCampaign(GameContent.Campaigns[0], levelIndex, false, false);
        CampaignPlayerDataHolder.LoadCampaignLevelWithIndex(levelIndex);
    }
}

// A level card: its picture, its name and an optional hover text.
public class MapGrid : MonoBehaviour
{
    public Image m_Image;
    public TextMeshProUGUI m_Label;
    public string HoverText;

    internal void Build()
    {
        m_Image = GetComponent<Image>();
        m_Label = Landfall.TABS.GameScenes.Text(transform, "Label", "");
        m_Label.gameObject.AddComponent<LocalizeText>();
        Landfall.TABS.GameScenes.Rect("Icon", transform).gameObject.AddComponent<Image>();
    }

    public void Setup(Sprite icon, string label, bool localized) => Setup(icon, label, localized, null);

    public void Setup(Sprite icon, string label, bool localized, string hoverText)
    {
        Image image = transform.Find("Icon")?.GetComponent<Image>();
        if (image != null && icon != null) image.sprite = icon;
        LocalizeText text = m_Label != null ? m_Label.GetComponent<LocalizeText>() : null;
        if (text != null) { text.Localized = localized; text.LocaleID = label; }
        HoverText = hoverText;
    }
}

namespace UIStateManager
{
    // Keeps the main menu shown while it is the active menu.
    public class InterfaceStateManager : MonoBehaviour
    {
        public static bool MenuShown = true;

        void Awake() { MenuShown = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            MainMenuButtons menu = MainMenuButtons.Instance;
            if (MenuShown && menu != null && !menu.IsOpen) menu.Open();
        }
    }
}
