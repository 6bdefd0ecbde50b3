/*
 * Tallies the gold a run battle earns from kills. A golden kill, an enemy with the Golden modifier
 * dying or a player unit with it landing a kill, adds the Crown-scaled golden reward to the tally, and
 * each enemy killed by a unit of a faction holding MIDAS adds that faction's per-kill gold, scaled
 * as one grouped gain. Deaths and kills are passed on to the modifiers' death and kill effects.
 * Settle pays the tally into the run after a win; BattleStats.Reset clears it for each battle.
 */
using Landfall.TABS;

namespace RoguelikeMode.Roguelike
{
    public static class BattleRewards
    {
        public static int GoldKills { get; private set; }
        public static int GoldKillGold { get; private set; }

        /// <summary>Kills credited to a MIDAS faction and their unscaled gold.</summary>
        private static int midasKills;
        private static int midasBase;

        /// <summary>
        /// The MIDAS gold of this battle: the kills' gold as one gain, never below the minimum per
        /// kill.
        /// </summary>
        public static int MidasGold
        {
            get { return RunEconomy.GoldGain(RoguelikeState.Current, midasBase, midasKills); }
        }

        /// <summary>
        /// True when a kill needs its killer: the run owns MIDAS or a unit bonus with a kill effect.
        /// </summary>
        public static bool NeedsAttribution
        {
            get
            {
                RoguelikeSession s = RoguelikeState.Current;
                return RoguelikeState.BattleActive
                    && (FactionBonusRules.OwnsAny(s, FactionBonusKind.Midas) || UnitBonusRules.AnyKillEffect(s));
            }
        }

        public static void Reset()
        {
            GoldKills = 0;
            GoldKillGold = 0;
            midasKills = 0;
            midasBase = 0;
        }

        public static void AddGoldKill()
        {
            RoguelikeSession s = RoguelikeState.Current;
            GoldKills++;
            GoldKillGold += RunEconomy.GoldGain(s, RunTuning.Of(s).GoldenEnemyReward);
        }

        /// <summary>Runs the dead unit's modifier death effects (Golden, Unstable, Tipsy...).</summary>
        public static void OnUnitDied(Unit unit)
        {
            EnemyModifiers.OnKilled(unit);
        }

        public static void OnKill(Unit target, Unit killer)
        {
            EnemyModifiers.OnKill(killer, target);
            // MIDAS pays only for enemies killed by the player's side, by the killer's faction.
            if (killer.Team != Team.Red || target == null || target.Team != Team.Blue)
            {
                return;
            }
            string factionId = FactionLookup.IdOf(FactionLookup.PrimaryFactionForUnit(killer.unitBlueprint));
            int gold = FactionBonusRules.MidasGoldPerKill(RoguelikeState.Current, factionId);
            if (gold > 0)
            {
                midasKills++;
                midasBase += gold;
            }
        }

        /// <summary>
        /// Only a win pays, so a lost battle that is retried earns nothing twice. The session is
        /// saved when the battle completes.
        /// </summary>
        public static void Settle(bool won)
        {
            RoguelikeSession s = RoguelikeState.Current;
            int gold = GoldKillGold + MidasGold;
            if (!won || s == null || gold <= 0)
            {
                return;
            }
            s.Money += gold;
            Log.Debug("Battle rewards: " + GoldKills + " gold kill(s) +" + GoldKillGold + ", MIDAS +" + MidasGold + " (money " + s.Money + ")");
        }
    }
}
