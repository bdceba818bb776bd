using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Rogue.Sim;

namespace Rogue.View
{
    /// Shared GUI toolkit: one screen-relative size scale so every widget keeps the same
    /// proportions per device (and edits stay one-liners). 0.3cm edge on a reference phone.
    public static class UiKit
    {
        public const float Pad = 16f;     // container padding / max side margin (px @1080)
        public const float PadSmall = 6f; // button padding / small gap (px @1080)
        public const float Gap = 8f;      // small gap for related elements (px @1080)
        public const float LabelGap = 12f;// extra space before title-like labels (px)
        public const float MinGap = 6f;   // minimum side gap from screen edge (px)
        public const int MinFont = 14;    // minimum font after reduction
        public static float EdgeCm = 0.3f;

        // Reference canvas height (logical canvas is 1920 wide by 1080 tall).
        public const float PhoneHeight = 1080f;
        // Screen edge margin in logical units. On touch screens it also clears the OS safe-area inset plus MinGap.
        public static float Edge
        {
            get
            {
                // A zero or negative Screen.dpi means the platform did not report one, so 96
                // stands in as a desktop default.
                float dpi = Screen.dpi > 1f ? Screen.dpi : 96f;
                // sf is the geometric mean of the width and height scale against 1920x1080, the
                // same blend the canvas scaler uses at match 0.5; at 3840x2160 it is 2.
                float sf = Mathf.Sqrt(Screen.width / 1920f * (Screen.height / PhoneHeight));
                // Converts EdgeCm to physical pixels, then divides by sf to get logical units,
                // floored at 24. For example 0.3cm at 326 dpi is about 38.5 px, which at sf 0.5
                // gives 77 units. The 0.05 floor keeps a tiny window from dividing by near zero.
                float e = Mathf.Max(24f, EdgeCm / 2.54f * dpi / Mathf.Max(0.05f, sf));
                if (TouchPad.On)
                {
                    // Use the OS-reported safe area so widgets snapped to an edge don't sit under notches or the gesture bar.
                    Rect sa = Screen.safeArea;
                    // Touch canvases match height, so one logical unit is Screen.height / 1080
                    // pixels, not sf.
                    float sfy = Screen.height / PhoneHeight;
                    // The largest inset on any of the four sides is used, so one margin clears the
                    // worst notch whichever way the device is turned.
                    float inset = Mathf.Max(Mathf.Max(sa.xMin, Screen.width - sa.xMax), Mathf.Max(sa.yMin, Screen.height - sa.yMax));
                    // This replaces the dpi-based value rather than adding to it. A 90 px inset on
                    // a 2160-tall screen gives 45 + 6 + 2 = 53 units, never less than 28.
                    e = Mathf.Max(28f, inset / Mathf.Max(0.05f, sfy) + MinGap + 2f);
                }
                return e;
            }
        }

        public static readonly Color Paper = new Color(0.95f, 0.89f, 0.76f);
        public static readonly Color Ink = new Color(0.16f, 0.10f, 0.06f);
        public static readonly Color Leather = new Color(0.17f, 0.10f, 0.06f, 0.92f);
        public static readonly Color Brass = new Color(0.86f, 0.66f, 0.32f);
        public static readonly Color Blood = new Color(0.75f, 0.16f, 0.12f);

        public static Canvas Canvas(string name, int order)
        {
            GameObject go = new GameObject(name, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Canvas c = go.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = order;
            var cs = go.GetComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920, PhoneHeight);
            // At 0.5 the scale follows both width and height, so wide and tall windows both keep
            // the 1920x1080 design roughly in proportion.
            cs.matchWidthOrHeight = 0.5f;
            // Touch screens match height, so the 1080-tall design fills the full screen height.
            if (TouchPad.On)
                cs.matchWidthOrHeight = 1f;
            return c;
        }

