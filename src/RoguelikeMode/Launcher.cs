/*
 * Plugin entry point: on Awake it points the shared Log at the plugin's own logger, writes one
 * startup line with the mod, Unity, BepInEx and Harmony versions, then starts the roguelike mode.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

using RoguelikeMode.Roguelike;
using UnityEngine;

namespace RoguelikeMode
{
    [BepInPlugin(Guid, Name, Version)]
    public class Launcher : BaseUnityPlugin
    {
        public const string Guid = "nornerix.tabs.roguelikemode";
        public const string Name = "Roguelike Mode";
        public const string Version = "1.0.1";

        private void Awake()
        {
            // Must run first so the version line goes to the plugin logger.
            Log.Init(Logger);
            Log.Info(Name + " " + Version + " (release build); Unity " + Application.unityVersion +
                     ", BepInEx " + typeof(BepInEx.Paths).Assembly.GetName().Version +
                     ", Harmony " + typeof(HarmonyLib.Harmony).Assembly.GetName().Version);
            RoguelikeMod.Initialize();
        }
    }
}
