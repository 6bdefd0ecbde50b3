/*
 * Holds the shop's item catalog and works out the effects of the items a session owns. ItemCatalog
 * builds a fixed array of ItemDef entries through Def. Items reads the session's list of item ids,
 * looks each one up in that catalog and keeps those of a requested kind. It folds their magnitudes
 * into multipliers, sums or flags. Each entry in the owned list counts on its own, so duplicates
 * stack, and ids missing from the catalog are ignored. Nothing is cached: every query walks the
 * owned list again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoguelikeMode.Roguelike {
/// <summary>
/// One catalog entry; what Magnitude means depends on Kind, and the model fields only pick which
/// existing weapon or projectile model and rotation represent the item.
/// </summary>
public class ItemDef {
    public string Id;
    public string Name;
    public string Description;
    public int Price;
    public string ModelWeapon;      // weapon name to take the model from (null = none)
    public string ModelProjectile;  // projectile name to take the model from (null = none)
    public Vector3 ModelEuler;      // orientation fix for the swapped-in model
    public ItemKind Kind;
    public float Magnitude;         // multiplier delta for Item* kinds (e.g. 0.15f = +15%); gold-per-unit rate for GoldPerUnit
    /// <summary>
    /// Only the FreeRefreshes and ButcherKnife kinds count as one-off; in this catalog that is
    /// "present" and "butcher_knife".
    /// </summary>
    public bool OneOff { get { return Kind == ItemKind.FreeRefreshes || Kind == ItemKind.ButcherKnife; } }
}

/// <summary>
/// The shop item pool.
/// </summary>
public static class ItemCatalog {
    /// <summary>
    /// Def assigns this price to every entry, so all catalog items cost the same.
    /// </summary>
    public const int DefaultPrice = 100;

    /// <summary>
    /// Projectile and euler are optional; the default euler is the zero vector, meaning no rotation
    /// fix.
    /// </summary>
    private static ItemDef Def(string id, string name, string description, ItemKind kind, float magnitude, string weapon, string projectile = null, Vector3 euler = default(Vector3)) {
        return new ItemDef { Id = id, Name = name, Description = description, Kind = kind, Magnitude = magnitude, Price = DefaultPrice,
            ModelWeapon = weapon, ModelProjectile = projectile, ModelEuler = euler };
    }

    // euler = per-model orientation fix in degrees.
    private static readonly ItemDef[] all = new[] {
        Def("apple", "APPLE", "All units get +15% HP", ItemKind.Health, 0.15f, null, "Apple", new Vector3(180f,0f,0f)),
        Def("bomb", "BOMB", "All units deal +15% damage", ItemKind.Damage, 0.15f, null, "Bomb", new Vector3(-90f,0f,0f)),
	        Def("banjo", "BANJO", "All units move +15% faster", ItemKind.Speed, 0.15f, "Banjo", null, new Vector3(-90f,-45f,0f)),
	        Def("gods_blessing", "GOD'S BLESSING", "All units cost 15% less", ItemKind.Cost, 0.15f, "Divine Arbiter Book"),
	        Def("pom", "CHEERLEADER POM", "All units attack +15% faster", ItemKind.Haste, 0.15f, "Cheerleading Pom"),
        Def("boxers_glove", "BOXER'S GLOVE", "Melee weapons deal +25% damage", ItemKind.MeleeDamage, 0.25f, "Boxer's Glove", null, new Vector3(0f,180f,0f)),
        Def("spear", "SPEAR", "Ranged units get +15% range", ItemKind.Range, 0.15f, null, "Spear", new Vector3(0f,180f,0f)),
        Def("present", "PRESENT", "+10 free refreshes", ItemKind.FreeRefreshes, 10f, null, "Present 2", new Vector3(-90f,0f,0f)),
        Def("pirate_chest", "PIRATE CHEST", "+1 gold per owned unit every round", ItemKind.GoldPerUnit, 1f, null, "Present", new Vector3(-90f,0f,0f)),
        Def("icicle", "ICICLE", "Enemies lose 15% movement speed", ItemKind.EnemySpeed, 0.15f, null, "Icicle"),
        Def("glock", "GLOCK 18", "Firearms deal +25% damage", ItemKind.FirearmDamage, 0.25f, "Glock 18", null, new Vector3(0f,-90f,90f)),
        Def("hand_lock", "HAND LOCK", "Selections offer +1 option, but no more refreshing", ItemKind.ExtraOption, 1f, "Hand Lock", null, new Vector3(-90f,0f,0f)),
        Def("scarab_shield", "SCARAB SHIELD", "Shield weapons deal +50% damage", ItemKind.ShieldDamage, 0.5f, "Scarab Shield", null, new Vector3(-90f,0f,0f)),
        Def("mittens", "MITTENS", "All enemies deal -15% damage", ItemKind.EnemyDamage, 0.15f, "Mittens"),
        Def("butcher_knife", "BUTCHER KNIFE", "Per owned card: 75% chance to duplicate, 25% chance to remove", ItemKind.ButcherKnife, 0.75f, "Butcher Knife 01", null, new Vector3(0f,0f,90f)),
    };

    public static IList<ItemDef> All { get { return all; } }

    /// <summary>
    /// Linear scan that returns the first entry with an exactly equal id; a null or empty id, or
    /// one not in the catalog, returns null.
    /// </summary>
    public static ItemDef ById(string id) {
        if (string.IsNullOrEmpty(id)) return null;
        for (int i = 0; i < all.Length; i++) if (all[i].Id == id) return all[i];
        return null;
    }
}

/// <summary>
/// Derived item-effect queries over the owned item list (duplicates stack).
/// </summary>
public static class Items {
    /// <summary>
    /// Counts exact string matches, so two bought copies count as 2; a null session, null list or
    /// empty id gives 0.
    /// </summary>
    public static int CountOwned(RoguelikeSession s, string id) {
        return s != null && s.Items != null && !string.IsNullOrEmpty(id) ? s.Items.Count(x => x == id) : 0;
    }

    public static int TotalOwned(RoguelikeSession s) {
        return s != null && s.Items != null ? s.Items.Count : 0;
    }

    /// <summary>
    /// Lazy iterator that yields one definition per owned entry, so two "bomb" entries yield the
    /// bomb definition twice; unknown ids are skipped.
    /// </summary>
    private static IEnumerable<ItemDef> Owned(RoguelikeSession s, ItemKind kind) {
        if (s == null || s.Items == null) yield break;
        foreach (string id in s.Items) {
            ItemDef def = ItemCatalog.ById(id);
            if (def != null && def.Kind == kind) yield return def;
        }
    }

    /// <summary>Positive-kind multiplier: product of (1 + magnitude) over every owned copy.</summary>
    public static float Multiplier(RoguelikeSession s, ItemKind kind) {
        // Starts at 1 so owning nothing of this kind leaves stats unchanged; e.g. two bombs give
        // 1.15 × 1.15 = 1.3225.
        float result = 1f;
        foreach (ItemDef def in Owned(s, kind)) result *= 1f + def.Magnitude;
        return result;
    }

    /// <summary>Reduction-kind multiplier: product of max(0, 1 - magnitude) over every owned copy.</summary>
    public static float ReductionMultiplier(RoguelikeSession s, ItemKind kind) {
        // Each copy shrinks the value; e.g. two god's blessings give 0.85 × 0.85 = 0.7225, and the
        // Max keeps a magnitude above 1 from making the factor negative.
        float result = 1f;
        foreach (ItemDef def in Owned(s, kind)) result *= Mathf.Max(0f, 1f - def.Magnitude);
        return result;
    }

    public static float HealthMultiplier(RoguelikeSession s) { return Multiplier(s, ItemKind.Health); }
    public static float DamageMultiplier(RoguelikeSession s) { return Multiplier(s, ItemKind.Damage); }
    public static float SpeedMultiplier(RoguelikeSession s) { return Multiplier(s, ItemKind.Speed); }
    public static float HasteMultiplier(RoguelikeSession s) { return Multiplier(s, ItemKind.Haste); }
    public static float RangeMultiplier(RoguelikeSession s) { return Multiplier(s, ItemKind.Range); }
    public static float MeleeDamageMultiplier(RoguelikeSession s) { return Multiplier(s, ItemKind.MeleeDamage); }
    public static float FirearmDamageMultiplier(RoguelikeSession s) { return Multiplier(s, ItemKind.FirearmDamage); }
    public static float ShieldDamageMultiplier(RoguelikeSession s) { return Multiplier(s, ItemKind.ShieldDamage); }

    public static float CostMultiplier(RoguelikeSession s) { return ReductionMultiplier(s, ItemKind.Cost); }
    public static float EnemySpeedMultiplier(RoguelikeSession s) { return ReductionMultiplier(s, ItemKind.EnemySpeed); }
    public static float EnemyDamageMultiplier(RoguelikeSession s) { return ReductionMultiplier(s, ItemKind.EnemyDamage); }

    /// <summary>True when any owned item changes a player unit's stats. Cost and enemy effects
    /// are not counted.</summary>
    public static bool AffectsPlayerUnits(RoguelikeSession s) {
        // Exact comparison with 1 works because an unowned kind leaves the product at exactly 1,
        // while every catalog magnitude of these kinds is nonzero.
        return HealthMultiplier(s) != 1f || DamageMultiplier(s) != 1f || SpeedMultiplier(s) != 1f
            || HasteMultiplier(s) != 1f || RangeMultiplier(s) != 1f || MeleeDamageMultiplier(s) != 1f
            || FirearmDamageMultiplier(s) != 1f || ShieldDamageMultiplier(s) != 1f;
    }

    /// <summary>True when an owned item can change an enemy unit's stats (EnemySpeed, EnemyDamage).</summary>
    public static bool AffectsEnemyUnits(RoguelikeSession s) {
        // Only the two enemy-reduction kinds are checked here; cost reduction touches neither
        // side's unit stats.
        return EnemySpeedMultiplier(s) != 1f || EnemyDamageMultiplier(s) != 1f;
    }

    /// <summary>Total extra card options per draw (sum over owned copies).</summary>
    public static int ExtraOptions(RoguelikeSession s) {
        // Sums magnitudes rather than counting copies; with each hand lock at 1, two locks give 2
        // extra options after rounding.
        float total = 0f;
        foreach (ItemDef def in Owned(s, ItemKind.ExtraOption)) total += def.Magnitude;
        return Mathf.RoundToInt(total);
    }

    /// <summary>True when any owned HAND LOCK item forbids refreshing cards.</summary>
    public static bool RefreshLocked(RoguelikeSession s) {
        // Uses the same kind as ExtraOptions, so any hand lock copy locks refreshing whatever its
        // magnitude.
        return Owned(s, ItemKind.ExtraOption).Any();
    }

    /// <summary>Total per-unit gold-per-round rate across owned copies (0 when none).</summary>
    public static float GoldPerUnit(RoguelikeSession s) {
        // Rates add rather than multiply; two pirate chests give 2 gold per unit.
        float total = 0f;
        foreach (ItemDef def in Owned(s, ItemKind.GoldPerUnit)) total += def.Magnitude;
        return total;
    }

    /// <summary>Preview of this round's gold-per-unit payout: total copies across the
    /// deck times the rate, rounded to whole gold. 0 when no chest is owned.</summary>
    public static int RoundGold(RoguelikeSession s) {
        float rate = GoldPerUnit(s);
        // A zero rate, or no session or unit counts, pays nothing before the deck is scanned.
        if (rate <= 0f || s == null || s.UnitCounts == null) return 0;
        int units = 0;
        // Counts copies, not distinct cards, and skips non-positive counts; e.g. counts 3, 2 and 0
        // give 5 units, so a rate of 2 pays 10.
        foreach (KeyValuePair<string, int> entry in s.UnitCounts) if (entry.Value > 0) units += entry.Value;
        return Mathf.RoundToInt(rate * units);
    }

    /// <summary>Diagnostic string of every item effect.</summary>
    public static string Summary(RoguelikeSession s) {
        // Each multiplier is recomputed and printed with up to three decimals, so 1.15 shows as
        // "1.15" and an unchanged 1 as "1".
        return "health x" + HealthMultiplier(s).ToString("0.###")
            + " damage x" + DamageMultiplier(s).ToString("0.###")
            + " speed x" + SpeedMultiplier(s).ToString("0.###")
            + " haste x" + HasteMultiplier(s).ToString("0.###")
            + " range x" + RangeMultiplier(s).ToString("0.###")
            + " cost x" + CostMultiplier(s).ToString("0.###")
            + " melee x" + MeleeDamageMultiplier(s).ToString("0.###")
            + " firearm x" + FirearmDamageMultiplier(s).ToString("0.###")
            + " shield x" + ShieldDamageMultiplier(s).ToString("0.###")
            + " enemySpeed x" + EnemySpeedMultiplier(s).ToString("0.###")
            + " enemyDamage x" + EnemyDamageMultiplier(s).ToString("0.###")
            + " extraOptions " + ExtraOptions(s)
            + " refreshLocked " + RefreshLocked(s)
            + " roundGold " + RoundGold(s);
    }
}
}
