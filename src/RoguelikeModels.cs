/*
 * Defines the saved run and the rules around it. A run is an ordered list of typed events plus
 * gold, owned unit counts, bonus picks and progress. The file also holds the static battle-scoped
 * state, a run clock and the gold rules. Events are read from JSON by a converter that picks the
 * concrete class from the Type value and then fills in its fields; writing falls back to default
 * serialization, where Type is emitted as a public property. RoguelikeSession moves through Events
 * by CurrentIndex and keeps ids unique with NextEventId. RunEconomy sends every positive gold gain
 * through GoldGain, so the Crown multiplier and the minimum are each applied once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RoguelikeMode.Roguelike.UI;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    [JsonConverter(typeof(RoguelikeEventConverter))]
    public abstract class RoguelikeEvent
    {
        /// <summary>
        /// Ids are unique within a session. NumberEvents sets them to list positions, while
        /// InsertEvent takes them from NextEventId, so an inserted event's id can differ from its
        /// index.
        /// </summary>
        public int Id;

        public abstract RoguelikeEventType Type { get; }

        /// <summary>
        /// True for events that are part of the run's route; false for events that are
        /// only offered outside it (e.g. bonus picks).
        /// </summary>
        [JsonIgnore]
        public virtual bool OnRoute { get { return true; } }

        protected RoguelikeEvent() { }
    }

    public abstract class CardSelectEvent : RoguelikeEvent
    {
        public List<string> OfferedIds;
        public string ChosenId;
        public int CardCount = 3;
        /// <summary>
        /// A counter kept on the event itself, separate from the session-wide RefreshesUsed that
        /// prices refreshes.
        /// </summary>
        public int RefreshCount;

        /// <summary>False when the event's offer cannot be refreshed.</summary>
        [JsonIgnore]
        public virtual bool Refreshable { get { return true; } }
    }

    public class SelectUnitEvent : CardSelectEvent
    {
        public bool TimeBonus;
        public override RoguelikeEventType Type { get { return RoguelikeEventType.SelectUnit; } }
    }

    public class SelectLevelEvent : CardSelectEvent
    {
        public float DifficultyPercentile;
        /// <summary>
        /// The default deviation matches the one ThenLevelSelect uses.
        /// </summary>
        public float DifficultyDeviation = 0.05f;
        public override RoguelikeEventType Type { get { return RoguelikeEventType.SelectLevel; } }
    }

    public class ShopEvent : CardSelectEvent
    {
        public int ItemCount = -1;
        /// <summary>
        /// Indexes of slots already sold in this shop; Refreshable compares their count against
        /// CardCount.
        /// </summary>
        public List<int> SoldSlots = new List<int>();

        /// <summary>
        /// The converter creates events through this constructor before filling them in, so saved
        /// data without a CardCount keeps six.
        /// </summary>
        public ShopEvent()
        {
            CardCount = 6;
        }

        [JsonIgnore]
        public override bool Refreshable { get { return SoldSlots == null || SoldSlots.Count < CardCount; } }

        public override RoguelikeEventType Type { get { return RoguelikeEventType.Shop; } }
    }

    public class FreeCardsEvent : CardSelectEvent
    {
        [JsonIgnore]
        public override bool Refreshable { get { return false; } }

        public bool TimeBonus;

        /// <summary>
        /// With TimeBonus set, this is a reward given off the route; without it, it counts as a
        /// route step.
        /// </summary>
        [JsonIgnore]
        public override bool OnRoute { get { return !TimeBonus; } }

        public override RoguelikeEventType Type { get { return RoguelikeEventType.FreeCards; } }

        /// <summary>Slots revealed so far.</summary>
        public List<int> RevealedSlots = new List<int>();
    }

    /// <summary>
    /// A milestone reward pick of a faction bonus; not a route event.
    /// </summary>
    public class SelectFactionBonusEvent : CardSelectEvent
    {
        public string FactionId;
        public int Milestone;

        [JsonIgnore]
        public override bool OnRoute { get { return false; } }

        public override RoguelikeEventType Type { get { return RoguelikeEventType.SelectFactionBonus; } }
    }

    public class SelectUnitBonusEvent : CardSelectEvent
    {
        public string UnitId;
        public int Milestone;

        [JsonIgnore]
        public override bool OnRoute { get { return false; } }

        public override RoguelikeEventType Type { get { return RoguelikeEventType.SelectUnitBonus; } }
    }

    public class BattleEvent : RoguelikeEvent
    {
        public override RoguelikeEventType Type { get { return RoguelikeEventType.Battle; } }

        /// <summary>
        /// Defaults to true, the same as ThenBattle.
        /// </summary>
        public bool TimeBonus = true;
    }

    public class WinEvent : RoguelikeEvent
    {
        public override RoguelikeEventType Type { get { return RoguelikeEventType.Win; } }
    }

    public class LoseEvent : RoguelikeEvent
    {
        public override RoguelikeEventType Type { get { return RoguelikeEventType.Lose; } }

        [JsonIgnore]
        public override bool OnRoute { get { return false; } }
    }

    /// <summary>
    /// Read-only converter: with CanWrite false, Newtonsoft serializes events the default way, so
    /// WriteJson is never reached.
    /// </summary>
    public class RoguelikeEventConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(RoguelikeEvent).IsAssignableFrom(objectType);
        }

        public override bool CanWrite { get { return false; } }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null reads as a null event.
            if (reader.TokenType == JsonToken.Null) { return null; }
            var obj = JObject.Load(reader);
            var typeToken = obj["Type"];
            if (typeToken == null)
            {
                throw new JsonSerializationException("RoguelikeEvent without Type discriminator");
            }
            // ToObject accepts the enum as a name or a number. An unknown name throws here, and an
            // unknown number throws in Create's default branch.
            RoguelikeEvent ev = Create(typeToken.ToObject<RoguelikeEventType>());
            // Populate fills in the new instance, so fields missing from the JSON keep their
            // initializer or constructor defaults, such as a shop's CardCount of 6.
            serializer.Populate(obj.CreateReader(), ev);
            return ev;
        }

        private static RoguelikeEvent Create(RoguelikeEventType type)
        {
            switch (type)
            {
                case RoguelikeEventType.SelectUnit: return new SelectUnitEvent();
                case RoguelikeEventType.SelectLevel: return new SelectLevelEvent();
                case RoguelikeEventType.SelectFactionBonus: return new SelectFactionBonusEvent();
                case RoguelikeEventType.Shop: return new ShopEvent();
                case RoguelikeEventType.FreeCards: return new FreeCardsEvent();
                case RoguelikeEventType.Battle: return new BattleEvent();
                case RoguelikeEventType.Win: return new WinEvent();
                case RoguelikeEventType.Lose: return new LoseEvent();
                case RoguelikeEventType.SelectUnitBonus: return new SelectUnitBonusEvent();
                default: throw new JsonSerializationException("Unknown RoguelikeEventType: " + type.ToString());
            }
        }
    }

    [Serializable]
    public class RoguelikeSession
    {
        public const int CurrentVersion = 4;

        public int Version = CurrentVersion;
        public int Seed;

        /// <summary>
        /// Starts at the same value as RunEconomy.DefaultStartingBudget.
        /// </summary>
        public int Money = 1000;
        public Dictionary<string, int> UnitCounts = new Dictionary<string, int>();

        /// <summary>Faction bonus picks.</summary>
        public List<FactionBonusPick> FactionBonuses = new List<FactionBonusPick>();

        /// <summary>Ids of acquired items, in acquisition order.</summary>
        public List<string> Items = new List<string>();

        /// <summary>Per-faction milestones already claimed.</summary>
        public Dictionary<string, List<int>> ClaimedMilestones = new Dictionary<string, List<int>>();

        /// <summary>Unit-bonus picks.</summary>
        public List<UnitBonusPick> UnitBonuses = new List<UnitBonusPick>();

        /// <summary>Per-unit milestones already claimed.</summary>
        public Dictionary<string, List<int>> ClaimedUnitMilestones = new Dictionary<string, List<int>>();

        /// <summary>Per-run effective tunings.</summary>
        public RunTuning Tuning = new RunTuning();

        /// <summary>Crown level; each level lowers gold gains (see RunEconomy.CrownGoldMultiplier).</summary>
        public int CrownLevel;

        public List<RoguelikeEvent> Events = new List<RoguelikeEvent>();
        /// <summary>
        /// Id for the next inserted event. It only grows, apart from NumberEvents, which resets it
        /// to the event count.
        /// </summary>
        public int NextEventId;
        /// <summary>
        /// This can equal Events.Count once the run is past its last event; CurrentEvent is then
        /// null and IsContinuable is false.
        /// </summary>
        public int CurrentIndex;
        public int RefreshesUsed;
        /// <summary>Free refreshes; while any remain a refresh is affordable.</summary>
        public int FreeRefreshes;
        public string PendingLevelId;
        public List<string> PlayedLevelIds = new List<string>();
        public bool Completed;
        public int Retries;
        /// <summary>
        /// Increased by RunClock.Tick while InEvent holds.
        /// </summary>
        public double EventSeconds;
        public List<string> LastBattleUnits;

        /// <summary>
        /// True while the run is not completed and an event remains at or after the current index.
        /// </summary>
        [JsonIgnore]
        public bool IsContinuable
        {
            get { return !Completed && Events.Count > 0 && CurrentIndex < Events.Count; }
        }

        /// <summary>
        /// Sets ids to positions 0 to n-1 and NextEventId to n. For example, three events get ids
        /// 0, 1 and 2, and the next insert gets id 3.
        /// </summary>
        public void NumberEvents()
        {
            for (int i = 0; i < Events.Count; i++)
            {
                Events[i].Id = i;
            }
            NextEventId = Events.Count;
        }

        public void InsertEvent(int index, RoguelikeEvent ev)
        {
            // The id comes from the counter, not the index, so events inserted earlier or later
            // never share an id.
            ev.Id = NextEventId++;
            Events.Insert(index, ev);
        }

        [JsonIgnore]
        public RoguelikeEvent CurrentEvent
        {
            // An index out of range, including a negative one, gives null instead of throwing.
            get { return CurrentIndex >= 0 && CurrentIndex < Events.Count ? Events[CurrentIndex] : null; }
        }

        [JsonIgnore]
        public int CurrentEventId
        {
            get
            {
                RoguelikeEvent ev = CurrentEvent;
                // Returns -1 when there is no current event.
                return ev != null ? ev.Id : -1;
            }
        }
    }

    /// <summary>
    /// Outcome of a time-bonus chance roll.
    /// </summary>
    public class TimeBonusRoll
    {
        public float ChancePercent;
        public float Value01;
        public bool Success;
    }

    public static class RoguelikeState
    {
        public static TimeBonusRoll PendingTimeBonusRoll;

        /// <summary>True while a roguelike battle is being prepared/played.</summary>
        public static bool BattleActive;

        public static TABSCampaignLevelAsset CurrentLevelAsset;

        /// <summary>Faction of the level being played.</summary>
        public static string CurrentLevelFactionId;

        public static RoguelikeSession Current;

        /// <summary>True once the player won the current battle.</summary>
        public static bool LastResultWin;

        /// <summary>Army ids the player deployed.</summary>
        public static List<string> LastBattleUnits;

        public static PostBattleIntent PostBattle;

        public static bool RecapShown;

        /// <summary>
        /// Always false.
        /// </summary>
        public static bool ScenarioBattle { get { return false; } }

        /// <summary>
        /// Clears all battle-scoped state in one place and is called on every main-menu load.
        /// </summary>
        public static void ResetBattleState()
        {
            BattleActive = false;
            CurrentLevelAsset = null;
            CurrentLevelFactionId = null;
            LastResultWin = false;
            LastBattleUnits = null;
            RecapShown = false;
            BattleStats.Reset();
            GoldenEnemies.Reset();
            EnemyModifierEffects.Reset();
            // Only the RetryInPlace and ContinueArmed intents are cleared; any other PostBattle
            // intent survives the reset.
            if (PostBattle == PostBattleIntent.RetryInPlace
                || PostBattle == PostBattleIntent.ContinueArmed)
            {
                PostBattle = PostBattleIntent.None;
            }
            CostRules.PendingCostBlueprint = null;
            RunEffects.InvalidateBattleCache();
            BattleLauncher.ResetLaunch();
            RoguelikeBattleController.UnhookGameState();
            TimeBonusTimer.Clear();
        }
    }

    /// <summary>
    /// Counts a run's elapsed time while a battle is active or a run screen is open.
    /// </summary>
    public static class RunClock
    {
        public static bool InEvent
        {
            // Time only counts for a run that exists and is not completed, and only while a battle
            // is active, a card screen or the time-bonus roll is open, or the end screen is
            // showing a loss.
            get
            {
                RoguelikeSession s = RoguelikeState.Current;
                if (s == null || s.Completed) { return false; }
                return RoguelikeState.BattleActive
                    || CardScreenBase.AnyOpen
                    || SingletonOverlay<TimeBonusRollScreen>.IsOpen
                    || (SingletonOverlay<EndScreen>.IsOpen && s.CurrentEvent is LoseEvent);
            }
        }

        public static void Tick()
        {
            // Unscaled, so time still counts while the game is paused.
            if (InEvent) { RoguelikeState.Current.EventSeconds += Time.unscaledDeltaTime; }
        }

        /// <summary>Formats seconds as m:ss, or h:mm:ss from one hour on.</summary>
        public static string Format(double seconds)
        {
            // Negative input clamps to zero and fractions are dropped. For example, 3725.9 becomes
            // 3725: h=1, m=2, sec=5, giving 1:02:05, while 125 gives 2:05.
            long s = (long)Math.Max(0.0, Math.Floor(seconds));
            long h = s / 3600;
            long m = (s / 60) % 60;
            long sec = s % 60;
            return h > 0 ? h + ":" + m.ToString("00") + ":" + sec.ToString("00") : m + ":" + sec.ToString("00");
        }
    }

    /// <summary>
    /// Shared roguelike economy rules.
    /// </summary>
    public static class RunEconomy
    {
        public const int DefaultStartingBudget = 1000;
        public const int DefaultForfeitBonus = 20;
        /// <summary>Level-win reward defaults: a share of the level's army value, never
        /// below the minimum.</summary>
        public const int DefaultLevelRewardMinimum = 50;
        public const float DefaultLevelRewardValue = 0.15f;
        /// <summary>Percent of every gold gain lost per Crown level.</summary>
        public const int CrownGoldLossPercentPerLevel = 2;

        /// <summary>Gold multiplier at the current Crown level.</summary>
        public static float CrownGoldMultiplier(int level)
        {
            // Each level removes 2 percent, with negative levels treated as 0 and the result never
            // below zero. Level 10 gives 0.8, and level 50 or above gives 0.
            return Mathf.Max(0, 100 - CrownGoldLossPercentPerLevel * Mathf.Max(0, level)) / 100f;
        }

        public static float CrownGoldMultiplier(RoguelikeSession s)
        {
            // With no session there is no Crown scaling.
            return s != null ? CrownGoldMultiplier(s.CrownLevel) : 1f;
        }

        /// <summary>Minimum gold a single gold gain event awards.</summary>
        public const int DefaultMinimumGoldGain = 1;

        public const int DefaultRefreshBaseCost = 10;
        public const int DefaultRefreshCostScaling = 10;
        public const int DefaultMinimumSellValue = 10;
        public const float DefaultCardSellValue = 0f;

        /// <summary>Every positive gold gain goes through here: the Crown loss applies,
        /// then the minimum.</summary>
        public static int GoldGain(RoguelikeSession s, int amount)
        {
            return GoldGain(s, amount, 1);
        }

        /// <summary>
        /// Gold for several grouped gain events: the Crown-scaled amount, never below
        /// the per-event minimum times the number of events. Zero still means nothing
        /// happened.
        /// </summary>
        public static int GoldGain(RoguelikeSession s, int amount, int events)
        {
            // A non-positive amount or event count gives nothing, so the minimum is never paid for
            // an empty gain.
            if (amount <= 0 || events <= 0) { return 0; }
            // Example with MinimumGoldGain 1 at Crown 10: an amount of 45 becomes 45*0.8=36, which
            // is above the minimum, so 36. At Crown 50 the same amount scales to 0, and 3 grouped
            // events then pay 3.
            return Mathf.Max(events * RunTuning.Of(s).MinimumGoldGain,
                Mathf.RoundToInt(amount * CrownGoldMultiplier(s)));
        }

        public static int RefreshCost(RoguelikeSession s)
        {
            RunTuning t = RunTuning.Of(s);
            int used = s != null ? s.RefreshesUsed : 0;
            // Cost rises linearly with refreshes used. With base 10 and scaling 10 the costs run
            // 10, 20, 30, and so on; a null session is priced as zero refreshes used.
            return t.RefreshBaseCost + used * t.RefreshCostScaling;
        }

        public static bool CanAffordRefresh(RoguelikeSession s)
        {
            if (s == null) { return false; }
            // Any free refresh left makes a refresh affordable whatever the money.
            if (s.FreeRefreshes > 0) { return true; }
            return s.Money >= RefreshCost(s);
        }

        public static int ForfeitGold(RoguelikeSession s)
        {
            return GoldGain(s, RunTuning.Of(s).ForfeitBonus);
        }

        /// <summary>
        /// Sale value of one owned copy of a unit.
        /// </summary>
        public static int SellValue(RoguelikeSession s, string unitId)
        {
            RunTuning t = RunTuning.Of(s);
            UnitBlueprint blueprint = CardPools.GetUnit(unitId);
            // An unknown unit is valued at 0; otherwise the value is the floor of display cost
            // times CardSellValue. With CardSellValue 0, every sale pays the minimum sell value.
            int baseValue = blueprint != null
                ? Mathf.FloorToInt(CostRules.DisplayCost(blueprint) * t.CardSellValue)
                : 0;
            // Crown scaling is applied after the minimum: a minimum of 10 at Crown 10 pays 8.
            return GoldGain(s, Mathf.Max(t.MinimumSellValue, baseValue));
        }

        /// <summary>Selling is allowed only while the collection holds more than one card.</summary>
        public static bool CanSell(RoguelikeSession s)
        {
            // This counts total copies, not distinct units, so two copies of a single unit still
            // allow one sale.
            return s != null && s.UnitCounts != null && s.UnitCounts.Values.Sum() > 1;
        }

        /// <summary>
        /// Sell one owned copy back for gold. Returns true on a valid sale.
        /// </summary>
        public static bool SellUnit(string unitId)
        {
            RoguelikeSession s = RoguelikeState.Current;
            int held;
            if (s == null || string.IsNullOrEmpty(unitId)
                || !s.UnitCounts.TryGetValue(unitId, out held) || held <= 0)
            {
                return false;
            }
            // The last card in the collection can never be sold.
            if (!CanSell(s))
            {
                return false;
            }

            int value = SellValue(s, unitId);
            // The key is removed at the last copy, so UnitCounts never holds zero entries.
            if (held == 1)
            {
                s.UnitCounts.Remove(unitId);
            }
            else
            {
                s.UnitCounts[unitId] = held - 1;
            }
            s.Money += value;
            // The session is saved before open screens are told to refresh.
            SessionStore.Save(s);
            Log.Debug("Sold " + unitId + " for " + value + " (money " + s.Money + ", x" + (held - 1) + " left)");
            CardScreenBase.NotifySessionChanged();
            return true;
        }

        /// <summary>
        /// Gold reward for one level: a share of its army value, never below the minimum.
        /// </summary>
        public static int LevelReward(TABSCampaignLevelAsset level, RunTuning tuning)
        {
            // A null tuning falls back to RunTuning.Default.
            RunTuning t = tuning ?? RunTuning.Default;
            // Example with value 0.15 and minimum 50: an army value of 1000 pays 150, while an
            // army value of 200 gives 30 and is raised to 50.
            return Mathf.Max(t.LevelRewardMinimum,
                Mathf.RoundToInt(LevelPool.ArmyValueOf(level) * t.LevelRewardValue));
        }

        /// <summary>Level-pick gold: the level reward plus the run's round gold,
        /// Crown-scaled like every gain.</summary>
        public static int LevelPickGold(RoguelikeSession s, TABSCampaignLevelAsset level)
        {
            // The sum is scaled as one gain, so the Crown multiplier and the minimum apply to the
            // total rather than to each part.
            return GoldGain(s, LevelReward(level, RunTuning.Of(s)) + ItemRules.RoundGold(s));
        }

        /// <summary>Round interest gold.</summary>
        public static int RoundInterestGold(RoguelikeSession s, int money)
        {
            // The interest amount is Crown-scaled like every other gain, and an amount of zero or
            // less pays nothing.
            return GoldGain(s, ItemRules.RoundInterest(s, money));
        }
    }
}
