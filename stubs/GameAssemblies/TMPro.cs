// Stand-in for TextMeshPro (Unity's text renderer) and UnityEngine.TextCore.LowLevel: texts keep
// their rich text and find their <link="..."> tags; nothing is drawn. A character index into the
// text without tags stands in for a screen position (FindIntersectingLink reads position.x).
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH, RASTER, SDF, SDFAA }
}

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize,
            int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            return File.Exists(fontFilePath) ? new TMP_FontAsset { name = Path.GetFileNameWithoutExtension(fontFilePath) } : null;
        }

        // Glyphs are never drawn here, so every character counts as present.
        public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks, bool tryAddCharacter)
        {
            missingCharacters = new uint[0];
            return true;
        }
    }

    public enum TextAlignmentOptions { TopLeft, Left, Center, Right, BottomLeft }

    public struct TMP_LinkInfo
    {
        internal string id;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        public string GetLinkID() { return id; }
    }

    public class TMP_TextInfo
    {
        public int linkCount;
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    public abstract class TMP_Text : Behaviour
    {
        private static readonly Regex Tag = new Regex("<noparse>(.*?)</noparse>|<(/?)link(?:=\"?([^\">]*)\"?)?>|<[^<>]+>");
        private string text_ = string.Empty;
        private string parsed = string.Empty;

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        public string text
        {
            get { return text_; }
            set
            {
                text_ = value ?? string.Empty;
                // Drops the tags and notes where each link's text starts and ends.
                StringBuilder shown = new StringBuilder();
                List<TMP_LinkInfo> links = new List<TMP_LinkInfo>();
                int last = 0;
                foreach (Match m in Tag.Matches(text_))
                {
                    shown.Append(text_, last, m.Index - last);
                    last = m.Index + m.Length;
                    if (m.Groups[1].Success) shown.Append(m.Groups[1].Value);
                    else if (m.Value.StartsWith("<link") && m.Groups[3].Success)
                        links.Add(new TMP_LinkInfo { id = m.Groups[3].Value, linkTextfirstCharacterIndex = shown.Length });
                    else if (m.Value == "</link>" && links.Count > 0)
                    {
                        TMP_LinkInfo open = links[links.Count - 1];
                        open.linkTextLength = shown.Length - open.linkTextfirstCharacterIndex;
                        links[links.Count - 1] = open;
                    }
                }
                shown.Append(text_, last, text_.Length - last);
                parsed = shown.ToString();
                textInfo.linkInfo = links.ToArray();
                textInfo.linkCount = links.Count;
            }
        }

        public string GetParsedText() { return parsed; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Behaviour
    {
        private string text_ = string.Empty;
        public TMP_Text textComponent { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get { return text_; }
            // No change event is raised here; TextMeshPro's input field raises onValueChanged when
            // its text is set.
            set { text_ = value ?? string.Empty; if (textComponent) textComponent.text = text_; }
        }

        /// <summary>
        /// Focus is set at once here, while TextMeshPro's input field takes focus on its next
        /// update.
        /// </summary>
        public void ActivateInputField() { isFocused = true; }
        public void DeactivateInputField(bool clearSelection = false) { isFocused = false; }
    }

    public static class TMP_TextUtilities
    {
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            int index = (int)position.x;
            for (int i = 0; i < text.textInfo.linkCount; i++)
            {
                TMP_LinkInfo link = text.textInfo.linkInfo[i];
                if (index >= link.linkTextfirstCharacterIndex && index < link.linkTextfirstCharacterIndex + link.linkTextLength) return i;
            }
            return -1;
        }
    }
}
