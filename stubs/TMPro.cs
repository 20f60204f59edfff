// Stand-in for TextMesh Pro (TMPro), Unity's text: a text component that holds its settings and
// measures its text with a plain layout (each letter half the font size wide, lines 1.2 high).
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset
    {
    }

    public enum TextAlignmentOptions { Top }

    public enum TextWrappingModes { Normal }

    public abstract class TMP_Text : Component
    {
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public Color color;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public bool richText = true;
        public bool raycastTarget = true;
        public float outlineWidth;
        public Color32 outlineColor;
        public string text;

        // The size the text takes, tags left out, wrapped to the width.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float letter = fontSize * 0.5f;
            int perLine = Math.Max(1, (int)(width / letter));
            string[] lines = (richText ? Regex.Replace(text, "<[^>]*>", "") : text).Split('\n');
            int rows = lines.Sum(l => Math.Max(1, (l.Length + perLine - 1) / perLine));
            return new Vector2(Math.Min(width, lines.Max(l => l.Length) * letter), rows * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
