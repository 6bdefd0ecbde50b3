/*
 * Puts a generated low-poly material on an inspected card's face, and on its back shell when one
 * exists. When a face pattern slot can be claimed, it can swap the face slot to a flat black
 * keyhole while the outline post's punch material cuts the face window. ApplyTheme is the entry
 * point: it builds or rebuilds both drivers from the theme material, caches the face mesh's bounds
 * and in-plane axes, then calls SyncPattern, which needs those axes and the rig camera before it
 * claims a pattern. Reconcile decides each frame whether the keyhole should be on. SetKeyhole and
 * ReleasePattern both route through SyncPatternShown so that BeginShow and EndShow stay paired.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx;

namespace RoguelikeMode.Roguelike.UI
{
    /// Owns an inspected card 3D's low-poly face driver and optional keyhole.
    internal sealed class CardFaceKeyhole
    {
        private static readonly int PunchOnId = Shader.PropertyToID("_PunchOn");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int CullId = Shader.PropertyToID("_Cull");

        private readonly Card3D card;
        private readonly PreviewRig rig;
        internal readonly MeshRenderer FaceRenderer;
        private readonly Material faceOriginal;

        /// Driver for the card's current face material (reference mat cloned once, then Apply).
        internal LowPolyMaterial FaceDriver { get; private set; }
        /// Back-shell driver (same pipeline, back-facing toggles).
        internal LowPolyMaterial BackDriver { get; private set; }
        internal FacePattern.Entry Pattern { get; private set; }
        internal bool Keyhole { get; private set; }

        // Material path the drivers were built from; a change rebuilds them.
        private string themePath;
        // Keyhole draw bits: black flat-colour slot + PunchOn window-punch slot.
        private Material keyholeMat, punchMat;
        // Mesh geometry cached when the driver is built: face u/v axes + mesh bounds.
        private Bounds meshBounds;
        private int uAxis, vAxis;
        // True once meshBounds/uAxis/vAxis cache a real mesh.
        private bool axesKnown;
        // The pattern we BeginShow'd.
        private FacePattern.Entry patternShown;

        internal CardFaceKeyhole(Card3D card, PreviewRig rig, MeshRenderer faceRenderer, Material faceOriginal)
        {
            this.card = card;
            this.rig = rig;
            FaceRenderer = faceRenderer;
            this.faceOriginal = faceOriginal;
        }

        /// Reshell built material, (re)clone LowPolyMaterial drivers on change, refresh artwork+pattern. False when shell off.
        internal bool ApplyTheme()
        {
            LowPolyTheme.Style style = LowPolyTheme.CardStyle();
            Material mat = LowPolyTheme.CardMaterial();
            // path is null whenever the theme has no material, so it is only compared against
            // themePath while a material exists.
            string path = mat != null ? style.MaterialPath : null;
            // Material gone or path changed: hard reset to the original face material, dropping the keyhole and pattern.
            if (FaceDriver != null && (mat == null || themePath != path))
            {
                // The keyhole is dropped while the drivers still exist, so SetKeyhole can restore
                // the driver material and end the shown pattern before the driver is destroyed.
                DropKeyhole();
                card.SwapFaceMaterial(FaceRenderer, faceOriginal);
                FaceDriver.Destroy();
                FaceDriver = null;
                if (BackDriver != null)
                {
                    BackDriver.Destroy();
                    BackDriver = null;
                }
                card.RefreshBackShell();
                rig.Invalidate(0.5f);
            }
            if (mat == null) return false;
            if (FaceDriver == null)
            {
                FaceDriver = new LowPolyMaterial(mat);
                MeshFilter faceMesh = FaceRenderer.GetComponent<MeshFilter>();
                Bounds faceBounds = faceMesh != null && faceMesh.sharedMesh != null
                    ? faceMesh.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                Vector3 size = faceBounds.size;
                // Picks the axis with the smallest extent as the face normal. For example, size
                // (1, 1.4, 0.02): x is not smallest, y <= z is false, so thin is 2, uAxis 0 and
                // vAxis 1. For size (0.01, 1, 1.4), thin is 0, giving u 1 and v 2.
                int thin = size.x <= size.y && size.x <= size.z ? 0 : (size.y <= size.z ? 1 : 2);
                int uAxis = thin == 0 ? 1 : 0;
                int vAxis = thin == 2 ? 1 : 2;
                Vector4 uDir = Vector4.zero; uDir[uAxis] = 1f;
                Vector4 vDir = Vector4.zero; vDir[vAxis] = 1f;
                // Face rectangle in mesh space as (uMin, vMin, width, height), with both extents
                // clamped to at least 0.0001 so a flat or missing mesh never yields a zero size.
                Vector4 rect = new Vector4(faceBounds.min[uAxis], faceBounds.min[vAxis],
                    Mathf.Max(size[uAxis], 0.0001f), Mathf.Max(size[vAxis], 0.0001f));
                // Without a _Color on the original material, the driver is tinted mid grey.
                Color tint = faceOriginal != null && faceOriginal.HasProperty(ColorId)
                    ? faceOriginal.color : new Color(0.5f, 0.5f, 0.5f, 1f);
                FaceDriver.ConfigureForMesh(rect, uDir, vDir, tint);
                meshBounds = faceBounds;
                this.uAxis = uAxis;
                this.vAxis = vAxis;
                // axesKnown must be set before SyncPattern runs below, which refuses to claim a
                // pattern without cached axes.
                axesKnown = true;
                themePath = path;
                card.SwapFaceMaterial(FaceRenderer, FaceDriver.Mat);
                if (card.HasBackShell)
                {
                    BackDriver = new LowPolyMaterial(mat);
                    BackDriver.ConfigureForMesh(rect, uDir, vDir, Card3D.BackColor);
                    // The back driver shares the face rectangle and axes but draws with culling
                    // off, so both windings of the back shell render.
                    BackDriver.Mat.SetFloat(LowPolyMaterial.CullModeId, (float)CullMode.Off);
                    card.RefreshBackShell();
                }
            }
            // Runs on every call, not only after a rebuild, so changed style settings reach
            // drivers that already exist.
            FaceDriver.Apply(style.Settings);
            if (BackDriver != null) BackDriver.Apply(style.Settings);
            SyncPattern();
            return true;
        }

        // Claim the pattern slot once driver, rig camera and mesh axes exist (else release),
        // and create the keyhole materials alongside it.
        private void SyncPattern()
        {
            if (FaceDriver == null || rig.Camera == null || !axesKnown)
            {
                ReleasePattern();
                return;
            }
            // A held pattern means the keyhole materials were already created alongside it.
            if (Pattern != null) return;
            if (!FacePattern.Supported || rig.OutlinePost == null || CardAssets.FlatColorMaterial == null)
                return;
            // Claim may return null; then no keyhole materials are made, and Reconcile never turns
            // the keyhole on.
            Pattern = FacePattern.Claim(rig, FaceRenderer, meshBounds, uAxis, vAxis, card.FaceRect.size);
            if (Pattern == null) return;
            if (keyholeMat == null)
            {
                keyholeMat = new Material(CardAssets.FlatColorMaterial);
                keyholeMat.color = Color.black;
                keyholeMat.SetFloat(CullId, (float)CullMode.Back);
                rig.Owned.Add(keyholeMat);
            }
            if (punchMat == null)
            {
                punchMat = new Material(CardAssets.AlphaPunchMaterial);
                // The punch starts off; only SetKeyhole switches _PunchOn. It is registered with
                // the outline post once, when first created.
                punchMat.SetFloat(PunchOnId, 0f);
                rig.Owned.Add(punchMat);
                rig.OutlinePost.SetPunch(FaceRenderer, punchMat);
            }
        }

        // Release the pattern slot and its phase contribution; an on keyhole retracts first.
        private void ReleasePattern()
        {
            if (Pattern == null) return;
            FacePattern.Entry outgoing = Pattern;
            // Pattern is cleared before SyncPatternShown, so a shown entry gets its EndShow before
            // Release.
            Pattern = null;
            SyncPatternShown();
            FacePattern.Release(outgoing);
        }

        // Reconcile the shown/released contribution with the current keyhole state.
        private void SyncPatternShown()
        {
            FacePattern.Entry want = Keyhole ? Pattern : null;
            // Compared by reference so each BeginShow is matched by exactly one EndShow, however
            // often this runs.
            if (ReferenceEquals(want, patternShown)) return;
            if (patternShown != null) FacePattern.EndShow(patternShown);
            patternShown = want;
            if (patternShown != null) FacePattern.BeginShow(patternShown);
        }

        // Theme path clearing / viewer teardown: retract the keyhole before its material is destroyed.
        private void DropKeyhole()
        {
            if (Keyhole) SetKeyhole(false);
            ReleasePattern();
        }

        // Turns the keyhole on while the card rests unrotated and untinted and is not live;
        // otherwise restores the keyhole slot if something swapped it out.
        internal void Reconcile(bool live)
        {
            // The keyhole needs a claimed pattern, a non-live card, a pivot within 0.001 degrees
            // of identity and no positive tint.
            bool want = Pattern != null && FaceDriver != null && rig.AnimPivot != null
                && FacePattern.Eligible() && !live
                && Quaternion.Angle(rig.AnimPivot.localRotation, Quaternion.identity) < 0.001f
                && (rig.TintPost == null || rig.TintPost.Amount <= 0f);
            // Returns after a toggle because SetKeyhole already set the face slot.
            if (want != Keyhole) { SetKeyhole(want); return; }
            // Keyhole already on, but the slot holds another material, so put keyholeMat back.
            if (Keyhole && keyholeMat != null && FaceRenderer.sharedMaterial != keyholeMat)
            {
                SetFaceSlot(keyholeMat);
                rig.Invalidate(0.5f);
            }
        }

        // Swap the face slot between the keyhole and driver materials and toggle the punch.
        private void SetKeyhole(bool on)
        {
            Keyhole = on;
            // Only the front face slot is swapped; while the back shell shows it stays untouched.
            if (FaceDriver != null && !card.ShowsBackShell)
            {
                // If keyholeMat was never created, want is null and the slot is left unchanged.
                Material want = on ? keyholeMat : FaceDriver.Mat;
                if (want != null && FaceRenderer.sharedMaterial != want) SetFaceSlot(want);
            }
            if (punchMat != null) punchMat.SetFloat(PunchOnId, on ? 1f : 0f);
            SyncPatternShown();
            card.RefreshComposite();
            // Returning from the keyhole: resync the driver with the current cursor position now.
            if (!on && FaceDriver != null)
                FaceDriver.Tick(card.FaceRect.size,
                    FaceDriver.CursorWanted ? CursorFacePx() : LowPolyMaterial.FarCursor);
            rig.Invalidate(0.5f);
        }

        // While live, resend cursor uniforms to the face (and shown back) driver.
        internal void TickLive(bool backShowing)
        {
            // No ticking while the keyhole shows, because the driver material is not in the face
            // slot.
            if (FaceDriver == null || Keyhole) return;
            Vector4 cursorPx = FaceDriver.CursorWanted ? CursorFacePx() : LowPolyMaterial.FarCursor;
            FaceDriver.Tick(card.FaceRect.size, cursorPx);
            if (BackDriver != null && backShowing)
                BackDriver.Tick(card.FaceRect.size, cursorPx);
            rig.Invalidate(0.5f);
        }

        private void SetFaceSlot(Material mat)
        {
            Material[] mats = FaceRenderer.sharedMaterials;
            // Only slot 0 is replaced; a renderer with no materials is left untouched.
            if (mats.Length == 0) return;
            mats[0] = mat;
            FaceRenderer.sharedMaterials = mats;
        }

        /// Viewer cursor mapped to face-panel px (ignores the card tilt).
        private Vector4 CursorFacePx()
        {
            Vector2 ncs = rig.NormalizedCursor();
            // A normalized cursor at or beyond ±1 on either axis is outside the viewer, so the
            // driver gets FarCursor.
            if (Mathf.Abs(ncs.x) >= 1f || Mathf.Abs(ncs.y) >= 1f) return LowPolyMaterial.FarCursor;
            Rect full = rig.FullRect;
            // Example: full rect 200x300 and ncs (0.5, 0) give local (50, 0). With a face rect min
            // of (-80, -120), the result is (130, 120) px from the face's lower-left corner.
            Vector2 local = new Vector2(ncs.x * full.width * 0.5f, ncs.y * full.height * 0.5f);
            Rect rect = card.FaceRect;
            return new Vector4(local.x - rect.xMin, local.y - rect.yMin, 0f, 0f);
        }

        internal void Dispose()
        {
            // The pattern is released, and any shown contribution ended, before the drivers are
            // destroyed. The keyhole materials were added to rig.Owned when created.
            ReleasePattern();
            Keyhole = false;
            SyncPatternShown();
            keyholeMat = null;
            punchMat = null;
            if (FaceDriver != null) { FaceDriver.Destroy(); FaceDriver = null; }
            if (BackDriver != null) { BackDriver.Destroy(); BackDriver = null; }
        }

    }
}
