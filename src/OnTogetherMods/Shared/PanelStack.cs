using System;
using System.Collections.Generic;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    /// <summary>
    /// Where our mods' panels go: down the right of the screen, in a layout 1080 high, stacked by
    /// order so that panels of several mods never overlap.
    /// </summary>
    internal static class PanelStack
    {
        public const float LayoutHeight = 1080f;
        private const float Margin = 16f;
        private const float Gap = 8f;

        /// Each mod carries its own copy of this class, so the panels placed lately are kept where
        /// every copy sees them: in the AppDomain, by id, as { order, height, frame }.
        private const string Key = "OnTogetherMods.PanelStack";

        /// Whether the panels are hidden now: while the game hides its own UI.
        public static bool Hidden
        {
            get
            {
                var scene = MonoSingleton<MainSceneManager>.I;
                return scene != null && scene.HudHidden;
            }
        }

        /// Scales GUI to the layout and returns the matrix it replaced, with the screen's width in
        /// that layout.
        public static Matrix4x4 Begin(out float screenWidth)
        {
            Matrix4x4 replaced = GUI.matrix;
            float scale = Screen.height / LayoutHeight;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            screenWidth = Screen.width / scale;
            return replaced;
        }

        public static void End(Matrix4x4 matrix) => GUI.matrix = matrix;

        /// Where a panel of this size goes this frame, in the layout: below every panel of a lower
        /// order (or the same order and a lower id) placed in the last two frames.
        public static Rect Place(string id, int order, Vector2 size)
        {
            var panels = Shared<float[]>(Key);
            panels[id] = new float[] { order, size.y, Time.frameCount };

            float y = Margin;
            foreach (var other in panels)
            {
                float[] panel = other.Value;
                bool before = panel[0] < order || panel[0] == order && string.CompareOrdinal(other.Key, id) < 0;
                if (before && Time.frameCount - panel[2] <= 2)
                {
                    y += panel[1] + Gap;
                }
            }

            float width = Screen.width / (Screen.height / LayoutHeight);
            return new Rect(width - Margin - size.x, y, size.x, size.y);
        }

        /// A table that every mod's copy of these classes shares, kept in the AppDomain.
        internal static Dictionary<string, T> Shared<T>(string key)
        {
            if (AppDomain.CurrentDomain.GetData(key) is not Dictionary<string, T> table)
            {
                table = new Dictionary<string, T>();
                AppDomain.CurrentDomain.SetData(key, table);
            }

            return table;
        }
    }
}
