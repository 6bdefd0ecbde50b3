/* Stand-in for the BepInEx loader: finds the [BepInPlugin] classes of an assembly and starts each on its own object. */
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static void LoadPlugins(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    continue;
                }
                // One object per plug-in that survives scene loads; adding the component runs Awake.
                GameObject holder = new GameObject(info.GUID);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                holder.AddComponent(type);
            }
        }
    }
}
