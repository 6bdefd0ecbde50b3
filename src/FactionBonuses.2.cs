using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;

namespace RoguelikeMode.Roguelike {
/// <summary>One selectable buff for a faction milestone. Priced-type bonuses scale the stat by
/// Percent (from the faction's roster size) per copy owned; gold adds battle gold; refresh and
/// mitosis are one-off effects.</summary>
public class FactionBonusDef {
    public FactionBonusKind Kind;
    public string Id;
    public string Title;
    public string DescriptionFormat;  // "{0}"-style percentage placeholder for scaled bonuses
    public BonusScaling Scaling;
    public bool OneOff;               // one-off effect with no magnitude
}

/// <summary>Persisted outcome of one claimed faction milestone (also the run-over summary entry).</summary>
public class FactionBonusPick {
    public string FactionId;
    public string BonusId;
    public int Milestone; // index into FactionMilestones.Thresholds
}

public static class FactionBonusCatalog {
    // Percent per unit of the faction's roster, rounded to a multiple of 5.
    // Positive stats +3%/unit, floored at 5%; negative ones +2%/unit, floored at 4%.
    public const int PositivePercentPerUnit = 3;
    public const int NegativePercentPerUnit = 2;
    public const int PercentRounding = 5;
    public const int MinPositivePercent = 5;
    public const int MinNegativePercent = 4;
    /// <summary>Battle gold added per unit of the faction in the player's deck.</summary>
    public const int GoldPerOwnedUnit = 10;
    /// <summary>Crowd bonus: +1% stats per living member.</summary>
    public const int CrowdPercentPerMember = 1;

    public static IList<FactionBonusDef> All {
        get { return all; }
    }

    private static readonly FactionBonusDef[] all = {
        new FactionBonusDef { Kind = FactionBonusKind.Damage, Id = "damage", Title = "DAMAGE", Scaling = BonusScaling.Positive,
            DescriptionFormat = "Units of this faction deal +{0}% damage" },
        new FactionBonusDef { Kind = FactionBonusKind.Health, Id = "health", Title = "HEALTH", Scaling = BonusScaling.Positive,
            DescriptionFormat = "Units of this faction have +{0}% health" },
        new FactionBonusDef { Kind = FactionBonusKind.Speed, Id = "speed", Title = "SPEED", Scaling = BonusScaling.Positive,
            DescriptionFormat = "Units of this faction move +{0}% faster" },
        new FactionBonusDef { Kind = FactionBonusKind.Cost, Id = "cost", Title = "COST", Scaling = BonusScaling.Negative,
            DescriptionFormat = "Units of this faction cost {0}% less to place" },
        new FactionBonusDef { Kind = FactionBonusKind.Haste, Id = "haste", Title = "HASTE", Scaling = BonusScaling.Positive,
            DescriptionFormat = "Units of this faction attack +{0}% faster" },
        new FactionBonusDef { Kind = FactionBonusKind.Gold, Id = "gold", Title = "GOLD", Scaling = BonusScaling.None,
            DescriptionFormat = "+" + GoldPerOwnedUnit + " battle gold per unit of this faction in your deck" },
        new FactionBonusDef { Kind = FactionBonusKind.HomeField, Id = "homefield", Title = "HOME FIELD", Scaling = BonusScaling.Positive,
            DescriptionFormat = "Units of this faction get +{0}% stats on this faction's levels" },
        new FactionBonusDef { Kind = FactionBonusKind.Crowd, Id = "crowd", Title = "CROWD", Scaling = BonusScaling.None,
            DescriptionFormat = "Units of this faction get +" + CrowdPercentPerMember + "% stats per living member" },
        new FactionBonusDef { Kind = FactionBonusKind.Range, Id = "range", Title = "RANGE", Scaling = BonusScaling.Positive,
            DescriptionFormat = "Ranged units of this faction get +{0}% range" },
        new FactionBonusDef { Kind = FactionBonusKind.Refresh, Id = "refresh", Title = "REFRESH", Scaling = BonusScaling.None, OneOff = true,
            DescriptionFormat = "Gain 1 free refresh per unit of this faction in your deck" },
        new FactionBonusDef { Kind = FactionBonusKind.Mitosis, Id = "mitosis", Title = "MITOSIS", Scaling = BonusScaling.None, OneOff = true,
            DescriptionFormat = "Duplicate every card of this faction in your deck" },
        new FactionBonusDef { Kind = FactionBonusKind.Luck, Id = "luck", Title = "LUCK", Scaling = BonusScaling.Positive,
            DescriptionFormat = "Units of this faction are +{0}% more likely to be offered" },
        new FactionBonusDef { Kind = FactionBonusKind.Superiority, Id = "superiority", Title = "SUPERIORITY", Scaling = BonusScaling.Negative,
            DescriptionFormat = "Enemy units of this faction get -{0}% stats" },
    };

    public static FactionBonusDef ById(string id) {
        if (string.IsNullOrEmpty(id)) return null;
        for (int i = 0; i < all.Length; i++) {
            if (all[i].Id == id) return all[i];
        }
        return null;
    }

