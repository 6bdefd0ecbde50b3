/*
 * A serializable record of the roguelike collection: string lists of units, bonuses, levels and
 * items, plus win and crown counters, all tagged with a format version.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// The player's roguelike collection.
    /// </summary>
    [Serializable]
    public class CollectionData
    {
        public const int CurrentVersion = 1;
        /// <summary>
        /// Each new instance starts at CurrentVersion.
        /// </summary>
        public int Version = CurrentVersion;
        public List<string> Units = new List<string>();
        public List<string> Bonuses = new List<string>();
        public List<string> Levels = new List<string>();
        public List<string> Items = new List<string>();
        public int Wins;
        public int CrownUnlocked;
        public int CrownLevel;
    }
}
