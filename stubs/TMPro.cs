// Stand-in for TextMeshPro: a text holds what is set on it and nothing is drawn; its preferred
// size is estimated from its line count and font size.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset
    {
    }

    public static class TMP_Settings
    {
        // The game ships TextMeshPro's default font.
        public static TMP_FontAsset defaultFontAsset { get; } = new();
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Center,
    }

    public enum TextWrappingModes
    {
        NoWrap,
    }

    public enum TextOverflowModes
    {
        Overflow,
    }

    public class TextMeshProUGUI : Graphic
    {
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; }
        public string text { get; set; }

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            return new Vector2(width, text.Split('\n').Length * fontSize * 1.2f);
        }
    }
}