    public static FactionBonusDef ByKind(FactionBonusKind kind) {
        for (int i = 0; i < all.Length; i++) {
            if (all[i].Kind == kind) return all[i];
        }
        return null;
    }

    /// <summary>Percentage a priced-type bonus currently gives for a roster size.
    /// Positive: 3%/unit rounded to 5, floored at 5%. Negative: 2%/unit rounded to 5, floored at 4%.</summary>
    public static int Percent(FactionBonusDef def, int rosterCount) {
        if (def == null) return 0;
        switch (def.Scaling) {
            case BonusScaling.Positive:
                return Math.Max(MinPositivePercent, RoundTo(PositivePercentPerUnit * Math.Max(0, rosterCount), PercentRounding));
            case BonusScaling.Negative:
                return Math.Max(MinNegativePercent, RoundTo(NegativePercentPerUnit * Math.Max(0, rosterCount), PercentRounding));
            default:
                return 0;
        }
    }

    private static int RoundTo(int value, int step) {
        return (int)Math.Round(value / (double)step, MidpointRounding.AwayFromZero) * step;
    }

    /// <summary>Description with the current percentage filled in.</summary>
    public static string Describe(FactionBonusDef def, int rosterCount) {
        return def == null ? "" : string.Format(def.DescriptionFormat, Percent(def, rosterCount));
    }

    /// <summary>Placeholder version for catalog browsing where no faction is in scope.</summary>
    public static string DescribeGeneric(FactionBonusDef def) {
        return def == null ? "" : string.Format(def.DescriptionFormat, "X");
    }
}

/// <summary>Derived queries over the session's claimed faction bonuses.</summary>
public static class FactionBonuses {
    // faction id -> roster size cache.
    private static readonly Dictionary<string, int> rosterCountCache = new Dictionary<string, int>();
    // faction id -> Faction cache (Find is a linear scan over the playable factions).
    private static readonly Dictionary<string, Faction> factionById = new Dictionary<string, Faction>();

    public static List<FactionBonusPick> PicksFor(RoguelikeSession session, string factionId) {
        List<FactionBonusPick> picks = new List<FactionBonusPick>();
        if (session == null || session.FactionBonuses == null) return picks;
        foreach (FactionBonusPick pick in session.FactionBonuses) {
            if (pick == null || string.IsNullOrEmpty(pick.BonusId)) continue;
            if (!string.IsNullOrEmpty(factionId) && pick.FactionId != factionId) continue;
            picks.Add(pick);
        }
        return picks;
    }

    /// <summary>How many bonus rows of <paramref name="kind"/> the faction has.</summary>
    public static int CountOwned(RoguelikeSession session, string factionId, FactionBonusKind kind) {
        int count = 0;
        foreach (FactionBonusPick pick in PicksFor(session, factionId)) {
            FactionBonusDef def = FactionBonusCatalog.ById(pick.BonusId);
            if (def != null && def.Kind == kind) count++;
        }
        return count;
    }

    public static bool Owns(RoguelikeSession session, string factionId, FactionBonusKind kind) {
        return CountOwned(session, factionId, kind) > 0;
    }

    /// <summary>Number of roster units of a faction (cached per faction id).</summary>
    public static int RosterCount(string factionId) {
        if (string.IsNullOrEmpty(factionId)) return 0;
        int cached;
        if (rosterCountCache.TryGetValue(factionId, out cached)) return cached;
        Faction faction = Find(factionId);
        int count = faction != null ? CardPools.RosterUnitIds(faction).Count : 0;
        rosterCountCache[factionId] = count;
        return count;
    }

    /// <summary>Percent of a priced-type bonus for a faction's current roster (catalog display).</summary>
    public static int Percent(string factionId, FactionBonusKind kind) {
        return FactionBonusCatalog.Percent(FactionBonusCatalog.ByKind(kind), RosterCount(factionId));
    }

    /// <summary>Multiplier all owned copies of one priced-type bonus compound into:
    /// (1 + p)^n for Positive kinds, (1 - p)^n for Negative ones. 1 when not owned.</summary>
    public static float Multiplier(RoguelikeSession session, string factionId, FactionBonusKind kind) {
        int owned = CountOwned(session, factionId, kind);
        if (owned <= 0) return 1f;
        FactionBonusDef def = FactionBonusCatalog.ByKind(kind);
        if (def == null || def.Scaling == BonusScaling.None) return 1f;
        float per = FactionBonusCatalog.Percent(def, RosterCount(factionId)) / 100f;
        float step = def.Scaling == BonusScaling.Positive ? 1f + per : 1f - per;
        float product = 1f;
        for (int i = 0; i < owned; i++) product *= step;
        return product;
    }

    /// <summary>HOME FIELD applies only on levels of the owning faction; everywhere else it is inert.</summary>
    public static float HomeFieldMultiplier(RoguelikeSession session, string factionId) {
        if (string.IsNullOrEmpty(factionId) || RoguelikeState.CurrentLevelFactionId != factionId) return 1f;
        return Multiplier(session, factionId, FactionBonusKind.HomeField);
    }