        public static RectTransform Rect(Transform parent, string name, Vector2 anchor, Vector2 pos, Vector2 size, Vector2? pivot = null)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor;
            // With no pivot given, the pivot equals the anchor, so pos is measured from the same
            // corner or edge the widget is anchored to.
            rt.pivot = pivot ?? anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        /// Stretch to fill the parent, with an optional inset
        public static void Stretch(RectTransform rt, float inset = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        /// Image that never blocks clicks (raycastTarget off)
        public static Image Img(Transform parent, string name, Vector2 anchor, Vector2 pos, Vector2 size, Color col, Sprite sp = null)
        {
            var im = Rect(parent, name, anchor, pos, size).gameObject.AddComponent<Image>();
            im.color = col;
            im.sprite = sp;
            im.raycastTarget = false;
            if (sp != null) im.preserveAspect = true;
            // Only the panel sprite gets the finish, so plain images stay a single Image.
            if (sp != null && sp.name == "ui_panel9") Polish(im, false);
            return im;
        }

        // Expensive-looking, cheaply: soft contact shadow, the top sheen and the shade at the bottom, plus a shine that sweeps over buttons on hover. Called only for panel images and buttons, so ordinary images still cost nothing.
        public static void Polish(Image im, bool button)
        {
            var fin = Rect(im.transform, "Finish", new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            // A 4-unit inset keeps the sheen and shade inside the frame's border, and the
            // RectMask2D clips the tilted shine to that area.
            Stretch(fin, 4f);
            fin.gameObject.AddComponent<RectMask2D>();
            // The sky art, flipped and stretched, reads as a soft light from the top.
            var sheen = Img(fin, "Sheen", new Vector2(0.5f, 1f), Vector2.zero, Vector2.zero, new Color(1f, 0.95f, 0.8f, button ? 0.16f : 0.07f), Art.Sky);
            sheen.preserveAspect = false;
            var sr = sheen.rectTransform;
            // The sheen covers the top 55% of the panel. The negative Y scale flips the sky art so
            // its bright side faces up.
            sr.anchorMin = new Vector2(0f, 0.45f); sr.anchorMax = Vector2.one; sr.offsetMin = sr.offsetMax = Vector2.zero;
            sr.localScale = new Vector3(1f, -1f, 1f);
            var shade = Img(fin, "Shade", new Vector2(0.5f, 0f), Vector2.zero, Vector2.zero, new Color(0, 0, 0, button ? 0.34f : 0.22f), Art.Sky);
            shade.preserveAspect = false;
            var cr = shade.rectTransform;
            // The shade covers the bottom half and overlaps the sheen between 45% and 50%, so
            // there is no hard seam between them.
            cr.anchorMin = new Vector2(0f, 0f); cr.anchorMax = new Vector2(1f, 0.5f); cr.offsetMin = cr.offsetMax = Vector2.zero;
            var drop = im.gameObject.AddComponent<Shadow>();
            drop.effectColor = new Color(0, 0, 0, button ? 0.55f : 0.4f);
            drop.effectDistance = new Vector2(0f, button ? -6 : -4);
            if (button)
            {
                // The band starts left of the button and is taller than it, so after the -22
                // degree tilt it still spans the full height. UiShine turns it on only while it
                // sweeps.
                var shine = Img(fin, "Shine", new Vector2(0f, 0.5f), new Vector2(-200f, 0f), new Vector2(70f, 400f), new Color(1f, 1f, 0.9f, 0.22f), Art.White);
                shine.preserveAspect = false;
                shine.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -22f);
                shine.enabled = false;
                im.gameObject.AddComponent<UiShine>().band = shine;
            }
        }

        /// Weapon stat grid: two cells per row, each a name and its dots. Replaces the previous grid and returns the new grid's height.
        public static float StatGrid(ref RectTransform grid, Transform parent, Vector2 anchor, Vector2 topLeft, Sim.WeaponDef d, float forge = 1f, int font = 21, float colW = 330f, float labelW = 165f, float rowH = 30f)
        {
            // Destroy is deferred to the end of the frame, so the old grid can stay visible for
            // that frame. The ref parameter is cleared so callers never hold the stale grid.
            if (grid != null) { UnityEngine.Object.Destroy(grid.gameObject); grid = null; }
            // A null weapon leaves the caller's grid null and reports zero height.
            if (d == null) return 0f;
            var cells = Gauge.Cells(d, forge);
            // Rounds up, so an odd cell count still gets a row for its last cell. For example, 5
            // cells take 3 rows.
            int rows = (cells.Count + 1) / 2;
            grid = Rect(parent, "StatGrid", anchor, topLeft, new Vector2(colW * 2f, rowH * rows), new Vector2(0f, 1f));
            var lead = new Vector2(0f, 1f);
            for (int i = 0; i < cells.Count; i++)
            {
                // Even indices go in the left column and odd in the right. Cell 3 sits at (colW,
                // -rowH).
                float x = (i % 2) * colW, y = -(i / 2) * rowH;
                var nm = Txt(grid, "Name", cells[i].Key, Art.Body, font, new Color(1f, 0.88f, 0.6f), lead, new Vector2(x, y), new Vector2(labelW, rowH), TextAnchor.MiddleLeft, false);
                nm.rectTransform.pivot = lead;
                var marks = Txt(grid, "Marks", Gauge.Dots(cells[i].Value, Mathf.RoundToInt(font * 1.55f)), Art.Body, font, Color.white, lead, new Vector2(x + labelW, y), new Vector2(colW - labelW, rowH), TextAnchor.MiddleLeft, false);
                marks.rectTransform.pivot = lead;
                // The dots may be wider or taller than their cell, and they overflow it instead of
                // wrapping onto a second line.
                marks.horizontalOverflow = HorizontalWrapMode.Overflow;
                marks.verticalOverflow = VerticalWrapMode.Overflow;
            }
            return rowH * rows;
        }

        /// <summary>
        /// Entries are keyed by texture and never removed, so each texture's pixels stay in memory
        /// for the whole session.
        /// </summary>
        static readonly Dictionary<Texture2D, Color32[]> pixelCache = new Dictionary<Texture2D, Color32[]>();
        static Color32[] ReadPixels(Texture2D tex)
        {
            if (tex == null) return null;
            if (pixelCache.TryGetValue(tex, out var cached)) return cached; // figures are read again every time the player page rebuilds
            Color32[] px = null;
            // Textures that are not CPU-readable are copied through a render texture first.
            if (tex.isReadable) px = tex.GetPixels32();
            else
            {
                // An sRGB render target keeps the colour space of the source, and only the alpha
                // of the copy is read later.
                var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The active render texture is saved and restored, so whatever was rendering
                // before is left untouched.
                var prev = RenderTexture.active;
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                var readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0f, 0f, tex.width, tex.height), 0, 0);
                readable.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                px = readable.GetPixels32();
                // Only the pixel array is kept. The temporary Texture2D is destroyed so it does
                // not leak.
                UnityEngine.Object.Destroy(readable);
            }
            pixelCache[tex] = px;
            return px;
        }

