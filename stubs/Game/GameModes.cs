/* Stand-in for the game: the game modes (BaseGameMode with the placement of a level's layouts, the plain auto-battle,
   the winner decision and the restart; CampaignGameMode), their service, time service and team layouts, and the game
   state manager with its states. */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace Landfall.TABS
{
    public class TimeService
    {
        public bool Paused;
        public float TimeScale = 1f;

        public void Unlock() { }
        public void Pause() { Paused = true; Time.timeScale = 0f; }
        public void UnPause() { Paused = false; Time.timeScale = TimeScale; }
        public void SetState(float timeScale, float transition, bool force) { TimeScale = timeScale; if (!Paused) Time.timeScale = timeScale; }
    }

    public class TeamLayouts
    {
        readonly Dictionary<Team, List<TABSCampaignLevelAsset.TABSLayoutUnit>> layouts = new Dictionary<Team, List<TABSCampaignLevelAsset.TABSLayoutUnit>>
        {
            { Team.Red, new List<TABSCampaignLevelAsset.TABSLayoutUnit>() }, { Team.Blue, new List<TABSCampaignLevelAsset.TABSLayoutUnit>() },
        };

        public List<TABSCampaignLevelAsset.TABSLayoutUnit> GetTeamLayout(Team team) => layouts[team];
        internal void Clear() { foreach (var list in layouts.Values) list.Clear(); }
    }

    public class CurtainController : MonoBehaviour
    {
        public bool AreCurtainsClosed;
        public void OpenCurtains() { AreCurtainsClosed = false; }
    }
}

namespace Landfall.TABS.GameMode
{
    public class GameModeService : MonoBehaviour
    {
        public BaseGameMode CurrentGameMode;
    }

    public class BaseGameMode : MonoBehaviour
    {
        public bool MatchOver;
        public bool IsInFreeLook;
        public TimeService TimeService = new TimeService();
        public TeamLayouts TeamLayouts = new TeamLayouts();
        public UnitPlacementBrush Brush;
        public CurtainController CurtainController;
        public GameObject EndPanel;
        [SerializeField] private float m_battleTime;
        internal readonly List<Unit> Units = new List<Unit>();
        public static int CampaignStreak;

        protected GameStateManager States => ServiceLocator.GetService<GameStateManager>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnitSpawned(Unit unit, Team team) { Units.Add(unit); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnitRemoved(Unit unit) { Units.Remove(unit); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnitDied(Unit unit) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsMenuOpen() => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearStreakInCampaign() { CampaignStreak = 0; }

        // The level's layouts, and the units the player had placed, are put (back) on the field.
        public virtual void OnEnterPlacementState()
        {
            MatchOver = false;
            m_battleTime = 0f;
            if (EndPanel != null) EndPanel.SetActive(false);
            TimeService.UnPause();
            var kept = TeamLayouts.GetTeamLayout(Team.Red).Where(u => !u.CampaignUnit).ToList();
            foreach (Unit unit in Units.ToArray()) if (unit != null) DestroyImmediate(unit.gameObject);
            Units.Clear();
            TeamLayouts.Clear();
            TABSCampaignLevelAsset level = CampaignPlayerDataHolder.CurrentLevel;
            if (level == null || Brush == null) return;
            Brush.Budget.ResetBudget(level.m_budget);
            Brush.PlaceLayout(level.BlueUnits, Team.Blue);
            Brush.PlaceLayout(level.RedUnits, Team.Red);
            foreach (var unit in kept) Brush.PlaceUnitInternal(unit.m_unitBlueprint, unit.m_position, Team.Red, false, false);
        }

        protected virtual void OnWinnerDecided(Team winningTeam)
        {
            MatchOver = true;
            if (EndPanel != null)
            {
                EndPanel.SetActive(true);
                EndPanel.transform.Find("Title").GetComponent<TMPro.TextMeshProUGUI>().text = winningTeam == Team.Red ? "VICTORY" : "DEFEAT";
            }
        }

        // The end screen's continue: the match is cleared and placement starts again.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RestartMatch()
        {
            if (EndPanel != null) EndPanel.SetActive(false);
            m_battleTime = 0f;
            States.EnterPlacementState();
        }

        // The plain auto-battle: every living unit strikes the nearest living enemy once per weapon cooldown; the
        // side left without living units loses.
        void Update()
        {
            GameStateManager states = States;
            if (MatchOver || states == null || states.GameState != Landfall.TABS.GameState.GameState.BattleState) return;
            m_battleTime += Time.deltaTime;
            List<Unit> living = Units.Where(Alive).ToList();
            bool red = living.Any(u => u.Team == Team.Red), blue = living.Any(u => u.Team == Team.Blue);
            if (!red || !blue)
            {
                OnWinnerDecided(red ? Team.Red : Team.Blue);
                return;
            }
            foreach (Unit unit in living)
            {
                if (!Alive(unit)) continue;
                unit.strikeTimer += Time.deltaTime;
                if (unit.strikeTimer < unit.StrikeInterval) continue;
                unit.strikeTimer -= unit.StrikeInterval;
                Unit target = Units.Where(u => Alive(u) && u.Team != unit.Team)
                    .OrderBy(u => Vector3.Distance(u.transform.position, unit.transform.position)).FirstOrDefault();
                if (target != null) unit.Strike(target);
            }
        }

        internal static bool Alive(Unit unit) => unit != null && unit.data != null && !unit.data.Dead;
    }

    public class CampaignGameMode : BaseGameMode
    {
        private bool m_playerWonMatch;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnterPlacementState()
        {
            m_playerWonMatch = false;
            base.OnEnterPlacementState();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnWinnerDecided(Team winningTeam)
        {
            m_playerWonMatch = winningTeam == Team.Red;
            TABSAnalytics.CampaignBattleEnded(CampaignPlayerDataHolder.CurrentLevel, m_playerWonMatch);
            if (m_playerWonMatch) ServiceLocator.GetService<AchievementService>()?.UnlockAchievement("CAMPAIGN_LEVEL_WON");
            else ClearStreakInCampaign();
            base.OnWinnerDecided(winningTeam);
        }
    }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { NoneState, PlacementState, BattleState, Reward }

    public class GameStateManager : MonoBehaviour
    {
        public GameState GameState { get; private set; }
        public event Action<GameState> GameStateChanged;

        public void EnterNoneState() => Enter(GameState.NoneState);
        public void EnterBattleState() => Enter(GameState.BattleState);

        // Listeners hear of the placement state before the game mode puts the layouts down.
        public void EnterPlacementState()
        {
            Enter(GameState.PlacementState);
            ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>()?.CurrentGameMode?.OnEnterPlacementState();
        }

        void Enter(GameState state)
        {
            GameState = state;
            GameStateChanged?.Invoke(state);
        }
    }
}
