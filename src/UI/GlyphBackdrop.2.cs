/*
 * Draws a scrolling, tiled question-mark pattern on a UI Image through a per-instance copy of a
 * shared glyph shader, and can cross-fade in an icon sprite and a tint. Create either stretches
 * the image across its parent with extra width on each side, or, when given a width, places it
 * inside a masked rounded panel. Icons use two shader slots, and _IconMix blends from slot A to
 * slot B while _Blend fades the icon in and out. Update eases both, and the tint, toward their
 * targets each frame. Scroll time is static and advanced once per frame, so all backdrops scroll
 * in phase. Glyph and panel sprites are loaded once per process.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    public class GlyphBackdrop : MonoBehaviour
    {
        /// <summary>
        /// These values are passed straight to the shader as its pattern parameters in Init.
        /// </summary>
        private const float CellSize = 200f;
        private const float RowHeight = 150f;
        private const float GlyphScale = 0.72f;
        private const float Speed = 45f;
        private const float Angle = 45f;
        private const float BlendSpeed = 8f;
        private const float SideBleed = 400f;
        private const string GlyphPngName = "question.png";
        private const string PanelPngName = "roundedsquare.png";
        /// <summary>
        /// The slicing border, in png pixels, of the rounded-panel sprite on every side.
        /// </summary>
        private const float PanelPngCornerPx = 56f;

        private static readonly Color BgColor = new Color(0f, 0f, 0f, 0.35f);
        private static readonly Color GlyphColor = new Color(0.42f, 0.42f, 0.47f, 0.6f);
        /// <summary>
        /// Opaque as given; Update keeps GlyphColor's alpha whatever tint is applied.
        /// </summary>
        public static readonly Color MilestoneTint = new Color(0.45f, 0.7f, 0.45f);

        private UnityEngine.UI.Image image;
        private RectTransform rectTr;
        private Material mat;
        /// <summary>
        /// Starts at -1 so the first Update of a run always advances the shared time.
        /// </summary>
        private static int sharedScrollFrame = -1;
        private static float sharedScrollTime = 0f;
        /// <summary>
        /// Scroll time is reduced by this period whenever it reaches it, which keeps the float from
        /// growing without bound.
        /// </summary>
        private const float ScrollWrapSec = 3600.000228947751f;

        /// <summary>
        /// blend is how much icon is shown over the glyphs; mix is how far the cross-fade has moved
        /// from slot A to slot B.
        /// </summary>
        private float blend = 0f;
        private float blendTarget = 0f;
        private float mix = 0f;
        private float mixTarget = 0f;
        private Color tint = GlyphColor;
        private Color tintTarget = GlyphColor;

        private static Sprite panelSprite;
        private static bool panelTried;
        private static Sprite glyphSprite;
        private static bool glyphTried;
        private static bool packingWarned;
        /// <summary>
        /// The sprite currently bound to slot B, with its texture, uv rect and aspect kept
        /// alongside.
        /// </summary>
        private Sprite currentTo;
        private Texture toTex;
        private Vector4 toRect;
        private float toAspect = 1f;

        public static GlyphBackdrop Create(Transform parent, float centerY, float height, float width = 0f, float cornerRadius = 40f)
        {
            Material material = CardAssets.GlyphsMaterial;
            // Without the material or the glyph texture no backdrop is created and null is
            // returned.
            if (material == null) return null;
            Sprite glyph = GlyphSprite();
            if (glyph == null || glyph.texture == null) return null;
            Transform host = parent;
            if (width > 0f)
            {
                GameObject panelObj = new GameObject("GlyphBackdrop", typeof(RectTransform), typeof(Image), typeof(Mask));
                panelObj.transform.SetParent(parent, false);
                RectTransform panelRect = panelObj.GetComponent<RectTransform>();
                panelRect.pivot = panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.5f);
                panelRect.anchoredPosition = new Vector2(0f, centerY);
                panelRect.sizeDelta = new Vector2(width, height);
                Image panel = panelObj.GetComponent<Image>();
                Sprite panelSp = PanelSprite();
                if (panelSp != null)
                {
                    panel.sprite = panelSp;
                    panel.type = Image.Type.Sliced;
                    // A larger multiplier draws the sliced corners smaller; a radius of 40 gives
                    // 56/40 = 1.4. Radii below 1 are treated as 1.
                    panel.pixelsPerUnitMultiplier = PanelPngCornerPx / Mathf.Max(1f, cornerRadius);
                }
                panel.color = Color.white;
                panel.raycastTarget = false;
                // The panel only clips its child through the mask and draws nothing itself.
                panelObj.GetComponent<Mask>().showMaskGraphic = false;
                host = panelObj.transform;
            }
            GameObject obj = new GameObject(width > 0f ? "Glyphs" : "GlyphBackdrop", typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(host, false);
            RectTransform rect = obj.GetComponent<RectTransform>();
            if (width > 0f)
            {
                // Fills the panel exactly, so the mask trims the pattern to the rounded shape.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
            }
            else
            {
                // Stretches across the parent at a fixed height around centerY, then widens by
                // SideBleed on both sides; a 1920-wide parent gives a 2720-wide strip.
                rect.anchorMin = new Vector2(0f, 0.5f);
                rect.anchorMax = new Vector2(1f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = new Vector2(0f, centerY);
                rect.sizeDelta = new Vector2(0f, height);
                Vector2 offMin = rect.offsetMin;
                offMin.x = -SideBleed;
                rect.offsetMin = offMin;
                Vector2 offMax = rect.offsetMax;
                offMax.x = SideBleed;
                rect.offsetMax = offMax;
            }
            Image img = obj.GetComponent<Image>();
            // No sprite is set because the shader draws the whole pattern from its own textures.
            img.sprite = null;
            img.color = Color.white;
            img.raycastTarget = false;
            GlyphBackdrop backdrop = obj.AddComponent<GlyphBackdrop>();
            // Each backdrop owns a fresh copy, so its property changes never reach the shared
            // material; OnDestroy frees the copy.
            backdrop.Init(img, rect, new Material(material), glyph);
            return backdrop;
        }

        private void Init(Image img, RectTransform rect, Material material, Sprite glyph)
        {
            image = img;
            rectTr = rect;
            mat = material;

            SetT("_GlyphTex", glyph.texture);
            toTex = glyph.texture;
            toRect = new Vector4(0f, 0f, 1f, 1f);
            toAspect = 1f;
            // Both slots start on the glyph so the shader samples valid textures before any
            // SetIcon, while _Blend 0 keeps the icon hidden.
            BindSlot(false, toTex, toRect, toAspect);
            BindSlot(true, toTex, toRect, toAspect);
            SetF("_IconMix", 0f);
            SetF("_Blend", 0f);
            SetC("_BgColor", BgColor);
            SetC("_GlyphColor", GlyphColor);
            SetF("_CellSize", CellSize);
            SetF("_RowHeight", RowHeight);
            SetF("_GlyphScale", GlyphScale);
            SetF("_Speed", Speed);
            SetF("_Angle", Angle);
            SetF("_ScrollTime", sharedScrollTime);
            // Quad size is in rect units and is refreshed every frame, because the rect can change
            // after layout.
            SetV("_QuadSize", new Vector4(rectTr.rect.width, rectTr.rect.height, 0f, 0f));

            image.material = mat;
        }

        public void SetIcon(Sprite sprite)
        {
            if (sprite == null) { ClearIcon(); return; }
            if (mat == null) return;
            // Re-setting the sprite already in slot B only retargets the fades and does not
            // restart the cross-fade.
            if (sprite == currentTo) { blendTarget = 1f; mixTarget = 1f; return; }
            // Past the middle of a cross-fade the incoming icon is the one
            // showing: move it into slot A before the next icon takes slot B.
            if (mix >= 0.5f) BindSlot(false, toTex, toRect, toAspect);
            Texture nextTex;
            Vector4 nextUv;
            float nextAspect;
            // A sprite with no texture or an empty rect is ignored, and the current icon stays.
            if (!DescribeIcon(sprite, out nextTex, out nextUv, out nextAspect)) return;
            BindSlot(true, nextTex, nextUv, nextAspect);
            currentTo = sprite;
            toTex = nextTex;
            toRect = nextUv;
            toAspect = nextAspect;
            // Resetting mix to 0 shows slot A at first, then eases it over to the new icon in slot
            // B.
            mix = 0f;
            SetF("_IconMix", 0f);
            mixTarget = 1f;
            blendTarget = 1f;
        }

        public void ClearIcon()
        {
            // Only the visibility fades out; slots and mix are kept, so setting the same sprite
            // again just fades it back in.
            blendTarget = 0f;
        }

        public void SetTint(Color? tintColor)
        {
            // Passing null returns to the default glyph colour.
            tintTarget = tintColor.HasValue ? tintColor.Value : GlyphColor;
        }

        public static Sprite QuestionSprite { get { return GlyphSprite(); } }

        // The question-mark glyph, loaded once; null when missing.
        private static Sprite GlyphSprite()
        {
            // A failed load is also remembered, so a missing file warns once and later calls
            // return null quietly.
            if (glyphTried) return glyphSprite;
            glyphTried = true;
            glyphSprite = UiFactory.LoadPngSprite(GlyphPngName);
            if (glyphSprite == null)
            {
                Log.Warn("Assets\\Sprites\\" + GlyphPngName + " missing next to the mod DLL (reinstall" +
                    " the mod); card screen keeps the plain backdrop.");
                return null;
            }
            // Repeat wrapping lets the shader tile the glyph across the quad.
            glyphSprite.texture.wrapMode = TextureWrapMode.Repeat;
            return glyphSprite;
        }

        // Rounded (sliced) panel skin for the same rect; null => square corners.
        private static Sprite PanelSprite()
        {
            if (panelTried) return panelSprite;
            panelTried = true;
            float m = PanelPngCornerPx;
            panelSprite = UiFactory.LoadPngSprite(PanelPngName, new Vector4(m, m, m, m));
            if (panelSprite == null)
                Log.Warn("Assets\\Sprites\\" + PanelPngName + " missing next to the mod DLL (reinstall" +
                    " the mod); the backdrop panel has square corners.");
            return panelSprite;
        }

        private void Update()
        {
            if (mat == null) return;
            float dt = Time.unscaledDeltaTime;
            // With several backdrops alive, only the first Update in a frame advances the shared
            // time.
            if (Time.frameCount != sharedScrollFrame)
            {
                sharedScrollFrame = Time.frameCount;
                sharedScrollTime += dt;
                if (sharedScrollTime >= ScrollWrapSec) sharedScrollTime -= ScrollWrapSec;
            }
            SetF("_ScrollTime", sharedScrollTime);
            SetV("_QuadSize", new Vector4(rectTr.rect.width, rectTr.rect.height, 0f, 0f));
            // Frame-rate independent easing: at 60 fps t is about 0.125, and after 0.25 s about
            // 13.5% of any gap remains.
            float t = 1f - Mathf.Exp(-BlendSpeed * dt);
            blend = Mathf.Lerp(blend, blendTarget, t);
            mix = Mathf.Lerp(mix, mixTarget, t);
            SetF("_Blend", blend);
            SetF("_IconMix", mix);
            tint = Color.Lerp(tint, tintTarget, t);
            // Only the RGB is eased; alpha stays fixed at GlyphColor's 0.6.
            SetC("_GlyphColor", new Color(tint.r, tint.g, tint.b, GlyphColor.a));

            // Puts the material back if something else replaced the image's material.
            if (image != null && image.material != mat) image.material = mat;
        }

        // Keep the active rendering material's properties in sync with mat
        // (the UI can build a separate material copy, e.g. for masking).
        private Material RenderMat
        {
            get
            {
                // Falls back to mat when there is no image or it reports no rendering material.
                Material used = image != null ? image.materialForRendering : null;
                return used != null ? used : mat;
            }
        }

        private void SetF(string prop, float v)
        {
            mat.SetFloat(prop, v);
            Material m = RenderMat;
            // Writes the rendering copy only when it differs, so the usual case sets the value
            // once.
            if (m != mat) m.SetFloat(prop, v);
        }
        private void SetV(string prop, Vector4 v)
        {
            mat.SetVector(prop, v);
            Material m = RenderMat;
            if (m != mat) m.SetVector(prop, v);
        }
        private void SetC(string prop, Color v)
        {
            mat.SetColor(prop, v);
            Material m = RenderMat;
            if (m != mat) m.SetColor(prop, v);
        }
        private void SetT(string prop, Texture v)
        {
            mat.SetTexture(prop, v);
            Material m = RenderMat;
            if (m != mat) m.SetTexture(prop, v);
        }

        private void BindSlot(bool to, Texture tex, Vector4 rect, float aspect)
        {
            // With no texture the slot keeps its previous binding.
            if (mat == null || tex == null) return;
            SetT(to ? "_IconTex2" : "_IconTex", tex);
            SetV(to ? "_IconRect2" : "_IconRect", rect);
            SetF(to ? "_IconAspect2" : "_IconAspect", aspect);
        }

        // Resolves a sprite's texture page + uv subrect (atlas-packed sprites
        // keep the page). False when the sprite has no texture or an empty rect.
        private static bool DescribeIcon(Sprite sprite, out Texture tex, out Vector4 uvRect, out float aspect)
        {
            tex = null;
            uvRect = new Vector4(0f, 0f, 1f, 1f);
            aspect = 1f;
            Texture2D t2 = sprite.texture;
            if (t2 == null) return false;
            Rect r;
            // If textureRect throws, the rect comes from the bounds of the sprite's uvs instead.
            try { r = sprite.textureRect; } catch (System.Exception) { r = PageRectFromUv(sprite, t2); }
            if (r.width <= 0f || r.height <= 0f) return false;
            WarnOnRotatedPackingOnce(sprite);
            tex = t2;
            // Normalised to the page, e.g. a 64x32 rect at (128,64) on a 512x256 page gives (0.25,
            // 0.25, 0.125, 0.125) with aspect 2.
            uvRect = new Vector4(r.x / t2.width, r.y / t2.height, r.width / t2.width, r.height / t2.height);
            aspect = r.width / r.height;
            return true;
        }

        // Pixel rect on the texture page covered by the sprite's mesh uvs
        // (used for tightly packed sprites); empty when there are no uvs.
        private static Rect PageRectFromUv(Sprite sprite, Texture2D page)
        {
            Vector2[] uv = sprite.uv;
            // An empty rect makes DescribeIcon reject the sprite.
            if (uv == null || uv.Length == 0) return Rect.zero;
            Vector2 min = uv[0], max = uv[0];
            for (int i = 1; i < uv.Length; i++) { min = Vector2.Min(min, uv[i]); max = Vector2.Max(max, uv[i]); }
            // Scales the uv bounding box to pixels on the page.
            return Rect.MinMaxRect(min.x * page.width, min.y * page.height, max.x * page.width, max.y * page.height);
        }

        // The backdrop shader has no packing-rotation term: warn once when a
        // rotated packing shows up.
        private static void WarnOnRotatedPackingOnce(Sprite sprite)
        {
            // The static flag limits this to one warning per process, whichever backdrop sees the
            // sprite first.
            if (packingWarned || !sprite.packed || sprite.packingRotation == SpritePackingRotation.None) return;
            packingWarned = true;
            Log.Warn("Glyph backdrop icon '" + sprite.name + "' is packed with rotation " + sprite.packingRotation + "; it will render rotated in the backdrop.");
        }

        private void OnDestroy()
        {
            // Frees the per-instance material copy made in Create.
            if (mat != null) { Destroy(mat); mat = null; }
        }
    }
}
