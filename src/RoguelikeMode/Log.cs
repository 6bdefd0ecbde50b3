/*
 * Static logging front for the whole mod: every level method writes through one ManualLogSource,
 * which is the plugin's logger once Init has run, or otherwise a source named after the plugin
 * created on first use.
 */
using BepInEx.Logging;

namespace RoguelikeMode
{
    public static class Log
    {
        private static ManualLogSource source;

        public static ManualLogSource Source
        {
            get
            {
                // Fallback for logging before Init, so callers never get a null source.
                if (source == null)
                {
                    source = BepInEx.Logging.Logger.CreateLogSource(Launcher.Name);
                }
                return source;
            }
        }

        public static void Init(ManualLogSource pluginSource)
        {
            // A null argument leaves the current source, or the lazy fallback, in place.
            if (pluginSource != null)
            {
                source = pluginSource;
            }
        }

        public static void Debug(string message)
        {
            Source.LogDebug(message);
        }

        public static void Info(string message)
        {
            Source.LogInfo(message);
        }

        public static void Warn(string message)
        {
            Source.LogWarning(message);
        }

        public static void Error(string message)
        {
            Source.LogError(message);
        }
    }
}
