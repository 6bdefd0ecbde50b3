/*
 * Easing curves that map progress t from 0 to 1 to eased progress: quadratic in, quadratic out,
 * cubic out and smoothstep in-out, each giving 0 at 0 and 1 at 1.
 */
namespace RoguelikeMode.Roguelike.UI
{
    public static class Ease
    {
        public static float In(float t)
        {
            return t * t;
        }

        public static float Out(float t)
        {
            return 1f - (1f - t) * (1f - t);
        }

        public static float OutCubic(float t)
        {
            return 1f - (1f - t) * (1f - t) * (1f - t);
        }

        public static float InOut(float t)
        {
            return t * t * (3f - 2f * t);
        }
    }
}
