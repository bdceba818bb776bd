/*
 * Lays out a string as a flow of key sprites and text runs inside a box, wrapping word by word.
 * Build destroys the box's old children and splits the text on spaces and newlines. Within each
 * word, known brace tokens become sprites scaled by pixel and the rest become text runs measured
 * by preferred width. A word that would overrun the width starts a new line unless it is first on
 * its line, and the returned height covers every line.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Rogue.View
{
    /// <summary>
    /// Turns "Press {W} to kneel" into text with key art in place of the
    /// tokens. Each word is laid out as a run of child elements and moves to
    /// the next line as a whole when it would pass the given width.
    /// </summary>
    public static class KeyText
    {
        /// <summary>
        /// A token not listed here, or whose sprite is missing, is printed as plain text.
        /// </summary>
        private static readonly Dictionary<string, string> Icons = new Dictionary<string, string>
        {
            {"{W}","ui_key_w"}, {"{A}","ui_key_a"}, {"{S}","ui_key_s"}, {"{D}","ui_key_d"},
            {"{E}","ui_key_e"}, {"{Q}","ui_key_q"}, {"{R}","ui_key_r"}, {"{F}","ui_key_f"},
            {"{TAB}","ui_key_tab"}, {"{SPACE}","ui_key_space"},
            {"{LMB}","ui_key_lmb"}, {"{RMB}","ui_key_rmb"},
        };

        /// <summary>Rebuilds <paramref name="box"/> and returns its height.</summary>
        public static float Build(RectTransform box, string text, Font font, int size,
            Color col, float width, int pixel = 2)
        {
            // Destroy is deferred to the end of the frame, so deactivating first hides the old
            // pieces at once.
            for (int i = box.childCount - 1; i >= 0; --i)
            { var go = box.GetChild(i).gameObject; go.SetActive(false); UnityEngine.Object.Destroy(go); }

            var pivot = new Vector2(0f, 1f);
            // Lines are at least as tall as a scaled 16-pixel key plus margin: size 20 with pixel
            // 2 gives max(29, 40) = 40.
            float lh = Mathf.Max(size * 1.45f, 16 * pixel + 8);
            float gap = size * 0.34f;
            float x = 0f, y = 0f;

            foreach (var w in text.Replace('\n', ' ').Split(' '))
            {
                if (w.Length == 0) continue;
                var parts = new List<(RectTransform r, float w)>();
                float breadth = 0f;

                int i = 0;
                while (i < w.Length)
                {
                    // A token spans an opening brace to the next closing one; without a closing
                    // brace tok stays null.
                    int close = w[i] == '{' ? w.IndexOf('}', i) : -1;
                    string tok = close > 0 ? w.Substring(i, close - i + 1) : null;
                    if (tok != null && Icons.TryGetValue(tok, out var file))
                    {
                        var sp = Art.TryGet(file);
                        if (!(sp is null))
                        {
                            float iw = sp.rect.width * pixel, ih = sp.rect.height * pixel;
                            var im = UiKit.Img(box, "Key", pivot, Vector2.zero,
                                new Vector2(iw, ih), Color.white, sp);
                            im.rectTransform.pivot = new Vector2(0f, .5f);
                            im.raycastTarget = false;
                            parts.Add((im.rectTransform, iw + 3f)); breadth += iw + 3f;
                            i = close + 1; continue;
                        }
                    }
                    // A text run lasts until the next opening brace, so "x{E}" gives "x" and then
                    // the key.
                    int next = w.IndexOf('{', i + 1); if (next < 0) next = w.Length;
                    var t = UiKit.Rect(box, "Word", pivot, Vector2.zero, new Vector2(width, lh));
                    t.pivot = new Vector2(0f, .5f);
                    var lbl = t.gameObject.AddComponent<Text>();
                    lbl.font = font; lbl.fontSize = size; lbl.color = col;
                    lbl.raycastTarget = false; lbl.alignment = TextAnchor.MiddleLeft;
                    lbl.horizontalOverflow = HorizontalWrapMode.Overflow;
                    lbl.verticalOverflow = VerticalWrapMode.Overflow;
                    lbl.text = w.Substring(i, next - i);
                    parts.Add((t, lbl.preferredWidth)); breadth += lbl.preferredWidth;
                    i = next;
                }

                // Wrapping needs something already on the line, so an over-wide word gets its own
                // line and overflows. With width 300, x 250 and breadth 80, the word moves to x 0
                // on the next line.
                if (x > 0f && x + breadth > width) { x = 0f; y += lh; }
                foreach (var p in parts)
                {
                    // Pieces are pivoted at their left middle, so they sit centred in the line.
                    p.r.anchoredPosition = new Vector2(x, -y - lh * .5f);
                    x += p.w;
                }
                x += gap;
            }
            // Empty text still returns one line height.
            return y + lh;
        }
    }
}
