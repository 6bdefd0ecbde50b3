/* Stand-in for the engine: TextMesh Pro assets (fonts, sprite sheets, settings) and the input field.
 * The input field holds its text; EndEdit lets the host type a value the way a player does. */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        public Texture2D atlasTexture;
    }

    public struct GlyphRect { public int x, y, width, height; }
    public class Glyph { public GlyphRect glyphRect; }
    public class TMP_SpriteGlyph : Glyph { public Sprite sprite; }
    public class TMP_SpriteCharacter { public Glyph glyph; }
    public class TMP_Sprite { public Sprite sprite; }

    public class TMP_SpriteAsset : ScriptableObject
    {
        public Texture spriteSheet;
        public List<TMP_Sprite> spriteInfoList = new List<TMP_Sprite>();
        public List<TMP_SpriteCharacter> spriteCharacterTable = new List<TMP_SpriteCharacter>();
    }

    /* TextMesh Pro's defaults: every text starts with the default font and its material. */
    public static class TMP_Settings
    {
        static TMP_FontAsset font;
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
        public static TMP_FontAsset defaultFontAsset
        {
            get => font ?? (font = new TMP_FontAsset { name = "Default Font", material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Default Font Material" }, atlasTexture = new Texture2D(2, 2) });
            set => font = value;
        }
    }

    public static class ShaderUtilities
    {
        public const string Keyword_Underlay = "UNDERLAY_ON";
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public class SubmitEvent : UnityEvent<string> { }

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnValidateInput onValidateInput { get; set; }
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        public int caretWidth { get; set; }
        public Color selectionColor { get; set; }
        public bool onFocusSelectAll { get; set; }
        public bool richText { get; set; } = true;
        public bool isFocused { get; private set; }

        string value = "";
        /* The text, shown by the text component. */
        public string text { get => value; set => SetTextWithoutNotify(value); }
        public void SetTextWithoutNotify(string input)
        {
            value = input ?? "";
            if (textComponent != null) textComponent.text = value;
            // The placeholder shows only while the field is empty.
            if (placeholder != null) placeholder.enabled = value.Length == 0;
        }

        /* The host's typing: the value replaces the text character by character through the content
         * type's filter (or onValidateInput) and the character limit; then the edit ends. */
        public void EndEdit(string typed)
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            isFocused = true;
            string kept = "";
            foreach (char c in typed ?? "")
            {
                if (characterLimit > 0 && kept.Length >= characterLimit) break;
                char ch = onValidateInput != null ? onValidateInput(kept, kept.Length, c) : Validate(kept, c);
                if (ch != '\0') kept += ch;
            }
            text = kept;
            isFocused = false;
            onEndEdit.Invoke(value);
        }

        char Validate(string kept, char c)
        {
            switch (contentType)
            {
                case ContentType.IntegerNumber:
                    return char.IsDigit(c) || (c == '-' && kept.Length == 0) ? c : '\0';
                case ContentType.DecimalNumber:
                    return char.IsDigit(c) || (c == '-' && kept.Length == 0) || ((c == '.' || c == ',') && kept.IndexOfAny(new[] { '.', ',' }) < 0) ? c : '\0';
                default:
                    return c;
            }
        }
    }
}
