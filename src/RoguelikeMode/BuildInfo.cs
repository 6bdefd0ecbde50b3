/*
 * A compile-time constant, so every check against DevMode is fixed when the code is built.
 */
namespace RoguelikeMode
{
    public static class BuildInfo
    {
        public const bool DevMode = false;
    }
}
