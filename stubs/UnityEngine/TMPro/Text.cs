/* Stand-in for the engine: TextMesh Pro text components. They hold their text and settings; sizes,
 * bounds and character positions are a plain estimate from the text (rich-text tags left out) and
 * the font size: each character half the font size wide, each line 1.2 font sizes high. */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
    }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
        public VertexGradient(Color color0, Color color1, Color color2, Color color3) { topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3; }
    }

    public struct TMP_Vertex { public Vector3 position; public Color32 color; }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public Color32 color;
        public Vector3 topLeft, topRight, bottomLeft, bottomRight;
        public TMP_Vertex vertex_TL, vertex_BL;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        const float Advance = 0.5f, LineHeight = 1.2f;
        string value = "";
        public virtual string text { get => value; set => this.value = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        /// <summary>
        /// Auto-sizing is only stored here: the estimates always use fontSize, while TextMesh Pro
        /// shrinks the font between fontSizeMin and fontSizeMax to fit the rect.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public TMP_SpriteAsset spriteAsset { get; set; }
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        Material shared, instance;
        public Material fontSharedMaterial { get => shared ?? (font != null ? font.material : null); set { shared = value; instance = null; } }
        /* Reading it gives the text its own copy of the shared material, once. */
        public Material fontMaterial
        {
            get
            {
                if (instance == null && fontSharedMaterial != null) instance = new Material(fontSharedMaterial);
                return instance;
            }
            set => instance = value;
        }
        public override Material material { get => fontMaterial; set => fontMaterial = value; }
        /// <summary>
        /// This does nothing here, while TextMesh Pro regenerates the mesh and text info at this
        /// call.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        public float preferredWidth => GetPreferredValues(text).x;
        public float preferredHeight => GetPreferredValues(text).y;
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);
        /* With wrapping on and a width above zero, long lines wrap to that width. */
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float w = 0f; int lines = 0;
            foreach (var line in Lines(text))
            {
                float lw = Plain(line).Count * fontSize * Advance;
                // Wrapped lines are counted from the total width alone, so a line can break
                // mid-word, while TextMesh Pro breaks lines at word boundaries.
                int n = enableWordWrapping && width > 0f && lw > width ? Mathf.CeilToInt(lw / width) : 1;
                lines += n;
                w = Mathf.Max(w, n > 1 ? width : lw);
            }
            return new Vector2(w, lines * fontSize * LineHeight);
        }

        /* The text's box about its own origin, shifted by the alignment. */
        public Bounds textBounds
        {
            get
            {
                Vector2 size = GetPreferredValues(text);
                return new Bounds(new Vector3(AlignX(size.x), AlignY(size.y), 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                // A fresh object is built on every read, with lines split only at newlines and
                // never wrapped, so edits made to it are lost, unlike TextMesh Pro, which reuses
                // one object filled during mesh generation.
                var info = new TMP_TextInfo();
                var chars = new List<TMP_CharacterInfo>();
                float step = fontSize * Advance, h = fontSize * LineHeight;
                string[] lines = Lines(text);
                float top = AlignY(lines.Length * h) + lines.Length * h * 0.5f;
                for (int l = 0; l < lines.Length; l++)
                {
                    var plain = Plain(lines[l]);
                    float x = AlignX(plain.Count * step) - plain.Count * step * 0.5f, yTop = top - l * h, yBottom = yTop - h;
                    foreach (var (ch, a) in plain)
                    {
                        // Each character's colour is white, with only its alpha taken from tags,
                        // whereas TextMesh Pro takes it from the text colour and any colour tags.
                        var c = new TMP_CharacterInfo { character = ch, isVisible = !char.IsWhiteSpace(ch), color = new Color32(255, 255, 255, a) };
                        c.topLeft = new Vector3(x, yTop); c.topRight = new Vector3(x + step, yTop);
                        c.bottomLeft = new Vector3(x, yBottom); c.bottomRight = new Vector3(x + step, yBottom);
                        c.vertex_TL.position = c.topLeft; c.vertex_BL.position = c.bottomLeft;
                        chars.Add(c);
                        x += step;
                    }
                }
                info.characterInfo = chars.ToArray();
                info.characterCount = chars.Count;
                return info;
            }
        }

        static string[] Lines(string text) => (text ?? "").Split('\n');

        /* The centre of a w by h block of text placed in the text's rect by the alignment. */
        float AlignX(float w)
        {
            Rect r = Box;
            int a = (int)alignment & 0xFF;
            return a == 1 ? r.xMin + w * 0.5f : a == 4 ? r.xMax - w * 0.5f : r.center.x;
        }

        float AlignY(float h)
        {
            Rect r = Box;
            int a = (int)alignment >> 8;
            return a == 1 ? r.yMax - h * 0.5f : a == 4 ? r.yMin + h * 0.5f : r.center.y;
        }

        Rect Box => rectTransform != null ? rectTransform.rect : default;

        /* The shown characters of a line with their alpha; tags are dropped when rich text is on,
         * and an <alpha=#XX> tag sets the alpha of what follows. */
        List<(char, byte)> Plain(string line)
        {
            var list = new List<(char, byte)>();
            byte a = 255;
            for (int i = 0; i < line.Length; i++)
            {
                int end = richText && line[i] == '<' ? line.IndexOf('>', i) : -1;
                if (end > i)
                {
                    string tag = line.Substring(i + 1, end - i - 1);
                    if (tag.StartsWith("alpha=#") && tag.Length >= 9) a = System.Convert.ToByte(tag.Substring(7, 2), 16);
                    i = end;
                    continue;
                }
                list.Add((line[i], a));
            }
            return list;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /* The 3D text: draws through its MeshRenderer. */
    [RequireComponent(typeof(MeshRenderer), typeof(MeshFilter))]
    public class TextMeshPro : TMP_Text
    {
        public Renderer renderer => GetComponent<MeshRenderer>();
        public int sortingOrder { get => renderer.sortingOrder; set => renderer.sortingOrder = value; }
    }
}
