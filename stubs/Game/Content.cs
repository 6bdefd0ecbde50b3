/* Stand-in for the game: its content database (DM.ContentDatabase and LandfallContentDatabase), database ids and
   entities, factions, campaigns and campaign levels, the Localizer, and the small content built here: four playable
   factions of four units each, three of one unit each, their weapons and projectiles, and a campaign of 24 levels. */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace Landfall.TABS
{
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int m_modID;
        public int m_ID;

        public DatabaseID(int modID, int id) { m_modID = modID; m_ID = id; }
        public bool Equals(DatabaseID other) => m_modID == other.m_modID && m_ID == other.m_ID;
        public override bool Equals(object obj) => obj is DatabaseID d && Equals(d);
        public override int GetHashCode() => m_modID * 397 ^ m_ID;
        public override string ToString() => m_modID + ":" + m_ID;
    }

    public class DatabaseEntity
    {
        public string Name;
        public DatabaseID GUID;
        public string UnlockKey;
        public Sprite LevelCellSpriteIcon;

        public DatabaseEntity(string name, DatabaseID guid) { Name = name; GUID = guid; UnlockKey = name; }
        /// <summary>
        /// This stub calls back at once, on the calling thread, and hands every entity the same
        /// shared icon; the game loads each entity's own icon asynchronously, so the callback can
        /// arrive later.
        /// </summary>
        public void GetSpriteIconAsync(Action<Sprite> onLoaded) { onLoaded?.Invoke(GameContent.Icon); }
    }

    public interface IDatabaseEntity
    {
        DatabaseEntity Entity { get; }
    }

    public class Faction : ScriptableObject, IDatabaseEntity
    {
        public DatabaseEntity entity;
        public UnitBlueprint[] Units;
        public bool m_displayFaction = true;
        public int index;
        public Color m_FactionColor = Color.white;

        public DatabaseEntity Entity => entity;
    }

    public class TABSCampaignAsset : ScriptableObject
    {
        public string campaignName;
        public TABSCampaignLevelAsset[] LevelsInCampaign;

        public void SetData(string name, TABSCampaignLevelAsset[] levels) { campaignName = name; LevelsInCampaign = levels; }
    }

    public class TABSCampaignLevelAsset : ScriptableObject, IDatabaseEntity
    {
        [Serializable]
        public class TABSLayoutUnit
        {
            public UnitBlueprint m_unitBlueprint;
            public Vector3 m_position;
            public bool CampaignUnit;
        }

        public DatabaseEntity entity;
        public TABSLayoutUnit[] RedUnits;
        public TABSLayoutUnit[] BlueUnits;
        public int m_budget;
        public UnitBlueprint[] AllowedUnits;
        public Faction[] AllowedFactions;

        public DatabaseEntity Entity => entity;

        // A level allows the units of its factions and the units it lists besides.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool IsAllowed(UnitBlueprint unit)
        {
            if (unit == null) return false;
            if (AllowedUnits != null && AllowedUnits.Contains(unit)) return true;
            return AllowedFactions == null || AllowedFactions.Any(f => f != null && f.Units.Contains(unit));
        }
    }

    // Builds the stand-in content once: prefabs for weapons and projectiles, blueprints, factions and the campaign.
    internal static class GameContent
    {
        internal static readonly List<Faction> Factions = new List<Faction>();
        internal static readonly List<UnitBlueprint> Units = new List<UnitBlueprint>();
        internal static readonly List<GameObject> Weapons = new List<GameObject>();
        internal static readonly List<GameObject> Projectiles = new List<GameObject>();
        static readonly List<GameObject> Effects = new List<GameObject>();
        internal static readonly List<TABSCampaignAsset> Campaigns = new List<TABSCampaignAsset>();
        internal static readonly Dictionary<string, string> Phrases = new Dictionary<string, string>();
        internal static Sprite Icon;
        static Transform assets;
        static int unitCount;

        internal static void Build()
        {
            if (Weapons.Count > 0 && Weapons[0]) return;
            unitCount = 0;
            Factions.Clear(); Units.Clear(); Weapons.Clear(); Projectiles.Clear(); Effects.Clear(); Campaigns.Clear(); Phrases.Clear();
            // Prefabs are made under an inactive holder, so none of their behaviours wakes, then taken out as assets.
            var holder = new GameObject("GameContentAssets");
            holder.SetActive(false);
            assets = holder.transform;
            Icon = Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));

            foreach (var phrase in new[] { "MAINMENU_CAMPAIGN:Campaign", "MAINMENU_QUIT:Quit", "MENU_BACK:Back", "MENU_MAP:Map", "BATTLE_START:Start",
                "BATTLE_CONTINUE:Continue", "MODAL_YES:Yes", "MODAL_NO:No" })
                Phrases[phrase.Split(':')[0]] = phrase.Split(':')[1];

            // Weapons named as the item cards name them, plus the throwers of the ranged units.
            foreach (string name in new[] { "Banjo", "Divine Arbiter Book", "Cheerleading Pom", "Boxer's Glove", "Hand Lock", "Scarab Shield", "Mittens", "Butcher Knife 01" })
                Melee(name, 0);
            foreach (string name in new[] { "Apple", "Bomb", "Spear", "Present 2", "Present", "Icicle", "Bullet" })
                Projectile(name, 0);
            // Effects and blasts the enemy modifiers draw on, under the names the mod looks them up by.
            Effect<DamageOverTimeEffect>("E_FireEffect").damagePerSecond = 12f;
            Effect<DamageOverTimeEffect>("E_Blowdart").damagePerSecond = 8f;
            Effect<Explosion>("E_Explosion");
            Effect<FearEffect>("E_Fear");
            Effect<PotionEffect>("E_PotionEffect");
            Effect<Effect_IceArrow>("E_IceArrowEffect");
            Effect<ProjectileDodgeMove>("ProjectileDodge_Quickdraw");
            Projectile("P_Potion", 0).AddComponent<Explosion>().damage = 30f;
            GameObject zeus = Projectile("P_Zeus", 0);
            zeus.AddComponent<ChainLightning>();
            Explosion bolt = zeus.AddComponent<Explosion>();
            bolt.radius = 1.5f;
            bolt.damage = 40f;

            Faction harvest = MakeFaction("FACTION_HARVEST", "Harvest", 0, new Color(0.8f, 0.6f, 0.2f));
            Faction garrison = MakeFaction("FACTION_GARRISON", "Garrison", 1, new Color(0.5f, 0.5f, 0.6f));
            Faction frost = MakeFaction("FACTION_FROST", "Frost", 2, new Color(0.5f, 0.8f, 1f));
            Faction deputies = MakeFaction("FACTION_DEPUTIES", "Deputies", 3, new Color(0.7f, 0.3f, 0.2f));
            harvest.Units = new[]
            {
                MakeUnit("UNIT_GLEANER", "Gleaner", 60, 70f, Melee("Butcher Knife 01", 18f)),
                MakeUnit("UNIT_APPLE_TOSSER", "Apple Tosser", 120, 60f, Ranged("Apple Throw", "Apple", 25f)),
                MakeUnit("UNIT_BANJO_BARD", "Banjo Bard", 250, 160f, Melee("Banjo", 35f)),
                MakeUnit("UNIT_HAYMAKER", "Haymaker", 500, 420f, Melee("Boxer's Glove", 60f)),
            };
            garrison.Units = new[]
            {
                MakeUnit("UNIT_RECRUIT", "Recruit", 80, 100f, Melee("Pitchfork", 20f)),
                MakeUnit("UNIT_SPEAR_THROWER", "Spear Thrower", 140, 90f, Ranged("Spear Throw", "Spear", 40f)),
                MakeUnit("UNIT_SHIELD_BEARER", "Shield Bearer", 200, 300f, Melee("Scarab Shield", 22f)),
                MakeUnit("UNIT_WARDEN", "Warden", 900, 950f, Melee("Hand Lock", 90f)),
            };
            frost.Units = new[]
            {
                MakeUnit("UNIT_MITTEN_BRAWLER", "Mitten Brawler", 90, 110f, Melee("Mittens", 22f)),
                MakeUnit("UNIT_ICICLE_FLINGER", "Icicle Flinger", 160, 80f, Ranged("Icicle Throw", "Icicle", 34f)),
                MakeUnit("UNIT_GIFT_BOMBER", "Gift Bomber", 400, 150f, Ranged("Present Throw", "Present", 75f)),
                MakeUnit("UNIT_FROST_GIANT", "Frost Giant", 1200, 1500f, Melee("Frost Maul", 110f)),
            };
            deputies.Units = new[]
            {
                MakeUnit("UNIT_CHEERLEADER", "Cheerleader", 70, 60f, Melee("Cheerleading Pom", 14f)),
                MakeUnit("UNIT_PREACHER", "Preacher", 200, 120f, Melee("Divine Arbiter Book", 32f)),
                MakeUnit("UNIT_SHERIFF", "Sheriff", 300, 120f, Ranged("Glock 18", "Bullet", 60f)),
                MakeUnit("UNIT_BOMBARDIER", "Bombardier", 650, 220f, Ranged("Bomb Throw", "Bomb", 120f)),
            };
            // Three smaller factions under the names the mod looks up for its icons; two of them are special factions.
            Faction medieval = MakeFaction("FACTION_MEDIEVAL", "Medieval", 4, new Color(0.6f, 0.4f, 0.3f));
            Faction legacy = MakeFaction("FACTION_LEGACY", "Legacy", 5, new Color(0.4f, 0.6f, 0.4f));
            Faction secret = MakeFaction("FACTION_SECRET", "Secret", 6, new Color(0.3f, 0.2f, 0.4f));
            medieval.Units = new[] { MakeUnit("UNIT_PEASANT", "Peasant", 40, 50f, Melee("Pitchfork", 0f)) };
            legacy.Units = new[] { MakeUnit("UNIT_POTIONSELLER", "Potion Seller", 150, 90f, Ranged("Potion Throw", "Potion", 30f)) };
            secret.Units = new[] { MakeUnit("UNIT_HERMIT", "Hermit", 350, 200f, Melee("Lantern", 28f)) };
            harvest.Units.Concat(garrison.Units).Concat(frost.Units).Concat(deputies.Units)
                .Concat(medieval.Units).Concat(legacy.Units).Concat(secret.Units).ToList().ForEach(Units.Add);

            // A campaign of 24 levels: enemy armies of one of the four main factions that grow with the budget.
            Faction[] all = { harvest, garrison, frost, deputies };
            var levels = new List<TABSCampaignLevelAsset>();
            for (int i = 1; i <= 24; i++)
            {
                Faction enemy = all[(i - 1) % all.Length];
                int budget = 300 + i * 150;
                var blue = new List<TABSCampaignLevelAsset.TABSLayoutUnit>();
                int army = 0, pick = i;
                while (army < budget * 0.8f && blue.Count < 12)
                {
                    UnitBlueprint u = enemy.Units[pick++ % enemy.Units.Length];
                    if (army + (int)u.GetUnitCost() > budget * 1.1f) { if (blue.Count > 0) break; u = enemy.Units[0]; }
                    blue.Add(Layout(u, new Vector3(blue.Count * 2f - 8f, 0f, 20f), true));
                    army += (int)u.GetUnitCost();
                }
                var red = new List<TABSCampaignLevelAsset.TABSLayoutUnit>();
                if (i % 6 == 0) red.Add(Layout(all[i % all.Length].Units[0], new Vector3(0f, 0f, -22f), true));
                var level = ScriptableObject.CreateInstance<TABSCampaignLevelAsset>();
                level.name = "LEVEL_" + i.ToString("00");
                level.entity = new DatabaseEntity(level.name, new DatabaseID(0, 3000 + i)) { LevelCellSpriteIcon = Icon };
                Phrases[level.name] = "Field " + i;
                level.BlueUnits = blue.ToArray();
                level.RedUnits = red.ToArray();
                level.m_budget = budget;
                level.AllowedFactions = all;
                levels.Add(level);
            }
            var campaign = ScriptableObject.CreateInstance<TABSCampaignAsset>();
            campaign.name = "CAMPAIGN_MAIN";
            campaign.SetData("CAMPAIGN_MAIN", levels.ToArray());
            Campaigns.Add(campaign);
            foreach (GameObject prefab in Weapons.Concat(Projectiles).Concat(Effects)) EngineHost.MakeAsset(prefab);
            UnityEngine.Object.DestroyImmediate(holder);
        }

        static TABSCampaignLevelAsset.TABSLayoutUnit Layout(UnitBlueprint unit, Vector3 position, bool campaignUnit)
        {
            return new TABSCampaignLevelAsset.TABSLayoutUnit { m_unitBlueprint = unit, m_position = position, CampaignUnit = campaignUnit };
        }

        static Faction MakeFaction(string key, string phrase, int index, Color color)
        {
            var faction = ScriptableObject.CreateInstance<Faction>();
            faction.name = key;
            faction.entity = new DatabaseEntity(key, new DatabaseID(0, 1001 + index));
            faction.index = index;
            faction.m_FactionColor = color;
            Phrases[key] = phrase;
            Factions.Add(faction);
            return faction;
        }

        static UnitBlueprint MakeUnit(string key, string phrase, int cost, float health, GameObject weapon)
        {
            var unit = ScriptableObject.CreateInstance<UnitBlueprint>();
            unit.name = key;
            unit.entity = new DatabaseEntity(key, new DatabaseID(0, 2001 + unitCount++));
            unit.unitCost = cost;
            unit.health = health;
            unit.RightWeapon = weapon;
            unit.VocalRef = key;
            Phrases[key] = phrase;
            return unit;
        }

        // A prefab kept under the hidden asset holder, with a renderer so it can be shown.
        static GameObject Prefab(string name, List<GameObject> list)
        {
            GameObject go = list.FirstOrDefault(g => g.name == name);
            if (go != null) return go;
            go = new GameObject(name);
            go.transform.SetParent(assets, false);
            new GameObject("Mesh", typeof(MeshFilter), typeof(MeshRenderer)).transform.SetParent(go.transform, false);
            list.Add(go);
            return go;
        }

        static T Effect<T>(string name) where T : Component => Prefab(name, Effects).AddComponent<T>();

        static GameObject Melee(string name, float damage)
        {
            GameObject go = Prefab(name, Weapons);
            if (go.GetComponent<MeleeWeapon>() == null)
            {
                go.AddComponent<MeleeWeapon>();
                go.AddComponent<CollisionWeapon>();
                go.AddComponent<WeaponItem>().entity = new DatabaseEntity(name, new DatabaseID(-1, 5001 + Weapons.Count));
            }
            if (damage > 0f) go.GetComponent<CollisionWeapon>().damage = damage;
            return go;
        }

        static GameObject Projectile(string name, float damage)
        {
            GameObject go = Prefab(name, Projectiles);
            if (go.GetComponent<ProjectileHit>() == null)
            {
                go.AddComponent<ProjectileHit>();
                go.AddComponent<Landfall.TABS.AI.Components.MoveTransform>();
                go.AddComponent<ProjectileEntity>().entity = new DatabaseEntity(name, new DatabaseID(-1, 6001 + Projectiles.Count));
            }
            if (damage > 0f) go.GetComponent<ProjectileHit>().damage = damage;
            return go;
        }

        static GameObject Ranged(string name, string projectile, float damage)
        {
            GameObject go = Prefab(name, Weapons);
            if (go.GetComponent<RangeWeapon>() == null)
            {
                RangeWeapon weapon = go.AddComponent<RangeWeapon>();
                weapon.ObjectToSpawn = Projectile(projectile, damage);
                weapon.m_weaponType = name == "Glock 18" ? Weapon.WeaponType.RangedFirearm : Weapon.WeaponType.RangedThrow;
                go.AddComponent<WeaponItem>().entity = new DatabaseEntity(name, new DatabaseID(-1, 5001 + Weapons.Count));
            }
            return go;
        }
    }
}

