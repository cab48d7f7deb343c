// Stand-in for the TextMesh Pro package (TMPro.TMP_Text, TextMeshProUGUI, TextMeshPro with the MeshRenderer it requires, TMP_TextInfo, FontStyles): text held and reported; nothing laid out or drawn.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0x0,
        Bold = 0x1,
        Italic = 0x2,
        Underline = 0x4,
        LowerCase = 0x8,
        UpperCase = 0x10,
        SmallCaps = 0x20,
        Strikethrough = 0x40,
        Superscript = 0x80,
        Subscript = 0x100,
        Highlight = 0x200
    }

    public partial class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spriteCount;
        public int wordCount;
        public int lineCount;

        public TMP_TextInfo()
        {
        }

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
        }

        public void Clear()
        {
            characterCount = 0;
            spriteCount = 0;
            wordCount = 0;
            lineCount = 0;
        }
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        [SerializeField]
        protected string m_text = string.Empty;

        [SerializeField]
        protected float m_fontSize = 36f;

        [SerializeField]
        protected FontStyles m_fontStyle = FontStyles.Normal;

        [SerializeField]
        protected bool m_enableAutoSizing;

        [SerializeField]
        protected int m_maxVisibleCharacters = 99999;

        [SerializeField]
        protected TMP_SpriteAsset m_spriteAsset;

        [SerializeField]
        protected TMP_FontAsset m_fontAsset;

        [SerializeField]
        protected bool m_isRichText = true;

        protected TMP_TextInfo m_textInfo;

        public virtual string text
        {
            get => m_text;
            set
            {
                // The counts in textInfo are redone here as soon as the text changes, where
                // TextMesh Pro only marks the text changed and refreshes textInfo on the next mesh
                // rebuild.
                if (m_text == value)
                    return;
                m_text = value;
                UpdateTextInfo();
            }
        }

        public float fontSize
        {
            get => m_fontSize;
            set => m_fontSize = value;
        }

        public FontStyles fontStyle
        {
            get => m_fontStyle;
            set => m_fontStyle = value;
        }

        public bool enableAutoSizing
        {
            get => m_enableAutoSizing;
            set => m_enableAutoSizing = value;
        }

        public int maxVisibleCharacters
        {
            get => m_maxVisibleCharacters;
            set => m_maxVisibleCharacters = value;
        }

        public TMP_SpriteAsset spriteAsset
        {
            get => m_spriteAsset;
            set => m_spriteAsset = value;
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set => m_fontAsset = value;
        }

        public bool richText
        {
            get => m_isRichText;
            set => m_isRichText = value;
        }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_textInfo == null)
                    UpdateTextInfo();
                return m_textInfo;
            }
        }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        public void SetText(string sourceText, bool syncTextInputBox)
        {
            text = sourceText;
        }

        /// <summary>
        /// Only the counts in textInfo are redone and no mesh is built, where TextMesh Pro
        /// regenerates the text geometry.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            UpdateTextInfo();
        }

        public string GetParsedText()
        {
            return ParseText(m_text, out _);
        }

        // What the mesh update would report: the characters that remain once rich-text tags are parsed out
        // (a <sprite> tag counts as one character, as it is drawn as one glyph).
        private void UpdateTextInfo()
        {
            if (m_textInfo == null)
                m_textInfo = new TMP_TextInfo(this);
            string parsed = ParseText(m_text, out int sprites);
            m_textInfo.characterCount = parsed.Length;
            m_textInfo.spriteCount = sprites;
            m_textInfo.wordCount = parsed.Split(new[] { ' ', '\n', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;
            // Lines are counted only at '\n', so wrapping never adds one, unlike TextMesh Pro,
            // whose lineCount includes lines made by word wrap.
            m_textInfo.lineCount = parsed.Length == 0 ? 0 : parsed.Split('\n').Length;
        }

        private string ParseText(string source, out int spriteCount)
        {
            spriteCount = 0;
            if (string.IsNullOrEmpty(source))
                return string.Empty;
            if (!m_isRichText)
                return source;
            var sb = new StringBuilder(source.Length);
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '<')
                {
                    int close = source.IndexOf('>', i + 1);
                    // Any text between '<' and the next '>' is dropped as a tag, where TextMesh
                    // Pro strips only tags it recognizes and shows any other one as literal text.
                    if (close > i + 1)
                    {
                        string tag = source.Substring(i + 1, close - i - 1);
                        if (tag.StartsWith("sprite", StringComparison.OrdinalIgnoreCase))
                        {
                            sb.Append('\u25A1');
                            spriteCount++;
                        }
                        i = close;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }

    [RequireComponent(typeof(MeshRenderer))]
    public partial class TextMeshPro : TMP_Text
    {
    }
}
