// Stand-in for TextMeshPro (TMPro) and the UnityEngine.TextCore glyph types it hands out: texts that hold
// their text and style, an input field, font and sprite assets as plain holders. No font is rendered:
// sizes and line layout come from the plain metrics in TMP_Text.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace UnityEngine.TextCore
{
    public struct GlyphRect
    {
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Glyph
    {
        public GlyphRect glyphRect { get; set; }
    }
}

namespace TMPro
{
    public enum HorizontalAlignmentOptions { Left = 0x1, Center = 0x2, Right = 0x4 }
    public enum VerticalAlignmentOptions { Top = 0x100, Middle = 0x200, Bottom = 0x400 }

    /// <summary>A horizontal flag OR'd with a vertical one, as in TextMeshPro (Midline: 0x1000, Capline: 0x2000).</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104,
        Left = 0x201, Center = 0x202, Right = 0x204,
        BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404,
        MidlineLeft = 0x1001, Midline = 0x1002, MidlineRight = 0x1004,
        CaplineLeft = 0x2001, CaplineRight = 0x2004,
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    /// <summary>A font: the characters it holds are the stand-in's own set, which a run fills.</summary>
    public class TMP_FontAsset : UnityEngine.Object
    {
        public readonly HashSet<char> characters = new HashSet<char>();

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => characters.Contains(character);
    }

    public class TMP_SpriteCharacter
    {
        public string name { get; set; }
        public Glyph glyph { get; set; }
    }

    public class TMP_SpriteAsset : UnityEngine.Object
    {
        public Texture spriteSheet { get; set; }
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; set; } = new List<TMP_SpriteCharacter>();

        public int GetSpriteIndexFromName(string name) => spriteCharacterTable.FindIndex(c => c.name == name);
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public int lineNumber;
        public Vector3 topLeft;
        public Vector3 bottomLeft;
    }

    public struct TMP_LineInfo
    {
        public float baseline;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public int lineCount;
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
    }

    /// <summary>
    /// A text that holds its text and style. Plain metrics stand for the font: a character is
    /// fontSize × 0.5 wide and a line fontSize × 1.2 high; a line's baseline sits fontSize below its top and
    /// a glyph's box stands fontSize × 0.8 on it (so glyphs are centred in their line). With richText on,
    /// tags take no room. With wrapping on, words wrap at the rect's width less the margins (a word longer
    /// than the line is cut). The block sits at the top, middle or bottom of the rect after the alignment;
    /// lines start at the left edge.
    /// </summary>
    public class TMP_Text : Graphic
    {
        private static readonly Regex Tag = new Regex("<[^>]*>");
        private string content = "";
        private TMP_TextInfo info;

        public virtual string text { get => content; set => content = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public bool richText { get; set; } = true;

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)alignment & 0xFF);
            set => alignment = (TextAlignmentOptions)((int)alignment & ~0xFF | (int)value);
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)alignment & ~0xFF);
            set => alignment = (TextAlignmentOptions)((int)alignment & 0xFF | (int)value);
        }

        public float preferredWidth => GetPreferredValues(content).x;
        public float preferredHeight => GetPreferredValues(content, WrapWidth, 0f).y;

        /// <summary>The info from the last ForceMeshUpdate (or GetTextInfo), built on first read.</summary>
        public TMP_TextInfo textInfo => info ??= Layout(content, WrapWidth);

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => info = Layout(content, WrapWidth);

        public TMP_TextInfo GetTextInfo(string text) => info = Layout(text ?? "", WrapWidth);

        /// <summary>The size the text takes unwrapped.</summary>
        public Vector2 GetPreferredValues(string text) => Size(Layout(text ?? "", float.PositiveInfinity));

        /// <summary>The size the text takes wrapped at <paramref name="width"/> (less the margins).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height) => Size(Layout(text ?? "", width - margin.x - margin.z));

        private float WrapWidth => rectTransform != null ? rectTransform.rect.width - margin.x - margin.z : float.PositiveInfinity;

        private Vector2 Size(TMP_TextInfo laid)
        {
            float widest = 0f;
            for (int i = 0; i < laid.characterCount; i++)
                widest = Mathf.Max(widest, laid.characterInfo[i].bottomLeft.x - laid.characterInfo[0].bottomLeft.x + fontSize * 0.5f);
            return new Vector2(widest + margin.x + margin.z, laid.lineCount * fontSize * 1.2f + margin.y + margin.w);
        }

        private List<string> Lines(string text, float width)
        {
            var lines = new List<string>();
            int perLine = textWrappingMode == TextWrappingModes.NoWrap || float.IsInfinity(width) ? int.MaxValue : Math.Max(1, (int)(width / (fontSize * 0.5f)));
            foreach (string paragraph in (richText ? Tag.Replace(text, "") : text).Split('\n'))
            {
                string rest = paragraph;
                while (rest.Length > perLine)
                {
                    int cut = rest.LastIndexOf(' ', perLine);
                    if (cut <= 0) cut = perLine;
                    lines.Add(rest.Substring(0, cut));
                    rest = rest.Substring(cut).TrimStart(' ');
                }
                lines.Add(rest);
            }
            return lines;
        }

        private TMP_TextInfo Layout(string text, float width)
        {
            List<string> lines = Lines(text, width);
            float step = fontSize * 1.2f, block = lines.Count * step;
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
            float top = r.yMax - margin.y;
            int v = (int)alignment & ~0xFF;
            if (v == 0x400) top = r.yMin + margin.w + block;
            else if (v == 0x200 || v == 0x1000) top = (r.yMax - margin.y + r.yMin + margin.w + block) / 2f;
            var laid = new TMP_TextInfo { lineCount = lines.Count, lineInfo = new TMP_LineInfo[lines.Count] };
            var chars = new List<TMP_CharacterInfo>();
            for (int l = 0; l < lines.Count; l++)
            {
                float baseline = top - l * step - fontSize;
                laid.lineInfo[l].baseline = baseline;
                for (int i = 0; i < lines[l].Length; i++)
                {
                    float x = r.xMin + margin.x + i * fontSize * 0.5f;
                    chars.Add(new TMP_CharacterInfo
                    {
                        character = lines[l][i], isVisible = !char.IsWhiteSpace(lines[l][i]), lineNumber = l,
                        bottomLeft = new Vector3(x, baseline), topLeft = new Vector3(x, baseline + fontSize * 0.8f),
                    });
                }
            }
            laid.characterInfo = chars.ToArray();
            laid.characterCount = chars.Count;
            return laid;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>
    /// An input field. Setting text raises onValueChanged when it changes, as in TextMeshPro; a run types
    /// by setting text and submits by invoking onSubmit. ActivateInputField focuses the field at once (raising
    /// onSelect), DeactivateInputField unfocuses it (raising onEndEdit and onDeselect).
    /// </summary>
    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine = 0, MultiLineNewline = 2 }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }
        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }
        [Serializable]
        public class SelectionEvent : UnityEvent<string> { }

        private string content = "";

        public string text
        {
            get => content;
            set
            {
                value ??= "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == content) return;
                content = value;
                if (textComponent != null) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public bool richText { get; set; } = true;
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool readOnly { get; set; }
        public bool isFocused { get; private set; }
        public int stringPosition { get; set; }
        public int caretPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }

        public void ActivateInputField()
        {
            if (isFocused) return;
            isFocused = true;
            Select();
            onSelect.Invoke(content);
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(content);
            onDeselect.Invoke(content);
        }
    }
}
