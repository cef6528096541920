// Stand-in for TextMeshPro (TMPro): text components keep their text and settings; a simple
// fixed-width layout gives glyph positions and preferred sizes. Font and sprite assets hold the
// characters and sprite names they are given. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.TextCore
{
    public struct GlyphRect
    {
        public int x, y, width, height;
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
    public class Glyph { public GlyphRect glyphRect; }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineLeft = 8193, Midline = 8194, MidlineRight = 8196, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_Asset : ScriptableObject { }

    public class TMP_Character
    {
        public TMP_Asset textAsset;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public readonly Dictionary<uint, TMP_Character> characterLookupTable = new Dictionary<uint, TMP_Character>();
        public Material material = new Material();
        public bool HasCharacter(char c) => HasCharacter((int)c);
        public bool HasCharacter(int c) => characterLookupTable.ContainsKey((uint)c);
    }

    public class TMP_SpriteCharacter { public string name; public TMP_SpriteGlyph glyph = new TMP_SpriteGlyph(); }
    public class TMP_SpriteGlyph : UnityEngine.TextCore.Glyph { }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet = new Texture2D(64, 64);
        public List<TMP_SpriteCharacter> spriteCharacterTable = new List<TMP_SpriteCharacter>();
        public int GetSpriteIndexFromName(string name) => spriteCharacterTable.FindIndex(c => c.name == name);
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public Vector3 bottomLeft, topRight, topLeft, bottomRight;
        public int index;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public int lineCount;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [field: SerializeField] public TMP_FontAsset font { get; set; }
        [field: SerializeField] public Material fontSharedMaterial { get; set; }
        [field: SerializeField] public TMP_SpriteAsset spriteAsset { get; set; }
        [field: SerializeField] public float fontSize { get; set; } = 36f;
        [field: SerializeField] public float fontSizeMin { get; set; } = 18f;
        [field: SerializeField] public float fontSizeMax { get; set; } = 72f;
        [field: SerializeField] public bool enableAutoSizing { get; set; }
        [field: SerializeField] public FontStyles fontStyle { get; set; }
        [field: SerializeField] public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        [field: SerializeField] public TextOverflowModes overflowMode { get; set; }
        [field: SerializeField] public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        [field: SerializeField] public bool richText { get; set; } = true;
        [field: SerializeField] public float characterSpacing { get; set; }
        [field: SerializeField] public float wordSpacing { get; set; }
        [field: SerializeField] public float lineSpacing { get; set; }
        [field: SerializeField] public Vector4 margin { get; set; }
        [field: SerializeField] public int maxVisibleCharacters { get; set; } = 99999;
        private TMP_TextInfo _info = new TMP_TextInfo();
        private Action _dirtyVertices;

        public virtual string text { get => m_text; set { m_text = value ?? ""; _dirtyVertices?.Invoke(); } }
        public void SetText(string value) => text = value;
        /// <summary>
        /// Only the literal {0} is replaced, with the invariant-culture number, so a precision
        /// suffix such as {0:2} stays in the text, unlike TextMeshPro, which formats the value with
        /// that many decimals.
        /// </summary>
        public void SetText(string format, float arg0) => text = format.Replace("{0}", arg0.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public TMP_TextInfo textInfo => _info;
        public Bounds textBounds { get { var p = GetPreferredValues(); return new Bounds(Vector3.zero, new Vector3(p.x, p.y, 0)); } }

        private string Plain => richText ? System.Text.RegularExpressions.Regex.Replace(m_text ?? "", "<[^>]*>", "") : m_text ?? "";
        /// <summary>
        /// Every character is half the font size wide plus characterSpacing hundredths of it,
        /// unlike TextMeshPro, which measures glyphs from the font asset: at size 36 and spacing 0
        /// each character is 18 units wide.
        /// </summary>
        private float CharWidth => fontSize * 0.5f + characterSpacing * 0.01f * fontSize;

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)alignment & 0xFF);
            set => alignment = (TextAlignmentOptions)(((int)alignment & ~0xFF) | (int)value);
        }
        public Vector2 GetPreferredValues() => GetPreferredValues(Plain);
        public Vector2 GetPreferredValues(string value)
        {
            var lines = (value ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * CharWidth, lines.Length * fontSize * 1.2f);
        }
        /// <summary>
        /// Width and height are ignored, so no wrapping is measured, unlike TextMeshPro.
        /// </summary>
        public Vector2 GetPreferredValues(string value, float width, float height) => GetPreferredValues(value);

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            string plain = Plain;
            var r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 100, 100);
            var infos = new TMP_CharacterInfo[plain.Length];
            float x = r.xMin, y = r.yMax;
            int lineCount = 1;
            for (int i = 0; i < plain.Length; i++)
            {
                char c = plain[i];
                if (c == '\n') { x = r.xMin; y -= fontSize * 1.2f; lineCount++; infos[i] = new TMP_CharacterInfo { character = c, index = i }; continue; }
                infos[i] = new TMP_CharacterInfo
                {
                    character = c, index = i, isVisible = !char.IsWhiteSpace(c),
                    bottomLeft = new Vector3(x, y - fontSize), topLeft = new Vector3(x, y),
                    topRight = new Vector3(x + CharWidth, y), bottomRight = new Vector3(x + CharWidth, y - fontSize)
                };
                x += CharWidth;
            }
            _info = new TMP_TextInfo { characterCount = plain.Length, characterInfo = infos, lineCount = lineCount };
        }
        public void RegisterDirtyVerticesCallback(Action a) => _dirtyVertices += a;
        public void UnregisterDirtyVerticesCallback(Action a) => _dirtyVertices -= a;
        public override void SetVerticesDirty() => _dirtyVertices?.Invoke();
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
