/*
 * Builds and drives a UI element that draws a shader-based scrolling glyph pattern, optionally
 * showing an icon sprite, behind card art. Create builds the Image hierarchy, gives it a private
 * material copy and hands it to Init, which pushes every shader property once and records what it
 * pushed. SetIcon, ClearIcon and SetTint only change targets and slot bindings. Update eases the
 * live values toward those targets each frame and writes a property only when its value differs
 * from the last one pushed. All instances read one static scroll phase, and the panel and glyph
 * sprites are loaded lazily once and cached statically.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI {
    /// <summary>
    /// Backdrop behind a card icon / the card screen: a scrolling glyph pattern over a solid
    /// background colour, with two icon slots that cross-fade when the icon changes.
    /// </summary>
    public class GlyphBackdrop : MonoBehaviour {
        /// <summary>
        /// Both colours are pushed once in Init; only the glyph colour's RGB is changed later,
        /// through the tint, and its alpha of 0.6 is always kept.
        /// </summary>
        private static readonly Color BgColor = new Color(0f, 0f, 0f, 0.35f);
        private static readonly Color GlyphColor = new Color(0.42f, 0.42f, 0.47f, 0.6f);

        /// <summary>
        /// Pattern layout constants are written to the material once in Init and never rewritten;
        /// BlendSpeed is used only by Update's easing.
        /// </summary>
        private const float CellSize = 200f;
        private const float RowHeight = 150f;
        private const float GlyphScale = 0.72f;
        private const float Speed = 45f;
        private const float Angle = 45f;
        private const float BlendSpeed = 8f;
        private const float SideBleed = 400f; // px past the parent on each side
        private const string GlyphPngName = "question.png";
        private const string PanelPngName = "roundedsquare.png";
        private const float PanelPngCornerPx = 56f;
        /// <summary>
        /// Each sprite has a cached value plus a Tried flag, so a missing PNG is looked up and
        /// warned about only once per session, and later calls return the cached null.
        /// </summary>
        private static Sprite panelSprite;
        private static bool panelTried;
        private static Sprite glyphSprite;
        private static bool glyphTried;

        /// <summary>
        /// Property names are hashed to IDs once per type, so the per-frame writes avoid string
        /// lookups.
        /// </summary>
        private static readonly int GlyphTexId = Shader.PropertyToID("_GlyphTex");
        private static readonly int IconTexId = Shader.PropertyToID("_IconTex");
        private static readonly int IconTex2Id = Shader.PropertyToID("_IconTex2");
        private static readonly int IconRectId = Shader.PropertyToID("_IconRect");
        private static readonly int IconRect2Id = Shader.PropertyToID("_IconRect2");
        private static readonly int IconAspectId = Shader.PropertyToID("_IconAspect");
        private static readonly int IconAspect2Id = Shader.PropertyToID("_IconAspect2");
        private static readonly int IconMixId = Shader.PropertyToID("_IconMix");
        private static readonly int BlendId = Shader.PropertyToID("_Blend");
        private static readonly int BgColorId = Shader.PropertyToID("_BgColor");
        private static readonly int GlyphColorId = Shader.PropertyToID("_GlyphColor");
        private static readonly int CellSizeId = Shader.PropertyToID("_CellSize");
        private static readonly int RowHeightId = Shader.PropertyToID("_RowHeight");
        private static readonly int GlyphScaleId = Shader.PropertyToID("_GlyphScale");
        private static readonly int SpeedId = Shader.PropertyToID("_Speed");
        private static readonly int AngleId = Shader.PropertyToID("_Angle");
        private static readonly int ScrollTimeId = Shader.PropertyToID("_ScrollTime");
        private static readonly int QuadSizeId = Shader.PropertyToID("_QuadSize");

        private Image image;
        private RectTransform rectTr;
        private Material mat;
        /// <summary>
        /// Static, so every backdrop shares one scroll phase and a newly created one starts where
        /// the others already are.
        /// </summary>
        private static float sharedScrollTime;
        private static FrameGate sharedScrollGate;
        private const float ScrollWrapSec = 3600.0002f;

        /// <summary>
        /// blend drives _Blend (overall fade-in of the backdrop content) and mix drives _IconMix (0
        /// shows slot A, 1 shows slot B); each eases toward its Target field in Update.
        /// </summary>
        private float blend;
        private float blendTarget;
        private float mix;
        private float mixTarget;
        /// <summary>
        /// Only the RGB of the tint reaches the shader; Update replaces the alpha with
        /// GlyphColor's.
        /// </summary>
        private Color tint = GlyphColor;
        private Color tintTarget = GlyphColor;

        // Last values pushed to the material, so the per-frame lerps (which converge to their
        // targets and stay there) cost property writes only while actually changing.
        private float pushedScroll;
        private float pushedBlend;
        private float pushedMix;
        private Vector2 pushedQuad;
        private Color pushedTint;
        /// <summary>
        /// Routes every property write; Init builds it without an Image, and ResolvePair rebuilds
        /// it from the material and Image before writes in SetIcon and Update.
        /// </summary>
        private MaterialPair pair;

        // The icon currently bound to slot B and its texture, UV rect and aspect.
        private Sprite currentTo;
        private Texture toTex;
        private Vector4 toRect;
        private float toAspect = 1f;

        /// <summary>
        /// Creates a backdrop under "parent", centred vertically at "centerY" with height "height".
        /// width > 0: a rounded backdrop of width x height, masked by the rounded-square sprite.
        /// width == 0: a backdrop stretched to the parent's width plus a bleed on each side.
        /// Returns null if the glyph material or the glyph sprite is missing.
        /// </summary>
        public static GlyphBackdrop Create(Transform parent, float centerY, float height, float width = 0f, float cornerRadius = 40f) {
            // Both the shared material asset and the glyph texture are required, so the caller
            // gets null and nothing is created if either is absent.
            Material materialAsset = CardAssets.GlyphsMaterial;
            if (materialAsset == null)
                return null;
            Sprite glyph = GlyphSprite();
            if (glyph == null || glyph.texture == null)
                return null;

            Transform shaderParent = parent;
            RectTransform shaderRect;
                Image shaderImg;

            // A positive width builds an intermediate masked panel and parents the shader Image
            // inside it; otherwise the shader Image is parented straight to the caller's
            // transform.
            if (width > 0f) {
                GameObject wrapper = new GameObject("GlyphBackdrop", typeof(RectTransform), typeof(Image), typeof(Mask));
                wrapper.transform.SetParent(parent, false);
                RectTransform wrapperRect = wrapper.GetComponent<RectTransform>();
                // The wrapper is centred on the parent, so centerY is an offset from the parent's
                // middle.
                wrapperRect.pivot = wrapperRect.anchorMin = wrapperRect.anchorMax = new Vector2(0.5f, 0.5f);
                wrapperRect.anchoredPosition = new Vector2(0f, centerY);
                wrapperRect.sizeDelta = new Vector2(width, height);
                Image wrapperImage = wrapper.GetComponent<Image>();
                Sprite panel = PanelSprite();
                if (panel != null) {
                    wrapperImage.sprite = panel;
                    wrapperImage.type = Image.Type.Sliced;
                    // A sliced Image with a multiplier above 1 draws its borders smaller: with the
                    // default cornerRadius 40, 56 / 40 = 1.4, so the 56 px PNG corner is drawn 40
                    // units wide. Mathf.Max keeps a radius of 0 or less from dividing by zero or
                    // going negative.
                    wrapperImage.pixelsPerUnitMultiplier = PanelPngCornerPx / Mathf.Max(1f, cornerRadius);
                }
                wrapperImage.color = Color.white;
                wrapperImage.raycastTarget = false;
                // The panel only clips its child and is not drawn itself; if the sprite failed to
                // load, the mask is the plain rectangle.
                wrapper.GetComponent<Mask>().showMaskGraphic = false;
                shaderParent = wrapper.transform;
            }

            GameObject go = new GameObject(width > 0f ? "Glyphs" : "GlyphBackdrop", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(shaderParent, false);
            shaderRect = go.GetComponent<RectTransform>();
            // Inside the wrapper the shader Image fills the panel exactly, so the mask's rounded
            // outline clips the pattern.
            if (width > 0f) {
                shaderRect.anchorMin = Vector2.zero;
                shaderRect.anchorMax = Vector2.one;
                shaderRect.offsetMin = shaderRect.offsetMax = Vector2.zero;
            } else {
                // Horizontal stretch with zero sizeDelta.x makes the width follow the parent.
                // Setting only the x offsets afterwards widens it by SideBleed on each side,
                // giving parent width + 800, and leaves the height and centerY untouched.
                shaderRect.anchorMin = new Vector2(0f, 0.5f);
                shaderRect.anchorMax = new Vector2(1f, 0.5f);
                shaderRect.pivot = new Vector2(0.5f, 0.5f);
                shaderRect.anchoredPosition = new Vector2(0f, centerY);
                shaderRect.sizeDelta = new Vector2(0f, height);
                // Full width: bleed past the parent's sides so the pattern isn't cut off at its edges.
                Vector2 offsetMin = shaderRect.offsetMin; offsetMin.x = -SideBleed; shaderRect.offsetMin = offsetMin;
                Vector2 offsetMax = shaderRect.offsetMax; offsetMax.x = SideBleed; shaderRect.offsetMax = offsetMax;
            }
            shaderImg = go.GetComponent<Image>();
            shaderImg.sprite = null;
            shaderImg.color = Color.white;                   // white Image, the shader carries the colours
            shaderImg.raycastTarget = false;

            GlyphBackdrop backdrop = go.AddComponent<GlyphBackdrop>();
            // Passing a new Material instead of the asset lets each backdrop change its properties
            // without touching others.
            backdrop.Init(shaderImg, shaderRect, new Material(materialAsset), glyph);
            return backdrop;
        }

        private void Init(Image img, RectTransform rect, Material material, Sprite glyph) {
            image = img;
            rectTr = rect;
            mat = material;     // per-instance copy, so parallel backdrops don't fight over properties
            // Built without an Image here; the writes in this method all go through it before
            // image.material is assigned below.
            pair = new MaterialPair(mat, null);

            // Both icon slots start on the glyph texture with a full 0..1 UV rect and aspect 1,
            // and currentTo stays null, so the first SetIcon call with any sprite binds a new
            // icon.
            SetT(GlyphTexId, glyph.texture);
            toTex = glyph.texture;
            toRect = new Vector4(0f, 0f, 1f, 1f);
            toAspect = 1f;
            BindSlot(false, toTex, toRect, toAspect);
            BindSlot(true, toTex, toRect, toAspect);
            SetF(IconMixId, 0f);
            SetF(BlendId, 0f);
            SetC(BgColorId, BgColor);
            SetC(GlyphColorId, GlyphColor);
            SetF(CellSizeId, CellSize);
            SetF(RowHeightId, RowHeight);
            SetF(GlyphScaleId, GlyphScale);
            SetF(SpeedId, Speed);
            SetF(AngleId, Angle);
            SetF(ScrollTimeId, sharedScrollTime); // continue the shared scroll phase
            Rect r0 = rectTr.rect;
            SetV(QuadSizeId, new Vector4(r0.width, r0.height, 0f, 0f));
            // The pushed* fields are seeded to exactly what was just written, so the first Update
            // writes nothing unless a value has really changed.
            pushedScroll = sharedScrollTime;
            pushedQuad = new Vector2(r0.width, r0.height);
            pushedBlend = pushedMix = 0f;
            pushedTint = GlyphColor;

            // Assigned last, after every property is set, so the Image never renders the copy with
            // its properties unset.
            image.material = mat;
        }

        /// <summary>
        /// Fades the given sprite's art in as the icon (slot B, cross-fading from slot A).  Null fades
        /// the icon out.  Passing the current sprite again only resets the fade targets to fully shown.
        /// </summary>
        public void SetIcon(Sprite sprite) {
            // A null sprite only lowers blendTarget; the slots and currentTo stay bound, so
            // passing the same sprite later fades it back without rebinding.
            if (sprite == null) {
                ClearIcon();
                return;
            }
            if (mat == null)
                return;

            ResolvePair();
            if (sprite == currentTo) {
                blendTarget = 1f;
                mixTarget = 1f;
                return;
            }

            // With mix at 0.5 or more, slot B's icon moves to slot A so the cross-fade starts from
            // what is on screen. Below 0.5, slot A keeps its earlier texture, which is mostly what
            // is showing at that point anyway.
            if (mix >= 0.5f) {
                // The current icon is mostly shown: move it to slot A so the new one fades in over it.
                BindSlot(false, toTex, toRect, toAspect);
            }
            Texture tex;
            Vector4 uvRect;
            float aspect;
            // On failure slot B and currentTo keep their previous values, but slot A may already
            // have been overwritten above.
            if (!DescribeIcon(sprite, out tex, out uvRect, out aspect))
                return;
            BindSlot(true, tex, uvRect, aspect);
            currentTo = sprite;
            toTex = tex;
            toRect = uvRect;
            toAspect = aspect;
            // Resetting mix in the field, the material and pushedMix together keeps Update from
            // seeing a stale value and skipping the write.
            mix = 0f;
            SetF(IconMixId, 0f); // snap to slot A instantly, then fade to B
            pushedMix = 0f;
            mixTarget = 1f;
            blendTarget = 1f;
        }

        /// <summary>Fades the icon out.</summary>
        public void ClearIcon() {
            // mixTarget and the slot bindings are left as they are, so only the overall fade
            // changes.
            blendTarget = 0f;
        }

        /// <summary>
        /// Tints the glyph colour (alpha is always the configured glyph alpha); null restores the
        /// configured glyph colour.  The tint lerps like the background fade.
        /// </summary>
        public void SetTint(Color? tintColor) {
            tintTarget = tintColor.HasValue ? tintColor.Value : GlyphColor;
        }

        private void Update() {
            if (mat == null)
                return;
            // Unscaled time keeps the scroll and fades moving while the game's time scale is
            // paused or slowed.
            float dt = Time.unscaledDeltaTime;
            // Only passes through sharedScrollGate advance the static phase; every instance then
            // compares it with its own pushedScroll.
            if (sharedScrollGate.Pass()) {
                sharedScrollTime += dt;
                // Subtracting rather than resetting to zero keeps the overshoot, and keeping the
                // value bounded stops float precision from degrading over a long session.
                if (sharedScrollTime >= ScrollWrapSec)
                    sharedScrollTime -= ScrollWrapSec;
            }
            ResolvePair();
            if (sharedScrollTime != pushedScroll) {
                pushedScroll = sharedScrollTime;
                SetF(ScrollTimeId, sharedScrollTime);
            }
            // The rect size is read every frame because layout can resize the element, for example
            // a stretched backdrop whose parent changes width.
            Rect r = rectTr.rect;
            Vector2 quadSize = new Vector2(r.width, r.height);
            if (quadSize != pushedQuad) {
                pushedQuad = quadSize;
                SetV(QuadSizeId, new Vector4(quadSize.x, quadSize.y, 0f, 0f));
            }
            // Frame-rate-independent easing: the remaining gap shrinks by exp(-8·dt) each frame.
            // At dt = 1/60 that gives lerp ≈ 0.125, and after 0.5 s about exp(-4) ≈ 1.8% of the
            // gap remains, whatever the frame rate.
            float lerp = 1f - Mathf.Exp(-BlendSpeed * dt);
            blend = Mathf.Lerp(blend, blendTarget, lerp);
            mix = Mathf.Lerp(mix, mixTarget, lerp);
            if (blend != pushedBlend) {
                pushedBlend = blend;
                SetF(BlendId, blend);
            }
            if (mix != pushedMix) {
                pushedMix = mix;
                SetF(IconMixId, mix);
            }
            tint = Color.Lerp(tint, tintTarget, lerp);
            // The tint's alpha is discarded here, so SetTint can never change the glyph
            // transparency.
            Color glyphCol = new Color(tint.r, tint.g, tint.b, GlyphColor.a);
            if (glyphCol != pushedTint) {
                pushedTint = glyphCol;
                SetC(GlyphColorId, glyphCol);
            }
            // Re-assign the material if something else replaced it on the Image.
            if (image != null && image.material != mat)
                image.material = mat;
        }

        /// <summary>Re-resolves the MaterialPair for the current material and Image.</summary>
        private void ResolvePair() {
            pair = MaterialPair.Of(mat, image);
        }

        /// <summary>
        /// All writes go through pair rather than mat directly, so ResolvePair must have run for
        /// the current Image before them.
        /// </summary>
        private void SetF(int prop, float v) { pair.SetFloat(prop, v); }
        private void SetV(int prop, Vector4 v) { pair.SetVector(prop, v); }
        private void SetC(int prop, Color v) { pair.SetColor(prop, v); }
        private void SetT(int prop, Texture v) { pair.SetTexture(prop, v); }

        /// <summary>
        /// to = true targets slot B (_IconTex2 and friends), false targets slot A. A null texture
        /// or destroyed material leaves the slot unchanged.
        /// </summary>
        private void BindSlot(bool to, Texture tex, Vector4 rect, float aspect) {
            if (mat == null || tex == null)
                return;
            SetT(to ? IconTex2Id : IconTexId, tex);
            SetV(to ? IconRect2Id : IconRectId, rect);
            SetF(to ? IconAspect2Id : IconAspectId, aspect);
        }

        /// <summary>
        /// Reads a sprite's texture + UV rect + aspect (the sprite's frame inside its atlas), so it
        /// needs no Image component.  A packed sprite's texture is its shared atlas, so the frame rect
        /// is used rather than the texture's own size.  Returns false if the sprite has no drawable area.
        /// </summary>
        private static bool DescribeIcon(Sprite sprite, out Texture tex, out Vector4 uvRect, out float aspect) {
            tex = null;
            uvRect = new Vector4(0f, 0f, 1f, 1f);
            aspect = 1f;
            // For a packed sprite this is the whole atlas, which is why the UV rect below is
            // computed from the frame area, not the texture size.
            Texture2D atlas = sprite.texture;
            if (atlas == null)
                return false;
            Rect area;
            try {
                area = sprite.textureRect;
            } catch (Exception) {
                area = UvBounds(sprite, atlas); // textureRect unavailable: use the frame's UV bounds in the atlas
            }
            // A zero-sized frame would give a zero width or height and divide by zero in the
            // aspect, so it is rejected.
            if (area.width <= 0f || area.height <= 0f)
                return false;
            WarnOnRotatedPackingOnce(sprite);
            tex = atlas;
            // UVs are the frame divided by the atlas size. For example, a 128×64 frame at
            // (256,128) in a 1024×512 atlas gives (0.25, 0.25, 0.125, 0.125) and an aspect of 2.
            uvRect = new Vector4(area.x / atlas.width, area.y / atlas.height, area.width / atlas.width, area.height / atlas.height);
            aspect = area.width / area.height;
            return true;
        }

        /// <summary>
        /// The bounding box of the sprite's mesh UVs, in atlas pixels; Rect.zero if it has none.
        /// </summary>
        private static Rect UvBounds(Sprite sprite, Texture2D atlas) {
            Vector2[] uv = sprite.uv;
            if (uv == null || uv.Length == 0)
                return Rect.zero;
            Vector2 min = uv[0], max = uv[0];
            for (int i = 1; i < uv.Length; i++) {
                min = Vector2.Min(min, uv[i]);
                max = Vector2.Max(max, uv[i]);
            }
            return Rect.MinMaxRect(min.x * atlas.width, min.y * atlas.height, max.x * atlas.width, max.y * atlas.height);
        }

        private static bool packingWarned;

        /// <summary>
        /// Logs once per session when an icon sprite is packed with rotation, since the backdrop
        /// then draws it rotated.
        /// </summary>
        private static void WarnOnRotatedPackingOnce(Sprite sprite) {
            // Unpacked or unrotated sprites return without setting the flag, so the one warning
            // goes to the first rotated one seen.
            if (packingWarned || !sprite.packed || sprite.packingRotation == SpritePackingRotation.None)
                return;
            packingWarned = true;
            Log.Warn("Glyph backdrop icon '" + sprite.name + "' is packed with rotation " + sprite.packingRotation + "; it will render rotated in the backdrop.");
        }

        /// <summary>The "?" glyph sprite (question.png).</summary>
        public static Sprite QuestionSprite { get { return GlyphSprite(); } }

        /// <summary>
        /// The 56 px border on all four sides makes the PNG slice into fixed corners and
        /// stretchable edges; Create scales those corners with pixelsPerUnitMultiplier.
        /// </summary>
        private static Sprite PanelSprite() {
            if (panelTried)
                return panelSprite;
            panelTried = true;
            float corner = PanelPngCornerPx;
            panelSprite = SpriteLoader.LoadPngSprite(PanelPngName, new Vector4(corner, corner, corner, corner), false);
            if (panelSprite == null)
                Log.Warn("Assets\\Sprites\\roundedsquare.png missing next to the mod DLL (reinstall the mod); the backdrop panel has square corners.");
            return panelSprite;
        }

        /// <summary>
        /// Used both by Create, where a null result aborts creation, and by QuestionSprite, so
        /// callers share the same cached sprite.
        /// </summary>
        private static Sprite GlyphSprite() {
            if (glyphTried)
                return glyphSprite;
            glyphTried = true;
            glyphSprite = SpriteLoader.LoadPngSprite(GlyphPngName);
            if (glyphSprite == null)
                Log.Warn("Assets\\Sprites\\question.png missing next to the mod DLL (reinstall the mod); card screen keeps the plain backdrop.");
            return glyphSprite;
        }

        // Each backdrop owns its material copy; destroy it with the backdrop.
        private void OnDestroy() {
            // Only the per-instance copy made in Create is destroyed here; the shared CardAssets
            // material is left alone, and clearing mat makes later Update or SetIcon calls return
            // early.
            if (mat != null) {
                Destroy(mat);
                mat = null;
            }
        }
    }
}