namespace DM
{
    public class ContentDatabase
    {
        static ContentDatabase instance;
        readonly LandfallContentDatabase landfall = new LandfallContentDatabase();

        public static ContentDatabase Instance()
        {
            GameContent.Build();
            return instance ?? (instance = new ContentDatabase());
        }

        public LandfallContentDatabase LandfallContentDatabase => landfall;
        public string GetVersion() => "1.0-stand-in";
        public UnitBlueprint GetUnitBlueprint(DatabaseID id) => GameContent.Units.FirstOrDefault(u => u.Entity.GUID.Equals(id));
        public IEnumerable<Faction> GetFactionsByUnit(DatabaseID id) => GameContent.Factions.Where(f => f.Units.Any(u => u.Entity.GUID.Equals(id)));
    }

    public class LandfallContentDatabase
    {
        public IEnumerable<Faction> GetFactions() => GameContent.Factions;
        public IEnumerable<UnitBlueprint> GetUnitBlueprints() => GameContent.Units;
        public IEnumerable<TABSCampaignAsset> GetCampaigns() => GameContent.Campaigns;
        public IEnumerable<GameObject> GetWeapons() => GameContent.Weapons;
        public IEnumerable<GameObject> GetProjectiles() => GameContent.Projectiles;
        public TABSCampaignLevelAsset GetCampaignLevel(DatabaseID id) => GameContent.Campaigns.SelectMany(c => c.LevelsInCampaign).FirstOrDefault(l => l.Entity.GUID.Equals(id));
        public GameObject GetWeapon(DatabaseID id) => GameContent.Weapons.FirstOrDefault(w => w.GetComponent<WeaponItem>().Entity.GUID.Equals(id));
        /// <summary>
        /// This stub always returns null for any id, where the game's database returns the combat
        /// move prefab registered under that id.
        /// </summary>
        public GameObject GetCombatMove(DatabaseID id) => null;
    }
}

public static class Localizer
{
    // The phrase for a key; a key with no phrase reads as itself.
    public static string GetSinglePhrase(string key)
    {
        if (key == null) return null;
        GameContent.Build();
        return GameContent.Phrases.TryGetValue(key, out string phrase) ? phrase : key;
    }
}
