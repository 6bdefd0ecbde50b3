/*
 * Replaces the banner's text title with a lit 3D model whose children named Frame01, Frame02 and
 * so on are alternative letter sets, shown one at a time. Create derives white and gold material
 * settings, loads beat times, builds the rig, then finds, orients and centers the frames. It sizes
 * the rect from the text title's measured width before hiding that text. Each Animate tick
 * advances the frame by the song beats crossed since the last tick, places the shown letters from
 * noise and cursor pull, and eases the material between white and gold. FindFrames sizes the
 * per-letter scratch arrays that PlaceLetters, Avoid and Wanted share.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    // The run banner as a lit 3D title, built on the same rig base as
    // TitleCrown.
    public class TitleMesh : TitleRig
    {
        /// <summary>
        /// The model is scaled so its width is twice the text title's measured width.
        /// </summary>
        private const float WidthOfTitle = 2f;
        private const float DepthScale = 1f;
        /// <summary>
        /// Wander amplitude as a fraction of model height: ±12% sideways and vertically, half that
        /// in depth.
        /// </summary>
        private const float WanderOfHeight = 0.12f;
        private const float WanderRate = 0.35f;

        private static readonly Vector3 WorldPosition = PreviewRig.RigBasePosition + new Vector3(0f, -2500f, 0f);
        private static readonly Vector2 ShadowOfHeight = new Vector2(0.06f, -0.08f);
        private static readonly Vector3 ModelFront = Vector3.forward;
        /// <summary>
        /// Only whole names like Frame01 or Frame7 match; the captured digits set the order.
        /// </summary>
        private static readonly Regex FrameName = new Regex(@"^Frame(\d+)$");

        // An embedded resource: the beats file ships inside the DLL, no loose
        // path to resolve.
        private const string BeatsResource = "RoguelikeMode.shader_config.title-beats.json";
        /// <summary>
        /// Every song position is read 10 ms earlier before it is compared with the beat list.
        /// </summary>
        private const float BeatOffsetSec = -0.01f;
        /// <summary>
        /// A forward jump over 0.25 s between ticks counts as a seek and steps nothing.
        /// </summary>
        private const float MaxBeatGapSec = 0.25f;
        /// <summary>
        /// A backward jump counts as a loop only when the previous position lay within the song's
        /// last second.
        /// </summary>
        private const float LoopWindowSec = 1f;

        private const float CursorRangeOfHeight = 0.5f;
        private const float CursorSnap = 0.5f;
        /// <summary>
        /// At full weight a letter grows by 1 + 0.9 × weight; weight tops out at CursorSnap, so the
        /// largest scale is 1.45.
        /// </summary>
        private const float CursorInflate = 0.9f;
        private const float CursorCoreOfHeight = 0.25f;
        private const float AvoidStrength = 0.14f;
        /// <summary>
        /// Sequential separation passes per tick; each pass closes part of the remaining overlap.
        /// </summary>
        private const int AvoidPasses = 8;
        private const float AvoidProximityMax = 4f;
        private const float PadOfHeight = 0.6f;
        private const float SparkleSizeScale = 0.5f;
        /// <summary>
        /// A complete white-to-gold fade takes 0.35 s.
        /// </summary>
        private const float GoldFadeSec = 0.35f;

        private const float FovDeg = 5f;

        /// <summary>
        /// depth scales the model along z by DepthScale; holder beneath it carries the orientation
        /// and the centering shift.
        /// </summary>
        private Transform depth;
        private Transform holder;
        private TextMeshProUGUI title;
        private readonly List<GameObject> frames = new List<GameObject>();
        private readonly List<Letter[]> letters = new List<Letter[]>();
        /// <summary>
        /// Index into both frames and letters, kept in range by the modulo in StepOnBeats.
        /// </summary>
        private int frame;
        /// <summary>
        /// While negative, the song's beats drive the frame.
        /// </summary>
        private int pinnedFrame = -1;
        private float wanderClock;
        /// <summary>
        /// World size of all frames' combined bounds, at least 0.001 per axis so the divisions in
        /// Layout stay finite.
        /// </summary>
        private Vector3 textSize;
        private float textWidth;
        /// <summary>
        /// UI units per world unit, set by Layout and used by CursorWorld and LetterBoxes.
        /// </summary>
        private float unitsPerWorld = 1f;
        private float[] beats = new float[0];
        /// <summary>
        /// A value of -1 means no earlier sample, so the next sample only records and steps
        /// nothing.
        /// </summary>
        private float lastSongTime = -1f;
        private float songTime = -1f;
        private int beatsFired;

        // Per-letter scratch, reused every frame.
        private Vector3[] placed = new Vector3[0];
        /// <summary>
        /// Noise-only positions before the cursor pull; their differences set each pair's
        /// separation direction.
        /// </summary>
        private Vector2[] rest = new Vector2[0];
        private float[] weights = new float[0];
        private float[] scales = new float[0];
        private float worstOverlap;
        private bool cursorActive;
        private float maxWeight;

        private GoldMaterial.Settings whiteSettings;
        private GoldMaterial.Settings goldSettings;
        /// <summary>
        /// goldT is the current blend, 0 white to 1 gold; goldTarget is where FadeGold moves it.
        /// </summary>
        private float goldT;
        private float goldTarget;

        // The 3D title for the pause banner, the text title hidden. Null when
        // the asset or its frame children are missing; the text title stays on.
        public static TitleMesh Create(Transform parent, TextMeshProUGUI title)
        {
            if (parent == null || title == null) return null;
            RigAssets assets = LoadAssets("Assets/Models/RoguelikeTitle.fbx", "3D title");
            if (assets == null) return null;
            GoldMaterial.Settings settings = assets.Preset.Settings.Clone();
            settings.SparkleSize *= SparkleSizeScale;
            // The sparkle size is halved before goldSettings is cloned, so both settings share it;
            // only the white settings then lose saturation and take full value.
            GoldMaterial.Settings goldSettings = settings.Clone();
            settings.Saturation = 0f;
            settings.Value = 1f;
            TitleMesh tm = Spawn<TitleMesh>("TitleMesh", parent, title, assets);
            tm.title = title;
            tm.whiteSettings = settings;
            tm.goldSettings = goldSettings;
            // A missing or unreadable beats file leaves beats empty, so StepOnBeats never steps.
            tm.LoadBeats(LowPolyTheme.ReadEmbedded(BeatsResource), "embedded");
            tm.BuildRig("TitleMeshRig", WorldPosition, FovDeg);
            tm.depth = new GameObject("Depth").transform;
            tm.depth.SetParent(tm.worldRoot, false);
            tm.holder = new GameObject("Holder").transform;
            tm.holder.SetParent(tm.depth, false);
            tm.AddModel(tm.holder, assets, settings, "RoguelikeTitle");
            if (!tm.FindFrames())
            {
                // A titleless banner reads as a bug; the text title, still
                // enabled, reads as the theme.
                Log.Warn("3D title model has no Frame01.. children; the text title stays.");
                Destroy(tm.gameObject);
                return null;
            }
            // Orient runs before Center, which measures bounds after the rotation; Center must
            // precede Layout, which reads textSize.
            tm.Orient();
            tm.Center();
            // Center leaves every frame active to measure them, so ShowFrame(0) has to follow it.
            tm.ShowFrame(0);
            tm.AddSparkles(assets, settings);
            tm.Layout();
            tm.AddShadow(tm.shadowOffset, 0.55f);
            // The text title is hidden only once the 3D title is complete.
            title.enabled = false;
            return tm;
        }

        private bool FindFrames()
        {
            List<KeyValuePair<int, GameObject>> ordered = new List<KeyValuePair<int, GameObject>>();
            foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
            {
                Match match = FrameName.Match(child.name);
                if (match.Success)
                    ordered.Add(new KeyValuePair<int, GameObject>(int.Parse(match.Groups[1].Value), child.gameObject));
            }
            // Sorted by number, so Frame2 precedes Frame10.
            ordered.Sort((x, y) => x.Key.CompareTo(y.Key));
            int most = 0;
            foreach (KeyValuePair<int, GameObject> pair in ordered)
            {
                frames.Add(pair.Value);
                // Each MeshRenderer under a frame is one letter, and its transform is what
                // PlaceLetters moves.
                MeshRenderer[] renderers = pair.Value.GetComponentsInChildren<MeshRenderer>(true);
                Letter[] row = new Letter[renderers.Length];
                for (int i = 0; i < renderers.Length; i++)
                {
                    Transform letter = renderers[i].transform;
                    row[i] = new Letter
                    {
                        Transform = letter,
                        Renderer = renderers[i],
                        Base = letter.localPosition,
                        BaseScale = letter.localScale,
                        Index = LetterIndex(letter.name)
                    };
                }
                letters.Add(row);
                most = Mathf.Max(most, row.Length);
            }
            placed = new Vector3[most];
            rest = new Vector2[most];
            weights = new float[most];
            scales = new float[most];
            // With no frames this returns false and Create destroys the object.
            return frames.Count > 0;
        }

        // Turn the model to face the camera, with the line from its first
        // letter to its last running across the screen.
        private void Orient()
        {
            Vector3 first = Vector3.zero;
            Vector3 last = Vector3.zero;
            int firstIndex = int.MaxValue;
            int lastIndex = int.MinValue;
            // First and last letters are the lowest and highest Index in frame 0, taken in
            // model-local space.
            foreach (Letter letter in letters[0])
            {
                Vector3 anchor = model.transform.InverseTransformPoint(letter.Transform.position);
                if (letter.Index < firstIndex) { firstIndex = letter.Index; first = anchor; }
                if (letter.Index > lastIndex) { lastIndex = letter.Index; last = anchor; }
            }
            // The part along ModelFront is removed so the reading line lies in the model's face
            // plane; a degenerate line falls back to Vector3.right.
            Vector3 along = Vector3.ProjectOnPlane(last - first, ModelFront);
            if (along.sqrMagnitude < 1e-8f) along = Vector3.right;
            along.Normalize();
            // The up vector, Cross(along, ModelFront), is perpendicular to both the reading line
            // and the face normal.
            Quaternion target = Quaternion.LookRotation(-ModelFront, Vector3.Cross(along, ModelFront));
            holder.localRotation = Quaternion.Inverse(model.transform.localRotation * target);
        }

        private static int LetterIndex(string name)
        {
            string[] split = name.Split('_');
            // "X_12" gives 12; names without a numeric second part fall back to their hash code,
            // which still serves as a noise seed and tie order.
            return split.Length >= 2 && int.TryParse(split[1], out int number) ? number : name.GetHashCode();
        }

        private void Center()
        {
            // Every frame is switched on so the measured bounds span all of them.
            foreach (GameObject f in frames) f.SetActive(true);
            bool any = false;
            Bounds bounds = new Bounds();
            foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!any) { bounds = renderer.bounds; any = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            if (!any) bounds = new Bounds(worldRoot.position, Vector3.one);
            // Shifts the holder so the combined bounds' center lands on worldRoot.
            holder.position += worldRoot.position - bounds.center;
            textSize = Vector3.Max(bounds.size, Vector3.one * 0.001f);
            foreach (Letter[] row in letters)
                for (int i = 0; i < row.Length; i++)
                    row[i].HalfWidth = row[i].Renderer != null ? row[i].Renderer.bounds.extents.x : 0f;
        }

        // The lit title roughly twice the text title's width, the camera close
        // enough that only the padding reaches the screen rim; the rect grows
        // by the model's depth and wander so nothing is clipped.
        private void Layout()
        {
            // Forces a mesh update so textBounds reflects the current text.
            title.ForceMeshUpdate();
            Bounds shown = title.textBounds;
            // Bounds wider than 1 unit are trusted; otherwise the preferred width is used with no
            // center offset.
            bool charBounds = shown.size.x > 1f;
            float width = charBounds ? shown.size.x : title.preferredWidth;
            Vector2 center = title.rectTransform.anchoredPosition
                + (charBounds ? (Vector2)shown.center : Vector2.zero);
            textWidth = width * WidthOfTitle;
            // Example: a 300-unit text gives textWidth 600; a model 6 wide then gets 100 UI units
            // per world unit.
            unitsPerWorld = textWidth / textSize.x;
            float textHeight = textSize.y * unitsPerWorld;
            float pad = 0.375f;
            // Each side pads by 1.095 times the text height.
            float sidePad = textHeight * (0.72f + pad);
            float model = textSize.z * 0.5f * DepthScale * 1.45f;
            float overhang = model + WanderOfHeight * textSize.y * 0.5f;
            float half = Mathf.Tan(FovDeg * 0.5f * Mathf.Deg2Rad);
            // Camera distance at which the padded height fills the 5° view: half the height in
            // world units over tan(2.5°) ≈ 0.0437.
            float vertical = (textHeight + 2f * sidePad) / unitsPerWorld * 0.5f / half;
            // The rect grows by the ratio of depth and wander overhang to that distance, so the
            // nearer parts of the model are not clipped.
            float covering = 1f + overhang / vertical;
            rect.sizeDelta = new Vector2(textWidth + 2f * sidePad, textHeight + 2f * sidePad) * covering;
            rect.anchoredPosition = center;
            shadowOffset = ShadowOfHeight * textHeight;
            depth.localScale = new Vector3(1f, 1f, DepthScale);
            // A narrow lens, held fixed, so the title reads nearly flat.
            cam.fieldOfView = FovDeg;
            float restDepth = textSize.magnitude * 1.45f * DepthScale
                + 2f * WanderOfHeight * textSize.y;
            Aim(worldRoot.position, Quaternion.identity,
                rect.sizeDelta.y / unitsPerWorld * 0.5f, restDepth);
        }

        private void ShowFrame(int index)
        {
            frame = index;
            // Exactly one frame is active at a time.
            for (int i = 0; i < frames.Count; i++) frames[i].SetActive(i == index);
        }

        protected override void Animate(float dt)
        {
            if (pinnedFrame < 0) StepOnBeats();
            PlaceLetters(dt);
            FadeGold(dt);
        }

        // Fade toward gold (true) or back to white (false); `instant` snaps
        // without animating, for the scene's first frame.
        public void SetGold(bool on, bool instant)
        {
            goldTarget = on ? 1f : 0f;
            // A non-instant call only sets the target; an instant call matching the current blend
            // skips reapplying.
            if (!instant || goldT == goldTarget) return;
            goldT = goldTarget;
            ApplyGold();
        }

        private void FadeGold(float dt)
        {
            if (goldT == goldTarget) return;
            // Steps by dt / 0.35, so 0 reaches 1 in 0.35 s.
            goldT = Mathf.MoveTowards(goldT, goldTarget, dt / GoldFadeSec);
            ApplyGold();
        }

        // Hue takes the gold one, saturation and value ease between the two
        // settings; the sparkles take the same blend.
        private void ApplyGold()
        {
            if (whiteSettings == null || goldSettings == null) return;
            // SmoothStep eases the blend at both ends.
            float s = Mathf.SmoothStep(0f, 1f, goldT);
            GoldMaterial.Settings material = whiteSettings.Clone();
            material.Hue = goldSettings.Hue;
            material.Saturation = Mathf.Lerp(whiteSettings.Saturation, goldSettings.Saturation, s);
            material.Value = Mathf.Lerp(whiteSettings.Value, goldSettings.Value, s);
            if (gold != null) gold.Apply(material);
            if (sparkles != null) sparkles.Apply(material);
        }

        // Shown letters step on the menu song's beats: one frame per beat. A
        // forward jump larger than a beat gap (a stall or a seek) resynchronises
        // without stepping; a wrap from the song's end back to its start counts
        // the beats on both sides of the loop.
        private void StepOnBeats()
        {
            float raw, length;
            // With no song position, both times reset so the next valid sample only records.
            if (!MenuAudio.TryMenuSongPosition(out raw, out length))
            {
                lastSongTime = songTime = -1f;
                return;
            }
            float song = raw + BeatOffsetSec;
            songTime = song;
            float previous = lastSongTime;
            lastSongTime = song;
            // The first sample after a reset, or an empty beat list, only records the time.
            if (previous < 0f || beats.Length == 0) return;
            int fired = 0;
            if (song >= previous)
            {
                if (song - previous > MaxBeatGapSec) return;
                fired = CountBeats(previous, song);
            }
            else if (previous > length + BeatOffsetSec - LoopWindowSec && song < 0.24f)
            {
                fired = CountBeats(previous, float.MaxValue) + CountBeats(float.MinValue, song);
            }
            if (fired == 0) return;
            beatsFired += fired;
            // Several beats in one tick advance several frames at once, wrapping past the last
            // frame.
            ShowFrame((frame + fired) % frames.Count);
        }

        private int CountBeats(float after, float upTo)
        {
            int total = 0;
            foreach (float beat in beats)
                if (beat > after && beat <= upTo) total++;
            return total;
        }

        // The beats JSON; a file that fails to read leaves the title at frame 0.
        private class BeatFile
        {
            public string Song { get; set; }
            public float Length { get; set; }
            public float[] Beats { get; set; }
        }

        private struct Letter
        {
            public Transform Transform;
            public MeshRenderer Renderer;
            public Vector3 Base;
            public Vector3 BaseScale;
            public int Index;
            public float HalfWidth;
        }

        private bool LoadBeats(string json, string source)
        {
            if (string.IsNullOrEmpty(json))
            {
                Log.Warn("3D title: no beats file (" + source + "); the title holds its first frame.");
                return false;
            }
            try
            {
                BeatFile file = JsonConvert.DeserializeObject<BeatFile>(json);
                // A file without Beats still loads, as an empty list that never steps.
                List<float> moments = new List<float>(file != null && file.Beats != null ? file.Beats : new float[0]);
                moments.Sort();
                beats = moments.ToArray();
                // Resets the previous sample so new beats are never compared against a stale time.
                lastSongTime = -1f;
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("3D title: the beats file (" + source + ") is unreadable: " + e.Message);
                return false;
            }
        }

        // Every letter of the shown frame wanders on Perlin noise, one sample
        // per axis; near the cursor letters are pulled in and swell, then
        // pushed apart so they don't overlap.
        private void PlaceLetters(float dt)
        {
            Letter[] row = letters[frame];
            int count = row.Length;
            float height = textSize.y;
            // Wraps at 1000 to keep the noise input bounded.
            wanderClock = Mathf.Repeat(wanderClock + dt * WanderRate, 1000f);
            float amplitude = WanderOfHeight * height;
            for (int i = 0; i < count; i++)
            {
                Transform letter = row[i].Transform;
                Vector3 basePosition = letter.parent != null
                    ? letter.parent.TransformPoint(row[i].Base) : row[i].Base;
                // Seeds 17.31 apart per letter, with extra offsets per axis, keep letters and axes
                // from moving in step.
                float seed = row[i].Index * 17.31f;
                // PerlinNoise output is remapped from about 0..1 to about -1..1, with depth at
                // half amplitude.
                Vector3 wander = amplitude <= 0f ? Vector3.zero : new Vector3(
                    Mathf.PerlinNoise(seed, wanderClock) * 2f - 1f,
                    Mathf.PerlinNoise(seed + 5.7f, wanderClock + 3.1f) * 2f - 1f,
                    (Mathf.PerlinNoise(seed + 11.3f, wanderClock + 7.9f) * 2f - 1f) * 0.5f) * amplitude;
                placed[i] = basePosition + wander;
                rest[i] = placed[i];
                weights[i] = 0f;
                scales[i] = 1f;
            }
            Vector2 cursor = Vector2.zero;
            // Full pull inside the core, tapering to none at the range's edge.
            float range = CursorRangeOfHeight * height;
            cursorActive = range > 0f && CursorWorld(out cursor);
            maxWeight = 0f;
            worstOverlap = 0f;
            if (cursorActive)
            {
                // Example with height 1: core 0.25, range 0.5; a letter 0.375 away sits halfway,
                // smoothstep gives 0.5, weight 0.5 × 0.5 = 0.25, so it moves a quarter of the way
                // to the cursor and scales to 1.225.
                float core = Mathf.Min(CursorCoreOfHeight * height, CursorSnap * range);
                for (int i = 0; i < count; i++)
                {
                    Vector2 offset = cursor - (Vector2)placed[i];
                    weights[i] = Mathf.Clamp01(CursorSnap) * (1f - Smoothstep(core, range, offset.magnitude));
                    // Only x and y move; depth keeps its wandered value.
                    placed[i] += (Vector3)(offset * weights[i]);
                    scales[i] = 1f + CursorInflate * weights[i];
                    maxWeight = Mathf.Max(maxWeight, weights[i]);
                }
                Avoid(row, count);
            }
            for (int i = 0; i < count; i++)
            {
                Transform letter = row[i].Transform;
                // Positions return to parent-local space, the inverse of the conversion above.
                letter.localPosition = letter.parent != null ? letter.parent.InverseTransformPoint(placed[i]) : placed[i];
                letter.localScale = row[i].BaseScale * scales[i];
            }
        }

        // Separate letters along their rest line just enough that neither
        // overlaps the other, each share inverse to the apparent scale;
        // `worstOverlap` keeps the deepest gap left once the passes stop.
        private void Avoid(Letter[] row, int n)
        {
            for (int pass = 0; pass < AvoidPasses; pass++)
            {
                for (int i = 0; i < n; i++)
                {
                    for (int j = i + 1; j < n; j++)
                    {
                        float wanted = Wanted(row, i, j, out Vector2 dir);
                        // Current separation measured along the rest direction in the view plane.
                        float gap = Vector2.Dot((Vector2)(placed[j] - placed[i]), dir);
                        float shortfall = wanted - gap;
                        if (shortfall <= 1e-6f) continue;
                        // The closer the pair, the harder the push, capped at
                        // AvoidProximityMax.
                        float proximity = Mathf.Min(AvoidProximityMax, wanted / Mathf.Max(gap, wanted / AvoidProximityMax));
                        float push = shortfall * Mathf.Min(1f, AvoidStrength * proximity);
                        // A larger letter takes the larger share, so its partner moves more and
                        // the larger letter less.
                        float share = scales[i] / (scales[i] + scales[j]);
                        placed[i] -= (Vector3)(dir * push * (1f - share));
                        placed[j] += (Vector3)(dir * push * share);
                    }
                }
            }
            // After all passes, the deepest remaining shortfall across every pair is recorded.
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    float wanted = Wanted(row, i, j, out Vector2 dir);
                    worstOverlap = Mathf.Max(worstOverlap,
                        wanted - Vector2.Dot((Vector2)(placed[j] - placed[i]), dir));
                }
            }
        }

        // The gap two letters take: their rest distance plus each letter's
        // half-width times its growth, so a swelling letter carries the room
        // its scale needs. dir runs from letter i toward letter j.
        private float Wanted(Letter[] row, int i, int j, out Vector2 dir)
        {
            Vector2 rest = this.rest[j] - this.rest[i];
            float length = rest.magnitude;
            dir = length > 1e-5f ? rest / length
                : new Vector2(row[j].Index > row[i].Index ? 1f : -1f, 0f);
            return length
                + row[i].HalfWidth * (scales[i] - 1f)
                + row[j].HalfWidth * (scales[j] - 1f);
        }

        private static float Smoothstep(float edge0, float edge1, float x)
        {
            // Equal or reversed edges act as a step at edge0.
            if (edge1 <= edge0) return x < edge0 ? 0f : 1f;
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        // The cursor in the title's own units, in the plane the letters
        // settle onto.
        private bool CursorWorld(out Vector2 world)
        {
            world = Vector2.zero;
            if (!Input.mousePresent) return false;
            if (!PreviewRig.ScreenToLocal(rect, image != null ? image.canvas : null,
                (Vector2)Input.mousePosition, out Vector2 local)) return false;
            // UI offset from the rect's pivot, divided by unitsPerWorld, becomes a world offset
            // from worldRoot.
            world = (Vector2)worldRoot.position + local / unitsPerWorld;
            return true;
        }

        // The shown frame's letter boxes in UI pixels, for the light-shafts.
        public int LetterBoxes(List<Rect> into)
        {
            into.Clear();
            // With no frames the list stays empty.
            if (letters.Count == 0) return frame;
            // Each letter's world bounds, flattened onto the view plane and
            // mapped into the rect's anchored space.
            Vector2 origin = worldRoot.position;
            Vector2 anchor = rect.anchoredPosition;
            Letter[] row = letters[frame];
            for (int i = 0; i < row.Length; i++)
            {
                MeshRenderer renderer = row[i].Renderer;
                if (renderer == null) continue;
                Bounds b = renderer.bounds;
                // z is dropped; offsets from worldRoot are scaled to UI units and shifted by the
                // rect's anchored position.
                Vector2 min = (Vector2)b.min - origin;
                Vector2 max = (Vector2)b.max - origin;
                Vector2 p0 = min * unitsPerWorld + anchor;
                Vector2 p1 = max * unitsPerWorld + anchor;
                into.Add(Rect.MinMaxRect(p0.x, p0.y, p1.x, p1.y));
            }
            return frame;
        }

        // For the banner's one post-build relayout.
        public void Relayout() { Layout(); }
    }
}
