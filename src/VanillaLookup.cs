/*
 * Finds the game's own weapon and projectile prefabs in the content database by their GameObject
 * names, for item cards whose bundle holds no model. A name that matches nothing gives null.
 */
using System.Linq;
using DM;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    public static class VanillaLookup
    {
        public static GameObject GetWeapon(string name)
        {
            return ContentDatabase.Instance().LandfallContentDatabase.GetWeapons().FirstOrDefault(w => w != null && w.name == name);
        }

        public static GameObject GetProjectile(string name)
        {
            return ContentDatabase.Instance().LandfallContentDatabase.GetProjectiles().FirstOrDefault(p => p != null && p.name == name);
        }
    }
}
