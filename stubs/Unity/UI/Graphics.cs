// Stand-in for the Unity engine: UnityEngine.UI graphics (Graphic, Image, Text) and their effects (Shadow, Outline), as data holders.
using System;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour, INeedsRectTransform
    {
        public virtual Color color { get; set; } = new Color(1, 1, 1, 1);
        public virtual Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial360 = 4 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        float fill = 1f;
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    /// <summary>Keeps its string and settings; the preferred size is an estimate from the text and the font size.</summary>
    public class Text : MaskableGraphic
    {
        string content = "";

        public virtual string text { get => content; set => content = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public float lineSpacing { get; set; } = 1f;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public bool supportRichText { get; set; } = true;

        const float CharWidth = 0.55f, LineHeight = 1.15f;
        /// <summary>The text without its rich-text tags (when rich text is on), as it reads on the screen.</summary>
        internal static string Plain(string text, bool richText) => richText ? Regex.Replace(text, "</?(b|i|size|color|material|quad)(=[^>]*)?>", "") : text;

        /// <summary>The widest line at about 0.55 of the font size a character.</summary>
        public float preferredWidth
        {
            get
            {
                int widest = 0;
                foreach (var line in Plain(content, supportRichText).Split('\n')) widest = Math.Max(widest, line.Length);
                return widest * fontSize * CharWidth;
            }
        }
        /// <summary>Lines (wrapped at the rect's width when wrapping) times the line height.</summary>
        public float preferredHeight
        {
            get
            {
                float width = rectTransform.rect.width;
                int perLine = horizontalOverflow == HorizontalWrapMode.Wrap && width > 0 ? Math.Max(1, (int)(width / (fontSize * CharWidth))) : int.MaxValue;
                int lines = 0;
                foreach (var line in Plain(content, supportRichText).Split('\n'))
                {
                    int n = 1, used = 0;
                    foreach (var word in line.Split(' '))
                    {
                        int w = word.Length + (used > 0 ? 1 : 0);
                        if (used + w > perLine && used > 0) { n++; used = word.Length; }
                        else used += w;
                    }
                    lines += n;
                }
                return lines * fontSize * LineHeight * lineSpacing;
            }
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
    }

    public class Outline : Shadow { }
}
