using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    /// <summary>
    /// What an IMGUI window can't draw itself: its backing in the game's box art, and lines of rich
    /// text (players' names in their colours) in the game's name font. Rects are in the 1080-high
    /// layout of <see cref="PanelStack"/>, measured from the top-left; what isn't drawn in a frame
    /// goes.
    /// </summary>
    internal sealed class WindowCanvas
    {
        private const float FontSize = 15f;

        private readonly string _name;
        private readonly List<TextMeshProUGUI> _lines = new List<TextMeshProUGUI>();
        private GameObject _root;
        private RectTransform _back;
        private int _frame = -100;
        private int _used;

        public WindowCanvas(string name)
        {
            _name = name;
        }

        /// Draws the window's backing this frame.
        public void Back(Rect rect)
        {
            Begin();
            TextBox.Place(_back, rect);
            _back.gameObject.SetActive(true);
        }

        /// Draws one line of rich text this frame.
        public void Name(Rect rect, string text, Color colour)
        {
            Begin();
            if (_used == _lines.Count)
            {
                var lineObj = new GameObject("Line", typeof(RectTransform), typeof(CanvasRenderer));
                lineObj.transform.SetParent(_root.transform, false);
                var lineRect = (RectTransform)lineObj.transform;
                lineRect.anchorMin = lineRect.anchorMax = lineRect.pivot = new Vector2(0f, 1f);
                var made = lineObj.AddComponent<TextMeshProUGUI>();
                made.raycastTarget = false;
                made.richText = true;
                made.fontSize = FontSize;
                made.alignment = TextAlignmentOptions.MidlineLeft;
                made.textWrappingMode = TextWrappingModes.NoWrap;
                made.overflowMode = TextOverflowModes.Ellipsis;
                _lines.Add(made);
            }

            TextMeshProUGUI line = _lines[_used++];
            TMP_FontAsset font = PlayerNames.NameTagFont();
            if (font != null && line.font != font) line.font = font;
            if (line.text != text) line.text = text;
            line.color = colour;
            TextBox.Place(line.rectTransform, rect);
            line.gameObject.SetActive(true);
        }

        /// Hides the canvas once nothing was drawn last frame, or the panels are hidden.
        public void LateUpdate()
        {
            if (_root == null) return;
            bool shown = Time.frameCount - _frame <= 1 && !PanelStack.Hidden;
            if (_root.activeSelf != shown) _root.SetActive(shown);
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
        }

        /// The first draw of a frame starts from nothing shown, so only what this frame draws
        /// shows.
        private void Begin()
        {
            if (_root == null)
            {
                _root = TextBox.MakeCanvas("OnTogetherMods " + _name);
                _back = (RectTransform)TextBox.MakeBox(_root.transform).transform;
                _lines.Clear();
                _frame = -100;
            }

            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            _used = 0;
            _back.gameObject.SetActive(false);
            foreach (TextMeshProUGUI line in _lines) line.gameObject.SetActive(false);
            if (!_root.activeSelf && !PanelStack.Hidden) _root.SetActive(true);
        }
    }
}
