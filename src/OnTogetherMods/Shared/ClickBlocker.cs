using UnityEngine;
using UnityEngine.UI;

namespace OnTogetherMods.Shared
{
    /// <summary>
    /// An invisible raycast target over a window drawn with IMGUI, so the game's own UI under it
    /// doesn't take the clicks meant for the window.
    /// </summary>
    internal sealed class ClickBlocker
    {
        private readonly string _name;
        private GameObject _root;
        private RectTransform _rect;

        public ClickBlocker(string name)
        {
            _name = name;
        }

        /// Covers the rect (screen pixels, top-left origin) while shown; hidden otherwise.
        public void Update(bool shown, Rect screenRect)
        {
            if (!shown)
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }

            if (_root == null)
            {
                _root = TextBox.MakeCanvas(_name);
                _root.AddComponent<GraphicRaycaster>();
                var target = new GameObject("Target", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                target.transform.SetParent(_root.transform, false);
                _rect = (RectTransform)target.transform;
                _rect.anchorMin = _rect.anchorMax = _rect.pivot = new Vector2(0f, 1f);
                // Clear, but still a raycast target.
                target.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            }

            // The canvas is laid out 1080 high, so pixels are scaled down to it.
            float scale = Screen.height / PanelStack.LayoutHeight;
            TextBox.Place(_rect, new Rect(screenRect.x / scale, screenRect.y / scale, screenRect.width / scale, screenRect.height / scale));
            if (!_root.activeSelf) _root.SetActive(true);
        }

        /// Whether the mouse is inside the rect (screen pixels, top-left origin).
        public static bool MouseIn(Rect screenRect)
        {
            Vector3 mouse = Input.mousePosition;
            return screenRect.Contains(new Vector2(mouse.x, Screen.height - mouse.y));
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
        }
    }
}
