// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin): only what the plugin, the game
// stand-in and the host call. Nothing is rendered: each control is recorded in GUI.Drawn so tests and the host
// can see what the last frame drew, and Button/Toggle answer clicks from Input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public sealed class ExitGUIException : Exception { }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    public class GUIContent
    {
        public string text = "", tooltip = "";
        public Texture image;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new(), hover = new(), active = new(), onNormal = new(), onHover = new(), onActive = new();
        public RectOffset border = new(), padding = new(), margin = new();
        public int fontSize;   // 0: the default size, 13
        public TextAnchor alignment;
        public bool richText, wordWrap;
        public TextClipping clipping;

        public GUIStyle() { }
        // A deep copy: changing the copy's states or offsets leaves the original alone.
        public GUIStyle(GUIStyle o)
        {
            GUIStyleState S(GUIStyleState s) => new() { textColor = s.textColor, background = s.background };
            RectOffset R(RectOffset r) => new(r.left, r.right, r.top, r.bottom);
            (normal, hover, active, onNormal, onHover, onActive) = (S(o.normal), S(o.hover), S(o.active), S(o.onNormal), S(o.onHover), S(o.onActive));
            (border, padding, margin) = (R(o.border), R(o.padding), R(o.margin));
            (fontSize, alignment, richText, wordWrap, clipping) = (o.fontSize, o.alignment, o.richText, o.wordWrap, o.clipping);
        }
        public static GUIStyle none => new();

        static readonly Regex Tags = new(@"</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
        internal string Visible(string text) => richText ? Tags.Replace(text ?? "", "") : text ?? "";

        // Rough metrics of a plain font: 0.55 em per character, 1.25 em per line, plus padding.
        public Vector2 CalcSize(GUIContent content)
        {
            float em = fontSize > 0 ? fontSize : 13;
            string[] lines = Visible(content?.text).Split('\n');
            float w = lines.Max(l => l.Length) * 0.55f * em, h = lines.Length * 1.25f * em;
            if (content?.image != null) { w += content.image.width; h = Math.Max(h, content.image.height); }
            return new(w + padding.horizontal, h + padding.vertical);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label, button, toggle, box;

        internal static GUISkin CreateDefault()
        {
            var s = new GUISkin
            {
                label = new() { padding = new(2, 2, 1, 2), wordWrap = true },
                button = new() { padding = new(6, 6, 3, 3), margin = new(4, 4, 4, 4), border = new(6, 6, 4, 4), alignment = TextAnchor.MiddleCenter },
                toggle = new() { padding = new(15, 0, 3, 0), margin = new(4, 4, 4, 4) },  // the text starts right of the check mark
                box = new() { padding = new(4, 4, 4, 4), margin = new(4, 4, 4, 4), border = new(6, 6, 6, 6), alignment = TextAnchor.UpperCenter },
            };
            s.box.normal.background = Frame("box", new Color32(40, 40, 40, 200));
            s.button.normal.background = Frame("button", new Color32(60, 60, 60, 255));
            s.button.onNormal.background = Frame("button on", new Color32(30, 90, 160, 255));
            return s;
        }

        // A 12x12 texture: a light one-pixel outline round the fill.
        static Texture2D Frame(string name, Color32 fill)
        {
            var px = new Color32[144];
            for (int i = 0; i < 144; i++) px[i] = i % 12 % 11 == 0 || i / 12 % 11 == 0 ? new Color32(120, 120, 120, 255) : fill;
            var t = new Texture2D(12, 12) { name = name, filterMode = FilterMode.Point };
            t.SetPixels32(px);
            t.Apply();
            return t;
        }
    }

    public static class GUI
    {
        // One control as drawn; Rect is in screen pixels (top-left origin) after GUI.matrix.
        public sealed class Drawing
        {
            public string Kind, Text, Tooltip, Image;
            public Rect Rect;
            public bool Enabled, On, Picked;
            public override string ToString() => $"{Kind} \"{Text}\" {Rect}{(Enabled ? "" : " disabled")}{(On ? " on" : "")}{(Picked ? " picked" : "")}";
        }

        static List<Drawing> _drawn = new();
        static GUISkin _skin;
        static bool _clickUsed;

        public static IReadOnlyList<Drawing> Drawn => _drawn;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => _skin ??= GUISkin.CreateDefault(); set => _skin = value; }

        public static void BeginFrame() { _drawn = new(); matrix = Matrix4x4.identity; enabled = true; _clickUsed = false; }
        public static void Reset() { BeginFrame(); _skin = null; }

        public static void Label(Rect r, string text, GUIStyle style) => Label(r, new GUIContent(text), style);
        public static void Label(Rect r, GUIContent content, GUIStyle style) => Record("label", r, content, style, false);
        public static void Box(Rect r, string text, GUIStyle style) => Record("box", r, new GUIContent(text), style, false);
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);
        public static bool Button(Rect r, GUIContent content, GUIStyle style) { Record("button", r, content, style, false); return Clicked(r); }
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style)
        {
            Record("toggle", r, new GUIContent(text), style, value);
            return Clicked(r) ? !value : value;
        }

        static void Record(string kind, Rect r, GUIContent c, GUIStyle style, bool on)
        {
            style ??= GUIStyle.none;
            GUIStyleState pick = skin.button.onNormal; // a copied style keeps the picked look by its background
            _drawn.Add(new Drawing
            {
                Kind = kind, Rect = ToScreen(r), Text = style.Visible(c?.text), Tooltip = c?.tooltip ?? "", Image = c?.image?.name,
                Enabled = enabled, On = on,
                Picked = kind == "button" && (style.normal == pick || pick.background != null && style.normal.background == pick.background)
            });
        }

        // The rect's corners through GUI.matrix, as an axis-aligned box.
        static Rect ToScreen(Rect r)
        {
            var p = new[] { new Vector3(r.xMin, r.yMin, 0), new(r.xMax, r.yMin, 0), new(r.xMin, r.yMax, 0), new(r.xMax, r.yMax, 0) }
                .Select(matrix.MultiplyPoint3x4).ToArray();
            return Rect.MinMaxRect(p.Min(v => v.x), p.Min(v => v.y), p.Max(v => v.x), p.Max(v => v.y));
        }

        // A left press inside the rect this frame. The first control hit takes the click, as an IMGUI control
        // that uses the mouse event would, so overlapping controls don't both answer.
        static bool Clicked(Rect r)
        {
            if (!enabled || _clickUsed || !Input.GetMouseButtonDown(0)) return false;
            Vector3 mouse = Input.mousePosition;
            Vector3 local = matrix.inverse.MultiplyPoint3x4(new Vector3(mouse.x, Screen.height - mouse.y, 0));
            return _clickUsed = r.Contains(local);
        }
    }
}
