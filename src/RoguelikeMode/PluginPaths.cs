/*
 * Where the mod is installed: the folder the mod's dll was loaded from, which holds the Assets
 * folder with its sprites and bundle.
 */
using System.IO;

namespace RoguelikeMode
{
    public static class PluginPaths
    {
        /// <summary>Null when the dll has no file location; callers then use a relative path.</summary>
        public static string Root => Path.GetDirectoryName(typeof(PluginPaths).Assembly.Location);
    }
}
