using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    /// <summary>
    /// The row of our mods' icons at the bottom right of the screen: 16x16 pixel art, placed by
    /// order, marked by its state, with its title, key and tip over it, answering clicks.
    /// </summary>
    internal static class IconBar
    {
        public enum Click { None, Left, Right }

        public enum State { Resting, Active, Open }

        private const float Size = 32f;
        private const float Gap = 6f;
        private const float Margin = 12f;

        /// Each mod carries its own copy of this class, so the icons drawn lately are kept where
        /// every copy sees them: in the AppDomain, by id, as { order, frame }.
        private const string Key = "OnTogetherMods.IconBar";

        /// '.' is clear; every other letter is one colour of this palette.
        private static readonly Dictionary<char, Color32> Palette = new Dictionary<char, Color32>
        {
            ['K'] = new Color32(24, 24, 30, 255),
            ['G'] = new Color32(200, 205, 215, 255),
            ['g'] = new Color32(130, 135, 145, 255),
            ['L'] = new Color32(225, 240, 255, 255),
            ['U'] = new Color32(80, 150, 235, 255),
            ['b'] = new Color32(170, 115, 65, 255),
            ['B'] = new Color32(110, 70, 40, 255),
        };

        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Rect> Drawn = new Dictionary<string, Rect>();
        private static GUIStyle _iconStyle;
        private static GUIStyle _tipStyle;

        /// Draws the icon this frame (from OnGUI) and returns the mouse button that clicked it.
        public static Click Draw(string id, int order, string[] pixels, State state, string title, KeyCode key, string tip)
        {
            var icons = PanelStack.Shared<int[]>(Key);
            icons[id] = new[] { order, Time.frameCount };
            int slot = 0;
            foreach (var other in icons)
            {
                bool before = other.Value[0] < order || other.Value[0] == order && string.CompareOrdinal(other.Key, id) < 0;
                if (before && Time.frameCount - other.Value[1] <= 2) slot++;
            }

            var rect = new Rect(Screen.width - Margin - Size - slot * (Size + Gap), Screen.height - Margin - Size, Size, Size);
            Drawn[id] = rect;

            string text = key == KeyCode.None ? title : title + " (" + key + ")";
            if (tip != null) text += "\n" + tip;
            _iconStyle ??= new GUIStyle(GUI.skin.label);
            _tipStyle ??= new GUIStyle(GUI.skin.box) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
            GUI.Label(rect, new GUIContent(Texture(id, pixels, state, title), text), _iconStyle);

            if (!Over(rect)) return Click.None;
            Vector2 size = _tipStyle.CalcSize(new GUIContent(text));
            GUI.Box(new Rect(rect.xMax - size.x, rect.y - size.y - Gap, size.x, size.y), text, _tipStyle);
            if (Input.GetMouseButtonDown(0)) return Click.Left;
            return Input.GetMouseButtonDown(1) ? Click.Right : Click.None;
        }

        /// Hooks the game's input, so a click on an icon doesn't reach the game too.
        public static void Patch()
        {
            new Harmony(Key).Patch(AccessTools.Method(typeof(InputManager), "Update"),
                postfix: new HarmonyMethod(typeof(IconBar), nameof(AfterInput)));
        }

        private static void AfterInput(InputManager __instance)
        {
            var icons = PanelStack.Shared<int[]>(Key);
            foreach (var drawn in Drawn)
            {
                // Only an icon drawn lately is there to click.
                if (Time.frameCount - icons[drawn.Key][1] <= 2 && Over(drawn.Value))
                {
                    AccessTools.PropertySetter(typeof(InputManager), nameof(InputManager.IsMouseButton0Down))
                        .Invoke(__instance, new object[] { false });
                    return;
                }
            }
        }

        /// Whether the mouse (bottom-left origin) is over a rect drawn from the top-left.
        private static bool Over(Rect rect)
        {
            Vector3 mouse = Input.mousePosition;
            return rect.Contains(new Vector2(mouse.x, Screen.height - mouse.y));
        }

        /// The pixel art in the state's look: resting dimmed, active as it is, open on a light
        /// backing.
        private static Texture2D Texture(string id, string[] pixels, State state, string title)
        {
            string name = title + " (" + state.ToString().ToLowerInvariant() + ")";
            if (Textures.TryGetValue(id + name, out var texture) && texture != null) return texture;

            var colours = new Color32[16 * 16];
            for (int row = 0; row < 16; row++)
            {
                for (int column = 0; column < 16; column++)
                {
                    // Textures count rows from the bottom.
                    var colour = Palette.TryGetValue(pixels[row][column], out var found)
                        ? found
                        : state == State.Open ? new Color32(255, 255, 255, 64) : new Color32(0, 0, 0, 0);
                    if (state == State.Resting) colour.a = (byte)(colour.a * 0.6f);
                    colours[(15 - row) * 16 + column] = colour;
                }
            }

            texture = new Texture2D(16, 16) { name = name, filterMode = FilterMode.Point };
            texture.SetPixels32(colours);
            texture.Apply();
            Textures[id + name] = texture;
            return texture;
        }
    }
}