        /// Shape-normalized figure art: scale the sprite so its drawn (opaque) silhouette fits the box, and centre that silhouette. The raw silhouettes differ a lot in empty margin, so fitting the whole sprite rect would size figures unevenly.
        public static void FitFigure(Image img, Vector2 box)
        {
            var sp = img.sprite;
            if (sp == null) return;
            var tr = sp.textureRect;
            var frame = new RectInt(0, 0, (int)tr.width, (int)tr.height);
            var px = ReadPixels(sp.texture);
            if (px != null)
            {
                int tw = sp.texture.width;
                int x0 = (int)tr.x, y0 = (int)tr.y, w = (int)tr.width, h = (int)tr.height;
                // Min values start past the far edge and max values at -1, so a sprite with no
                // opaque pixel leaves max below min.
                int minX = w, minY = h, maxX = -1, maxY = -1;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        if (px[(y0 + y) * tw + x0 + x].a > 8)
                        {
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                // A fully transparent sprite, or an unreadable one, falls back to the whole sprite
                // frame.
                if (maxX >= minX) frame = new RectInt(minX, minY, maxX - minX + 1, maxY - minY + 1);
            }
            // Uniform scale, so the silhouette fits both box sides. A 100x200 silhouette in a
            // 300x300 box gets s = 1.5.
            float s = Mathf.Min(box.x / frame.width, box.y / frame.height);
            img.preserveAspect = false;
            // The whole sprite rect is sized at that scale, so the transparent margin extends past
            // the box.
            img.rectTransform.sizeDelta = new Vector2(tr.width * s, tr.height * s);
            var fc = new Vector2(frame.x + frame.width * 0.5f, frame.y + frame.height * 0.5f);
            var tc = new Vector2(tr.width * 0.5f, tr.height * 0.5f);
            // Shifts by the scaled offset between the silhouette centre and the rect centre. This
            // assumes the image pivot is its centre.
            img.rectTransform.anchoredPosition = -(fc - tc) * s;
        }

        /// Anchors the tip beside the pointer, flipped and kept on screen so it never draws off the edge. pointer is in window (mouse-position) coordinates; the tip is raised above its siblings.
        public static void PlaceTip(RectTransform root, RectTransform tip, Vector2 pointer)
        {
            var rs = root.rect.size;
            // k converts window pixels to units of the root rect. It assumes the root fills the
            // screen with a bottom-left origin, and the max of 1 guards against a zero-width
            // screen.
            float k = rs.x / Mathf.Max(1, Screen.width); // window pixels -> logical units
            var p = pointer * k;
            float w = tip.sizeDelta.x, h = tip.sizeDelta.y;
            float x = p.x + 28f;
            // If the tip would cross the right margin, it moves to the left of the pointer. The
            // same flip applies vertically, below the pointer or above it.
            if (x + w > rs.x - 10f) x = p.x - 28f - w;
            float y = p.y - 20f;
            if (y - h < 10f) y = p.y + 20f + h;
            x = Mathf.Clamp(x, 10f, Mathf.Max(10f, rs.x - w - 10f));
            // The y value is the tip's top edge, since the bottom must stay at least 10 units up.
            // The tip's pivot must therefore be at the top left.
            y = Mathf.Clamp(y, h + 10f, Mathf.Max(h + 10f, rs.y - 10f));
            tip.anchoredPosition = new Vector2(x, y);
            tip.SetAsLastSibling();
        }

        public static Text Txt(Transform parent, string name, string text, Font font, int size, Color col, Vector2 anchor, Vector2 pos, Vector2 box, TextAnchor align = TextAnchor.MiddleCenter, bool shadow = true)
        {
            var rt = Rect(parent, name, anchor, pos, box);
            // LText is added in place of plain Text, so callers can cast the result back to it, as
            // Btn does.
            Text t = rt.gameObject.AddComponent<LText>();
            t.font = font;
            t.fontSize = size;
            t.color = col; t.text = text; t.alignment = align;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false; // labels never block clicks
            t.supportRichText = true;
            if (shadow)
            {
                var ol = rt.gameObject.AddComponent<Outline>();
                ol.effectColor = new Color(0.05f, 0.03f, 0.02f, 1f);
                ol.effectDistance = new Vector2(1.2f, -1.2f);
            }
            return t;
        }

        /// A section head on one line: the text in f1, centred at `at` under a top-centre anchor,
        /// between two short rules set in f2. halfWidth is half the width the head takes up.
        public static void Txt2(Transform parent, string text, Font f1, Font f2, int size, Color c, Vector2 at, out float halfWidth)
        {
            var t = Txt(parent, "Head", text, f1, size, c, new Vector2(0.5f, 1f), at, new Vector2(1400f, size + 12f));
            if (t is LText lt) { lt.oneLine = true; lt.Refit(); }
            halfWidth = t.preferredWidth * 0.5f;
            var rule = new Color(c.r, c.g, c.b, c.a * 0.6f);
            for (int s = -1; s <= 1; s += 2)
                Txt(parent, "Rule", "———", f2, size, rule, new Vector2(0.5f, 1f), at + new Vector2(s * (halfWidth + 70f), 0f),
                    new Vector2(120f, size + 12f), TextAnchor.MiddleCenter, false);
        }

        /// Leather button (parchment frame where available) with hover/press feedback and a click sound
        public static Button Btn(Transform parent, string label, Vector2 anchor, Vector2 pos, Vector2 size, System.Action onClick, int fontSize = 34)
        {
            Image bg = Img(parent, "Btn_" + label, anchor, pos, size, Leather);
            bg.raycastTarget = true;
            var o = bg.gameObject.AddComponent<Outline>();
            o.effectColor = Brass;
            o.effectDistance = new Vector2(2f, 2f);
            // Tall buttons, over 300 units, use the card frame instead of the button frame.
            var fr = Art.TryGet(size.y > 300f ? "ui_card9" : "ui_btn9"); // parchment frame where available
            // The sprite frame replaces the leather tint with white so the art shows in its own
            // colours. It is sliced, so it stretches without distorting its corners.
            if (fr != null) { bg.sprite = fr; bg.type = Image.Type.Sliced; bg.preserveAspect = false; bg.color = Color.white; bg.pixelsPerUnitMultiplier = size.y > 300f ? 1.6f : 1.3f; }
            Polish(bg, true);
            var b = bg.gameObject.AddComponent<Button>();
            bg.gameObject.AddComponent<UiHover>();
            var cb = b.colors;
            // Components above 1 brighten the button on hover, since the button tint multiplies
            // the image colour.
            cb.highlightedColor = new Color(1.4f, 1.2f, 1f);
            cb.pressedColor = new Color(0.7f, 0.6f, 0.5f);
            cb.selectedColor = cb.highlightedColor;
            b.colors = cb;
            // The sound plays before the callback, so it still plays if the callback closes or
            // destroys this page.
            b.onClick.AddListener(() => { Snd.Play("UiConfirm", 0.7f, 1f, 0.06f); onClick(); });
            var l = Txt(bg.transform, "Label", label, Art.Title, fontSize, Paper, new Vector2(0.5f, 0.5f), Vector2.zero, size - new Vector2(Pad, 0f), TextAnchor.MiddleCenter);
            if (l is LText lt) { lt.oneLine = true; lt.Refit(); } // one line without wrapping; fitted before first layout
            return b;
        }

    }
    /// The shine sweeps across once each time the pointer enters.
    public class UiShine : UnityEngine.MonoBehaviour, IPointerEnterHandler
    {
        public UnityEngine.UI.Image band;
        float t = -1f;
        public void OnPointerEnter(PointerEventData e) { t = 0f; }
        /// <summary>
        /// Resets the sweep whenever the page is hidden, so it cannot resume partway through when
        /// shown again.
        /// </summary>
        void OnDisable() { t = -1f; if (band != null) band.enabled = false; } // a closed page must not come back with a half-finished sweep
        void Update()
        {
            if (t < 0f || band == null) return;
            t += Clock.Delta;
            float w = ((RectTransform)transform).rect.width;
            // One sweep lasts 0.42 seconds of Clock.Delta time.
            float k = t / 0.42f;
            band.enabled = k < 1f;
            // The band travels from 90 units left of the button to 90 units past its right edge,
            // so it enters and leaves fully hidden.
            band.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-90f, w + 90f, k), 0f);
            if (k >= 1f) t = -1f;
        }
    }
}
