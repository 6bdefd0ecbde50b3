/*
 * One GameObject kept across scene loads hosts the mod's coroutines; Ensure creates it only when
 * Instance is null.
 */
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>A persistent GameObject hosting the mod's coroutines.</summary>
    public class RoguelikeRunner : MonoBehaviour
    {
        public static RoguelikeRunner Instance { get; private set; }

        public static void Ensure()
        {
            if (Instance != null) return;
            var go = new GameObject("RoguelikeRunner");
            // Keeps the host alive through scene changes, so running coroutines are not destroyed.
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<RoguelikeRunner>();
        }

        private void Update()
        {
        }
    }
}
