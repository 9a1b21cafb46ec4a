using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OnTogetherMods.Shared
{
    /// <summary>
    /// Text drawn on a screen-space overlay canvas of its own, sorted above the game's UI. It
    /// uses the font the game draws player names in, and the game's box art behind it.
    ///
    /// TMP text uses rich-text markup, so schemes can colour parts of a box.
    /// </summary>
    internal sealed class TextBox
    {
        public const float FontSize = 18f;

        /// The game's own box art, drawn behind our text so our boxes share its look. It is
        /// sliced, so any size keeps its corners.
        private static Sprite _boxSprite;
        private static bool _lookedForBox;

        private static readonly RectOffset Padding = new RectOffset(12, 12, 10, 10);

        private readonly string _name;
        private readonly TextAlignmentOptions _alignment;

        private GameObject _root;
        private RectTransform _box;
        private TextMeshProUGUI _text;

        private string _measured;
        private TMP_FontAsset _measuredFont;
        private Vector2 _measuredSize;
        /// <summary>
        /// Starts far enough back that the box counts as not drawn until the first Draw. At frame 0
        /// the gap is 100, so it stays hidden.
        /// </summary>
        private int _drawnFrame = -100;

        public TextBox(string name, TextAlignmentOptions alignment)
        {
            _name = name;
            _alignment = alignment;
        }

        /// The font to draw with, in place of the game's name font.
        public TMP_FontAsset Font { get; set; }

        /// <summary>Size of the text with this box's padding.</summary>
        public Vector2 Measure(string text)
        {
            Prepare();
            // Text is measured again only when the text or the font has changed, since either one
            // changes the size. Otherwise the last size is returned.
            if (text != _measured || _text.font != _measuredFont)
            {
                Vector2 size = _text.GetPreferredValues(text);
                // Rounded up before padding is added. For example, a preferred size of 101.3 ×
                // 20.2 gives 102 + 24 = 126 wide and 21 + 20 = 41 high.
                _measuredSize = new Vector2(
                    Mathf.Ceil(size.x) + Padding.horizontal,
                    Mathf.Ceil(size.y) + Padding.vertical);
                _measured = text;
                _measuredFont = _text.font;
            }

            return _measuredSize;
        }

        /// <summary>Draw a box of text, covering this frame.</summary>
        public void Draw(Rect rect, string text)
        {
            Prepare();
            if (_text.text != text)
            {
                _text.text = text;
            }

            // The rect is measured from the screen's top-left with y going down. The box is
            // anchored top-left, so y is negated: a rect at y 40 sits at -40.
            Place(_box, rect);
            _drawnFrame = Time.frameCount;
        }

        /// <summary>Show the box only while it is being drawn, and hide it once it was not drawn
        /// last frame or the panels are hidden.</summary>
        public void LateUpdate()
        {
            if (_root == null)
            {
                return;
            }

            // A gap of one frame is allowed, so a box drawn after this runs in a frame still
            // counts as drawn and does not flicker.
            bool shown = Time.frameCount - _drawnFrame <= 1 && !PanelStack.Hidden;
            if (_root.activeSelf != shown)
            {
                _root.SetActive(shown);
            }
        }

        public void Destroy()
        {
            if (_root != null)
            {
                // _root is left set. Once it is destroyed, Unity's null check in Prepare sees it
                // as gone and builds a new one.
                Object.Destroy(_root);
            }
        }

        /// Make sure the box exists, and use the game's font as soon as it can be found.
        private void Prepare()
        {
            if (_root == null)
            {
                Build();
            }

            TMP_FontAsset font = Font != null ? Font : PlayerNames.NameTagFont();
            // Until a nameplate exists no font is found, and the text keeps the font it already
            // has.
            if (font != null && _text.font != font)
            {
                _text.font = font;
            }

            // Measuring also shows the box. LateUpdate hides it again if no Draw follows within a
            // frame.
            if (!_root.activeSelf && !PanelStack.Hidden)
            {
                _root.SetActive(true);
            }
        }

        private void Build()
        {
            _root = MakeCanvas("OnTogetherMods " + _name);
            _box = (RectTransform)MakeBox(_root.transform).transform;

            var textObj = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer));
            textObj.transform.SetParent(_box, false);
            RectTransform textRect = (RectTransform)textObj.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(Padding.left, Padding.bottom);
            textRect.offsetMax = new Vector2(-Padding.right, -Padding.top);

            _text = textObj.AddComponent<TextMeshProUGUI>();
            _text.raycastTarget = false;
            _text.richText = true;
            _text.fontSize = FontSize;
            _text.color = Color.white;
            _text.alignment = _alignment;
            // One unwrapped line, so the drawn text matches the size Measure returned.
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.overflowMode = TextOverflowModes.Overflow;

            // Starts hidden; Prepare and LateUpdate decide when it shows.
            _root.SetActive(false);
        }

        /// An overlay canvas of our own, laid out for a 1080-high screen, that lives across scene
        /// loads.
        internal static GameObject MakeCanvas(string name)
        {
            var root = new GameObject(name);
            Object.DontDestroyOnLoad(root);

            // An overlay canvas, sorted above everything else.
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32766;

            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Scales by height alone: at 1280×720 everything is drawn at two-thirds of its
            // 1080-high size.
            scaler.matchWidthOrHeight = 1f;
            return root;
        }

        /// A box in the game's box art, anchored at its top-left corner.
        internal static GameObject MakeBox(Transform parent)
        {
            var boxObj = new GameObject("Box", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            boxObj.transform.SetParent(parent, false);
            var box = (RectTransform)boxObj.transform;
            // With anchor and pivot at the top-left, anchoredPosition is the box's top-left
            // corner.
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(0f, 1f);
            var image = boxObj.GetComponent<Image>();
            image.raycastTarget = false;
            Sprite frame = BoxSprite();
            if (frame != null)
            {
                image.sprite = frame;
                image.type = Image.Type.Sliced;
            }
            else
            {
                // A plain translucent backing, used when the skin has no box texture.
                image.color = new Color(0f, 0f, 0f, 0.65f);
            }

            return boxObj;
        }

        /// Places a top-left anchored rect at a rect measured from the screen's top-left, y down.
        internal static void Place(RectTransform target, Rect rect)
        {
            target.anchoredPosition = new Vector2(rect.x, -rect.y);
            target.sizeDelta = rect.size;
        }

        /// The game's box art, as a sprite sliced from its own box texture by the same borders
        /// its IMGUI boxes use, so any size keeps its corners.
        private static Sprite BoxSprite()
        {
            if (!_lookedForBox)
            {
                // Set before looking, so a skin without a texture is not searched again and null
                // stays the answer.
                _lookedForBox = true;
                GUIStyle box = GUI.skin.box;
                Texture2D texture = box.normal.background;
                if (texture != null)
                {
                    RectOffset b = box.border;
                    _boxSprite = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f),
                        100f,
                        0u,
                        SpriteMeshType.FullRect,
                        new Vector4(b.left, b.bottom, b.right, b.top));
                }
            }

            return _boxSprite;
        }
    }
}
