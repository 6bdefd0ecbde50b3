/*
 * Defines the fixed set of run items as ItemDef records and looks them up by the id strings a
 * session stores. Each record pairs a kind and one magnitude, which ItemRules folds into battle
 * modifiers and also uses to fill in the card text, with the model data used to show the item.
 * Golden variants are not listed; they are built on demand from a base item, share its fields,
 * carry a golden: prefix on the id and count as two copies of the effect.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// One permanent run modifier a player can hold, folded into RoguelikeSession by ItemRules.
    /// </summary>
    public class ItemDef
    {
        public string Id;
        public string Name;

        /// <summary>
        /// Display text with {pct} standing in for a percentage magnitude and {n} for an event
        /// count, so the card text is always computed from the number it applies.
        /// </summary>
        public string DescriptionFormat;
        public bool Golden;
        public string ModelWeapon;
        public string ModelProjectile;

        /// <summary>
        /// Asset bundle holding the model, for items that bring their own — null for the others.
        /// </summary>
        public string ModelBundlePath;
        public Vector3 ModelEuler;
        public ItemKind Kind;

        /// <summary>
        /// The effect's number, read in the sense ItemRules documents per kind — a fractional
        /// bonus for the multiplier kinds, an event count for the counted ones. One magnitude per
        /// item rather than a parameter block, because no item needs two.
        /// </summary>
        public float Magnitude;

        /// <summary>
        /// A golden item applies its effect twice, which is how ItemRules makes it equal to two
        /// separate normal copies.
        /// </summary>
        public int EffectCopies { get { return Golden ? 2 : 1; } }
        /// <summary>
        /// Recomputed from DescriptionFormat, Kind and Magnitude on every read; it is never stored.
        /// </summary>
        public string Description { get { return ItemRules.Describe(this); } }
        /// <summary>
        /// True only for the FreeRefreshes and ButcherKnife kinds.
        /// </summary>
        public bool OneOff { get { return Kind == ItemKind.FreeRefreshes || Kind == ItemKind.ButcherKnife; } }
    }

    /// <summary>
    /// The fixed list of run modifiers.
    /// </summary>
    public static class ItemCatalog
    {
        /// <summary>
        /// The default shop price of an item.
        /// </summary>
        public const int DefaultShopItemCost = 100;

        /// <summary>
        /// Prefix marking a golden copy's id.
        /// </summary>
        public const string GoldenPrefix = "golden:";

        /// <summary>
        /// Each entry supplies either a weapon or a projectile model name, except the last two,
        /// which supply neither and give a bundle path instead. Magnitudes are fractions for {pct}
        /// texts and counts for {n} texts, except for the butcher knife, whose text states its odds
        /// directly.
        /// </summary>
        private static readonly ItemDef[] all =
        {
            Def("apple", "APPLE", "All units get +{pct} HP", ItemKind.Health, 0.15f, null, "Apple", new Vector3(180f, 0f, 0f)),
            Def("bomb", "BOMB", "All units deal +{pct} damage", ItemKind.Damage, 0.15f, null, "Bomb", new Vector3(-90f, 0f, 0f)),
            Def("banjo", "BANJO", "All units move +{pct} faster", ItemKind.Speed, 0.15f, "Banjo", null, new Vector3(-90f, -45f, 0f)),
            Def("gods_blessing", "GOD'S BLESSING", "All units cost {pct} less", ItemKind.Cost, 0.15f, "Divine Arbiter Book"),
            Def("pom", "CHEERLEADER POM", "All units attack +{pct} faster", ItemKind.Haste, 0.15f, "Cheerleading Pom"),
            Def("boxers_glove", "BOXER'S GLOVE", "Melee weapons deal +{pct} damage", ItemKind.MeleeDamage, 0.25f, "Boxer's Glove", null, new Vector3(0f, 180f, 0f)),
            Def("spear", "SPEAR", "Ranged units get +{pct} range", ItemKind.Range, 0.15f, null, "Spear", new Vector3(0f, 180f, 0f)),
            Def("present", "PRESENT", "+{n} free refreshes", ItemKind.FreeRefreshes, 10f, null, "Present 2", new Vector3(-90f, 0f, 0f)),
            Def("pirate_chest", "PIRATE CHEST", "+{n} gold per owned unit every round", ItemKind.GoldPerUnit, 1f, null, "Present", new Vector3(-90f, 0f, 0f)),
            Def("icicle", "ICICLE", "Enemies lose {pct} movement speed", ItemKind.EnemySpeed, 0.15f, null, "Icicle"),
            Def("glock", "GLOCK 18", "Firearms deal +{pct} damage", ItemKind.FirearmDamage, 0.25f, "Glock 18", null, new Vector3(0f, -90f, 90f)),
            Def("hand_lock", "HAND LOCK", "Selections offer +{n} option{s}, but no more refreshing", ItemKind.ExtraOption, 1f, "Hand Lock", null, new Vector3(-90f, 0f, 0f)),
            Def("scarab_shield", "SCARAB SHIELD", "Shield weapons deal +{pct} damage", ItemKind.ShieldDamage, 0.5f, "Scarab Shield", null, new Vector3(-90f, 0f, 0f)),
            Def("mittens", "MITTENS", "All enemies deal -{pct} damage", ItemKind.EnemyDamage, 0.15f, "Mittens"),
            Def("butcher_knife", "BUTCHER KNIFE", "Per owned card: 75% chance to duplicate, 25% chance to remove", ItemKind.ButcherKnife, 0.75f, "Butcher Knife 01", null, new Vector3(0f, 0f, 90f)),
            Def("stonks", "STONKS", "+{pct} of your gold every round", ItemKind.Interest, 0.01f, null, null, new Vector3(0f, 45f, 0f), "Assets/Models/Stonks.fbx"),
            Def("apple_portrait", "APPLE PORTRAIT", "All units get +{pct} stats per Crown Level", ItemKind.CrownAll, 0.01f, null, null, new Vector3(-90f, 180f, 180f), "Assets/Models/ApplePortrait.fbx"),
        };

        /// <summary>
        /// Only the id, name, text, kind and magnitude are required; the projectile, rotation and
        /// bundle path default to null or a zero rotation, and Golden is always false here.
        /// </summary>
        private static ItemDef Def(string id, string name, string description, ItemKind kind, float magnitude, string weapon, string projectile = null, Vector3 euler = default(Vector3), string bundlePath = null)
        {
            return new ItemDef { Id = id, Name = name, DescriptionFormat = description, Kind = kind, Magnitude = magnitude, ModelWeapon = weapon, ModelProjectile = projectile, ModelEuler = euler, ModelBundlePath = bundlePath };
        }

        /// <summary>
        /// Exposes the array through IList, so the base items come back in the order written above.
        /// </summary>
        public static IList<ItemDef> All { get { return all; } }

        /// <summary>
        /// The item with this id, or null for an id the current build does not know (a save
        /// written by a newer build of the mod), so an unknown one simply contributes nothing
        /// rather than breaking.
        /// </summary>
        public static ItemDef ById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // A golden id resolves its base id and wraps it: golden:apple gives the golden apple,
            // and golden:golden:apple gives the same golden def because GoldenOf returns an
            // already-golden def unchanged. A golden prefix on an unknown base id gives null.
            if (id.StartsWith(GoldenPrefix))
            {
                return GoldenOf(ById(id.Substring(GoldenPrefix.Length)));
            }

            // Linear search over the short base list; the first matching id wins.
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].Id == id)
                {
                    return all[i];
                }
            }

            return null;
        }

        private static readonly Dictionary<string, ItemDef> goldens = new Dictionary<string, ItemDef>();

        /// <summary>
        /// The golden variant of a base item, with double effect. Its id is stored in
        /// RoguelikeSession.Items like any other, so counting and the description need nothing
        /// special — both go through the def, which is built here.
        /// </summary>
        public static ItemDef GoldenOf(ItemDef def)
        {
            // A null def passes through as null, and a golden def is returned unchanged, so
            // nothing ever becomes golden twice.
            if (def == null || def.Golden)
            {
                return def;
            }

            // Each golden is built once per base id and reused, so repeated lookups return the
            // same instance.
            if (goldens.TryGetValue(def.Id, out ItemDef golden))
            {
                return golden;
            }

            // Every field except Id and Golden is copied from the base, so the golden shares its
            // name, text, magnitude and model; the doubling lives only in EffectCopies.
            golden = new ItemDef
            {
                Id = GoldenPrefix + def.Id,
                Name = def.Name,
                DescriptionFormat = def.DescriptionFormat,
                Golden = true,
                Kind = def.Kind,
                Magnitude = def.Magnitude,
                ModelWeapon = def.ModelWeapon,
                ModelProjectile = def.ModelProjectile,
                ModelBundlePath = def.ModelBundlePath,
                ModelEuler = def.ModelEuler
            };
            goldens[def.Id] = golden;
            return golden;
        }
    }
}
