// Stand-in for Unity's Texture, Texture2D and Sprite: only what the plugin, the game stand-in and the host call.
// Pixels stay in memory; nothing is uploaded or drawn.
using System;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        readonly Color32[] _pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color32[width * height]; }
        // Rows from the bottom up, each left to right.
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32 needs width * height colors");
            colors.CopyTo(_pixels, 0);
        }
        public Color GetPixel(int x, int y) => _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }  // left, bottom, right, top, in pixels

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) => new()
        {
            texture = texture ?? throw new ArgumentNullException(nameof(texture)), rect = rect, border = border
        };
    }
}
