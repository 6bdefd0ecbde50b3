/* Stand-in for the game: teams, unit blueprints and spawning, units with their data and health handlers (damage and
   death report to the game mode), team colours and holders, movement handlers and the team system. */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>
    /// Spawn builds a unit from new GameObjects: a Unit root with a DataHandler, a rig and a head,
    /// a body whose material comes from TeamColor's per-team cache, and the instantiated weapon
    /// prefabs, each Weapon told its holder. Damage goes through HealthHandler.TakeDamage, which
    /// lowers health and calls Die at zero or below. Die marks the unit dead, returns false for a
    /// unit already dead, and passes the unit to the current game mode's OnUnitDied when a
    /// GameModeService is registered. TeamSystem lists units by their team, and TeamHolder records
    /// the team and the spawning unit and object.
    /// </summary>
    public enum Team { Red = 0, Blue = 1, Team1 = 0, Team2 = 1, Player = 0, Monster = 1 }

    public class UnitBlueprint : ScriptableObject, IDatabaseEntity
    {
        public DatabaseEntity entity;
        public int unitCost;
        public float health = 100f;
        public GameObject RightWeapon;
        public GameObject LeftWeapon;
        public UnitBlueprint Mount;
        public UnitBlueprint[] UnitRiders;
        public GameObject[] objectsToSpawnAsChildren;
        public bool scaleWeapons;
        public bool IsSecret;
        public string VocalRef;
        public float VoicePitch = 1f;

        public DatabaseEntity Entity => entity;
        public string Name => entity != null ? entity.Name : name;
        public uint GetUnitCost(bool real = true) => (uint)Mathf.Max(0, unitCost);

        // Builds the unit in the scene: root with Unit, data and health, a rig, a coloured body and its weapons.
        // The size scales the body, and the health by its square.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(Vector3 position, Quaternion rotation, Team team, out Unit unitToSpawn, float sentSizeMulti, bool campaignUnit, bool playerPlaced, int layoutIndex, TFBGames.UnitPoolInfo? poolInfo)
        {
            var go = new GameObject(Name);
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.transform.localScale = Vector3.one * sentSizeMulti;
            Unit unit = go.AddComponent<Unit>();
            unit.unitBlueprint = this;
            unit.team = team;
            unit.CampaignUnit = campaignUnit;
            DataHandler data = go.AddComponent<DataHandler>();
            data.unit = unit;
            data.health = data.maxHealth = health * sentSizeMulti * sentSizeMulti;
            data.mainRig = new GameObject("Rig", typeof(Rigidbody)).GetComponent<Rigidbody>();
            data.mainRig.transform.SetParent(go.transform, false);
            data.head = new GameObject("Head").transform;
            data.head.SetParent(go.transform, false);
            data.characterForwardObject = go.transform;
            unit.data = data;
            var body = new GameObject("Body", typeof(MeshFilter), typeof(MeshRenderer), typeof(TeamColor));
            body.transform.SetParent(go.transform, false);
            body.GetComponent<TeamColor>().SetTeamColor(team);
            go.AddComponent<MovementHandler>();
            unit.healthHandler = go.AddComponent<HealthHandler>();
            unit.healthHandler.Init(unit, data);
            foreach (GameObject prefab in new[] { RightWeapon, LeftWeapon }.Concat(objectsToSpawnAsChildren ?? new GameObject[0]))
            {
                if (prefab == null) continue;
                GameObject held = UnityEngine.Object.Instantiate(prefab, go.transform);
                held.name = prefab.name;
                foreach (Weapon weapon in held.GetComponentsInChildren<Weapon>(true)) weapon.Hold(unit);
            }
            unitToSpawn = unit;
        }
    }

    public class Unit : MonoBehaviour
    {
        public UnitBlueprint unitBlueprint;
        public DataHandler data;
        public bool CampaignUnit;
        public float m_AttackDistance = 3f;
        internal Team team;
        internal HealthHandler healthHandler;
        internal float strikeTimer;

        public Team Team => team;

        // One strike of the auto-battle: each held weapon attacks the target.
        internal void Strike(Unit target)
        {
            foreach (Weapon weapon in GetComponentsInChildren<Weapon>())
                if (target.data != null && !target.data.Dead) weapon.Attack(target);
        }

        internal float StrikeInterval
        {
            get
            {
                Weapon weapon = GetComponentInChildren<Weapon>();
                return weapon != null && weapon.internalCooldown > 0f ? weapon.internalCooldown : 1f;
            }
        }
    }

    public class DataHandler : MonoBehaviour
    {
        public Unit unit;
        public float health;
        public float maxHealth;
        public bool Dead;
        public Rigidbody mainRig;
        public Transform head;
        public Transform characterForwardObject;
        public float immunityForSeconds;
        public float lifeTime;

        // The maximum is taken from the health the unit starts with, so spawn-time scaling sets both.
        void Start() { maxHealth = health; }

        void Update()
        {
            lifeTime += Time.deltaTime;
            if (immunityForSeconds > 0f) immunityForSeconds -= Time.deltaTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TouchGround() { }
    }

    public class HealthHandler : MonoBehaviour
    {
        private Unit unit;
        private DataHandler data;
        private bool isInvulnerable;

        internal void Init(Unit owner, DataHandler ownerData) { unit = owner; data = ownerData; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, Unit damager)
        {
            if (data == null || data.Dead || isInvulnerable) return;
            data.health -= damage;
            if (data.health <= 0f) Die(damager);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Die(Unit damager)
        {
            if (data == null || data.Dead) return false;
            data.Dead = true;
            GameModeService service = ServiceLocator.GetService<GameModeService>();
            if (service != null && service.CurrentGameMode != null) service.CurrentGameMode.OnUnitDied(unit);
            return true;
        }

        // Units that fall out of the world die.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (data != null && !data.Dead && transform.position.y < -100f) TakeDamage(data.health + 1f, null);
        }
    }

    public class TeamColor : MonoBehaviour
    {
        static readonly Dictionary<Team, Material> materials = new Dictionary<Team, Material>();
        public Team team;

        public void SetTeamColor(Team team)
        {
            this.team = team;
            Renderer renderer = GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = GetTeamMaterial();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Material GetTeamMaterial()
        {
            if (!materials.TryGetValue(team, out Material material) || material == null)
                materials[team] = material = new Material(Shader.Find("Standard")) { name = team + " Team", color = team == Team.Red ? Color.red : Color.blue };
            return material;
        }
    }

    public class MovementHandler : MonoBehaviour
    {
        public float multiplier = 1f;
    }

    public class WheelMovementHandler : MonoBehaviour
    {
        public float multiplier = 1f;
    }
}

namespace Landfall.TABS.AI.Systems
{
    // The units of each team, as the game's team system lists them.
    public class TeamSystem
    {
        public List<Unit> GetTeamUnits(Team team) => UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => u.Team == team).ToList();
    }
}

namespace TFBGames
{
    public struct UnitPoolInfo
    {
    }
}

// Carries the team and the spawner of projectiles and effects.
public class TeamHolder : MonoBehaviour
{
    public Landfall.TABS.Team team;
    public GameObject spawner;
    public Landfall.TABS.Unit spawnerUnit;

    public static TeamHolder AddTeamHolder(GameObject target, Landfall.TABS.Unit owner, GameObject spawnerObject)
    {
        TeamHolder holder = target.FetchComponent<TeamHolder>();
        holder.spawnerUnit = owner;
        if (owner != null) holder.team = owner.Team;
        holder.spawner = spawnerObject != null ? spawnerObject : owner != null ? owner.gameObject : null;
        return holder;
    }
}
