/*
 * Puts a full-size UI Image under a host and drives its material every frame through a
 * LowPolyMaterial. Create builds the object, applies the settings and ticks once before assigning
 * the material. Update then feeds the rect size and, only while the cursor effect is on, the
 * pointer position. OnDestroy unregisters from LowPolyTheme and frees the driver.
 */
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace RoguelikeMode.Roguelike.UI
{
    /// <summary>The low-poly surface: an Image whose material a LowPolyMaterial drives each frame,
    /// sized to its rect. Create() places one under a host and destroying it releases the material.</summary>
    public class LowPolySurface : MonoBehaviour
    {
        /// <summary>Adds a surface under parent, stretched to fill it, with its own copy of source and
        /// the settings applied. Returns it, or null when there is no material or no parent.</summary>
        public static LowPolySurface Create(Transform parent, Material source, LowPolyMaterial.Settings settings)
        {
            if (source == null || parent == null)
            {
                return null;
            }
            GameObject go = new GameObject("LowPolySurface", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            // Corner anchors with zero offsets stretch the surface over the whole parent and
            // follow its resizes.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            Image image = go.GetComponent<Image>();
            image.sprite = null;
            image.color = Color.white;
            // Off, so the background never catches clicks meant for the host's controls.
            image.raycastTarget = false;
            LowPolySurface surface = go.AddComponent<LowPolySurface>();
            surface.image = image;
            surface.rectTr = rt;
            surface.driver = new LowPolyMaterial(source);
            Image img = image;
            // Reads materialForRendering at call time, so the driver follows whatever material
            // modifiers the image has when each batch of sets runs.
            surface.driver.RenderMaterial = () => img != null ? img.materialForRendering : null;
            surface.driver.Apply(settings ?? LowPolyMaterial.Settings.Defaults());
            // One Tick before the material is assigned writes the clock values and the initial
            // quad size, so the first frame drawn already has them.
            surface.driver.Tick(new Vector2(rt.rect.width, rt.rect.height), LowPolyMaterial.FarCursor);
            image.material = surface.driver.Mat;
            return surface;
        }

        /// <summary>The material driver, so the Settings page can read and write the same settings object.</summary>
        public LowPolyMaterial Driver => driver;

        /// <summary>The shader name, so a host can check it is the right pairing before binding the surface.</summary>
        public string ShaderName => driver != null ? driver.ShaderName : null;

        /// <summary>Pushes settings to the material at once, instead of waiting for the next Tick.</summary>
        public void Apply(LowPolyMaterial.Settings s)
        {
            if (driver != null)
            {
                driver.Apply(s);
            }
        }

        private Image image;
        private RectTransform rectTr;
        private LowPolyMaterial driver;

        private void Update()
        {
            if (driver == null || driver.Mat == null)
            {
                return;
            }
            Vector4 cursor = driver.CursorWanted ? CursorRectPx() : LowPolyMaterial.FarCursor;
            driver.Tick(new Vector2(rectTr.rect.width, rectTr.rect.height), cursor);
            // Puts the driver's material back if anything swapped the image's material since the
            // last frame.
            if (image != null && image.material != driver.Mat)
            {
                image.material = driver.Mat;
            }
        }

        /// <summary>The cursor in pixels from the rect's lower-left corner. The pointer position is
        /// mapped into the rect through the image's canvas, or FarCursor when there is no pointer.</summary>
        private Vector4 CursorRectPx()
        {
            if (!Input.mousePresent)
            {
                return LowPolyMaterial.FarCursor;
            }
            if (!PreviewRig.ScreenToLocal(rectTr, image != null ? image.canvas : null,
                                          Input.mousePosition, out Vector2 pos))
            {
                return LowPolyMaterial.FarCursor;
            }
            Rect rect = rectTr.rect;
            // Local points are relative to the pivot, so subtracting the rect minimum moves the
            // origin to the lower-left corner. A 200×100 rect with a centred pivot maps local (0,
            // 0) to (100, 50).
            return new Vector4(pos.x - rect.xMin, pos.y - rect.yMin, 0f, 0f);
        }

        private void OnDestroy()
        {
            // Unregisters first, so the theme keeps no host pointing at this surface.
            LowPolyTheme.Detach(this);
            if (driver != null)
            {
                driver.Destroy();
                driver = null;
            }
        }
    }
}
