// Stand-in for Unity's UI system (Canvas, CanvasScaler, RectTransform layout, Graphic, Image), written for this
// project: only what the plugin, the game stand-in and the host call. Nothing is drawn; layout and hit tests are real.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        float _scaleFactor = 1f;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        // A CanvasScaler on the canvas decides the factor; without one it is whatever was set.
        public float scaleFactor
        {
            get { CanvasScaler s = GetComponent<CanvasScaler>(); return s != null && s.enabled ? s.Factor() : _scaleFactor; }
            set => _scaleFactor = Math.Max(value, 0.0001f);
        }
    }

    public sealed class CanvasRenderer : Component { }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // offsetMin = anchoredPosition - sizeDelta * pivot; offsetMax = anchoredPosition + sizeDelta * (1 - pivot).
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set => SetOffsets(value, offsetMax);
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set => SetOffsets(offsetMin, value);
        }

        void SetOffsets(Vector2 min, Vector2 max)
        {
            sizeDelta = new Vector2(max.x - min.x, max.y - min.y);
            anchoredPosition = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
        }

        // The rect around the pivot, in the parent's units.
        public Rect rect { get { Rect a = InParent(); return new Rect(-pivot.x * a.width, -pivot.y * a.height, a.width, a.height); } }

        Canvas RootCanvasHere()
        {
            Canvas c = GetComponent<Canvas>();
            return c != null && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace ? c : null;
        }

        // This rect relative to the parent rect's bottom-left corner. A screen-space root canvas covers the screen
        // in canvas units (screen size / scale).
        Rect InParent()
        {
            Canvas root = RootCanvasHere();
            if (root != null) return new Rect(0f, 0f, Screen.width / root.scaleFactor, Screen.height / root.scaleFactor);
            Rect parentRect = parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
            float w = parentRect.width, h = parentRect.height;
            float minX = anchorMin.x * w, minY = anchorMin.y * h, maxX = anchorMax.x * w, maxY = anchorMax.y * h;
            float sizeX = maxX - minX + sizeDelta.x, sizeY = maxY - minY + sizeDelta.y;
            // The pivot sits at the anchors' point interpolated by the pivot, moved by anchoredPosition.
            float px = minX + (maxX - minX) * pivot.x + anchoredPosition.x, py = minY + (maxY - minY) * pivot.y + anchoredPosition.y;
            return new Rect(px - pivot.x * sizeX, py - pivot.y * sizeY, sizeX, sizeY);
        }

        // Bottom-left origin canvas units, up the chain to the root canvas; null when not under a screen-space one.
        internal Rect? CanvasRect(out Canvas root)
        {
            root = RootCanvasHere();
            if (root != null) return InParent();
            if (!(parent is RectTransform p)) return null;
            Rect? outer = p.CanvasRect(out root);
            Rect mine = InParent();
            return outer == null ? null : new Rect(outer.Value.x + mine.x, outer.Value.y + mine.y, mine.width, mine.height);
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class UIBehaviour : MonoBehaviour { }

    // Marks a canvas whose graphics take clicks; a canvas without one lets them through, as in Unity.
    public class GraphicRaycaster : UIBehaviour { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }

        internal float Factor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Math.Min(w, h);
                case ScreenMatchMode.Shrink: return Math.Max(w, h);
                default:
                    // Blended in log space, so matching half way between x2 and x0.5 gives x1.
                    double lw = Math.Log(w, 2), lh = Math.Log(h, 2);
                    return (float)Math.Pow(2, lw + (lh - lw) * Math.Clamp(matchWidthOrHeight, 0f, 1f));
            }
        }
    }

    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        // Top-left origin screen pixels (empty when not under a screen-space canvas).
        public Rect ScreenRect
        {
            get
            {
                Canvas root = null;
                Rect? r = rectTransform != null ? rectTransform.CanvasRect(out root) : null;
                if (r == null) return new Rect(0f, 0f, 0f, 0f);
                float s = root.scaleFactor;
                Rect v = r.Value;
                return new Rect(v.x * s, Screen.height - (v.y + v.height) * s, v.width * s, v.height * s);
            }
        }

        // For the host: the raycast-target graphic that would take a click at this point (bottom-left origin pixels).
        // Only root canvases with an enabled GraphicRaycaster count. Highest sortingOrder wins; then the later canvas,
        // then the graphic drawn later (hierarchy order).
        public static Graphic TopTargetAt(Vector2 mouseBottomLeft)
        {
            var point = new Vector2(mouseBottomLeft.x, Screen.height - mouseBottomLeft.y);
            var drawn = new List<Graphic>();
            // OrderBy is stable, so canvases of equal order stay in creation order (the later one on top).
            foreach (Canvas c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.enabled && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace && c.GetComponent<GraphicRaycaster>() is { enabled: true }).OrderBy(c => c.sortingOrder))
                Collect(c.transform, drawn);
            return drawn.LastOrDefault(g => g.ScreenRect.Contains(point));
        }

        // Draw order: a parent before its children, siblings in order; inactive branches are skipped.
        static void Collect(Transform t, List<Graphic> into)
        {
            if (!t.gameObject.activeInHierarchy) return;
            foreach (Graphic g in t.gameObject.GetComponents<Graphic>())
                if (g.enabled && g.raycastTarget) into.Add(g);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), into);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }
}
