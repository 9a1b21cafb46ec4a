using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    /// <summary>
    /// A player's display name as the game itself shows it, made safe for labels of our own.
    /// </summary>
    internal static class PlayerNames
    {
        private static TMP_FontAsset _font;
        private static float _nextFontLookup;

        /// The name the player's nameplate shows, with any formatting it left open closed.
        public static string Of(PlayerController player)
        {
            string name = player != null && player.PlayerNameText != null ? player.PlayerNameText.text : null;
            // A blank or whitespace-only name gives null, not an empty label.
            return string.IsNullOrWhiteSpace(name) ? null : ForText(name.Trim());
        }

        /// This name, safe to show in something of our own.
        public static string Plain(string name) => name.Replace("<", "‹");

        /// The name with its formatting removed, for matching a remembered name to a live
        /// player.
        public static string WithoutTags(string name) => Tag.Replace(name, "");

        /// Any formatting left open in a name, closed. A name may carry TextMeshPro rich text, so
        /// embedding it as-is leaves whatever tag it opened running into the label we draw it on.
        public static string ForText(string name)
        {
            var open = new List<string>();
            bool noparse = false;
            foreach (Match match in Tag.Matches(name))
            {
                // The short colour form "<#ff0000>" is closed by "</color>", so it is tracked as
                // color.
                string tag = match.Groups[2].Value == "#" ? "color" : match.Groups[2].Value.ToLowerInvariant();
                bool closing = match.Groups[1].Value == "/";
                // Unknown tags are skipped. Inside noparse everything is literal text except the
                // closing noparse tag.
                if (!Closable.Contains(tag) || noparse && (!closing || tag != "noparse"))
                {
                    continue;
                }

                if (closing)
                {
                    // Closes the latest matching open tag. A closing tag with nothing open is
                    // ignored.
                    int index = open.LastIndexOf(tag);
                    if (index >= 0)
                    {
                        open.RemoveAt(index);
                    }
                }
                else
                {
                    open.Add(tag);
                }

                noparse = open.Contains("noparse");
            }

            StringBuilder closes = new StringBuilder(name);
            // Closed newest first: "<b><color=red>Ann" becomes "<b><color=red>Ann</color></b>".
            for (int i = open.Count - 1; i >= 0; i--)
            {
                closes.Append("</").Append(open[i]).Append('>');
            }

            return closes.ToString();
        }

        /// <summary>
        /// The font the game draws player names in, taken from a player's nameplate. Until one is
        /// found it is looked for at most once a second.
        /// </summary>
        public static TMP_FontAsset NameTagFont()
        {
            if (_font == null && Time.unscaledTime >= _nextFontLookup)
            {
                // Set before the search, so a failed search waits a full second before trying
                // again.
                _nextFontLookup = Time.unscaledTime + 1f;
                PlayerController player = UnityEngine.Object.FindAnyObjectByType<PlayerController>();
                if (player != null && player.PlayerNameText != null)
                {
                    _font = player.PlayerNameText.font;
                }
            }

            return _font;
        }

        /// Rich-text tags that are closed by a closing tag. Anything else is not ours to guess at.
        private static readonly HashSet<string> Closable = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "color", "b", "i", "u", "s", "size", "font", "font-weight", "material", "mark",
            "gradient", "cspace", "mspace", "voffset", "alpha", "indent", "line-height",
            "line-indent", "align", "rotate", "lowercase", "uppercase", "allcaps", "smallcaps",
            "sup", "sub", "width", "margin", "nobr", "link", "style", "noparse",
        };

        /// <summary>
        /// Group 1 is the slash of a closing tag, and group 2 is the tag name or "#". Attributes
        /// run up to '&gt;', with no '&lt;' inside.
        /// </summary>
        private static readonly Regex Tag = new Regex(@"<(/?)(#|[A-Za-z][\w-]*)[^<>]*>");
    }
}
