/*
 * Renders a gold crown model into its own UI cell through the shared TitleRig base. CreateIcon
 * loads the asset, builds the rig, nests the model under a spin pivot, centers it, then sizes the
 * cell and aims the camera. Center measures the model's half-height and its turn radius around the
 * spin axis. Layout turns those two numbers and the fixed tilt into a cell size and camera
 * distance, and Resize reruns it only when the size changes. Each Animate tick advances the spin
 * angle, so the crown turns at a constant rate under a fixed camera.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    // The spinning gold crown behind the title, in its own cell.
    public class TitleCrown : TitleRig
    {
        /// <summary>
        /// Camera pitch in degrees, used both for the aim rotation and in Layout's fit of height
        /// against turn radius.
        /// </summary>
        private const float TiltDeg = 28f;
        /// <summary>
        /// A full turn takes 360 / 18 = 20 seconds.
        /// </summary>
        private const float DegPerSec = 18f;
        /// <summary>
        /// The cell is 1.7 times the requested icon size, leaving a margin around the fitted crown.
        /// </summary>
        private const float RectMargin = 1.7f;
        private const float FovDeg = 22f;

        /// <summary>
        /// A separate spot 2000 units below the shared rig base; the title rig sits 2500 below, so
        /// the two scenes stay apart.
        /// </summary>
        private static readonly Vector3 WorldPosition = PreviewRig.RigBasePosition + new Vector3(0f, -2000f, 0f);

        /// <summary>
        /// Pivot between worldRoot and the model; only its local rotation changes per frame.
        /// </summary>
        private Transform spin;
        private float spinAngle;
        private float iconSize;
        /// <summary>
        /// These defaults of 0.5 hold only until Center measures the model.
        /// </summary>
        private float halfHeight = 0.5f;
        private float turnRadius = 0.5f;

        // Crown.fbx as a spinning gold crown in its own cell under `parent`,
        // with the camera tilted and placed so the crown fits `size`.
        // Null when the asset is missing.
        public static TitleCrown CreateIcon(RectTransform parent, float size)
        {
            if (parent == null) return null;
            RigAssets assets = LoadAssets("Assets/Models/Crown.fbx", "Crown icon");
            if (assets == null) return null;
            TitleCrown crown = Spawn<TitleCrown>("CrownIcon", parent, parent.childCount, assets);
            crown.BuildRig("TitleCrownRig", WorldPosition, FovDeg);
            // The pivot must exist before AddModel so the model becomes its child, and its
            // position is the axis Center measures against.
            crown.spin = new GameObject("Spin").transform;
            crown.spin.SetParent(crown.worldRoot, false);
            crown.AddModel(crown.spin, assets, assets.Preset.Settings, "Crown");
            // Center must run before Layout, because Layout reads the halfHeight and turnRadius
            // that Center sets.
            crown.Center();
            crown.AddSparkles(assets, assets.Preset.Settings);
            crown.Layout(size);
            crown.AddShadow(IconColumn.IconShadowOffset, 0.55f);
            return crown;
        }

        // A rendered frame is pure function of its size; relayout only on a
        // size change.
        public void Resize(float size)
        {
            if (Mathf.Abs(size - iconSize) > 0.001f) Layout(size);
        }

        // The crown's apparent silhouette in another icon's space: center
        // and apparent radius, for occluding that icon's light-shafts.
        public void Silhouette(Transform space, out Vector2 centre, out float radius)
        {
            centre = space.InverseTransformPoint(rect.position);
            float parentScale = space.lossyScale.x;
            // Half the icon size, times the rect's world scale, divided by the space's scale,
            // which falls back to 1 when it is near zero. Example: size 100, rect scale 2, space
            // scale 4 gives 100 × 0.5 × 2 / 4 = 25.
            radius = iconSize * 0.5f * rect.lossyScale.x / (parentScale > 1e-6f ? parentScale : 1f);
        }

        // Park the spinning crown on a letter; the rig re-aims the camera.
        public void PlaceIcon(Vector2 center)
        {
            rect.anchoredPosition = center;
        }

        private void Center()
        {
            bool any = false;
            Bounds bounds = new Bounds();
            foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                // The first renderer seeds the bounds; encapsulating into a default Bounds would
                // drag the origin in.
                if (!any) { bounds = renderer.bounds; any = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            // With no renderers, a unit box at the axis keeps the shift and halfHeight defined.
            if (!any) bounds = new Bounds(spin.position, Vector3.one);
            // Shift the model so its bounds' center sits on the spin axis.
            model.transform.position += spin.position - bounds.center;
            halfHeight = Mathf.Max(0.001f, bounds.extents.y);

            // The turn radius the camera layout needs is the spin axis' distance
            // to the model's farthest vertex in the XZ plane.
            Vector3 axis = spin.position;
            float farthest = 0f;
            foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                // Unreadable meshes are skipped; if every mesh is skipped, the bounds' wider
                // horizontal extent stands in as the radius.
                if (mesh == null || !mesh.isReadable) continue;
                Matrix4x4 localToWorld = filter.transform.localToWorldMatrix;
                foreach (Vector3 vertex in mesh.vertices)
                {
                    Vector3 offset = localToWorld.MultiplyPoint3x4(vertex) - axis;
                    // Squared distances are compared, so only one square root is taken after the
                    // loop.
                    farthest = Mathf.Max(farthest, offset.x * offset.x + offset.z * offset.z);
                }
            }
            turnRadius = farthest > 0f ? Mathf.Sqrt(farthest) : Mathf.Max(bounds.extents.x, bounds.extents.z);
            turnRadius = Mathf.Max(0.001f, turnRadius);
        }

        // The crown is round about the turn axis and flat about the spin
        // axis, so wherever the spin angle lands, the smaller fit of height
        // against turn radius covers it; both extents are fixed features.
        private void Layout(float size)
        {
            iconSize = size;
            float tilt = TiltDeg * Mathf.Deg2Rad;
            // Vertical half-extent of the tilted crown: height projected by cos, radius by sin.
            // Example: halfHeight 0.5, turnRadius 1, tilt 28°: 0.5 × 0.883 + 1 × 0.469 ≈ 0.91, so
            // the radius 1 wins and unitsPerWorld = size / 2.
            float spun = halfHeight * Mathf.Cos(tilt) + turnRadius * Mathf.Sin(tilt);
            float unitsPerWorld = size / (2f * Mathf.Max(turnRadius, spun));
            float diameter = size * RectMargin;
            rect.sizeDelta = new Vector2(diameter, diameter);
            // Aim gets the pivot, the tilt, half the cell's height in world units, and twice the
            // larger of the two extents.
            Aim(spin.position, Quaternion.Euler(TiltDeg, 0f, 0f),
                diameter / unitsPerWorld * 0.5f, Mathf.Max(halfHeight, turnRadius) * 2f);
        }

        protected override void Animate(float dt)
        {
            // Mathf.Repeat keeps the angle within 0 to 360 so it never grows without bound.
            spinAngle = Mathf.Repeat(spinAngle + DegPerSec * dt, 360f);
            spin.localRotation = Quaternion.AngleAxis(spinAngle, Vector3.up);
        }
    }
}
