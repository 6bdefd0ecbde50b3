using System.Linq;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    // Card views in a stable order (hierarchy path walk), so every process
    // sees them in the same order. Views under the hidden root are left out.
    public static class RigViews
    {
        public static ICardView[] FindAllOrdered()
        {
            Transform hiddenRoot = CardScreenBase.HiddenRoot;
            ICardView[] all = Object.FindObjectsOfType<MonoBehaviour>()
                .OfType<ICardView>()
                .Where(v => hiddenRoot == null || !((MonoBehaviour)v).transform.IsChildOf(hiddenRoot))
                .Select(v => new System.Collections.Generic.KeyValuePair<string, ICardView>(HierarchyKey(((MonoBehaviour)v).transform), v))
                .OrderBy(kv => kv.Key, System.StringComparer.Ordinal)
                .Select(kv => kv.Value)
                .ToArray();
            return all;
        }

        private static string HierarchyKey(Transform t)
        {
            var parts = new System.Collections.Generic.List<string>();
            for (; t != null; t = t.parent) parts.Add(t.GetSiblingIndex().ToString("D5"));
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }
    }
}
