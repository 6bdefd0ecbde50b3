/* Stand-in for the game: the small driver the host program uses in place of the player's map clicks and the
   start button: it registers the scenes, places units through the brush, starts the battle and reports the field. */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;

public static class GameHost
{
    static BaseGameMode Mode => ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;

    // Registers the scene builders; the content and the services are made on first use.
    public static void Register()
    {
        EngineHost.SceneBuilders["MainMenu"] = GameScenes.BuildMainMenu;
        EngineHost.SceneBuilders["GameScene"] = GameScenes.BuildGameScene;
        GameServices.Ensure();
    }

    public static bool InPlacement => Mode != null && ServiceLocator.GetService<GameStateManager>()?.GameState == GameState.PlacementState;
    public static bool WinnerDecided => Mode != null && Mode.MatchOver;
    public static int Budget => Mode != null ? Mode.Brush.Budget.Money : 0;
    public static int BudgetTotal => Mode != null ? Mode.Brush.Budget.Total : 0;

    // The units on the field, e.g. "Red Gleaner 70/70" or "Blue Recruit dead".
    public static List<string> Units()
    {
        if (Mode == null) return new List<string>();
        return Mode.Units.Where(u => u != null).Select(u => u.Team + " " + Localizer.GetSinglePhrase(u.unitBlueprint.Name) + " "
            + (u.data.Dead ? "dead" : Mathf.CeilToInt(u.data.health) + "/" + Mathf.CeilToInt(u.data.maxHealth))).ToList();
    }

    // Places count units of the player's side, each as one click on the map does.
    public static bool PlaceUnit(string unitName, int count, out string message)
    {
        BaseGameMode mode = Mode;
        if (mode == null || !InPlacement) { message = "No battle is in its placement phase."; return false; }
        UnitBlueprint unit = GameContent.Units.FirstOrDefault(u => Matches(u, unitName));
        if (unit == null) { message = "No unit is called " + unitName + "."; return false; }
        string name = Localizer.GetSinglePhrase(unit.Name);
        TABSCampaignLevelAsset level = CampaignPlayerDataHolder.CurrentLevel;
        if (level != null && !level.IsAllowed(unit)) { message = name + " is not allowed in this battle."; return false; }
        int placed = 0;
        for (; placed < count; placed++)
        {
            int n = mode.TeamLayouts.GetTeamLayout(Team.Red).Count;
            if (mode.Brush.PlaceUnitInternal(unit, new Vector3(n % 10 * 2f - 9f, 0f, -16f - n / 10 * 2f), Team.Red, false, true) == null) break;
        }
        message = placed == 0 ? "Could not place " + name + ": money or uses ran out (money " + Budget + "/" + BudgetTotal + ")."
            : "Placed " + placed + " " + name + "; money " + Budget + "/" + BudgetTotal + "." + (placed < count ? " No more could be placed (money or uses ran out)." : "");
        return placed > 0;
    }

    // Takes back up to count of the player's placed units, the last placed first, as a click on a placed unit does.
    public static bool UnplaceUnit(string unitName, int count, out string message)
    {
        BaseGameMode mode = Mode;
        if (mode == null || !InPlacement) { message = "No battle is in its placement phase."; return false; }
        List<Unit> mine = mode.Units.Where(u => u != null && u.Team == Team.Red && !u.CampaignUnit && Matches(u.unitBlueprint, unitName)).ToList();
        if (mine.Count == 0) { message = "No placed unit is called " + unitName + "."; return false; }
        int taken = Math.Min(count, mine.Count);
        for (int i = 0; i < taken; i++) mode.Brush.RemoveUnitInternal(mine[mine.Count - 1 - i]);
        message = "Took back " + taken + " " + Localizer.GetSinglePhrase(mine[0].unitBlueprint.Name) + "; money " + Budget + "/" + BudgetTotal + ".";
        return true;
    }

    // What the start button does.
    public static void StartBattle()
    {
        ServiceLocator.GetService<GameStateManager>()?.EnterBattleState();
    }

    // Moves the pointer onto a unit on the field and points the brush at it, as the mouse does; the name may lead
    // with the team as ui lists it ("Blue Gleaner"), which tells it from a roster button of the same name.
    public static bool HoverUnit(string unitName)
    {
        BaseGameMode mode = Mode;
        Unit unit = mode?.Units.FirstOrDefault(u => u != null && !u.data.Dead && (Matches(u.unitBlueprint, unitName)
            || unitName.StartsWith(u.Team + " ", StringComparison.OrdinalIgnoreCase) && Matches(u.unitBlueprint, unitName.Substring(u.Team.ToString().Length + 1))));
        if (mode != null) mode.Brush.HoveredUnit = unit != null ? unit.gameObject : null;
        if (unit != null && Camera.main != null) EngineHost.MousePosition = Camera.main.WorldToScreenPoint(unit.transform.position);
        return unit != null;
    }

    static bool Matches(UnitBlueprint unit, string name) =>
        string.Equals(unit.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(Localizer.GetSinglePhrase(unit.Name), name, StringComparison.OrdinalIgnoreCase);
}
