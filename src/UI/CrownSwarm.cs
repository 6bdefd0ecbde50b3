/*
 * Simulates a swarm of crown models that move in a flat plane measured in the swarm rect's units,
 * and places each one in a 3D rig at 1/100 scale. Create must run first. It loads the assets,
 * builds the rig and measures the model, so nativeRadius and modelOffset are ready before
 * Reconcile builds any crown. Each frame, Animate fits the frame and reads the letter boxes and
 * the static crown's disk. It then reconciles the live count with the target, applies pointer
 * dragging, advances the physics in substeps, and writes position, spin and fade scale to the
 * transforms. The held and dragging state is shared by the pointer handlers, UpdateHeld and
 * Reconcile, and Release is the one path that hands a crown back to the simulation.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// Bouncing crown swarm rendered in the overlay camera's native 3D space. 100 units = 1 world
    /// unit; the frustum is fitted to the swarm rect.
    ///
    /// Crowns bounce elastically off the frame, the title letters and the static crown's
    /// silhouette, relax back to their own ambient speed, and can be grabbed and flung.
    /// Crowns added after the first scatter glide in from one of four edges.
    public class CrownSwarm : TitleRig, IPointerDownHandler, IPointerUpHandler
    {
        const float FovDeg = 5f;
        const float UnitsPerWorld = 100f;
        const float TiltDeg = 25f;
        const float CrownSizeUnits = 100f;
        /// Collision + target-count disk = this fraction of the visual crown's max ground radius.
        const float CollideOfRadius = 0.9f;
        const float AmbientSpeed = 50f;
        /// <summary>
        /// Each crown's speed share is drawn from [1 - spread, 1 + spread], so with these values
        /// ambient speeds span 35 to 65 units per second.
        /// </summary>
        const float AmbientSpread = 0.3f;
        const float SpinDegPerSec = 40f;
        /// Per-crown spin magnitude spans [MinSpinShare, 1.0] of SpinDegPerSec so the crowns
        /// visibly rotate at different rates; the sign is random per crown.
        const float MinSpinShare = 0.4f;
        /// <summary>
        /// A value of 1 makes wall, letter, body and crown-to-crown reflections fully elastic: the
        /// (1 + Bounce) factor of 2 exactly reverses the velocity component along the contact
        /// normal.
        /// </summary>
        const float Bounce = 1f;
        /// Time constant with which a crown's speed relaxes back to its own ambient speed.
        const float SpeedRecoverySec = 2f;
        const int MaxCrowns = 100;
        const int MaxSubsteps = 8;
        /// <summary>
        /// Frame time is clamped to this, so after a long stall crowns advance at most 0.1 s worth
        /// of motion in one frame.
        /// </summary>
        const float MaxDt = 0.1f;
        /// <summary>
        /// Appear rises from 0 to 1 over AppearSec and a dying crown's Appear falls from 1 to 0
        /// over VanishSec.
        /// </summary>
        const float AppearSec = 0.35f;
        const float VanishSec = 0.2f;
        const float EnterSpreadDeg = 35f;
        /// <summary>
        /// The pointer must move more than 6 units from the press point before a grab becomes a
        /// drag; a release before that restores ResumeVel instead of flicking.
        /// </summary>
        const float DragThreshold = 6f;
        /// <summary>
        /// Time constant of the exponential smoothing applied to the pointer velocity estimate in
        /// UpdateHeld.
        /// </summary>
        const float DragVelocitySec = 0.06f;
        const float MaxFlickSpeed = 4000f;
        /// <summary>
        /// Clamps each letter box's measured velocity by magnitude, and its growth rate per axis,
        /// so a sudden layout jump cannot launch crowns.
        /// </summary>
        const float MaxLetterPushSpeed = 1500f;
        /// <summary>
        /// Placement attempts per crown; if all of them are blocked, the last candidate is used
        /// anyway.
        /// </summary>
        const int PlaceTries = 40;
        const int SwarmMsaa = 2;

        static readonly Vector3 WorldPosition = PreviewRig.RigBasePosition + new Vector3(0f, -3000f, 0f);

        /// <summary>
        /// Root carries the plane position, z spin and fade scale, while Tilt holds the fixed tilt
        /// and size normalisation. Pos and Vel are in rect units. Dying crowns keep moving and
        /// spinning but skip every collision. Entering crowns use a wall limit outside the frame
        /// until they are fully inside.
        /// </summary>
        private class Crown
        {
            public Transform Root, Tilt;
            public Vector2 Pos, Vel, ResumeVel;
            /// SpinShare: signed share of SpinDegPerSec, magnitude in [MinSpinShare, 1].
            public float SpeedShare, SpinShare, Angle;
            public float Appear;
            public bool Dying, Entering, Held;
        }

        /// <summary>
        /// With the constants above this is 100 * 0.5 * 0.9 = 45 units, while BuildVisual scales
        /// the visual to a 50-unit ground radius.
        /// </summary>
        float Radius => CrownSizeUnits * 0.5f * CollideOfRadius;

        /// <summary>
        /// Returns null when there is no overlay or the assets fail to load. Crowns are not built
        /// here; the first Reconcile in Animate creates them once the frame has a usable size.
        /// </summary>
        public static CrownSwarm Create(Transform overlay, TitleMesh titleMesh, TextMeshProUGUI title)
        {
            if (overlay == null) return null;
            RigAssets assets = LoadAssets("Assets/Models/Crown.fbx", "Crown swarm");
            if (assets == null) return null;
            CrownSwarm swarm = Spawn<CrownSwarm>("CrownSwarm", overlay,
                Mathf.Min(1, overlay.childCount), assets);
            UiFactory.Stretch(swarm.rect);
            ((Graphic)swarm.image).raycastTarget = true;
            swarm.msaa = SwarmMsaa;
            swarm.assets = assets;
            swarm.letters = titleMesh;
            // Without a TitleMesh, the text's mesh bounds, offset by its anchored position, become
            // a single rectangular obstacle.
            if (titleMesh == null && title != null)
            {
                // Forces TextMeshPro to rebuild now, so textBounds reflects the current text
                // rather than a stale or empty layout.
                title.ForceMeshUpdate();
                Bounds bounds = title.textBounds;
                Vector2 center = title.rectTransform.anchoredPosition + (Vector2)bounds.center;
                swarm.titleBox = new Rect(center - (Vector2)bounds.extents, (Vector2)bounds.size);
                // A box of width 1 or less is ignored and adds no obstacle.
                swarm.hasTitleBox = bounds.size.x > 1f;
            }
            // BuildRig runs before MeasureModel, which parents its probe under worldRoot, and the
            // gold and sparkle materials are set before any BuildVisual call uses them.
            swarm.BuildRig("CrownSwarmRig", WorldPosition, FovDeg);
            swarm.gold = new GoldMaterial(assets.Gold, assets.Variant.Letter);
            swarm.gold.Apply(assets.Preset.Settings);
            if (assets.Preset.View.Sparkles)
            {
                swarm.sparkleMaterial = CardAssets.MaterialAt(assets.Variant.SparklePath);
            }
            swarm.MeasureModel();
            return swarm;
        }

        RigAssets assets;
        Material sparkleMaterial;
        TitleMesh letters;
        Rect titleBox;
        bool hasTitleBox;
        readonly List<Crown> crowns = new List<Crown>();
        readonly System.Random rng = new System.Random();
        float nativeRadius = 0.5f;
        /// <summary>
        /// requested keeps the unclamped count, and target is that count capped at MaxCrowns, which
        /// Reconcile steers toward.
        /// </summary>
        int target, requested;
        /// <summary>
        /// The first fill happens once, at random interior spots; after that, every added crown
        /// glides in from an edge.
        /// </summary>
        bool scattered;
        Vector3 modelOffset;
        /// <summary>
        /// frameSize and aimedSize cache what EnsureFrame last aimed for, so the rig is re-aimed
        /// only when the rect size changes.
        /// </summary>
        Vector2 frameSize;
        float aimedSize;
        int substeps;
        float maxLetterSpeed;
        TitleCrown staticCrown;
        Vector2 bodyPos;
        float bodyRadius;
        bool hasBody;
        /// <summary>
        /// The two lists are swapped each frame, so the previous frame's boxes stay available for
        /// velocity estimates without allocating.
        /// </summary>
        List<Rect> boxes = new List<Rect>(), prevBoxes = new List<Rect>();
        /// <summary>
        /// These arrays are indexed in parallel with boxes and only ever grow, so entries past
        /// boxes.Count are stale and never read.
        /// </summary>
        Vector2[] boxVel = new Vector2[0], boxGrow = new Vector2[0];
        /// <summary>
        /// Holds the value LetterBoxes last returned, or -1 when boxes come from the fixed title
        /// box.
        /// </summary>
        int lastFrame = -1;
        Crown held;
        Vector2 grabOffset, pressPoint, lastPointer, dragVel;
        bool dragging;

        /// <summary>
        /// Reads the silhouette immediately, so the obstacle exists even before the next Animate.
        /// </summary>
        public void SetStaticBody(TitleCrown crown)
        {
            staticCrown = crown;
            ReadBody();
        }

        /// Recomputed every frame, so the obstacle follows the static crown's screen rect.
        void ReadBody()
        {
            hasBody = staticCrown != null;
            if (!hasBody) return;
            // The silhouette radius is shrunk by the same 0.9 factor as the crowns, so both
            // collision disks sit slightly inside their visuals.
            staticCrown.Silhouette(rect, out bodyPos, out bodyRadius);
            bodyRadius *= CollideOfRadius;
        }

        /// <summary>
        /// A negative count becomes 0, and a count of 150 stores requested 150 and target 100. The
        /// change takes effect at the next Reconcile, not here.
        /// </summary>
        public void SetCount(int count)
        {
            requested = Mathf.Max(0, count);
            target = Mathf.Min(requested, MaxCrowns);
        }

        /// Model extents in native (untilted) units, measured from the asset's own meshes.
        void MeasureModel()
        {
            // A throwaway instance of the prefab is measured under a probe, so the child
            // transforms of each mesh are included.
            Transform probe = new GameObject("Probe").transform;
            probe.SetParent(worldRoot, false);
            GameObject copy = Instantiate(assets.Prefab, probe, false);
            List<Vector3> vertices = new List<Vector3>();
            foreach (MeshFilter filter in copy.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                // Maps mesh-local vertices into probe space, so offsets, rotations and scales of
                // nested mesh objects count toward the bounds.
                Matrix4x4 map = probe.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                foreach (Vector3 v in mesh.vertices) vertices.Add(map.MultiplyPoint3x4(v));
            }
            Bounds measured = new Bounds();
            if (vertices.Count > 0)
            {
                measured = new Bounds(vertices[0], Vector3.zero);
                foreach (Vector3 v in vertices) measured.Encapsulate(v);
            }
            else
            {
                // Used only when no readable mesh exists; if no renderer exists either, a unit
                // cube stands in.
                bool any = false;
                foreach (MeshRenderer meshRenderer in copy.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Bounds b = new Bounds(probe.InverseTransformPoint(meshRenderer.bounds.center),
                        meshRenderer.bounds.size);
                    if (!any) { measured = b; any = true; }
                    else measured.Encapsulate(b);
                }
                if (!any) measured = new Bounds(Vector3.zero, Vector3.one);
            }
            // Shifts the prefab so the centre of its measured bounds sits on the Tilt origin,
            // which keeps the spin centred.
            modelOffset = copy.transform.localPosition - measured.center;
            // Ground-plane disk radius of the tilted model.
            Quaternion tilt = Quaternion.Euler(-TiltDeg, 0f, 0f);
            float squared = 0f;
            foreach (Vector3 v in vertices)
            {
                Vector3 p = tilt * (v - measured.center);
                // Only x and y of the tilted vertex count, which gives the radius of the disk the
                // crown covers in the swarm plane.
                squared = Mathf.Max(squared, p.x * p.x + p.y * p.y);
            }
            // When no vertices were read, the half-diagonal of the bounds is used. The floor keeps
            // the 0.5 / nativeRadius scale in BuildVisual finite.
            nativeRadius = Mathf.Max(0.0001f, squared > 0f
                ? Mathf.Sqrt(squared) : measured.extents.magnitude);
            DestroyImmediate(probe.gameObject);
        }

        /// <summary>
        /// Adds the crown to the list before returning; Reconcile depends on this when it removes
        /// and re-adds a crown around its own Blocked test.
        /// </summary>
        Crown NewCrown()
        {
            Crown crown = new Crown();
            crown.Root = new GameObject("Crown" + crowns.Count).transform;
            crown.Root.SetParent(worldRoot, false);
            // Gives a speed share in [0.7, 1.3], which AmbientOf turns into the crown's own
            // ambient speed.
            crown.SpeedShare = 1f + AmbientSpread * (float)(rng.NextDouble() * 2.0 - 1.0);
            // Per-crown spin: a random magnitude in [MinSpinShare, 1] with a random sign.
            crown.SpinShare = Mathf.Lerp(MinSpinShare, 1f, (float)rng.NextDouble())
                * (rng.Next(2) == 0 ? -1f : 1f);
            crown.Angle = (float)rng.NextDouble() * 360f;
            BuildVisual(crown);
            crowns.Add(crown);
            return crown;
        }

        void BuildVisual(Crown crown)
        {
            crown.Tilt = new GameObject("Tilt").transform;
            crown.Tilt.SetParent(crown.Root, false);
            crown.Tilt.localRotation = Quaternion.Euler(-TiltDeg, 0f, 0f);
            // Normalises every model to a tilted ground radius of 0.5 world units, which is 50
            // rect units; for example, a nativeRadius of 2 gives a scale of 0.25.
            crown.Tilt.localScale = Vector3.one * (0.5f / nativeRadius);
            GameObject copy = Instantiate(assets.Prefab, crown.Tilt, false);
            copy.name = "Crown";
            copy.transform.localPosition = modelOffset;
            // The swarm never uses Unity physics, so colliders and rigidbodies are stripped.
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true)) DestroyImmediate(collider);
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(body);
            PreviewRig.SetLayerRecursively(copy, 22);
            gold.ApplyTo(copy);
            // Sparkles are attached only when Create loaded a sparkle material.
            if (sparkleMaterial == null) return;
            GoldSparkles emitter = GoldSparkles.Attach(copy, sparkleMaterial, assets.Variant.NewStyle());
            if (emitter != null) emitter.Apply(assets.Preset.Settings);
        }

        float AmbientOf(Crown crown) { return AmbientSpeed * crown.SpeedShare; }

        Vector2 RandomDir()
        {
            float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        float Range(float min, float max) { return Mathf.Lerp(min, max, (float)rng.NextDouble()); }

        int LiveCount()
        {
            int count = 0;
            foreach (Crown crown in crowns) if (!crown.Dying) count++;
            return count;
        }

        /// <summary>
        /// clearance scales every required distance. With radius 45 and clearance 1.15, another
        /// live crown closer than 103.5 units, or a letter box closer than 51.75, blocks the spot.
        /// Dying crowns never block.
        /// </summary>
        bool Blocked(Vector2 p, float clearance)
        {
            float radius = Radius;
            foreach (Rect b in boxes)
            {
                Vector2 diff = p - new Vector2(Mathf.Clamp(p.x, b.xMin, b.xMax), Mathf.Clamp(p.y, b.yMin, b.yMax));
                if (diff.sqrMagnitude < radius * radius * clearance * clearance) return true;
            }
            if (hasBody)
            {
                float combined = (radius + bodyRadius) * clearance;
                Vector2 diff = p - bodyPos;
                if (diff.sqrMagnitude < combined * combined) return true;
            }
            foreach (Crown crown in crowns)
            {
                if (crown.Dying) continue;
                Vector2 diff = crown.Pos - p;
                if (diff.sqrMagnitude < 4f * radius * radius * clearance * clearance) return true;
            }
            return false;
        }

        void Reconcile()
        {
            int live = LiveCount();
            Vector2 half = frameSize * 0.5f;
            float radius = Radius;
            // The first scatter waits until the half-size exceeds the radius, so a zero-size rect
            // before layout never uses up the one-time scatter.
            if (!scattered)
            {
                if (half.x <= radius || half.y <= radius) return;
                scattered = true;
                for (; live < target; live++)
                {
                    Vector2 spot = Vector2.zero;
                    for (int attempt = 0; attempt < PlaceTries; attempt++)
                    {
                        spot = new Vector2(Range(-half.x + radius, half.x - radius),
                            Range(-half.y + radius, half.y - radius));
                        if (!Blocked(spot, 1.15f)) break;
                    }
                    Crown crown = NewCrown();
                    crown.Pos = spot;
                    crown.Vel = RandomDir() * AmbientOf(crown);
                }
                // Returning here skips the entry and removal passes on the scatter frame, since
                // the live count already equals target.
                return;
            }
            while (live < target)
            {
                Crown crown = NewCrown();
                for (int attempt = 0; attempt < PlaceTries; attempt++)
                {
                    // Edges 0 to 3 start the crown just outside the left, right, bottom or top
                    // side, one radius beyond the frame, with velocity pointing inward.
                    int edge = rng.Next(4);
                    Vector2 inward = edge == 0 ? Vector2.right : edge == 1 ? Vector2.left
                        : edge == 2 ? Vector2.up : Vector2.down;
                    float along = edge < 2 ? Range(-half.y + radius, half.y - radius)
                        : Range(-half.x + radius, half.x - radius);
                    crown.Pos = edge < 2
                        ? new Vector2(-inward.x * (half.x + radius), along)
                        : new Vector2(along, -inward.y * (half.y + radius));
                    // The inward direction is rotated by a random angle within ±35 degrees, then
                    // scaled to the crown's ambient speed.
                    float aim = Range(-EnterSpreadDeg, EnterSpreadDeg) * Mathf.Deg2Rad;
                    crown.Vel = new Vector2(
                        inward.x * Mathf.Cos(aim) - inward.y * Mathf.Sin(aim),
                        inward.x * Mathf.Sin(aim) + inward.y * Mathf.Cos(aim)) * AmbientOf(crown);
                    crowns.Remove(crown); // exclude self from its own blocked test
                    bool clash = Blocked(crown.Pos, 1.05f);
                    crowns.Add(crown);
                    if (!clash) break;
                }
                crown.Entering = true;
                // Entering crowns start at full size and slide in rather than fading in.
                crown.Appear = 1f;
                live++;
            }
            // Removal walks from the end, so the newest live crowns are marked dying first. A held
            // crown is released before it starts to fade.
            for (int i = crowns.Count - 1; i >= 0 && live > target; i--)
            {
                if (crowns[i].Dying) continue;
                if (crowns[i] == held) Release();
                crowns[i].Dying = true;
                live--;
            }
        }

        void EnsureFrame()
        {
            Vector2 size = rect.rect.size;
            // aimedSize starts at 0, so the first call always proceeds even while the rect size is
            // still zero.
            if (size == frameSize && CrownSizeUnits == aimedSize) return;
            frameSize = size;
            aimedSize = CrownSizeUnits;
            // frameSize is stored before this check, so a rect under 1 unit tall is not re-aimed
            // until its size changes.
            if (size.y < 1f) return;
            // Passes the half-height divided by CrownSizeUnits; a rect 600 units tall gives 3.
            Aim(worldRoot.position, Quaternion.identity, size.y * 0.5f / CrownSizeUnits, 2f);
        }

        void ReadLetters(float dt)
        {
            List<Rect> saved = prevBoxes;
            prevBoxes = boxes;
            boxes = saved;
            int frame = -1;
            if (letters != null) frame = letters.LetterBoxes(boxes);
            else
            {
                boxes.Clear();
                if (hasTitleBox) boxes.Add(titleBox);
            }
            if (boxVel.Length < boxes.Count)
            {
                boxVel = new Vector2[boxes.Count];
                boxGrow = new Vector2[boxes.Count];
            }
            // Velocities are estimated only when LetterBoxes returned the same value as last
            // frame, the box count is unchanged and dt is positive; otherwise every box is treated
            // as still.
            bool valid = frame == lastFrame && boxes.Count == prevBoxes.Count && dt > 0.00001f;
            lastFrame = frame;
            maxLetterSpeed = 0f;
            for (int i = 0; i < boxes.Count; i++)
            {
                if (!valid) { boxVel[i] = boxGrow[i] = Vector2.zero; continue; }
                // For example, a box centre that moved 3 units in 0.02 s gives 150 units per
                // second.
                boxVel[i] = Vector2.ClampMagnitude((boxes[i].center - prevBoxes[i].center) / dt,
                    MaxLetterPushSpeed);
                // Half the size change is used because each edge moves at half the rate the full
                // width or height grows.
                Vector2 growth = (boxes[i].size - prevBoxes[i].size) * 0.5f / dt;
                boxGrow[i] = new Vector2(
                    Mathf.Clamp(growth.x, -MaxLetterPushSpeed, MaxLetterPushSpeed),
                    Mathf.Clamp(growth.y, -MaxLetterPushSpeed, MaxLetterPushSpeed));
                // The fastest letter motion feeds the substep count in Animate, so moving letters
                // cannot tunnel through crowns.
                maxLetterSpeed = Mathf.Max(maxLetterSpeed, boxVel[i].magnitude + boxGrow[i].magnitude);
            }
        }

        protected override void Animate(float dt)
        {
            // The order matters: ReadLetters needs the clamped dt, Reconcile needs frameSize from
            // EnsureFrame, and UpdateHeld runs before stepping so a dragged crown collides at its
            // new position.
            EnsureFrame();
            dt = Mathf.Min(dt, MaxDt);
            ReadLetters(dt);
            ReadBody();
            Reconcile();
            UpdateHeld(dt);
            float radius = Radius;
            float fastest = maxLetterSpeed;
            foreach (Crown crown in crowns) if (!crown.Held) fastest = Mathf.Max(fastest, crown.Vel.magnitude);
            // Substeps are chosen so that no body moves more than half a radius per substep. For
            // example, a speed of 1500 with dt 0.05 and radius 45 gives 75 / 22.5, which rounds up
            // to 4 substeps.
            substeps = Mathf.Clamp(Mathf.CeilToInt(fastest * dt / Mathf.Max(1f, 0.5f * radius)),
                1, MaxSubsteps);
            float h = dt / substeps;
            for (int i = 0; i < substeps; i++) Step(h);
            // The loop runs backward so a crown that has fully faded can be removed in place.
            for (int i = crowns.Count - 1; i >= 0; i--)
            {
                Crown crown = crowns[i];
                if (crown.Dying)
                {
                    crown.Appear -= dt / VanishSec;
                    if (crown.Appear <= 0f) { Destroy(crown.Root.gameObject); crowns.RemoveAt(i); continue; }
                }
                else if (crown.Appear < 1f) crown.Appear = Mathf.Min(1f, crown.Appear + dt / AppearSec);
                // Smoothstep easing of Appear, so the scale starts and ends its fade gently.
                float eased = crown.Appear * crown.Appear * (3f - 2f * crown.Appear);
                crown.Root.localPosition = new Vector3(crown.Pos.x / UnitsPerWorld,
                    crown.Pos.y / UnitsPerWorld, 0f);
                crown.Root.localRotation = Quaternion.Euler(0f, 0f, crown.Angle);
                // The floor keeps the transform scale from reaching exactly zero.
                crown.Root.localScale = Vector3.one * Mathf.Max(0.001f, eased);
            }
        }

        void Step(float h)
        {
            float radius = Radius;
            Vector2 half = frameSize * 0.5f;
            // With h = 0.02 the recovery factor is about 0.99, so a speed of 300 against an
            // ambient of 50 relaxes to about 297.5 in that substep.
            float recovery = Mathf.Exp(-h / Mathf.Max(0.01f, SpeedRecoverySec));
            foreach (Crown crown in crowns)
            {
                if (crown.Held) continue;
                crown.Pos += crown.Vel * h;
                crown.Angle = Mathf.Repeat(crown.Angle + SpinDegPerSec * crown.SpinShare * h, 360f);
                if (crown.Dying) continue;
                float ambient = AmbientOf(crown);
                float speed = crown.Vel.magnitude;
                // A crown at rest is given a random direction and grows back toward ambient speed
                // along it.
                if (speed < 0.001f) crown.Vel = RandomDir() * ambient * (1f - recovery);
                else crown.Vel = crown.Vel * ((ambient + (speed - ambient) * recovery) / speed);
                // Entering crowns get a limit 2r beyond the frame edge, outside their spawn point
                // at r beyond, so they are not bounced back while crossing in. The flag clears
                // once the crown is fully inside.
                Vector2 limit = half - Vector2.one * (crown.Entering ? -2f * radius : radius);
                if (crown.Entering && Mathf.Abs(crown.Pos.x) <= half.x - radius
                    && Mathf.Abs(crown.Pos.y) <= half.y - radius) crown.Entering = false;
                // Each wall reflects only a crown moving outward, so a crown snapped onto the
                // limit is not flipped again in the next substep.
                if (crown.Pos.x < -limit.x && crown.Vel.x < 0f)
                { crown.Pos.x = -limit.x; crown.Vel.x = -crown.Vel.x * Bounce; }
                if (crown.Pos.x > limit.x && crown.Vel.x > 0f)
                { crown.Pos.x = limit.x; crown.Vel.x = -crown.Vel.x * Bounce; }
                if (crown.Pos.y < -limit.y && crown.Vel.y < 0f)
                { crown.Pos.y = -limit.y; crown.Vel.y = -crown.Vel.y * Bounce; }
                if (crown.Pos.y > limit.y && crown.Vel.y > 0f)
                { crown.Pos.y = limit.y; crown.Vel.y = -crown.Vel.y * Bounce; }
                for (int i = 0; i < boxes.Count; i++) HitLetter(crown, i, radius);
                if (hasBody) HitBody(crown, radius);
            }
            for (int a = 0; a < crowns.Count; a++)
            {
                Crown first = crowns[a];
                if (first.Dying) continue;
                for (int b = a + 1; b < crowns.Count; b++)
                {
                    Crown second = crowns[b];
                    if (second.Dying) continue;
                    // A held crown has zero mass, so it is immovable and the whole overlap and
                    // impulse go to the other crown. Two held crowns are skipped.
                    float ma = first.Held ? 0f : 1f, mb = second.Held ? 0f : 1f;
                    if (ma + mb <= 0f) continue;
                    Vector2 delta = second.Pos - first.Pos;
                    float min = 2f * radius;
                    float squared = delta.sqrMagnitude;
                    if (squared >= min * min) continue;
                    float distance = Mathf.Sqrt(squared);
                    // For centres that coincide, a random normal separates them.
                    Vector2 normal = distance > 0.00001f ? delta / distance : RandomDir();
                    float overlap = min - distance;
                    first.Pos -= normal * (overlap * ma / (ma + mb));
                    second.Pos += normal * (overlap * mb / (ma + mb));
                    float closing = Vector2.Dot(second.Vel - first.Vel, normal);
                    if (closing >= 0f) continue;
                    // With equal unit masses, the impulse equals minus the closing speed, so the
                    // two crowns exchange their normal velocities.
                    float normalImpulse = -(1f + Bounce) * closing / (ma + mb);
                    first.Vel -= normal * (normalImpulse * ma);
                    second.Vel += normal * (normalImpulse * mb);
                }
            }
        }

        void HitLetter(Crown c, int i, float r)
        {
            Rect box = boxes[i];
            Vector2 near = new Vector2(Mathf.Clamp(c.Pos.x, box.xMin, box.xMax),
                Mathf.Clamp(c.Pos.y, box.yMin, box.yMax));
            Vector2 diff = c.Pos - near;
            float squared = diff.sqrMagnitude;
            if (squared >= r * r) return;
            Vector2 normal;
            float depth;
            // When the centre lies inside the box, the crown is pushed out through the nearest
            // side by that side's distance plus the radius.
            if (squared > 0.00000001f)
            {
                float distance = Mathf.Sqrt(squared);
                normal = diff / distance;
                depth = r - distance;
            }
            else
            {
                float left = c.Pos.x - box.xMin, right = box.xMax - c.Pos.x;
                float bottom = c.Pos.y - box.yMin, top = box.yMax - c.Pos.y;
                float least = Mathf.Min(Mathf.Min(left, right), Mathf.Min(bottom, top));
                normal = least == left ? Vector2.left : least == right ? Vector2.right
                    : least == bottom ? Vector2.down : Vector2.up;
                depth = least + r;
            }
            c.Pos += normal * depth;
            // The crown reflects relative to the letter's own motion and growth along the normal.
            Vector2 push = boxVel[i] + new Vector2(normal.x * boxGrow[i].x, normal.y * boxGrow[i].y);
            float closing = Vector2.Dot(c.Vel - push, normal);
            if (closing >= 0f) return;
            c.Vel -= normal * ((1f + Bounce) * closing);
        }

        /// <summary>
        /// The body never moves, so the crown is placed exactly touching it and its normal velocity
        /// component is reflected.
        /// </summary>
        void HitBody(Crown c, float r)
        {
            Vector2 diff = c.Pos - bodyPos;
            float min = r + bodyRadius, squared = diff.sqrMagnitude;
            if (squared >= min * min) return;
            float distance = Mathf.Sqrt(squared);
            Vector2 normal = distance > 0.00001f ? diff / distance : RandomDir();
            c.Pos = bodyPos + normal * min;
            float closing = Vector2.Dot(c.Vel, normal);
            if (closing >= 0f) return;
            c.Vel -= normal * ((1f + Bounce) * closing);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Vector2 point;
            if (!PreviewRig.ScreenToLocal(rect, image.canvas, eventData.position, out point)) return;
            TryGrab(point);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Release();
        }

        /// <summary>
        /// Clicks inside a letter box never grab. The hit radius of 50 is the visual radius, larger
        /// than the collision radius. The search runs from the end, so among overlapping crowns the
        /// newest is taken.
        /// </summary>
        bool TryGrab(Vector2 p)
        {
            if (held != null) return false;
            foreach (Rect box in boxes) if (box.Contains(p)) return false;
            float hit = CrownSizeUnits * 0.5f;
            for (int i = crowns.Count - 1; i >= 0; i--)
            {
                Crown crown = crowns[i];
                if (crown.Dying) continue;
                Vector2 diff = crown.Pos - p;
                if (diff.sqrMagnitude > hit * hit) continue;
                held = crown;
                crown.Held = true;
                float ambient = AmbientOf(crown);
                // Stores the current heading at ambient speed, so a release without a drag sends
                // the crown on calmly in its old direction.
                crown.ResumeVel = crown.Vel.sqrMagnitude > 0.000001f
                    ? crown.Vel.normalized * ambient : RandomDir() * ambient;
                crown.Vel = Vector2.zero;
                grabOffset = crown.Pos - p;
                lastPointer = pressPoint = p;
                dragVel = Vector2.zero;
                dragging = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing when nothing is held, so callers can invoke it unconditionally.
        /// </summary>
        void Release()
        {
            if (held == null) return;
            Crown crown = held;
            held = null;
            crown.Held = false;
            // A drag releases with the smoothed pointer velocity capped at 4000; a plain click
            // restores ResumeVel.
            crown.Vel = dragging ? Vector2.ClampMagnitude(dragVel, MaxFlickSpeed) : crown.ResumeVel;
            dragging = false;
        }

        bool PointerLocal(out Vector2 local)
        {
            local = Vector2.zero;
            return Input.mousePresent && PreviewRig.ScreenToLocal(rect, image.canvas,
                Input.mousePosition, out local);
        }

        void UpdateHeld(float dt)
        {
            if (held == null) return;
            // Polling the button releases the crown even if no OnPointerUp reaches this component.
            if (!Input.GetMouseButton(0)) { Release(); return; }
            Vector2 local;
            if (!PointerLocal(out local)) return;
            if (!dragging && (local - pressPoint).sqrMagnitude > DragThreshold * DragThreshold)
                dragging = true;
            if (dt > 0.00001f)
            {
                Vector2 estimate = (local - lastPointer) / dt;
                // The smoothing weight is 1 - exp(-dt / 0.06), about 0.23 at dt = 0.016. Velocity
                // is tracked before the drag threshold too, so the first flick is not zero.
                dragVel = Vector2.Lerp(dragVel, estimate,
                    1f - Mathf.Exp(-dt / DragVelocitySec));
            }
            lastPointer = local;
            if (!dragging) return;
            held.Pos = local + grabOffset;
            // The held crown's velocity is set even though Step does not integrate it, because the
            // crown-to-crown impulse reads it and dragging it shoves other crowns.
            held.Vel = dragVel;
        }

        protected override void OnHiddenChanged(bool nowHidden)
        {
            // A hidden swarm can miss the mouse-up, so any held crown is released.
            if (nowHidden) Release();
        }

        void OnApplicationFocus(bool focused)
        {
            // Losing focus can swallow the mouse-up, so the crown is handed back to the
            // simulation.
            if (!focused) Release();
        }
    }
}
