/*
 * Draws a pulsing, fading ring on the ground by reusing the mesh and material of a flag ring
 * prefab found among the loaded assets. Create measures that prefab once, scales a new object so
 * the mesh reaches the requested radius, and gives each ring its own copy of the material. Each
 * frame, Update keeps the ring on the map surface under Target, re-sampling the ground every
 * GroundEvery seconds and smoothing toward it, and then recolors it. FadeOut stops the following
 * and counts down to destroying the object, and the material is destroyed with it.
 */
using DM;
using Landfall.TABS;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    /// <summary>
    /// A ring on the ground, for showing where an aura will be. Circles on the ground are how
    /// a modifier's area has to be shown - a halo under the unit is a mark on the beholder,
    /// where a ring is a statement about the world.
    ///
    /// Borrowed rather than drawn: the game's own flag ground ring, which its Healthy bearer
    /// sets pulsing under units around it. A `DecalProjector` would be the obvious tool, but
    /// a projector lights every receiver in its frustum and the roster backdrop is a wall of
    /// projectors - a forest of painted spawn-ring decals appeared the first time it was tried.
    /// A mesh and its own material light nothing else.
    /// </summary>
    public sealed class GroundRing : MonoBehaviour
    {
        /// <summary>
        /// Shared by all rings and filled only once; after a failed search, torus stays null for
        /// good.
        /// </summary>
        static bool resolved;
        static Mesh torus;
        static Material flagMaterial;
        static Quaternion torusRotation;
        static Vector3 torusScale;
        /// <summary>How far the mesh reaches from its own origin, measured once.</summary>
        static float torusRadius;

        /// <summary>
        /// Measured in radians per second of Time.time: at 2, one full pulse takes about 3.1
        /// seconds.
        /// </summary>
        public float PulseSpeed = 2f;
        /// <summary>
        /// Alpha dips by up to twice this amount, so at 0.25 it swings between 0.5 and 1 times
        /// Color's alpha.
        /// </summary>
        public float PulseAmount = 0.25f;
        public float FadeSeconds = 0.6f;

        /// <summary>
        /// How quickly the ring comes to rest on the ground: smoothing time, in seconds.
        ///
        /// The ground itself only needs asking for every `GroundEvery` seconds - the surface
        /// under a moving point cannot be any further from it than it could have got in that
        /// time. The ring follows the unit, so it used to raycast a dozen times a second per
        /// unit carrying one, with the whole fleet under Sentry's sight.
        /// </summary>
        public float FollowSeconds = 0.15f;

        /// <summary>
        /// Callers move Target to make the ring follow. It is only read while the ring is not
        /// fading.
        /// </summary>
        public Vector3 Target;
        public Color Color;

        Material material;
        Vector3 velocity;
        float groundY;
        float groundTimer;

        public static GroundRing Create(Vector3 at, float radius, Color color)
        {
            Resolve();
            // Returns null when the flag ring was not found, so callers must check.
            if (torus == null || flagMaterial == null)
                return null;

            var go = new GameObject("RL_GroundRing");
            go.transform.rotation = torusRotation;
            // Multiplies the prefab's world scale by the wanted radius over the measured one. With
            // torusRadius 2 and radius 5, the scale grows by 2.5 and the mesh reaches 5 units.
            go.transform.localScale = torusScale * (radius / torusRadius);

            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = torus;
            var filled = go.AddComponent<MeshRenderer>();
            filled.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            filled.receiveShadows = false;

            var ring = go.AddComponent<GroundRing>();
            // Each ring gets its own material copy, so setting its color never changes the shared
            // flag material. OnDestroy releases the copy.
            ring.material = new Material(flagMaterial) { name = "RL_GroundRing" };
            filled.sharedMaterial = ring.material;
            ring.Color = color;
            ring.Target = at;
            ring.groundY = ring.Ground(at);
            // Starts on the sampled ground rather than at the given height, so the first frames
            // don't slide down to the surface.
            go.transform.position = new Vector3(at.x, ring.groundY, at.z);

            ring.Recolor();
            return ring;
        }

        /// <summary>
        /// Finds the game's own area ring and records both measurements needed to size any copy
        /// of it exactly: the mounting it wears in the game and how far its mesh reaches.
        /// </summary>
        static void Resolve()
        {
            if (resolved)
                return;
            resolved = true;

            foreach (var filter in Resources.FindObjectsOfTypeAll<MeshFilter>())
            {
                // Only mesh assets outside any scene are considered.
                if (filter == null || filter.gameObject.scene.IsValid() || filter.sharedMesh == null)
                    continue;

                Transform part = filter.transform;
                if (part.parent == null || part.parent.name != "ParticleTorus")
                    continue;
                if (part.root.name != "E_Leg_Flag_Stay")
                    continue;

                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || renderer.sharedMaterial == null)
                    continue;

                torus = filter.sharedMesh;
                flagMaterial = renderer.sharedMaterial;
                // World rotation and lossyScale capture the mounting the mesh wears inside the
                // prefab, so a copy built without that hierarchy matches it.
                torusRotation = part.rotation;
                torusScale = part.lossyScale;

                // Measured, not assumed: measuring means a different mesh can never wear a
                // stale number it was worked out against.
                Bounds box = torus.bounds;
                var frame = Matrix4x4.TRS(Vector3.zero, torusRotation, torusScale);
                // All eight corners of the mesh bounds are passed through that rotation and scale,
                // and the largest absolute x or z becomes the horizontal reach. For example,
                // extents (1, 0.1, 1) at the origin, with identity rotation and scale 0.5, put
                // every corner at ±0.5 in x and z, giving 0.5.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 offset = Vector3.Scale(box.extents, new Vector3(
                        (i & 1) == 0 ? -1f : 1f,
                        (i & 2) == 0 ? -1f : 1f,
                        (i & 4) == 0 ? -1f : 1f));
                    Vector3 corner = frame.MultiplyPoint3x4(box.center + offset);
                    torusRadius = Mathf.Max(torusRadius, Mathf.Abs(corner.x), Mathf.Abs(corner.z));
                }
                break;
            }

            // Clearing torus makes Create return null, which also keeps it from dividing by a zero
            // radius.
            if (torus == null || torusRadius <= 0f)
            {
                torus = null;
                Log.Warn("Enemy modifiers: the Flag Bearer's area ring was not found; Healthy enemies show no ring.");
            }
        }

        /// <summary>
        /// Fades the ring out and stops tracking, so it can be dropped without vanishing the
        /// instant the last unit walks out of it.
        /// </summary>
        public void FadeOut()
        {
            // Only the first call starts the countdown; later calls leave it running.
            if (fade < 0f)
                fade = FadeSeconds;
        }

        /// <summary>
        /// A value of -1 means the ring is not fading; any value from 0 up is the seconds left.
        /// </summary>
        float fade = -1f;

        void Update()
        {
            if (fade >= 0f)
            {
                fade -= Time.deltaTime;
                if (fade <= 0f)
                {
                    Destroy(gameObject);
                    return;
                }
            }
            else
            {
                // The first Update after Create samples the ground at once, because groundTimer
                // starts at zero.
                groundTimer -= Time.deltaTime;
                if (groundTimer <= 0f)
                {
                    groundTimer = GroundEvery;
                    groundY = Ground(Target);
                }
                Vector3 target = new Vector3(Target.x, groundY, Target.z);
                // SmoothDamp carries velocity between frames, so the ring eases after a moving
                // Target instead of snapping to it.
                transform.position = Vector3.SmoothDamp(transform.position, target, ref velocity, FollowSeconds);
            }

            Recolor();
        }

        const float GroundEvery = 0.1f;
        const float RaycastHeight = 0.5f;
        const float Lift = 0.05f;

        /// <summary>
        /// A value of -1 marks the mask as not yet fetched. It is looked up on first use and then
        /// shared by all rings.
        /// </summary>
        static int mapMask = -1;

        float Ground(Vector3 p)
        {
            if (mapMask == -1)
                mapMask = LayerMask.GetMask("Map");
            RaycastHit hit;
            // The ray starts RaycastHeight above the point and reaches 10.5 down, so it finds Map
            // surfaces from 0.5 above to 10 below. With no hit, the point's own height is used,
            // plus Lift either way.
            bool got = Physics.Raycast(p + Vector3.up * RaycastHeight, Vector3.down, out hit, 10.5f, mapMask);
            return (got ? hit.point.y : p.y) + Lift;
        }

        void Recolor()
        {
            var c = Color;
            // The sine runs from -1 to 1, so the factor runs from 1 - 2×PulseAmount up to 1.
            c.a *= 1f - PulseAmount * (1f - Mathf.Sin(Time.time * PulseSpeed));
            if (fade >= 0f)
                c.a *= fade / Mathf.Max(FadeSeconds, 0.01f);
            material.color = c;
        }

        void OnDestroy()
        {
            // The material was created per ring in Create, so it is destroyed along with the ring.
            if (material != null)
                Destroy(material);
        }
    }
}
