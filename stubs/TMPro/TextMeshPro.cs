// Stand-in for TextMeshPro's text components and enums, written for this project: only what the plugin, the game
// stand-in and the host call. Text is not rendered; preferred sizes come from a simple per-character measure.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex Tag = new Regex(@"</?[#A-Za-z][^<>]*>");
        static readonly Regex Break = new Regex(@"<br\s*/?>", RegexOptions.IgnoreCase);

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;

        public Vector2 GetPreferredValues() => GetPreferredValues(text);

        // Width ~ 0.55 em per visible character of the longest line, height ~ 1.25 em per line.
        public Vector2 GetPreferredValues(string text)
        {
            string visible = text ?? "";
            if (richText) visible = Tag.Replace(Break.Replace(visible, "\n"), "");
            string[] lines = visible.Replace("\r", "").Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(0.55f * fontSize * longest, 1.25f * fontSize * lines.Length);
        }

    }

    public class TextMeshProUGUI : TMP_Text { }

    // The 3D text used for name tags.
    public class TextMeshPro : TMP_Text { }
}
