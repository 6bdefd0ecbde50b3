/*
 * Drives one private copy of a low-poly shader material and keeps the motion of many copies in
 * step. Apply turns a Settings object into shader properties and joins a shared MotionClock keyed
 * by the motion speeds. Each Tick advances that clock at most once per frame, then writes the
 * time, spin, scroll and light angle, the quad size, the cursor and the reveal progress. Every
 * write goes through a MaterialPair rebuilt just before, so the base copy and the material the UI
 * is actually rendering with receive the same values. Clocks live in a static dictionary with
 * reference counts, so Destroy must be called to leave a clock and free the material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>The low-poly material driver. Each owner gets its own copy of the source material.
    /// Apply() pushes the settings and joins the motion clock for its speeds. Tick() advances a frame:
    /// it pushes the clock's carriers, the quad size and cursor when they change, and plays the reveal.
    /// PlayIn(), Hide() and ShowNow() drive the reveal. Destroy() releases the material.</summary>
    /// <remarks>The time, spin, scroll and light orbit are integrated on a clock shared by every driver
    /// with the same speeds, so drivers on one clock stay in step, and a speed change carries the
    /// current values over to the new clock.</remarks>
    public class LowPolyMaterial
    {
        /// <summary>The values pushed to one material. The hue, saturation and value make the base
        /// colour, the opacity is its alpha. The warp, spin, scroll and orbit speeds drive the clock.</summary>
        public class Settings
        {
            public float Hue = 0.62f;
            public float Saturation = 0.55f;
            public float Value = 0.45f;
            public float Opacity = 1f;
            public float LightStrength = 0.7f;
            public float LightAngle = 135f;
            public float LightOrbit;
            public float CellSize = 90f;
            public float WarpStrength = 0.5f;
            public float WarpSpeed = 1f;
            public float Relief = 0.35f;
            public float EdgeStrength;
            public float VertexSize;
            public float FlowStrength = 0.5f;
            public float FlowScale = 8f;
            public float SpinSpeed;
            public float SwayAngle;
            public float ScrollSpeed;
            public float ScrollAngle;
            public float WaveStrength;
            public float WaveSpeed = 1f;
            public float CursorStrength;
            public float CursorRange = 6f;
            public float RevealSpeed;
            public float RevealAngle;
            public float Seed;

            public static Settings Defaults() => new Settings();
            public Settings Clone() => (Settings)MemberwiseClone();
        }

        /// <summary>The reveal state, public so a host can check whether a reveal has finished.</summary>
        public enum Reveal { Shown, In, Out, Hidden }

        /// <summary>The point at which the animation time wraps back, so the float stays small.</summary>
        public const float ClockWrapSec = 3840f;

        /// <summary>
        /// Parks the cursor far outside any quad, in pixel units. It is written whenever the cursor
        /// effect is off or no pointer can be mapped.
        /// </summary>
        public static readonly Vector4 FarCursor = new Vector4(-100000f, -100000f, 0f, 0f);

        /// <summary>
        /// Looked up once, so every set uses the int overloads rather than hashing a name each
        /// frame.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int LightStrengthId = Shader.PropertyToID("_LightStrength");
        private static readonly int CellSizeId = Shader.PropertyToID("_CellSize");
        private static readonly int WarpStrengthId = Shader.PropertyToID("_WarpStrength");
        private static readonly int WarpSpeedId = Shader.PropertyToID("_WarpSpeed");
        private static readonly int ReliefId = Shader.PropertyToID("_Relief");
        private static readonly int EdgeStrengthId = Shader.PropertyToID("_EdgeStrength");
        private static readonly int VertexSizeId = Shader.PropertyToID("_VertexSize");
        private static readonly int FlowStrengthId = Shader.PropertyToID("_FlowStrength");
        private static readonly int FlowScaleId = Shader.PropertyToID("_FlowScale");
        private static readonly int SwayAngleId = Shader.PropertyToID("_SwayAngle");
        private static readonly int WaveStrengthId = Shader.PropertyToID("_WaveStrength");
        private static readonly int WaveSpeedId = Shader.PropertyToID("_WaveSpeed");
        private static readonly int CursorStrengthId = Shader.PropertyToID("_CursorStrength");
        private static readonly int CursorRangeId = Shader.PropertyToID("_CursorRange");
        private static readonly int RevealAngleId = Shader.PropertyToID("_RevealAngle");
        private static readonly int SeedId = Shader.PropertyToID("_Seed");
        private static readonly int CursorPosId = Shader.PropertyToID("_CursorPos");
        private static readonly int AnimTimeId = Shader.PropertyToID("_AnimTime");
        private static readonly int SpinAngleId = Shader.PropertyToID("_SpinAngle");
        private static readonly int ScrollOffsetId = Shader.PropertyToID("_ScrollOffset");
        private static readonly int LightAngleId = Shader.PropertyToID("_LightAngle");
        private static readonly int QuadSizeId = Shader.PropertyToID("_QuadSize");
        private static readonly int RevealTId = Shader.PropertyToID("_RevealT");
        private static readonly int RevealModeId = Shader.PropertyToID("_RevealMode");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        internal static readonly int CullModeId = Shader.PropertyToID("_CullMode");
        private static readonly int ZTestId = Shader.PropertyToID("_ZTest");
        private static readonly int UvFromObjectId = Shader.PropertyToID("_UvFromObject");
        private static readonly int FaceRectId = Shader.PropertyToID("_FaceRect");
        private static readonly int FaceUAxisId = Shader.PropertyToID("_FaceUAxis");
        private static readonly int FaceVAxisId = Shader.PropertyToID("_FaceVAxis");
        private static readonly int HiddenColorId = Shader.PropertyToID("_HiddenColor");

        /// <summary>
        /// The private copy made in the constructor, null after Destroy. Every method that writes
        /// checks it first.
        /// </summary>
        public Material Mat { get; private set; }
        public Reveal RevealState { get; private set; }
        /// <summary>Whether the cursor effect is on, so the host can track the cursor only when it would be read.</summary>
        public bool CursorWanted => cursorStrength > 0f;

        /// <summary>The motion carriers shared by every driver with the same key. Advance runs at most once
        /// per frame however many drivers tick it, which keeps them in step. The time wraps at
        /// ClockWrapSec, the spin and orbit at 360 degrees and the scroll at ScrollWrapCells.</summary>
        private sealed class MotionClock
        {
            public MotionKey Key;
            /// <summary>
            /// Counts the drivers on this clock. ReleaseClock removes the clock from the shared
            /// dictionary when the count reaches zero.
            /// </summary>
            public int Refs;
            private FrameGate gate;
            public int Frame => gate.Frame;
            /// <summary>
            /// The last scaled frame step. It is kept so every driver ticking this clock in the
            /// same frame steps its reveal by the same amount, even though only the first call
            /// advances.
            /// </summary>
            public float Dt;
            public float Time;
            public float Spin;
            public Vector2 Scroll;
            public float Orbit;
            public Vector2 ScrollVel;
            public void Advance()
            {
                // Only the first driver to tick in a frame gets through. Later callers read the
                // carriers that were already advanced.
                if (!gate.Pass())
                {
                    return;
                }
                // Uses unscaled delta, so the motion keeps running while Time.timeScale is zero or
                // slowed. The warp speed scales it, e.g. 0.016 s at speed 2 gives 0.032 s of
                // pattern time.
                float dtScaled = UnityEngine.Time.unscaledDeltaTime * Key.Speed;
                Dt = dtScaled;
                Time += dtScaled;
                // Wraps by subtraction rather than a reset, so the remainder carries over: 3839.99
                // plus 0.02 gives about 0.01.
                if (Time >= ClockWrapSec)
                {
                    Time -= ClockWrapSec;
                }
                // Mathf.Repeat keeps the angle in [0, 360) for negative speeds too, e.g. 10 minus
                // 15 becomes 355.
                Spin = Mathf.Repeat(Spin + Key.SpinSpeed * dtScaled, 360f);
                Orbit = Mathf.Repeat(Orbit + Key.OrbitSpeed * dtScaled, 360f);
                Scroll += ScrollVel * dtScaled;
                // Each axis folds back by one ScrollWrapCells once its magnitude exceeds it, e.g.
                // x = 65537 becomes 1 and x = −65537 becomes −1.
                if (Mathf.Abs(Scroll.x) > ScrollWrapCells)
                {
                    Scroll.x -= Mathf.Sign(Scroll.x) * ScrollWrapCells;
                }
                if (Mathf.Abs(Scroll.y) > ScrollWrapCells)
                {
                    Scroll.y -= Mathf.Sign(Scroll.y) * ScrollWrapCells;
                }
            }
        }

        private MotionClock clock;
        private static readonly Dictionary<MotionKey, MotionClock> clocks = new Dictionary<MotionKey, MotionClock>();
        private const float ScrollWrapCells = 65536f;
        private float lightAngle = 135f;
        private float cursorStrength;
        private float revealSpeed;
        /// <summary>
        /// The swipe moves revealT from RevealLo to RevealHi. The value 2 is written for fully
        /// shown and −1 for fully hidden, both outside that range.
        /// </summary>
        private const float RevealLo = -0.2f;
        private const float RevealHi = 1.2f;
        private const float HoldHiddenSec = 0.5f;
        /// <summary>
        /// Starts at the fully-shown value, so a driver that never plays a reveal stays shown.
        /// </summary>
        private float revealT = 2f;
        private float hold;
        private bool playing;
        /// <summary>
        /// Starts at a size no real rect has, so the first Tick always writes the quad size.
        /// </summary>
        private Vector2 pushedQuad = new Vector2(-1f, -1f);
        /// <summary>
        /// Supplies the material the host renders with. When it is null or returns the base copy,
        /// writes go to the base copy only.
        /// </summary>
        public Func<Material> RenderMaterial;
        /// <summary>
        /// Records of the last values written, so Tick can skip sets that would not change
        /// anything. While pushedAny is false, nothing is recorded yet.
        /// </summary>
        private bool pushedAny;
        private float pushedSpin, pushedLightAngle;
        private Vector2 pushedScroll;
        private Vector4 pushedCursor;
        private float pushedRevealT, pushedRevealMode;
        private bool revealPushedOnce;

        public LowPolyMaterial(Material source)
        {
            // Copying the source means settings written here never alter the shared asset or other
            // drivers' materials.
            Mat = new Material(source);
            RevealState = Reveal.Shown;
        }

        /// <summary>The shader name, so a host can check it is the right pairing before binding it.</summary>
        public string ShaderName => Mat != null && Mat.shader != null ? Mat.shader.name : null;

        /// <summary>Sets up the material once for drawing on a mesh face: depth write on, opaque blend,
        /// back-face culling, UVs from object space over faceRect along the given axes, and the colour
        /// shown while hidden.</summary>
        public void ConfigureForMesh(Vector4 faceRect, Vector4 uAxis, Vector4 vAxis, Color hiddenColor)
        {
            if (Mat == null)
            {
                return;
            }
            Mat.SetFloat(ZWriteId, 1f);
            Mat.SetFloat(SrcBlendId, 1f);
            Mat.SetFloat(DstBlendId, 0f);
            Mat.SetFloat(CullModeId, 2f);
            Mat.SetFloat(ZTestId, 4f);
            Mat.SetFloat(UvFromObjectId, 1f);
            Mat.SetVector(FaceRectId, faceRect);
            Mat.SetVector(FaceUAxisId, uAxis);
            Mat.SetVector(FaceVAxisId, vAxis);
            Mat.SetColor(HiddenColorId, hiddenColor);
            Mat.renderQueue = 2000;
        }

        /// <summary>Sets up the material once for a Graphics.Blit: depth write off, depth test always,
        /// opaque blend, culling off, UVs taken from the blit, and the main texture's scale and offset
        /// reset so the sample gives exactly the caller's uv.</summary>
        public void ConfigureForBlit()
        {
            if (Mat == null)
            {
                return;
            }
            Mat.SetFloat(ZWriteId, 0f);
            Mat.SetFloat(SrcBlendId, 1f);
            Mat.SetFloat(DstBlendId, 0f);
            Mat.SetFloat(CullModeId, 0f);
            Mat.SetFloat(ZTestId, 8f);
            Mat.SetFloat(UvFromObjectId, 0f);
            Mat.SetTextureScale("_MainTex", Vector2.one);
            Mat.SetTextureOffset("_MainTex", Vector2.zero);
        }

        public void Apply(Settings s)
        {
            if (Mat == null || s == null)
            {
                return;
            }
            // Resolves first, because every Set below goes through pair, and pair must target the
            // material currently in use.
            ResolvePair();
            // Hue wraps and the other two clamp, e.g. hue 1.25 gives 0.25 and saturation 1.3 gives
            // 1.
            Color c = Color.HSVToRGB(Mathf.Repeat(s.Hue, 1f), Mathf.Clamp01(s.Saturation), Mathf.Clamp01(s.Value));
            SetC(BaseColorId, new Color(c.r, c.g, c.b, Mathf.Clamp01(s.Opacity)));
            SetF(LightStrengthId, s.LightStrength);
            SetF(CellSizeId, s.CellSize);
            SetF(WarpStrengthId, s.WarpStrength);
            // The warp speed is folded into the clock's rate below. The shader therefore gets a
            // fixed 1, and the pattern speed comes only from the integrated time.
            SetF(WarpSpeedId, 1f);
            SetF(ReliefId, s.Relief);
            SetF(EdgeStrengthId, s.EdgeStrength);
            SetF(VertexSizeId, s.VertexSize);
            SetF(FlowStrengthId, s.FlowStrength);
            SetF(FlowScaleId, s.FlowScale);
            SetF(SwayAngleId, s.SwayAngle);
            SetF(WaveStrengthId, s.WaveStrength);
            // The wave speed is rounded to the nearest 1/60 step.
            SetF(WaveSpeedId, Mathf.Round(Mathf.Max(0f, s.WaveSpeed) * 60f) / 60f);
            SetF(CursorStrengthId, s.CursorStrength);
            SetF(CursorRangeId, s.CursorRange);
            SetF(RevealAngleId, s.RevealAngle);
            SetF(SeedId, s.Seed);
            // Kept for PushIntegrated, which adds the clock's orbit to it on every push.
            lightAngle = s.LightAngle;
            cursorStrength = s.CursorStrength;
            // With the effect off, the cursor is parked once and recorded. Tick then sends no
            // cursor positions until a later Apply raises the strength.
            if (cursorStrength <= 0f)
            {
                SetV(CursorPosId, FarCursor);
                pushedCursor = FarCursor;
            }
            // A reveal speed of 0 or below turns the swipe off. PlayIn, Hide and StepReveal then
            // keep the surface shown.
            revealSpeed = Mathf.Max(0f, s.RevealSpeed);
            // Join the clock for these speeds. A new clock starts from the current carriers, so a speed
            // change does not jump the pattern.
            UseClock(new MotionKey { Speed = Mathf.Max(0f, s.WarpSpeed), SpinSpeed = s.SpinSpeed, ScrollAngle = s.ScrollAngle, ScrollSpeed = Mathf.Max(0f, s.ScrollSpeed), OrbitSpeed = s.LightOrbit });
            // Clearing the record forces spin, scroll and light angle to be written even if they
            // match the last values. This also lands them on a rendering material resolved since
            // the last push.
            pushedAny = false;
            PushIntegrated();
        }

        /// <summary>Advances one frame: steps the clock, pushes its carriers, pushes the quad size and
        /// cursor only when they change, and plays the reveal. The quad and the cursor are the host's,
        /// they come in on quadPx and cursorPx.</summary>
        public void Tick(Vector2 quadPx, Vector4 cursorPx)
        {
            if (Mat == null)
            {
                return;
            }
            // A Tick before any Apply joins the default clock: speed 1, with no spin, scroll or
            // orbit.
            if (clock == null)
            {
                UseClock(new MotionKey { Speed = 1f });
            }
            ResolvePair();
            clock.Advance();
            PushIntegrated();
            // Quad and cursor are compared with the last push, so an idle surface writes only the
            // clock values.
            if (quadPx != pushedQuad)
            {
                pushedQuad = quadPx;
                SetV(QuadSizeId, new Vector4(quadPx.x, quadPx.y, 0f, 0f));
            }
            if (cursorStrength > 0f && cursorPx != pushedCursor)
            {
                pushedCursor = cursorPx;
                SetV(CursorPosId, cursorPx);
            }
            // The reveal steps with the clock's scaled dt, so its length in seconds is 1 /
            // (revealSpeed × warp speed).
            StepReveal(clock.Dt);
        }

        /// <summary>Pushes the clock's time every call, and the spin, scroll and light angle only when
        /// they changed or after Apply cleared the record.</summary>
        private void PushIntegrated()
        {
            if (clock == null)
            {
                return;
            }
            // Time changes on every advance, so it is written without a comparison.
            SetF(AnimTimeId, clock.Time);
            // The settings angle plus the orbit carrier, e.g. 135 + 30 gives 165. It is not
            // wrapped here, so it can reach up to 495.
            float light = lightAngle + clock.Orbit;
            if (!pushedAny || clock.Spin != pushedSpin)
            {
                pushedSpin = clock.Spin;
                SetF(SpinAngleId, clock.Spin);
            }
            if (!pushedAny || clock.Scroll != pushedScroll)
            {
                pushedScroll = clock.Scroll;
                SetV(ScrollOffsetId, new Vector4(clock.Scroll.x, clock.Scroll.y, 0f, 0f));
            }
            if (!pushedAny || light != pushedLightAngle)
            {
                pushedLightAngle = light;
                SetF(LightAngleId, light);
            }
            pushedAny = true;
        }

        /// <summary>Joins the shared clock for key, creating it from the current carriers when no driver
        /// uses it yet, and leaves the previous clock.</summary>
        private void UseClock(MotionKey key)
        {
            // The same key means the same clock, so leaving and rejoining would only churn the
            // reference count.
            if (clock != null && clock.Key.Equals(key))
            {
                return;
            }
            if (!clocks.TryGetValue(key, out MotionClock next))
            {
                next = new MotionClock { Key = key };
                // The velocity is the unit direction of ScrollAngle in degrees times ScrollSpeed,
                // e.g. angle 90 and speed 3 give about (0, 3).
                var dir = new Vector2(Mathf.Cos(key.ScrollAngle * Mathf.Deg2Rad), Mathf.Sin(key.ScrollAngle * Mathf.Deg2Rad));
                next.ScrollVel = dir * key.ScrollSpeed;
                // Carriers are copied from the old clock before ReleaseClock below can drop it, so
                // the pattern continues from where it was.
                if (clock != null)
                {
                    next.Time = clock.Time;
                    next.Spin = clock.Spin;
                    next.Scroll = clock.Scroll;
                    next.Orbit = clock.Orbit;
                }
                clocks[key] = next;
            }
            // Leaving only after the lookup matters: the new clock is already registered, and the
            // old one loses just this driver's reference.
            ReleaseClock();
            next.Refs++;
            clock = next;
        }

        private void ReleaseClock()
        {
            if (clock == null)
            {
                return;
            }
            var prev = clock;
            // The last driver out removes the clock. A later driver with the same key then starts
            // a fresh clock from its own current carriers.
            if (--prev.Refs <= 0)
            {
                clocks.Remove(clock.Key);
            }
            clock = null;
        }

        public void PlayIn()
        {
            // With no reveal speed there is nothing to animate, so the surface is marked shown at
            // once. Otherwise the swipe restarts from RevealLo, even if one was under way.
            if (revealSpeed <= 0f) { RevealState = Reveal.Shown; return; }
            RevealState = Reveal.In;
            revealT = RevealLo;
        }

        private void PlayOut()
        {
            if (revealSpeed <= 0f) { RevealState = Reveal.Shown; return; }
            RevealState = Reveal.Out;
            revealT = RevealLo;
        }

        public void Hide()
        {
            // Does nothing when reveals are off, so a surface without a reveal speed is not left
            // hidden by this call.
            if (revealSpeed <= 0f || Mat == null)
            {
                return;
            }
            playing = false;
            RevealState = Reveal.Hidden;
            ResolvePair();
            PushReveal(-1f, 0f);
        }

        public void ShowNow()
        {
            playing = false;
            RevealState = Reveal.Shown;
            revealT = 2f;
            if (Mat == null)
            {
                return;
            }
            ResolvePair();
            PushReveal(2f, 0f);
        }

        private void PushReveal(float t, float mode)
        {
            // Skips a write that repeats the last one. revealPushedOnce makes the first call
            // always write, because the recorded values start at 0.
            if (revealPushedOnce && pushedRevealT == t && pushedRevealMode == mode)
            {
                return;
            }
            revealPushedOnce = true;
            pushedRevealT = t;
            pushedRevealMode = mode;
            SetF(RevealTId, t);
            SetF(RevealModeId, mode);
        }

        private void StepReveal(float dt)
        {
            // Each frame with reveals off forces the shown state. Setting the speed to 0 in Apply
            // therefore ends any swipe or hidden state on the next Tick.
            if (revealSpeed <= 0f)
            {
                RevealState = Reveal.Shown;
                playing = false;
                PushReveal(2f, 0f);
                return;
            }
            // The rate covers the 1.4-wide span revealSpeed times per unit of clock time. With
            // revealSpeed 2 the rate is 2.8, so −0.2 reaches 1.2 after 0.5.
            float swipe = (RevealHi - RevealLo) * revealSpeed;
            switch (RevealState)
            {
                // The swipe in uses mode 0. On reaching RevealHi it switches to shown and writes 2
                // rather than the final revealT.
                case Reveal.In:
                    revealT += swipe * dt;
                    if (revealT >= RevealHi)
                    {
                        RevealState = Reveal.Shown;
                        playing = false;
                        PushReveal(2f, 0f);
                    }
                    else
                    {
                        PushReveal(revealT, 0f);
                    }
                    break;
                case Reveal.Out:
                    revealT += swipe * dt;
                    if (revealT >= RevealHi)
                    {
                        RevealState = Reveal.Hidden;
                        hold = HoldHiddenSec;
                        PushReveal(-1f, 0f);
                    }
                    else
                    {
                        PushReveal(revealT, 1f);
                    }
                    break;
                case Reveal.Hidden:
                    PushReveal(-1f, 0f);
                    if (playing)
                    {
                        hold -= dt;
                        if (hold <= 0f)
                        {
                            PlayIn();
                        }
                    }
                    break;
                default:
                    // Shown keeps writing 2, which PushReveal drops while it is unchanged.
                    PushReveal(2f, 0f);
                    break;
            }
        }

        /// <summary>Rebuilds the pair from the current rendering material, so the sets that follow
        /// never land on a material that has since been replaced.</summary>
        private void ResolvePair()
        {
            pair = new MaterialPair(Mat, RenderMaterial != null ? RenderMaterial() : null);
        }

        /// <summary>
        /// Holds the default until the first ResolvePair. SetF, SetV and SetC need it resolved, so
        /// every public path that writes calls ResolvePair before them.
        /// </summary>
        private MaterialPair pair;

        private void SetF(int prop, float v)
        {
            pair.SetFloat(prop, v);
        }

        private void SetV(int prop, Vector4 v)
        {
            pair.SetVector(prop, v);
        }

        private void SetC(int prop, Color v)
        {
            pair.SetColor(prop, v);
        }

        public void Destroy()
        {
            // Leaves the clock first so its reference count stays right, then clears the pair so
            // it no longer refers to the materials.
            ReleaseClock();
            pair = default;
            if (Mat != null)
            {
                UnityEngine.Object.Destroy(Mat);
                Mat = null;
            }
        }

        /// <summary>The speeds that identify a shared clock. Drivers with equal keys share one clock;
        /// the scroll angle and speed also give the clock its scroll velocity.</summary>
        private struct MotionKey : IEquatable<MotionKey>
        {
            /// <summary>
            /// Compared exactly as floats, so speeds that differ only slightly get separate clocks.
            /// </summary>
            public float Speed, SpinSpeed, ScrollAngle, ScrollSpeed, OrbitSpeed;

            public bool Equals(MotionKey o)
            {
                return Speed == o.Speed && SpinSpeed == o.SpinSpeed && ScrollAngle == o.ScrollAngle
                    && ScrollSpeed == o.ScrollSpeed && OrbitSpeed == o.OrbitSpeed;
            }
            public override bool Equals(object obj) => obj is MotionKey && Equals((MotionKey)obj);
            public override int GetHashCode()
            {
                return ((((Speed.GetHashCode() * 31 + SpinSpeed.GetHashCode()) * 31 + ScrollAngle.GetHashCode())
                    * 31 + ScrollSpeed.GetHashCode()) * 31 + OrbitSpeed.GetHashCode());
            }
        }
    }

    /// <summary>Writes each property to a base material and, when it differs from the base, to the
    /// material actually used for rendering, so both always hold the same values.</summary>
    public struct MaterialPair
    {
        public readonly Material Base;
        private readonly Material clone;

        public MaterialPair(Material baseMat, Material rendering)
        {
            Base = baseMat;
            // The rendering material is kept only when it is a different object, so a host
            // rendering with the base copy does not get every value written twice.
            clone = rendering != null && rendering != baseMat ? rendering : null;
        }

        public static MaterialPair Of(Material baseMat, UnityEngine.UI.Graphic graphic)
        {
            // Graphic.materialForRendering is the material after the graphic's material modifiers,
            // such as a mask, and can be a different instance from the base.
            return new MaterialPair(baseMat, graphic != null ? graphic.materialForRendering : null);
        }

        public void SetFloat(int id, float v)
        {
            Base.SetFloat(id, v);
            if (clone != null)
            {
                clone.SetFloat(id, v);
            }
        }

        public void SetVector(int id, Vector4 v)
        {
            Base.SetVector(id, v);
            if (clone != null)
            {
                clone.SetVector(id, v);
            }
        }

        public void SetColor(int id, Color v)
        {
            Base.SetColor(id, v);
            if (clone != null)
            {
                clone.SetColor(id, v);
            }
        }

        public void SetTexture(int id, Texture v)
        {
            Base.SetTexture(id, v);
            if (clone != null)
            {
                clone.SetTexture(id, v);
            }
        }
    }

    /// <summary>Whether a periodic update should run this frame: true once per frame no matter how
    /// many times something asks. A carrier that advances on a ticker may be reached more than
    /// once in a frame, so the advance guards itself rather than trusting that it is called once.</summary>
    public struct FrameGate
    {
        private int next;

        public int Frame => next - 1;

        public bool Pass()
        {
            // Adds 1 so the default next of 0 never matches and the first call passes even on
            // frame 0. Before any pass, Frame reads −1.
            int frame = Time.frameCount + 1;
            if (frame == next)
            {
                return false;
            }
            next = frame;
            return true;
        }
    }
}