    /// <summary>SUPERIORITY weakens ENEMY units of the picked faction.</summary>
    public static float SuperiorityMultiplier(RoguelikeSession session, string factionId) {
        return Multiplier(session, factionId, FactionBonusKind.Superiority);
    }

    /// <summary>LUCK makes a faction's units more likely to be offered.</summary>
    public static float LuckWeightMultiplier(RoguelikeSession session, string factionId) {
        return Multiplier(session, factionId, FactionBonusKind.Luck);
    }

    /// <summary>CROWD: +1% stats per living member. 1 when the faction has no CROWD row.</summary>
    public static float CrowdMultiplier(RoguelikeSession session, string factionId, int livingMembers) {
        if (!Owns(session, factionId, FactionBonusKind.Crowd)) return 1f;
        return 1f + Math.Max(0, livingMembers) / 100f;
    }

    /// <summary>Faction milestone pool: catalog ids not already claimed by the faction (one per kind per faction).</summary>
    public static List<string> RemainingIds(RoguelikeSession session, string factionId) {
        HashSet<string> owned = new HashSet<string>(PicksFor(session, factionId).Select(p => p.BonusId));
        List<string> remaining = new List<string>();
        foreach (FactionBonusDef def in FactionBonusCatalog.All) {
            if (!owned.Contains(def.Id)) remaining.Add(def.Id);
        }
        return remaining;
    }

    /// <summary>Draws up to <paramref name="count"/> distinct offers from the remaining pool,
    /// skipping excluded ids.</summary>
    public static List<string> DrawOffers(Random rand, RoguelikeSession session, string factionId, int count,
        ICollection<string> exclude = null) {
        List<string> pool = RemainingIds(session, factionId);
        if (exclude != null && exclude.Count > 0) pool.RemoveAll(exclude.Contains);
        List<string> result = new List<string>();
        while (result.Count < count && pool.Count > 0) {
            int index = rand != null ? rand.Next(pool.Count) : 0;
            result.Add(pool[index]);
            pool.RemoveAt(index);
        }
        return result;
    }

    /// <summary>Faction ids holding at least one claimed bonus.</summary>
    public static HashSet<string> FactionIdsWithBonuses(RoguelikeSession session) {
        HashSet<string> ids = new HashSet<string>();
        if (session == null || session.FactionBonuses == null) return ids;
        foreach (FactionBonusPick pick in session.FactionBonuses) {
            if (pick != null && !string.IsNullOrEmpty(pick.FactionId)) ids.Add(pick.FactionId);
        }
        return ids;
    }

    /// <summary>Copies of faction cards in the player's deck (quantities summed).</summary>
    public static int UnitCopiesInFaction(RoguelikeSession session, string factionId) {
        if (session == null || session.UnitCounts == null || string.IsNullOrEmpty(factionId)) return 0;
        int count = 0;
        foreach (KeyValuePair<string, int> entry in session.UnitCounts) {
            if (entry.Value <= 0) continue;
            if (FactionIdOfUnit(entry.Key) != factionId) continue;
            count += entry.Value;
        }
        return count;
    }

    /// <summary>Sum over the player's GOLD rows of (battle gold per unit of that faction in their deck).</summary>
    public static int GoldBudgetBonus(RoguelikeSession session) {
        if (session == null || session.FactionBonuses == null) return 0;
        int total = 0;
        foreach (FactionBonusPick pick in session.FactionBonuses) {
            if (pick == null) continue;
            FactionBonusDef def = FactionBonusCatalog.ById(pick.BonusId);
            if (def == null || def.Kind != FactionBonusKind.Gold) continue;
            total += FactionBonusCatalog.GoldPerOwnedUnit * UnitCopiesInFaction(session, pick.FactionId);
        }
        return total;
    }

    /// <summary>Faction lookup over the playable faction registry; null when no playable faction
    /// has that id.</summary>
    public static Faction Find(string factionId) {
        if (string.IsNullOrEmpty(factionId)) return null;
        Faction cached;
        if (factionById.TryGetValue(factionId, out cached) && cached != null) return cached;
        Faction match = null;
        foreach (Faction faction in CardPools.PlayableFactions()) {
            if (faction.Entity != null && CardPools.IdToString(faction.Entity.GUID) == factionId) {
                match = faction;
                break;
            }
        }
        factionById[factionId] = match;
        return match;
    }

    /// <summary>Stable faction id from the entity GUID.</summary>
    public static string IdOf(Faction faction) {
        if (faction == null || faction.Entity == null) return null;
        return CardPools.IdToString(faction.Entity.GUID);
    }

    /// <summary>
    /// The faction a card represents, taken from its primary faction.
    /// </summary>
    public static string FactionIdOfUnit(string unitId) {
        UnitBlueprint unit = CardPools.GetUnit(unitId);
        if (unit == null) return null;
        return IdOf(CardPools.PrimaryFactionForUnit(unit));
    }
}
}
